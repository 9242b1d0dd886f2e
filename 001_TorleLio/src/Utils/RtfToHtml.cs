using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VelneMex.Controles
{
    /// <summary>
    /// Convierte el RTF de un RichTextBox en HTML: párrafos, negrita, cursiva, subrayado, tamaño y color de
    /// letra, saltos de línea y caracteres \u y \'hh. Un texto que no es RTF se devuelve escapado.
    /// </summary>
    public static class RtfToHtml
    {
        private static readonly HashSet<string> Destinos = new HashSet<string> { "fonttbl", "stylesheet", "info", "pict", "object", "header", "headerl", "headerr", "headerf",
            "footer", "footerl", "footerr", "footerf", "listtable", "listoverridetable", "rsidtbl", "generator", "xmlnstbl", "filetbl", "revtbl", "themedata",
            "colorschememapping", "datastore", "latentstyles", "fldinst", "nonshppict" };

        private static readonly Dictionary<string, string> Simbolos = new Dictionary<string, string> { { "bullet", "\u2022" }, { "endash", "\u2013" }, { "emdash", "\u2014" },
            { "lquote", "\u2018" }, { "rquote", "\u2019" }, { "ldblquote", "\u201C" }, { "rdblquote", "\u201D" }, { "enspace", "\u2002" }, { "emspace", "\u2003" } };

        public static string ConvertRtfToHtml(string Rtf)
        {
            if (string.IsNullOrEmpty(Rtf)) return string.Empty;
            if (!Rtf.TrimStart().StartsWith(@"{\rtf", System.StringComparison.Ordinal))
                return Escapa(Rtf).Replace("\r\n", "<br>").Replace("\n", "<br>");
            return new Conversor(Rtf).Convertir();
        }

        private static string Escapa(string Texto)
        {
            return Texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private struct Formato
        {
            public bool Negrita, Cursiva, Subrayado;
            public int Tamano, Color;
        }

        private sealed class Estado
        {
            public Formato Formato;
            public bool Saltar, EnColores;
            public int Uc;
        }

        private sealed class Conversor
        {
            private readonly string rtf;
            private int pos;
            private readonly StringBuilder html = new StringBuilder(), parrafo = new StringBuilder();
            private readonly Stack<Estado> pila = new Stack<Estado>();
            private readonly List<string> colores = new List<string>();
            private readonly List<byte> bytes = new List<byte>();
            private Encoding codificacion = Encoding.GetEncoding(1252);
            private Formato actual, abierto;
            private bool runAbierto, spanAbierto, saltar, enColores, hayComponentes;
            private int uc = 1, pendientes, rojo, verde, azul;

            public Conversor(string Rtf) { rtf = Rtf; }

            public string Convertir()
            {
                while (pos < rtf.Length)
                {
                    char c = rtf[pos++];
                    if (c == '{')
                    {
                        VaciaBytes();
                        pila.Push(new Estado { Formato = actual, Saltar = saltar, EnColores = enColores, Uc = uc });
                    }
                    else if (c == '}')
                    {
                        VaciaBytes();
                        if (pila.Count > 0)
                        {
                            Estado e = pila.Pop();
                            actual = e.Formato; saltar = e.Saltar; enColores = e.EnColores; uc = e.Uc;
                        }
                        pendientes = 0;
                    }
                    else if (c == '\\') Control();
                    else if (c != '\r' && c != '\n') Texto(c);
                }
                Parrafo(false);
                return html.ToString();
            }

            private void Control()
            {
                if (pos >= rtf.Length) return;
                char c = rtf[pos];
                if (char.IsLetter(c))
                {
                    int ini = pos;
                    while (pos < rtf.Length && char.IsLetter(rtf[pos])) pos++;
                    string palabra = rtf.Substring(ini, pos - ini);
                    int ini2 = pos;
                    if (pos < rtf.Length && rtf[pos] == '-') pos++;
                    while (pos < rtf.Length && char.IsDigit(rtf[pos])) pos++;
                    int? param = int.TryParse(rtf.Substring(ini2, pos - ini2), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n) ? n : (int?)null;
                    if (pos < rtf.Length && rtf[pos] == ' ') pos++;
                    Palabra(palabra, param);
                }
                else if (c == '\'')
                {
                    byte b = byte.Parse(rtf.Substring(pos + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    pos += 3;
                    if (pendientes > 0) pendientes--;
                    else if (!saltar && !enColores) bytes.Add(b);
                }
                else
                {
                    pos++;
                    if (c == '*') saltar = true;
                    else if (c == '~') Texto('\u00A0');
                    else if (c == '_') Texto('\u2011');
                    else if (c == '\r' || c == '\n') { if (!saltar) Parrafo(true); }
                    else if (c != '-') Texto(c);
                }
            }

            private void Palabra(string palabra, int? param)
            {
                if (saltar) return;
                VaciaBytes();
                if (Destinos.Contains(palabra)) { saltar = true; return; }
                if (Simbolos.TryGetValue(palabra, out string simbolo)) { Escribe(simbolo); return; }
                bool activo = param != 0;
                switch (palabra)
                {
                    case "colortbl": enColores = true; break;
                    case "red": rojo = param ?? 0; hayComponentes = true; break;
                    case "green": verde = param ?? 0; hayComponentes = true; break;
                    case "blue": azul = param ?? 0; hayComponentes = true; break;
                    case "ansicpg":
                        try { codificacion = Encoding.GetEncoding(param ?? 1252); } catch (System.Exception) { }
                        break;
                    case "uc": uc = param ?? 1; break;
                    case "u":
                        Escribe(((char)((param ?? 0) < 0 ? param.Value + 65536 : param ?? 0)).ToString());
                        pendientes = uc;
                        break;
                    case "par": Parrafo(true); break;
                    case "line": AbreRun(); parrafo.Append("<br>"); break;
                    case "tab": AbreRun(); parrafo.Append("&emsp;"); break;
                    case "plain": actual = new Formato(); break;
                    case "b": actual.Negrita = activo; break;
                    case "i": actual.Cursiva = activo; break;
                    case "ul": actual.Subrayado = activo; break;
                    case "ulnone": actual.Subrayado = false; break;
                    case "fs": actual.Tamano = param ?? 24; break;
                    case "cf": actual.Color = param ?? 0; break;
                }
            }

            private void Texto(char c)
            {
                if (pendientes > 0) { pendientes--; return; }
                if (saltar) return;
                if (enColores)
                {
                    if (c == ';')
                    {
                        colores.Add(hayComponentes ? string.Format("#{0:x2}{1:x2}{2:x2}", rojo, verde, azul) : null);
                        rojo = verde = azul = 0;
                        hayComponentes = false;
                    }
                    return;
                }
                VaciaBytes();
                Escribe(c.ToString());
            }

            private void VaciaBytes()
            {
                if (bytes.Count == 0) return;
                string s = codificacion.GetString(bytes.ToArray());
                bytes.Clear();
                Escribe(s);
            }

            private void Escribe(string Texto)
            {
                AbreRun();
                parrafo.Append(Escapa(Texto));
            }

            private void AbreRun()
            {
                if (runAbierto && abierto.Equals(actual)) return;
                CierraRun();
                abierto = actual;
                runAbierto = true;
                if (actual.Negrita) parrafo.Append("<b>");
                if (actual.Cursiva) parrafo.Append("<i>");
                if (actual.Subrayado) parrafo.Append("<u>");
                string color = actual.Color > 0 && actual.Color < colores.Count ? colores[actual.Color] : null;
                spanAbierto = actual.Tamano > 0 || color != null;
                if (spanAbierto)
                    parrafo.Append("<span style=\"").Append(actual.Tamano > 0 ? "font-size:" + (actual.Tamano / 2m).ToString(CultureInfo.InvariantCulture) + "pt;" : string.Empty)
                        .Append(color != null ? "color:" + color + ";" : string.Empty).Append("\">");
            }

            private void CierraRun()
            {
                if (!runAbierto) return;
                if (spanAbierto) parrafo.Append("</span>");
                if (abierto.Subrayado) parrafo.Append("</u>");
                if (abierto.Cursiva) parrafo.Append("</i>");
                if (abierto.Negrita) parrafo.Append("</b>");
                runAbierto = false;
            }

            /// <summary>Cierra el párrafo en curso; uno vacío solo se escribe si lo marca \par.</summary>
            private void Parrafo(bool Vacio)
            {
                VaciaBytes();
                CierraRun();
                if (parrafo.Length == 0 && !Vacio) return;
                html.Append("<p style=\"margin:0\">").Append(parrafo.Length == 0 ? "&nbsp;" : parrafo.ToString()).Append("</p>");
                parrafo.Clear();
            }
        }
    }
}
