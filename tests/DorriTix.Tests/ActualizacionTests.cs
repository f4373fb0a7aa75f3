/*
 * Tests the update check and download against an HttpListener on loopback. The constructor finds a
 * free port, starts the listener and a background thread, and points actuURL at it. Dispose
 * restores the old URL, closes the listener and deletes the temp folder. Atender hands each
 * request to whatever _responder holds when it arrives, so a test must set _responder before
 * calling DescargaActualizacion.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>
    /// Las actualizaciones: la versión publicada y la descarga del instalador desde un servidor HTTP
    /// local (el ajuste de usuario actuURL apunta a él mientras dura cada prueba, sin guardarse).
    /// </summary>
    public class ActualizacionTests : IDisposable
    {
        private const string Fichero = "DorriTix-2.4.1.exe";

        /// <summary>
        /// Reaches the settings class by reflection through the assembly that holds ConfigMaquina.
        /// It takes the static Default instance, so changes here reach the object the program
        /// reads.
        /// </summary>
        private static readonly ApplicationSettingsBase Ajustes = (ApplicationSettingsBase)typeof(ConfigMaquina).Assembly
            .GetType("DorriTix.Properties.Settings").GetProperty("Default").GetValue(null);

        /// <summary>
        /// Read when the instance is built, before the constructor overwrites actuURL, so Dispose
        /// can put it back.
        /// </summary>
        private readonly string _actuUrlAntes = (string)Ajustes["actuURL"];
        private readonly HttpListener _servidor = new HttpListener();
        private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "actu_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by each test. If it throws, through a failed Assert or while still null, Atender
        /// aborts the response and the client sees a dropped connection.
        /// </summary>
        private Action<HttpListenerContext> _responder;

        public ActualizacionTests()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so
            // HttpListener can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            _servidor.Prefixes.Add(url);
            _servidor.Start();
            new Thread(Atender) { IsBackground = true }.Start();
            Ajustes["actuURL"] = url;
            Directory.CreateDirectory(_carpeta);
        }

        public void Dispose()
        {
            Ajustes["actuURL"] = _actuUrlAntes;
            // Closing makes the blocked GetContext throw, which ends the Atender loop through its
            // outer catch.
            _servidor.Close();
            Directory.Delete(_carpeta, true);
        }

        private void Atender()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = _servidor.GetContext();
                    try { _responder(ctx); }
                    catch (Exception) { ctx.Response.Abort(); }
                }
            }
            catch (Exception)
            {
                // el servidor se ha cerrado
            }
        }

        /// <summary>
        /// Only the first manifest is valid: the comment and blank lines are skipped, and the
        /// upper-case hash comes back lower-case. The others fail on a 32-character hash, a non-hex
        /// 'z', a path in the file name, a missing hash line, and a 404.
        /// </summary>
        [Theory]
        [InlineData("# publicado\n2.4.1\n\nDorriTix-2.4.1.exe\nE3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855\n", true)]
        [InlineData("2.4.1\nDorriTix-2.4.1.exe\ne3b0c44298fc1c149afbf4c8996fb924\n", false)]
        [InlineData("2.4.1\nDorriTix-2.4.1.exe\nz3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855\n", false)]
        [InlineData("2.4.1\n../DorriTix.exe\ne3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855\n", false)]
        [InlineData("2.4.1\nDorriTix-2.4.1.exe\n", false)]
        [InlineData(null, false)]
        public void LeerManifiesto_SoloValeConVersionFicheroYSha256(string manifiesto, bool vale)
        {
            _responder = ctx =>
            {
                Assert.Equal("/version.txt", ctx.Request.Url.AbsolutePath);
                if (manifiesto == null) ctx.Response.StatusCode = 404;
                else ctx.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(manifiesto));
                ctx.Response.Close();
            };

            string version, fichero, sha;
            Assert.Equal(vale, DescargaActualizacion.LeerManifiesto(out version, out fichero, out sha));
            if (vale)
            {
                Assert.Equal("2.4.1", version);
                Assert.Equal(Fichero, fichero);
                Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", sha);
            }
        }

        [Fact]
        public void Descargar_UnaDescargaCortadaSeReanudaDondeQuedo()
        {
            byte[] instalador = new byte[300000];
            new Random(7).NextBytes(instalador);
            long? pedidoDesde = null;

            // Primera vez: anuncia el fichero entero, manda 120000 bytes y corta la conexión.
            _responder = ctx =>
            {
                Assert.Equal("/" + Fichero, ctx.Request.Url.AbsolutePath);
                // Announces all 300000 bytes but sends 120000. It waits 200 ms so the flushed
                // bytes reach the client before the abort cuts the connection.
                ctx.Response.ContentLength64 = instalador.Length;
                ctx.Response.OutputStream.Write(instalador, 0, 120000);
                ctx.Response.OutputStream.Flush();
                Thread.Sleep(200);
                ctx.Response.Abort();
            };
            Assert.False(DescargaActualizacion.Descargar(Fichero, _carpeta));
            string parcial = Path.Combine(_carpeta, Fichero + ".parcial");
            long bajado = new FileInfo(parcial).Length;
            // The partial file holds some bytes but not the whole installer, and no final file
            // exists yet.
            Assert.InRange(bajado, 1, instalador.Length - 1);
            Assert.False(File.Exists(Path.Combine(_carpeta, Fichero)));

            // Segunda vez: pide el resto con Range y el servidor lo da con un 206.
            _responder = ctx =>
            {
                string rango = ctx.Request.Headers["Range"];
                // A header of "bytes=120000-" gives 120000.
                long desde = long.Parse(rango.Substring("bytes=".Length).TrimEnd('-'));
                pedidoDesde = desde;
                ctx.Response.StatusCode = 206;
                // For 120000 this is "bytes 120000-299999/300000", with a body of 180000 bytes.
                ctx.Response.AddHeader("Content-Range", "bytes " + desde + "-" + (instalador.Length - 1) + "/" + instalador.Length);
                ctx.Response.ContentLength64 = instalador.Length - desde;
                ctx.Response.OutputStream.Write(instalador, (int)desde, (int)(instalador.Length - desde));
                ctx.Response.Close();
            };
            Assert.True(DescargaActualizacion.Descargar(Fichero, _carpeta));
            // The resume offset equals the partial file's size, so the download went on instead of
            // starting over. The .parcial file is gone once complete.
            Assert.Equal(bajado, pedidoDesde);
            Assert.False(File.Exists(parcial));
            string descargado = Path.Combine(_carpeta, Fichero);
            Assert.Equal(instalador, File.ReadAllBytes(descargado));
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(instalador)), DescargaActualizacion.Sha256(descargado));
        }

        /// <summary>
        /// Parts compare as numbers, so 1.10 beats 1.9, and 1.2.1 beats 1.2. A leading v or a -beta
        /// suffix still compares. 1.2 is not greater than 1.2.0, and a null remote version is never
        /// greater.
        /// </summary>
        [Theory]
        [InlineData("1.10", "1.9", true)]
        [InlineData("1.2.1", "1.2", true)]
        [InlineData("v2.0", "1.9.9", true)]
        [InlineData("2.4.1-beta", "2.4.0", true)]
        [InlineData("1.9", "1.10", false)]
        [InlineData("1.2", "1.2.0", false)]
        [InlineData(null, "1.0", false)]
        public void VersionComparador_EsMayor(string remota, string local, bool mayor)
        {
            Assert.Equal(mayor, VersionComparador.EsMayor(remota, local));
        }
    }
}
