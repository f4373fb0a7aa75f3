using System;
using System.Globalization;

namespace DorriTix
{
    /// <summary>
    /// Interpreta una cantidad de dinero escrita por una persona, a mano, en un cuadro
    /// de contar. No depende del entorno ni de la pantalla. Lo dudoso se rechaza.
    /// </summary>
    public static class ImporteParser
    {
        /// <summary>
        /// Interpreta lo que ha escrito una persona. Acepta `1.002,50`, `13,19`,
        /// `639.23`, `1 234,56`, `1.234.567` y `-45,50`. Devuelve false si el
        /// texto no es un dinero: letras, grupos de miles mal puestos (`1.2.50`), o un
        /// único separador seguido de tres cifras (`1,002`), que es ambiguo.
        /// </summary>
        public static bool TryParse(string texto, out decimal valor)
        {
            valor = 0;
            if (texto == null) return false;

            // Only ordinary spaces inside the text are removed, so "1 234,56" becomes "1234,56".
            // Tabs or other whitespace inside the text stay and fail the digit checks.
            string t = texto.Trim().Replace(" ", string.Empty);
            if (t.Length == 0) return false;

            bool negativo = false;
            // Only a leading minus is allowed. A lone "-" is rejected on the next line.
            if (t[0] == '-') { negativo = true; t = t.Substring(1); }
            if (t.Length == 0) return false;

            bool tieneComa = t.IndexOf(',') >= 0;
            bool tienePunto = t.IndexOf('.') >= 0;
            string norm;

            if (tieneComa && tienePunto)
            {
                // Los dos a la vez: manda el que va al final, y el que va antes es el de miles.
                int u = t.LastIndexOf(','), v = t.LastIndexOf('.');
                // Example: in "1.002,50" the last comma comes after the last point, so the comma
                // is the decimal mark: 1002.50.
                char dec = u > v ? ',' : '.', mil = dec == ',' ? '.' : ',';
                int corte = Math.Max(u, v);
                string entera = t.Substring(0, corte), dec2 = t.Substring(corte + 1);
                if (dec2.IndexOf(mil) >= 0) return false;   // separador de miles en la parte decimal: dudoso
                if (!SoloDigitos(dec2)) return false;
                if (!GruposValidos(entera, mil)) return false;
                norm = entera.Replace(mil.ToString(), string.Empty) + "." + dec2;
            }
            else if (tieneComa || tienePunto)
            {
                char sep = tieneComa ? ',' : '.';
                // Un solo tipo de separador: varios = separadores de miles; uno solo =
                // decimales, salvo que parezca un grupo de miles.
                int cuantos = 0;
                foreach (char c in t) if (c == sep) cuantos++;
                // With two or more of the same mark, all of them must be thousands marks:
                // "1.234.567" gives 1234567 and "1.2.50" fails.
                if (cuantos > 1)
                {
                    if (!GruposValidos(t, sep)) return false;
                    norm = t.Replace(sep.ToString(), string.Empty);
                }
                else
                {
                    int p = t.IndexOf(sep);
                    string delante = t.Substring(0, p), detras = t.Substring(p + 1);
                    // A lone "," or "." is rejected. ",5" is read as 0.5.
                    if (delante.Length == 0 && detras.Length == 0) return false;
                    if (!SoloDigitos(delante) || !SoloDigitos(detras)) return false;

                    // Si puede ser tanto miles como decimales es ambiguo: se rechaza.
                    if (delante != "0" && GruposValidos(t, sep)) return false;
                    norm = (delante.Length == 0 ? "0" : delante) + "." + detras;
                }
            }
            else
            {
                if (!SoloDigitos(t)) return false;
                norm = t;
            }

            if (negativo) norm = "-" + norm;
            // Parsing uses the invariant culture after normalising, so the result does not depend
            // on the machine's regional settings. A value outside the decimal range returns false.
            return decimal.TryParse(norm, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out valor);
        }

        // Grupos de miles: la parte delantera de una a tres cifras y las demás de tres
        // exactas.
        private static bool GruposValidos(string parte, char separador)
        {
            string[] g = parte.Split(separador);
            // Text with no separator is never a valid grouping. That is what lets "13,19" pass as
            // a decimal.
            if (g.Length < 2) return false;
            if (g[0].Length == 0 || g[0].Length > 3 || !SoloDigitos(g[0])) return false;
            for (int i = 1; i < g.Length; i++)
                if (g[i].Length != 3 || !SoloDigitos(g[i])) return false;
            return true;
        }

        private static bool SoloDigitos(string s)
        {
            // An empty string counts as digits, so ",5" and "5," pass here. Callers reject empty
            // parts where that matters.
            if (s.Length == 0) return true;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
