using System;

namespace DorriTix
{
    /// <summary>
    /// Compara versiones con puntos ("1.10.2") número a número: 1.10 es mayor que 1.9,
    /// y lo que falta cuenta como 0 (1.2 = 1.2.0).
    /// </summary>
    public static class VersionComparador
    {
        /// <summary>true si 'remota' es una versión más nueva que 'local'.</summary>
        public static bool EsMayor(string remota, string local)
        {
            string[] r = Partes(remota);
            string[] l = Partes(local);
            for (int i = 0; i < Math.Max(r.Length, l.Length); i++)
            {
                long a = Numero(r, i);
                long b = Numero(l, i);
                if (a != b)
                    return a > b;
            }
            return false;
        }

        private static string[] Partes(string version)
        {
            return (version ?? "").Trim().TrimStart('v', 'V').Split('.');
        }

        // Las cifras con que empieza la parte; sin cifras, 0.
        private static long Numero(string[] partes, int i)
        {
            if (i >= partes.Length)
                return 0;
            string p = partes[i].Trim();
            int n = 0;
            while (n < p.Length && n < 18 && char.IsAsciiDigit(p[n]))
                n++;
            return n == 0 ? 0 : long.Parse(p.Substring(0, n));
        }
    }
}
