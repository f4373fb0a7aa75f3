using System;
using System.Globalization;

namespace DorriTix
{
    /// <summary>
    /// Una KEY de licencia cifrada con SQLClassFB.Crypt.
    ///
    /// Descifrada son 8 campos separados por ';' en este orden:
    ///
    ///   empresa ; mac ; desde ; hasta ; nro_maq ; tipo ; app ; version
    ///
    /// Los textos (mac, empresa, app, versión) se comparan sin distinguir mayúsculas.
    /// </summary>
    public class LicenciaKey
    {
        public string Empresa { get; private set; }
        public string Mac { get; private set; }
        public DateTime Desde { get; private set; }
        public DateTime Hasta { get; private set; }
        public string NroMach { get; private set; }
        public string Tipo { get; private set; }
        public string App { get; private set; }
        public string Version { get; private set; }

        /// <summary>Todo lo que no sea tipo=FULL cuenta como demo.</summary>
        public bool EsDemo { get { return !string.Equals(Tipo, "FULL", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Margen de un día para una «fecha desde» posterior al día de hoy.
        /// </summary>
        private const int DiasMargenInicio = 1;

        private const string ClaveCifrado = "CLAVE_CIFRADO_PLACEHOLDER";

        /// <summary>
        /// Parsea la key cifrada. Null si está vacía o no se deja descifrar (key corrupta
        /// o emitida con otra clave): hay que pedir una nueva.
        /// </summary>
        public static LicenciaKey Parse(string keyCifrada)
        {
            // Null or empty input returns null without logging, unlike a decryption failure.
            if (string.IsNullOrEmpty(keyCifrada)) return null;
            try
            {
                string claro = new SQLClassFB().Decrypt(keyCifrada, ClaveCifrado);
                string[] p = claro.Split(';');
                // Fields beyond the eighth are ignored; fewer than eight makes the key unreadable.
                if (p.Length < 8)
                {
                    LicenciaLog.Escribir("Key con formato inesperado (" + p.Length + " campos)");
                    return null;
                }
                DateTime desde, hasta;
                // A bad date in either field rejects the whole key without writing to the log.
                if (!TryFecha(p[2], out desde) || !TryFecha(p[3], out hasta)) return null;
                return new LicenciaKey
                {
                    Empresa = (p[0] ?? "").Trim(),
                    Mac = (p[1] ?? "").Trim(),
                    Desde = desde,
                    Hasta = hasta,
                    NroMach = (p[4] ?? "").Trim(),
                    Tipo = (p[5] ?? "").Trim(),
                    App = (p[6] ?? "").Trim(),
                    Version = (p[7] ?? "").Trim()
                };
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("descifrando la key", ex);
                return null;
            }
        }

        /// <summary>
        /// Fechas en la forma año/mes/día, con o sin ceros a la izquierda en mes y día.
        /// </summary>
        private static bool TryFecha(string s, out DateTime f)
        {
            // Single-digit and zero-padded month and day are accepted in any mix. The year must
            // have four digits. Under the invariant culture, '/' matches a literal slash.
            return DateTime.TryParseExact((s ?? "").Trim(), new[] { "yyyy/M/d", "yyyy/MM/dd", "yyyy/M/dd", "yyyy/MM/d" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out f);
        }

        /// <summary>
        /// Aplica los chequeos locales a la key.
        /// diasRestantes = Hasta − hoy (negativo si está caducada).
        /// </summary>
        public EstadoLicencia Validar(string macEquipo, string empresa, string app, string version,
            int diasGracia, out int diasRestantes)
        {
            DateTime hoy = DateTime.Now.Date;
            // Both sides are at midnight, so this counts whole days: Hasta five days ago gives -5,
            // and Hasta today gives 0.
            diasRestantes = (int)(Hasta.Date - hoy).TotalDays;

            // La mac vale si coincide con la indicada o si la huella corresponde a este equipo.
            if (!Igual(Mac, macEquipo) && !HuellaEquipo.EsEsteEquipo(Mac)) return EstadoLicencia.MacDistinta;
            if (!Igual(Empresa, empresa)) return EstadoLicencia.EmpresaDistinta;
            if (!Igual(this.App, app)) return EstadoLicencia.AppDistinta;
            if (!Igual(Version, version)) return EstadoLicencia.VersionDistinta;
            // A start date up to one day ahead is accepted: Desde tomorrow passes, while Desde in
            // two days gives AunNoVigente.
            if (Desde.Date > hoy.AddDays(DiasMargenInicio)) return EstadoLicencia.AunNoVigente;
            // Hasta itself is the last valid day.
            if (Hasta.Date >= hoy) return EstadoLicencia.Valida;
            // Grace counts days past Hasta, inclusive. With diasGracia 3, three days late is
            // EnGracia and four is Caducada. With 0, any past date is Caducada.
            return (hoy - Hasta.Date).TotalDays <= diasGracia ? EstadoLicencia.EnGracia : EstadoLicencia.Caducada;
        }

        private static bool Igual(string a, string b)
        {
            // Null counts as empty and surrounding spaces are ignored, so null matches a blank
            // value.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Texto corto del estado, para los mensajes al usuario.</summary>
        public static string Describir(EstadoLicencia e)
        {
            switch (e)
            {
                case EstadoLicencia.Valida:             return "vigente";
                case EstadoLicencia.EnGracia:           return "caducada, dentro del periodo de gracia";
                case EstadoLicencia.Caducada:           return "caducada";
                case EstadoLicencia.AunNoVigente:       return "aún no vigente";
                case EstadoLicencia.MacDistinta:        return "emitida para otro equipo";
                case EstadoLicencia.EmpresaDistinta:    return "emitida para otra empresa";
                case EstadoLicencia.AppDistinta:        return "emitida para otra aplicación";
                case EstadoLicencia.VersionDistinta:    return "emitida para otra versión";
                // Any state not listed here, including values added later, is shown as "ilegible".
                default:                                return "ilegible";
            }
        }
    }
}
