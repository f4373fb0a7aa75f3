using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DorriTix
{
    /// <summary>
    /// Identificación de este equipo ante el servidor de licencias ("machine").
    /// La huella es estable: no cambia al añadir o quitar tarjetas de red, como le pasaba
    /// a la MAC de la primera tarjeta (la huella antigua, que se sigue aceptando).
    /// </summary>
    public static class HuellaEquipo
    {
        private static string _huella;

        /// <summary>
        /// Huella de este equipo: 20 caracteres hexadecimales del SHA-256 del MachineGuid de
        /// Windows (o, si no se puede leer, del nombre del equipo).
        /// </summary>
        public static string Calcular()
        {
            if (_huella != null)
                return _huella;
            string origen = MachineGuid();
            if (origen.Length == 0)
                origen = Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("DorriTix|" + origen.Trim().ToUpperInvariant()));
            _huella = Convert.ToHexString(hash, 0, 10);
            return _huella;
        }

        /// <summary>MAC de la primera tarjeta de red: la huella con la que se daban de alta los equipos antes.</summary>
        public static string MacLegacy()
        {
            return new ClassLicenciaAPI().GetMACAddress();
        }

        /// <summary>true si el valor es la huella de este equipo o su MAC antigua.</summary>
        public static bool EsEsteEquipo(string macOHuella)
        {
            string valor = Normalizar(macOHuella);
            if (valor.Length == 0)
                return false;
            return valor == Normalizar(Calcular()) || valor == Normalizar(MacLegacy());
        }

        // Sin separadores ni diferencias de mayúsculas: "aa-bb-cc..." vale como "AABBCC...".
        private static string Normalizar(string s)
        {
            return (s ?? "").Trim().Replace("-", "").Replace(":", "").ToUpperInvariant();
        }

        private static string MachineGuid()
        {
            try
            {
                using (RegistryKey raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    object v = k == null ? null : k.GetValue("MachineGuid");
                    return v == null ? "" : v.ToString();
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("leyendo el MachineGuid para la huella del equipo", ex);
                return "";
            }
        }
    }
}
