/*
 * Unit tests for security helpers that need no server. ConfigMaquina reads an INI file through a
 * cache that is refreshed only by Recargar. ClaveSegura hashes PINs and rejects malformed stored
 * values. LimitadorIntentos keeps a per-name wait that grows with failures. ReglasPin gives the
 * reason a new PIN is refused, and LicenciaKey turns empty or unreadable keys into null. Only the
 * first test touches shared state, the machine config file, and it rewrites the default test
 * config in its finally block.
 */
using System;
using System.IO;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>La configuración de la máquina, los PIN y la key de licencia.</summary>
    public class SeguridadTests
    {
        [Fact]
        public void ConfigMaquina_LeeElIniYSinFicheroSeccionOClaveDaElDefecto()
        {
            try
            {
                // Covers spaces around key and value, an empty value that must come back as ""
                // rather than the default, a missing key, a missing section and a second section.
                File.WriteAllText(ConfigMaquina.Ruta, "[Base]\n Servidor = caja-1 \nVacia=\n[Verifactu]\nActivo=1\n");
                ConfigMaquina.Recargar();
                Assert.Equal("caja-1", ConfigMaquina.Leer("Base", "Servidor", "x"));
                Assert.Equal("", ConfigMaquina.Leer("Base", "Vacia", "x"));
                Assert.Equal("x", ConfigMaquina.Leer("Base", "Falta", "x"));
                Assert.Equal("x", ConfigMaquina.Leer("Api", "Servidor", "x"));
                Assert.Equal("1", ConfigMaquina.Leer("Verifactu", "Activo", "0"));

                File.WriteAllText(ConfigMaquina.Ruta, "[Base]\nServidor=caja-2\n");
                // The file has changed but Recargar has not run, so the cached value caja-1 is
                // still returned.
                Assert.Equal("caja-1", ConfigMaquina.Leer("Base", "Servidor", "x"));
                ConfigMaquina.Recargar();
                Assert.Equal("caja-2", ConfigMaquina.Leer("Base", "Servidor", "x"));

                File.Delete(ConfigMaquina.Ruta);
                ConfigMaquina.Recargar();
                // With no file at all, every read falls back to the default instead of failing.
                Assert.Equal("x", ConfigMaquina.Leer("Base", "Servidor", "x"));
            }
            finally
            {
                // Needed because the test deleted ConfigMaquina.Ruta, which other tests read.
                ConfigPrueba.Escribir();
            }
        }

        [Fact]
        public void ClaveSegura_ElPinVerificaContraSuHashYOtroNo()
        {
            string h1 = ClaveSegura.Hashear("1234");
            string h2 = ClaveSegura.Hashear("1234");
            // Two hashes of one PIN differ, so each call mixes in something varying, yet both
            // still verify.
            Assert.NotEqual(h1, h2);
            Assert.True(h1.Length <= 120, "no cabe en VENDEDORES.CLAVE_HASH: " + h1);
            Assert.True(ClaveSegura.EsHash(h1));
            Assert.True(ClaveSegura.Verificar("1234", h1));
            Assert.True(ClaveSegura.Verificar("1234", h2));
            Assert.False(ClaveSegura.Verificar("4321", h1));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1234")]
        [InlineData("PBKDF2$0$AAAAAAAAAAAAAAAAAAAAAA==$AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
        [InlineData("PBKDF2$1000$%%%$AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
        [InlineData("PBKDF2$1000$AAAAAAAAAAAAAAAAAAAAAA==$AAAA")]
        [InlineData("PBKDF2$1000$AAAAAAAAAAAAAAAAAAAAAA==")]
        public void ClaveSegura_LoQueNoEsUnHashNoVerificaNada(string guardado)
        {
            // Each case is either null, a plain PIN or a PBKDF2-prefixed value with one bad or
            // missing part. None may count as a hash, and Verificar must answer false.
            Assert.False(ClaveSegura.EsHash(guardado));
            Assert.False(ClaveSegura.Verificar("1234", guardado));
        }

        [Fact]
        public void LimitadorIntentos_LaEsperaCreceConLosFallosYUnAciertoLaBorra()
        {
            LimitadorIntentos l = new LimitadorIntentos();
            DateTime t = new DateTime(2025, 1, 1, 12, 0, 0);

            l.Registrar("ana", false, t);
            l.Registrar("ana", false, t);
            // Two failures cost nothing. The third starts a 5-second wait counted down from the
            // time given: 5 at t, 2 at t+3, 0 at t+5.
            Assert.Equal(0, l.SegundosDeEspera("ana", t));
            l.Registrar("ana", false, t);
            Assert.Equal(5, l.SegundosDeEspera("ana", t));
            Assert.Equal(2, l.SegundosDeEspera("ana", t.AddSeconds(3)));
            Assert.Equal(0, l.SegundosDeEspera("ana", t.AddSeconds(5)));
            l.Registrar("ana", false, t);
            // The fourth failure raises the wait to 10. The tenth, after six more, is at 300. The
            // count is kept per name, so luis is not affected.
            Assert.Equal(10, l.SegundosDeEspera("ana", t));
            for (int i = 0; i < 6; i++) l.Registrar("ana", false, t);
            Assert.Equal(300, l.SegundosDeEspera("ana", t));
            Assert.Equal(0, l.SegundosDeEspera("luis", t));

            // A success clears ana's record, so the next failure counts as a first failure again
            // and costs no wait.
            l.Registrar("ana", true, t);
            Assert.Equal(0, l.SegundosDeEspera("ana", t));
            l.Registrar("ana", false, t);
            Assert.Equal(0, l.SegundosDeEspera("ana", t));
        }

        [Theory]
        [InlineData("1234", "9999", "")]
        [InlineData("123", "9999", "de 4 a 8 números")]
        [InlineData("123456789", "9999", "de 4 a 8 números")]
        [InlineData("12a4", "9999", "de 4 a 8 números")]
        [InlineData(null, "9999", "de 4 a 8 números")]
        [InlineData("1234", "1234", "distinto del actual")]
        public void ReglasPin_Motivo(string nuevo, string actual, string motivo)
        {
            string m = ReglasPin.Motivo(nuevo, actual);
            // An empty expected reason means the PIN is accepted and Motivo returns "". Otherwise
            // the reason only has to contain the phrase. The cases require 4 to 8 digits, reject
            // null and require the new PIN to differ from the current one.
            if (motivo.Length == 0) Assert.Equal("", m);
            else Assert.Contains(motivo, m);
        }

        // Nunca se fabrica una key válida: solo se comprueba que lo vacío o ilegible se rechaza.
        [Theory]
        [InlineData(null)]
        [InlineData("esto no es una key")]
        public void LicenciaKey_RechazaUnaKeyVaciaOIlegible(string key)
        {
            Assert.Null(LicenciaKey.Parse(key));
        }
    }
}
