using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

// Os testes mudam a pasta de trabalho, por isso nunca correm em paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PI_BridgeLink.Tests
{
    public class ProgramTests : IDisposable
    {
        readonly string pastaOriginal = Directory.GetCurrentDirectory();
        readonly string pasta = Directory.CreateTempSubdirectory("pibridgelink").FullName;

        public ProgramTests()
        {
            // The program reads tags.json and writes resultados.json relative to the working
            // folder, so each test works in its own temporary folder.
            Directory.SetCurrentDirectory(pasta);
            File.WriteAllLines("piserver.example.csv", new[]
            {
                "TI-101,2024-01-01 08:00:00,10",
                "TI-101,2024-01-01 09:00:00,20",
                "PT-202,2024-01-01 08:10:00,100",
                "PT-202,2024-01-01 08:20:00,Shutdown",
                "PT-202,2024-01-01 08:40:00,200",
                "FI-303,2024-01-01 08:00:00,5",
            });
        }

        public void Dispose()
        {
            // The working folder is restored before deletion, because the current directory cannot
            // be deleted on Windows.
            Directory.SetCurrentDirectory(pastaOriginal);
            Directory.Delete(pasta, true);
        }

        // XX-999 é um tag que o servidor não conhece.
        static void EscribirTags(string habilitadoTi, string habilitadoPt) => File.WriteAllText("tags.json",
            $"[{{\"tag\": \"TI-101\", \"habilitado\": {habilitadoTi}}}, {{\"tag\": \"XX-999\", \"habilitado\": {habilitadoPt}}}, {{\"tag\": \"PT-202\", \"limiteInferior\": 0, \"habilitado\": {habilitadoPt}}}," +
            " {\"tag\": \"FI-303\", \"limiteSuperior\": 50.5, \"habilitado\": \"false\"}]");

        // O programa como ele é montado: seu ponto de entrada, com o substituto do PI SDK.
        static void Executar(params string[] args) =>
            Assembly.Load("PI_BridgeLink").EntryPoint.Invoke(null, new object[] { args });

        [Fact]
        public void ExportaLeiturasInterpoladasDasTagsHabilitadas()
        {
            // A JSON true and the string "TRUE" both count as enabled, and XX-999 is enabled yet
            // yields no rows. FI-303 with "false" is left out of the export.
            EscribirTags("true", "\"TRUE\"");
            var cultura = CultureInfo.CurrentCulture;
            // Numa cultura de vírgula decimal e ponto entre as horas, 12.5 e 08:15:00 não mudam.
            CultureInfo.CurrentCulture = new CultureInfo("da-DK");
            try
            {
                Executar("2024-01-01 08:00", "2024-01-01 09:00", "15m");
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }

            // With 15m steps from 08:00 to 09:00 both ends are included, giving five timestamps.
            // TI-101 at 08:15 is 10 + (20 − 10) × 15/60 = 12.5.
            var leituras = JsonDocument.Parse(File.ReadAllText("resultados.json")).RootElement.EnumerateArray()
                .Select(r => (r.GetProperty("tag").GetString(), r.GetProperty("timestamp").GetString(), r.GetProperty("value").GetDouble()));
            Assert.Equal(new[]
            {
                ("TI-101", "2024-01-01 08:00:00", 10.0),
                ("TI-101", "2024-01-01 08:15:00", 12.5),
                ("TI-101", "2024-01-01 08:30:00", 15.0),
                ("TI-101", "2024-01-01 08:45:00", 17.5),
                ("TI-101", "2024-01-01 09:00:00", 20.0),
                // 08:00 antes do primeiro evento e 08:30 depois de "Shutdown" dão texto.
                ("PT-202", "2024-01-01 08:15:00", 100.0),
                ("PT-202", "2024-01-01 08:45:00", 200.0),
                ("PT-202", "2024-01-01 09:00:00", 200.0),
            }, leituras);
        }

        [Fact]
        public void ArgumentosInvalidosTerminamSemEscrever()
        {
            EscribirTags("\"true\"", "\"true\"");

            // The bad start date, the unknown unit "x" and the zero interval are each rejected
            // before any file is written.
            Executar("ontem", "2024-01-01 09:00", "15m");
            Executar("2024-01-01 08:00", "2024-01-01 09:00", "15x");
            Executar("2024-01-01 08:00", "2024-01-01 09:00", "0m");

            Assert.False(File.Exists("resultados.json"));
        }

        [Fact]
        public void SinTagsHabilitadasAvisaYNoEscribe()
        {
            // A string "false" and the number 0 both leave a tag disabled, so no tag is loaded.
            EscribirTags("\"false\"", "0");
            var saida = new StringWriter();
            var consola = Console.Out;
            Console.SetOut(saida);
            try
            {
                Executar("2024-01-01 08:00", "2024-01-01 09:00", "15m");
            }
            finally
            {
                Console.SetOut(consola);
            }

            // Trim drops the newline that Console adds.
            Assert.Equal("Tags no cargados", saida.ToString().Trim());
            Assert.False(File.Exists("resultados.json"));
        }
    }
}
