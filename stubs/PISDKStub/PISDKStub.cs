// Substituto (stand-in) do servidor COM do PI SDK e do arquivo PI por trás dele, para máquinas
// sem COM nem servidor PI. Program.cs o cria quando Type.GetTypeFromCLSID não dá o PI SDK.
// O arquivo de cada servidor é "<nome>.csv" na pasta de trabalho, um evento por linha:
// tag,yyyy-MM-dd HH:mm:ss,valor
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PISDKStub
{
    public class Sdk : PISDK.PISDK
    {
        public PISDK.Servers Servers { get; } = new Servidores();
    }

    class Servidores : PISDK.Servers
    {
        readonly Dictionary<string, Servidor> servidores = new Dictionary<string, Servidor>();

        public PISDK.Server this[string key] =>
            servidores.TryGetValue(key, out var s) ? s : servidores[key] = new Servidor(key);

        public IEnumerator GetEnumerator() => throw new NotSupportedException();
    }

    class Servidor(string name) : PISDK.Server
    {
        // Eventos de cada tag em ordem de tempo; null enquanto o servidor está fechado.
        Dictionary<string, List<Evento>> arquivo;

        public string Name => name;

        public PISDK.PIPoints PIPoints => new Pontos(arquivo ?? throw new InvalidOperationException("Servidor no abierto"));

        public void Open(string connectstring = "")
        {
            // Sem o arquivo, File.ReadLines lança, como um servidor inalcançável.
            arquivo = File.ReadLines(name + ".csv")
                .Where(linha => linha.Trim().Length > 0)
                .Select(linha => linha.Split(',', 3))
                .Select(c => new Evento(c[0], DateTime.ParseExact(c[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    double.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : c[2].Trim()))
                .GroupBy(e => e.Tag)
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Tempo).ToList());
        }

        public void Close() => arquivo = null;
    }

    record Evento(string Tag, DateTime Tempo, object Valor);

    class Pontos(Dictionary<string, List<Evento>> arquivo) : PISDK.PIPoints
    {
        // Um tag que o arquivo não tem lança, como no SDK.
        public PISDK.PIPoint this[string key] => new Ponto(key, new Dados(arquivo[key]));

        public IEnumerator GetEnumerator() => throw new NotSupportedException();
    }

    class Ponto(string name, PISDK.PIData data) : PISDK.PIPoint
    {
        public string Name => name;
        public PISDK.PIData Data => data;
    }

    class Dados(List<Evento> eventos) : PISDK.PIData
    {
        public PISDK.PIValue Snapshot => throw new NotSupportedException();

        public PISDK.PIValue ArcValue(object TimeStamp, PISDK.RetrievalTypeConstants Mode, PISDKCommon.PIAsynchStatus asynchStatus = null)
        {
            if (Mode != PISDK.RetrievalTypeConstants.rtInterpolated)
                throw new NotSupportedException(Mode.ToString());

            DateTime t = Convert.ToDateTime(TimeStamp, CultureInfo.InvariantCulture);
            // Último evento até t; o seguinte, se houver, é o primeiro depois de t.
            int i = eventos.FindLastIndex(e => e.Tempo <= t);
            object valor;
            if (i < 0)
                valor = "No Data";
            else if (eventos[i].Tempo == t || i == eventos.Count - 1
                || !(eventos[i].Valor is double v0) || !(eventos[i + 1].Valor is double v1))
                valor = eventos[i].Valor; // no próprio evento, depois do último, ou ao lado de um texto
            else
                valor = v0 + (v1 - v0) * ((t - eventos[i].Tempo) / (eventos[i + 1].Tempo - eventos[i].Tempo));
            return new Valor(valor, new Tempo(t));
        }
    }

    class Valor(object value, PITimeServer.PITime timeStamp) : PISDK.PIValue
    {
        public object Value => value;
        public PITimeServer.PITime TimeStamp => timeStamp;
    }

    class Tempo(DateTime localDate) : PITimeServer.PITime
    {
        public DateTime LocalDate => localDate;
    }
}
