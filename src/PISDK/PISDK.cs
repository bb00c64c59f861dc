/*
 * COM interop declarations give managed code a typed path from a root object to archived values.
 * PISDK.Servers is indexed by name to get a Server, which is opened and closed around use. Its
 * PIPoints collection is indexed by name to get a PIPoint, whose Data exposes ArcValue. ArcValue
 * returns a PIValue that carries both the raw Value and a PITime TimeStamp. Each member is reached
 * by its DispId.
 */
namespace PISDK {
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DefaultMember("Name") and DispId(0) make Name the default member, so late-bound callers
    /// reading the object itself get its name.
    /// </summary>
    [ComImport, DefaultMember("Name"), Guid("72AE6733-602E-11D1-BD64-0060B0290178")]
    public interface PIPoint {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(10)]
        PIData Data { [MethodImpl(MethodImplOptions.InternalCall), DispId(10)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("72AE6732-602E-11D1-BD64-0060B0290178")]
    public interface PIPoints : IEnumerable {
        /// <summary>
        /// The DispId(0) indexer is the collection's default member; Program wraps it in try/catch,
        /// so a name that the server does not know is skipped rather than ending the run.
        /// </summary>
        [DispId(0)]
        PIPoint this[[In, MarshalAs(UnmanagedType.BStr)] string key] { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// The server receives the numeric values, not the declaration order, so these numbers must
    /// stay exactly as written.
    /// </summary>
    public enum RetrievalTypeConstants {
        rtAfter = 7,
        rtAtOrAfter = 2,
        rtAtOrBefore = 1,
        rtAuto = 5,
        rtBefore = 6,
        rtCompressed = 4,
        rtInterpolated = 3
    }

    [ComImport, DefaultMember("Name"), Guid("3BCB2DC6-5F66-11D1-BD64-0060B0290178")]
    public interface Server {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(9)]
        PIPoints PIPoints { [MethodImpl(MethodImplOptions.InternalCall), DispId(9)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(18)]
        void Open([In, MarshalAs(UnmanagedType.BStr)] string connectstring="");
        [MethodImpl(MethodImplOptions.InternalCall), DispId(19)]
        void Close();
    }

    [ComImport, Guid("3BCB2DC3-5F66-11D1-BD64-0060B0290178")]
    public interface Servers : IEnumerable {
        [DispId(0)]
        Server this[[In, MarshalAs(UnmanagedType.BStr)] string key] { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("1CB86961-CE23-11D2-BF1D-0060B0290178"), DefaultMember("Snapshot")]
    public interface _PIData {
        [DispId(0)]
        PIValue Snapshot { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// TimeStamp is marshalled as a VARIANT, so Program can pass a formatted string;
        /// asynchStatus defaults to null and Program never supplies it.
        /// </summary>
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        PIValue ArcValue([In, MarshalAs(UnmanagedType.Struct)] object TimeStamp, [In] RetrievalTypeConstants Mode, [In, MarshalAs(UnmanagedType.Interface)] PISDKCommon.PIAsynchStatus asynchStatus=null);
    }

    /// <summary>
    /// The interface declares no members and reuses the _PIData GUID, so Snapshot and ArcValue are
    /// reached through inheritance.
    /// </summary>
    [ComImport, Guid("1CB86961-CE23-11D2-BF1D-0060B0290178")]
    public interface PIData : _PIData {
    }

    [ComImport, Guid("E4314513-E460-4FAB-BC05-00F89C0E5E3F")]
    public interface PISDK {
        [DispId(1)]
        Servers Servers { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, DefaultMember("Value"), Guid("8AAF983C-13E5-4081-A9ED-E57145F5993A")]
    public interface PIValue {
        /// <summary>
        /// Value comes back as a VARIANT, so it can be null or DBNull, and Program checks for both
        /// before using it.
        /// </summary>
        [DispId(0)]
        object Value { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Struct)] get; }
        [DispId(1)]
        PITimeServer.PITime TimeStamp { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}

namespace PITimeServer {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("2D9A26D3-55F4-40F7-9D91-23F99D0384B1")]
    public interface PITime {
        [DispId(1)]
        DateTime LocalDate { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }
    }
}

namespace PISDKCommon {
    using System.Runtime.InteropServices;

    [ComImport, Guid("DB4560ED-C2BB-4E21-96DD-754199C1D52A")]
    public interface PIAsynchStatus {
    }
}
