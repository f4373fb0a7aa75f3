using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;

namespace DorriTix
{
    /// <summary>
    /// Descarga de las actualizaciones publicadas en la dirección del ajuste de usuario actuURL.
    ///
    ///   &lt;actuURL&gt;/version.txt (el manifiesto), tres líneas de texto:
    ///     1) la versión publicada           p. ej. 2.4.1
    ///     2) el fichero del instalador      p. ej. DorriTix-2.4.1.exe (en la misma dirección)
    ///     3) su SHA-256 en hexadecimal
    ///   Las líneas vacías y las que empiezan por '#' no cuentan.
    ///
    /// El instalador se baja a "&lt;fichero&gt;.parcial" y solo al completarse toma su nombre;
    /// si la descarga se corta, el siguiente arranque la reanuda (HTTP Range) donde quedó.
    /// </summary>
    public static class DescargaActualizacion
    {
        private const string NombreManifiesto = "version.txt";
        private const string SufijoParcial = ".parcial";
        private static readonly TimeSpan EsperaRespuesta = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan EsperaLectura = TimeSpan.FromSeconds(60);
        private static readonly HttpClient _cliente = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>Lee el manifiesto publicado. false si no hay dirección, no responde o no es válido.</summary>
        public static bool LeerManifiesto(out string version, out string fichero, out string sha256)
        {
            version = "";
            fichero = "";
            sha256 = "";
            if (UrlBase().Length == 0)
            {
                ActuLog.Escribir("sin dirección de actualizaciones (ajuste actuURL)");
                return false;
            }
            try
            {
                string texto;
                using (CancellationTokenSource cts = new CancellationTokenSource(EsperaRespuesta))
                using (HttpResponseMessage resp = _cliente.GetAsync(Url(NombreManifiesto), cts.Token).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        ActuLog.Escribir("manifiesto: HTTP " + (int)resp.StatusCode);
                        return false;
                    }
                    texto = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
                }

                List<string> lineas = new List<string>();
                foreach (string l in texto.Split('\n'))
                {
                    string t = l.Trim();
                    if (t.Length > 0 && t[0] != '#')
                        lineas.Add(t);
                }
                if (lineas.Count < 3 || !EsNombreFichero(lineas[1]) || !EsSha256(lineas[2]))
                {
                    ActuLog.Escribir("manifiesto no válido: se esperan versión, fichero y sha256");
                    return false;
                }
                version = lineas[0];
                fichero = lineas[1];
                sha256 = lineas[2].ToLowerInvariant();
                return true;
            }
            catch (Exception ex)
            {
                ActuLog.Excepcion("leyendo el manifiesto " + NombreManifiesto, ex);
                return false;
            }
        }

        /// <summary>
        /// Baja 'fichero' a 'dirDestino', reanudando lo que hubiese de un intento anterior.
        /// true si el fichero queda completo en dirDestino; false si la descarga queda a medias.
        /// </summary>
        public static bool Descargar(string fichero, string dirDestino)
        {
            string destino = Path.Combine(dirDestino, fichero);
            string parcial = destino + SufijoParcial;
            try
            {
                long yaBajado = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, Url(fichero));
                if (yaBajado > 0)
                    req.Headers.Range = new RangeHeaderValue(yaBajado, null);

                using (req)
                using (CancellationTokenSource ctsCabecera = new CancellationTokenSource(EsperaRespuesta))
                using (HttpResponseMessage resp = _cliente.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ctsCabecera.Token).GetAwaiter().GetResult())
                {
                    ctsCabecera.CancelAfter(Timeout.Infinite);

                    // El servidor no tiene más bytes a partir de lo ya bajado: estaba completo.
                    if (yaBajado > 0 && resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        return Completar(parcial, destino);
                    if (!resp.IsSuccessStatusCode)
                    {
                        ActuLog.Escribir("descarga de " + fichero + ": HTTP " + (int)resp.StatusCode);
                        return false;
                    }

                    // 206 continúa el parcial; 200 trae el fichero entero y se empieza de cero.
                    bool reanuda = resp.StatusCode == HttpStatusCode.PartialContent;
                    if (reanuda)
                    {
                        ContentRangeHeaderValue rango = resp.Content.Headers.ContentRange;
                        if (rango == null || rango.From != yaBajado)
                        {
                            ActuLog.Escribir("descarga de " + fichero + ": el servidor no continúa donde se quedó; se empezará de cero");
                            File.Delete(parcial);
                            return false;
                        }
                        ActuLog.Escribir("se reanuda la descarga de " + fichero + " desde el byte " + yaBajado);
                    }

                    long? esperados = resp.Content.Headers.ContentLength;
                    long recibidos = 0;
                    using (Stream origen = resp.Content.ReadAsStream())
                    using (FileStream fs = new FileStream(parcial, reanuda ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[81920];
                        while (true)
                        {
                            int n;
                            using (CancellationTokenSource ctsLectura = new CancellationTokenSource(EsperaLectura))
                                n = origen.ReadAsync(buffer, 0, buffer.Length, ctsLectura.Token).GetAwaiter().GetResult();
                            if (n == 0)
                                break;
                            fs.Write(buffer, 0, n);
                            recibidos += n;
                        }
                    }
                    if (esperados.HasValue && recibidos != esperados.Value)
                    {
                        ActuLog.Escribir("descarga de " + fichero + " cortada: " + recibidos + " de " + esperados.Value + " bytes");
                        return false;
                    }
                    return Completar(parcial, destino);
                }
            }
            catch (Exception ex)
            {
                // Lo bajado se queda en el .parcial para reanudarlo la próxima vez.
                ActuLog.Excepcion("descargando " + fichero, ex);
                return false;
            }
        }

        /// <summary>SHA-256 del fichero, en hexadecimal (minúsculas).</summary>
        public static string Sha256(string ruta)
        {
            using (FileStream fs = File.OpenRead(ruta))
                return Convert.ToHexStringLower(SHA256.HashData(fs));
        }

        private static bool Completar(string parcial, string destino)
        {
            File.Move(parcial, destino, true);
            return true;
        }

        private static string UrlBase()
        {
            return (Properties.Settings.Default.actuURL ?? "").Trim().TrimEnd('/');
        }

        private static string Url(string nombre)
        {
            return UrlBase() + "/" + Uri.EscapeDataString(nombre);
        }

        // Un nombre de fichero sin rutas: letras, cifras, '.', '-' y '_', sin empezar por '.'.
        private static bool EsNombreFichero(string s)
        {
            if (s.Length == 0 || s[0] == '.')
                return false;
            foreach (char c in s)
                if (!char.IsAsciiLetterOrDigit(c) && c != '.' && c != '-' && c != '_')
                    return false;
            return true;
        }

        private static bool EsSha256(string s)
        {
            if (s.Length != 64)
                return false;
            foreach (char c in s)
                if (!char.IsAsciiHexDigit(c))
                    return false;
            return true;
        }
    }
}
