/*
 * Starts the till's API over an empty temporary APK folder once for the whole class and checks
 * what ComanderoLan reads from it. Before each test, config.ini is rewritten so the [Api] port
 * matches the running server. The info document is then fetched and parsed with a 3-second HTTP
 * timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>El API de la caja en marcha, con su carpeta de APK vacía.</summary>
    public sealed class ApiDeLaCaja : IDisposable
    {
        public readonly string CarpetaApk = Directory.CreateTempSubdirectory("dorritix_apk").FullName;
        public readonly ServidorPrueba Api;

        public ApiDeLaCaja()
        {
            Api = new ServidorPrueba("ISHostelApi", CarpetaApk);
        }

        public void Dispose()
        {
            Api.Dispose();
            // Runs after the server is disposed, and removes the folder recursively together with
            // any APK a test left in it.
            Directory.Delete(CarpetaApk, true);
        }
    }

    /// <summary>Lo que PComandero enseña: ComanderoLan contra el API de la caja en el puerto de [Api].</summary>
    public class ComanderoTests : IClassFixture<ApiDeLaCaja>
    {
        private readonly ApiDeLaCaja _api;

        public ComanderoTests(ApiDeLaCaja api)
        {
            _api = api;
            // xUnit builds a new instance for each test, so this rewrite also undoes the port
            // 70000 that SinApkSinApiOConPuertoMalo leaves in config.ini.
            ConfigPrueba.Escribir("[Api]\nPuerto=" + api.Api.Puerto + "\n");
        }

        // Como PComandero: 3 segundos de espera.
        private static HttpClient Http()
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        }

        private static InfoComandero LeerInfo()
        {
            using (HttpClient http = Http())
            {
                // .Result blocks until the GET finishes, so a timeout or refused connection fails
                // the test as an AggregateException.
                return ComanderoLan.Leer(http.GetStringAsync(ComanderoLan.UrlDeInfo(ComanderoLan.PuertoDelApi())).Result);
            }
        }

        [Fact]
        public void LeeLaDireccionLaApkYElQrDelComandero()
        {
            using (FileStream f = File.Create(Path.Combine(_api.CarpetaApk, "comandero-2.1.apk")))
            {
                // 3 × 1048576 bytes is expected back as "3,0 MB", so the size is shown in units of
                // 1048576 bytes with a comma decimal.
                f.SetLength(3 * 1048576);
            }

            InfoComandero info = LeerInfo();

            Assert.True(info.Correcto);
            Assert.True(info.HayRed);
            Assert.Equal(info.Ip + ":" + _api.Api.Puerto, info.Direccion);
            Assert.Equal("http://" + info.Direccion + "/comandero", info.Url);
            Assert.Equal("comandero-2.1.apk", info.ApkNombre);
            Assert.Equal("3,0 MB", info.ApkTamanyo);
            using (HttpClient http = Http())
            {
                Assert.NotEmpty(http.GetByteArrayAsync(ComanderoLan.UrlDelQr(ComanderoLan.PuertoDelApi(), 12)).Result);
            }
        }

        [Fact]
        public void SinApkSinApiOConPuertoMalo()
        {
            // The folder is shared by the whole class and test order is not fixed, so an APK left
            // by the other test is removed first.
            foreach (string apk in Directory.GetFiles(_api.CarpetaApk, "*.apk")) File.Delete(apk);
            InfoComandero sinApk = LeerInfo();
            Assert.True(sinApk.Correcto);
            Assert.False(sinApk.HayApkEnLaCaja);
            Assert.Equal("", sinApk.ApkTamanyo);

            // PComandero.Pedir da null si nadie contesta, y un API anterior no trae ni ip ni url.
            Assert.False(ComanderoLan.Leer(null).Correcto);
            Assert.False(ComanderoLan.Leer("{\"error\":\"no existe\"}").Correcto);

            ConfigPrueba.Escribir("[Api]\nPuerto=70000\n");
            // 70000 is above the 65535 TCP port limit, so PuertoDelApi falls back to 3000.
            Assert.Equal(3000, ComanderoLan.PuertoDelApi());
        }
    }
}
