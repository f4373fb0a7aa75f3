using System;
using System.Security.Cryptography;
using System.Text;

namespace DorriTix
{
    /// <summary>
    /// Hash con sal de los PIN de VENDEDORES.CLAVE_HASH (VARCHAR(120)):
    ///   PBKDF2$iteraciones$sal(base64)$hash(base64)    (PBKDF2-SHA256, unos 83 caracteres)
    /// El prefijo distingue un hash de un PIN en claro de instalaciones anteriores.
    /// </summary>
    public static class ClaveSegura
    {
        private const string Prefijo = "PBKDF2$";
        private const int Iteraciones = 100000;
        private const int BytesSal = 16;
        private const int BytesHash = 32;

        /// <summary>true si el texto es un hash de esta clase (y no un PIN en claro).</summary>
        public static bool EsHash(string texto)
        {
            int iter;
            byte[] sal, hash;
            return Partes(texto, out iter, out sal, out hash);
        }

        /// <summary>Hash nuevo del PIN, con una sal aleatoria: dos hashes del mismo PIN no coinciden.</summary>
        public static string Hashear(string pin)
        {
            byte[] sal = RandomNumberGenerator.GetBytes(BytesSal);
            byte[] hash = Derivar(pin, sal, Iteraciones);
            return Prefijo + Iteraciones + "$" + Convert.ToBase64String(sal) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>true si el PIN corresponde al hash guardado.</summary>
        public static bool Verificar(string pin, string hash)
        {
            int iter;
            byte[] sal, esperado;
            if (!Partes(hash, out iter, out sal, out esperado))
                return false;
            return CryptographicOperations.FixedTimeEquals(Derivar(pin, sal, iter), esperado);
        }

        private static byte[] Derivar(string pin, byte[] sal, int iteraciones)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin ?? ""), sal, iteraciones,
                HashAlgorithmName.SHA256, BytesHash);
        }

        private static bool Partes(string texto, out int iter, out byte[] sal, out byte[] hash)
        {
            iter = 0;
            sal = null;
            hash = null;
            if (string.IsNullOrEmpty(texto) || !texto.StartsWith(Prefijo, StringComparison.Ordinal))
                return false;
            string[] p = texto.Substring(Prefijo.Length).Split('$');
            if (p.Length != 3 || !int.TryParse(p[0], out iter) || iter <= 0)
                return false;
            try
            {
                sal = Convert.FromBase64String(p[1]);
                hash = Convert.FromBase64String(p[2]);
            }
            catch (FormatException)
            {
                return false;
            }
            return sal.Length > 0 && hash.Length == BytesHash;
        }
    }
}
