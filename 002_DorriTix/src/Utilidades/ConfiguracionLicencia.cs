namespace DorriTix
{
    /// <summary>
    /// Dónde está el servidor de licencias y cómo se aplica la comprobación.
    /// La dirección es el ajuste de usuario licenciaURL (p. ej. https://licencias.ejemplo.com);
    /// las llamadas le añaden "/api/...".
    /// </summary>
    public static class ConfiguracionLicencia
    {
        /// <summary>Dirección base del servidor de licencias, sin '/' final ("" si no está configurada).</summary>
        public static string LeerUrl()
        {
            return (Properties.Settings.Default.licenciaURL ?? "").Trim().TrimEnd('/');
        }

        /// <summary>
        /// Siempre false: la licencia se comprueba en modo estricto; sin licencia válida no se entra.
        /// </summary>
        public static bool LeerModoSuave()
        {
            return false;
        }

        /// <summary>Aviso para el log si falta la dirección del servidor; "" si está.</summary>
        public static string AvisoConfig
        {
            get
            {
                return LeerUrl().Length == 0
                    ? "AVISO: falta la dirección del servidor de licencias (ajuste licenciaURL): la licencia no se podrá verificar."
                    : "";
            }
        }
    }
}
