using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DorriTix
{
    /// <summary>
    /// Lo que el API de la caja contesta en GET /comandero/info: la direccion en la
    /// red local y la APK del comandero que tiene disponible.
    /// </summary>
    public class InfoComandero
    {
        public bool Correcto;
        public string Ip = "";
        public string Url = "";
        public int Puerto;
        public string ApkNombre = "";
        public long ApkBytes;

        /// <summary>
        /// Only a non-empty Ip counts as a network address; a port without an Ip gives none.
        /// </summary>
        public bool HayRed => !string.IsNullOrEmpty(Ip);
        public bool HayApkEnLaCaja => !string.IsNullOrEmpty(ApkNombre);
        /// <summary>
        /// The Ip followed by ":" and the port in invariant digits, e.g. port 3000 adds ":3000".
        /// Without an Ip this is empty, whatever Puerto holds.
        /// </summary>
        public string Direccion => HayRed ? Ip + ":" + Puerto.ToString(CultureInfo.InvariantCulture) : "";
        public string ApkTamanyo => ComanderoLan.ComoMegas(ApkBytes);
    }

    public static class ComanderoLan
    {
        /// <summary>
        /// El puerto del API, tal como esta en la configuracion de la maquina.
        /// </summary>
        public static int PuertoDelApi() => PuertoDelApi(ConfigMaquina.Leer("Api", "Puerto", ""));

        /// <summary>
        /// El puerto configurado si es valido; si no, 3000.
        /// </summary>
        public static int PuertoDelApi(string configurado)
        {
            int n;
            // Spaces around the number are accepted. Null, blank, non-numeric, 0, negative or
            // above 65535 all fall back to 3000.
            if (configurado != null
                && int.TryParse(configurado.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                && n > 0 && n <= 65535) return n;
            return 3000;
        }

        private static string Base(int puerto) =>
            "http://127.0.0.1:" + puerto.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Las direcciones locales del API para la informacion y el QR del comandero.
        /// </summary>
        public static string UrlDeInfo(int puerto) => Base(puerto) + "/comandero/info";
        public static string UrlDelQr(int puerto, int escala) =>
            Base(puerto) + "/comandero/qr.png?escala=" + escala.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Lee la respuesta de /comandero/info. Si falta o no se entiende, devuelve
        /// una informacion vacia con Correcto a false.
        /// </summary>
        public static InfoComandero Leer(string json)
        {
            InfoComandero info = new InfoComandero();
            if (string.IsNullOrWhiteSpace(json)) return info;
            try
            {
                JObject o = JObject.Parse(json);
                // A body with neither "ip" nor "url" is not taken as an answer, so Correcto stays
                // false.
                if (o["ip"] == null && o["url"] == null) return info;
                info.Ip = Texto(o["ip"]);
                info.Url = Texto(o["url"]);
                // A missing or null "puerto" reads as 0. A value that can't be cast throws into
                // the catch, and any fields set before that keep their values.
                info.Puerto = o["puerto"] == null || o["puerto"].Type == JTokenType.Null
                    ? 0 : (int)o["puerto"];

                JToken apk = o["apk"];
                if (apk != null && apk.Type != JTokenType.Null)
                {
                    info.ApkNombre = Texto(apk["nombre"]);
                    info.ApkBytes = apk["bytes"] == null || apk["bytes"].Type == JTokenType.Null
                        ? 0 : (long)apk["bytes"];
                }
                // Correcto is set last, so any exception above leaves it false.
                info.Correcto = true;
            }
            catch (Exception) { }
            return info;
        }

        private static string Texto(JToken t) =>
            t == null || t.Type == JTokenType.Null ? "" : (t.ToString() ?? "").Trim();

        // El tamanyo en megas con un decimal y coma decimal.
        public static string ComoMegas(long bytes)
        {
            // Zero or negative sizes give empty text, not "0,0 MB".
            if (bytes <= 0) return "";
            // Formatted invariant and then the dot is swapped, so the comma doesn't depend on the
            // machine culture. Example: 5242880 bytes / 1048576 = 5.0, giving "5,0 MB".
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)
                .Replace('.', ',') + " MB";
        }
    }
}
