/*
 * A command-line sampler takes a start time, an end time and a step. It loads tag definitions from
 * tags.json and keeps the enabled ones. It then opens one server through COM and asks for an
 * interpolated archive value for each tag at every step from start to end. The numeric results are
 * written to resultados.json. Bad arguments end the run silently, with no output file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PI_BridgeLink
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both dates go through DateTime.TryParse with the current culture, so the accepted
            // formats depend on the machine's locale.
            if (args.Length < 3 ||
                !DateTime.TryParse(args[0], out DateTime inicio))
            {
                return;
            }

            if (!DateTime.TryParse(args[1], out DateTime fim))
            {
                return;
            }

            TimeSpan intervalo;

            try
            {
                intervalo = ParseIntervalo(args[2]);
                // A zero or negative step would never move tempoEscolhido past fim, so the
                // sampling loop would never end.
                if (intervalo <= TimeSpan.Zero)
                    return;
            }
            catch
            {
                return;
            }

            DateTime tempoEscolhido = inicio;

            // Cargar tags del JSON local
            List<TagLimit> tags = LeerTagsDesdeJson("tags.json");

            // Filtrar solo aquellas habilitadas
            tags = tags.FindAll(t => t.habilitado);

            if (tags == null || tags.Count == 0)
            {
                Console.WriteLine("Tags no cargados");
                return;
            }

            // If GetTypeFromCLSID yields null, the stub type named in the string is created
            // instead; either way the result is cast to the PISDK interface.
            PISDK.PISDK sdk = (PISDK.PISDK)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("3BCB2DC2-5F66-11D1-BD64-0060B0290178")) ?? Type.GetType("PISDKStub.Sdk, PISDKStub"));
            List<TagResult> resultados = new List<TagResult>();

            // The server name is fixed, and Open runs with its default empty connect string.
            PISDK.Server server = sdk.Servers["piserver.example"];
            server.Open();

            foreach (var t in tags)
            {
                // The time is reset for each tag, so every tag walks the whole range from inicio.
                tempoEscolhido = inicio;
                // A tag that the server does not know is skipped, so the other tags are still
                // read and saved.
                PISDK.PIPoint point;
                try
                {
                    point = server.PIPoints[t.tag];
                }
                catch
                {
                    continue;
                }

                // The end date is inclusive: inicio 08:00, fim 09:00, step 15m gives five requests
                // (08:00, 08:15, 08:30, 08:45, 09:00).
                while (tempoEscolhido <= fim)
                {
                    string tempoFormatado = tempoEscolhido.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                    // Any failure at a single time step is swallowed, and the loop still advances
                    // to the next step.
                    try
                    {
                        var value = point.Data.ArcValue(tempoFormatado, PISDK.RetrievalTypeConstants.rtInterpolated);

                        if (value != null
                            && value.Value != null
                            && !(value.Value is DBNull)) // não NULL nem DBNull
                        {
                            // ToString and TryParse both use the current culture, so a numeric
                            // value round-trips; a value whose text is not a number is dropped.
                            if (double.TryParse(value.Value.ToString(), out double val))
                            {
                                // The stored timestamp is the one on the returned value, which can
                                // differ from the requested time.
                                resultados.Add(new TagResult
                                {
                                    tag = t.tag,
                                    timestamp = value.TimeStamp.LocalDate.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                                    value = val
                                });
                            }
                        }
                    }
                    catch
                    {
                    }

                    tempoEscolhido = tempoEscolhido.Add(intervalo);
                }
            }

            // The server is closed before saving; an empty result list still writes a file holding
            // just "[" and "]".
            server.Close();
            GuardarResultadosComoJson(resultados, "resultados.json");
        }

        /// <summary>
        /// TrimEnd removes every trailing copy of the suffix, so "15mm" gives 15 minutes, while
        /// "100ms" becomes "100m" and throws FormatException.
        /// </summary>
        static TimeSpan ParseIntervalo(string intervalo)
        {
            // Only a single suffix is read: "15m" is 15 minutes, "2h" two hours, "30s" thirty
            // seconds. A bad number throws FormatException and an unknown suffix throws
            // ArgumentException; Main treats both, and a zero or negative step, as a silent exit.
            if (intervalo.EndsWith("m"))
                return TimeSpan.FromMinutes(int.Parse(intervalo.TrimEnd('m')));
            else if (intervalo.EndsWith("h"))
                return TimeSpan.FromHours(int.Parse(intervalo.TrimEnd('h')));
            else if (intervalo.EndsWith("s"))
                return TimeSpan.FromSeconds(int.Parse(intervalo.TrimEnd('s')));
            else
                throw new ArgumentException("Intervalo no válido");
        }

        static List<TagLimit> LeerTagsDesdeJson(string ruta)
        {
            string allText = File.ReadAllText(ruta);
            List<TagLimit> tags = new List<TagLimit>();

            // Extremamente simples: busca blocos {...}
            System.Text.RegularExpressions.Regex blockRegex = new System.Text.RegularExpressions.Regex(@"\{[^\}]*\}");
            var blocks = blockRegex.Matches(allText);

            foreach (System.Text.RegularExpressions.Match block in blocks)
            {
                string content = block.Value;
                TagLimit tag = new TagLimit();

                // Busca campos dentro do bloco
                System.Text.RegularExpressions.Regex fieldRegex = new System.Text.RegularExpressions.Regex(@"""(.*?)""\s*:\s*("".*?""|\d+(\.\d+)?|true|false)");
                var fields = fieldRegex.Matches(content);

                foreach (System.Text.RegularExpressions.Match field in fields)
                {
                    string key = field.Groups[1].Value;
                    // Quotes are trimmed, so "abc" becomes abc and 12.5 stays 12.5.
                    string valueRaw = field.Groups[2].Value.Trim('\"');

                    switch (key)
                    {
                        case "tag":
                            tag.tag = valueRaw;
                            break;
                        case "limiteInferior":
                            // A failed TryParse sets the limit to 0.
                            double.TryParse(valueRaw, out tag.limiteInferior);
                            break;
                        case "limiteSuperior":
                            double.TryParse(valueRaw, out tag.limiteSuperior);
                            break;
                        case "habilitado":
                            // Any value other than true, in any letter case, leaves the tag
                            // disabled, and Main then filters it out.
                            tag.habilitado = (valueRaw.ToLower() == "true");
                            break;
                    }
                }

                // A block with no tag field is dropped, so stray braces in the file add nothing.
                if (!string.IsNullOrEmpty(tag.tag))
                    tags.Add(tag);
            }

            return tags;
        }
        static void GuardarResultadosComoJson(List<TagResult> resultados, string ruta)
        {
            // The JSON is built by hand, and StreamWriter replaces any existing file at ruta.
            using (StreamWriter writer = new StreamWriter(ruta))
            {
                writer.WriteLine("[");
                for (int i = 0; i < resultados.Count; i++)
                {
                    var r = resultados[i];
                    writer.Write("  {");
                    writer.Write($"\"tag\": \"{r.tag}\", ");
                    writer.Write($"\"timestamp\": \"{r.timestamp}\", ");
                    // The number is written in the invariant culture, so the decimal separator is
                    // always a point; tag text is not escaped.
                    writer.Write($"\"value\": {r.value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    writer.Write("}");

                    // With three results, the first two lines end in a comma and the last does
                    // not.
                    if (i < resultados.Count - 1)
                        writer.WriteLine(",");
                    else
                        writer.WriteLine();
                }
                writer.WriteLine("]");
            }
        }

        /// <summary>
        /// One entry from tags.json; fields missing from a block keep their defaults (null, 0,
        /// false).
        /// </summary>
        private class TagLimit
        {
            public string tag;
            public double limiteInferior;
            public double limiteSuperior;
            public bool habilitado;
        }

        /// <summary>
        /// One sample taken for one tag at one time step.
        /// </summary>
        private class TagResult
        {
            public string tag;
            public string timestamp;
            public double value;
        }
    }
}
