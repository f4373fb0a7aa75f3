using System;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>La API de reservas en marcha para un local con su API-key.</summary>
    public sealed class ApiReservas : IDisposable
    {
        /// <summary>
        /// The key the server accepts; the key=value pairs below are what ProbarConexion must
        /// return.
        /// </summary>
        public const string Clave = "CLAVE-PRUEBA";

        /// <summary>
        /// One server shared by every test in the class through IClassFixture, disposed after the
        /// last one.
        /// </summary>
        public readonly ServidorPrueba Api = new ServidorPrueba("ReservasApi", Clave, "local_id=7", "negocio_id=3",
            "negocio=Grupo Dorri", "nombre=Terraza", "aforo=40", "horaini=12:30:00", "horafin=23:45:00");

        public void Dispose()
        {
            Api.Dispose();
        }
    }

    /// <summary>
    /// El "Probar" de WConfigReservas: ClassReservasAPI.ProbarConexion con la URL y la clave escritas.
    /// La sincronización (SincronizarReservas, GetReservasSync) lee la URL, la clave y el local de
    /// ParametersClass, que aquí no puede cargarse: no se prueba aquí.
    /// </summary>
    public class ReservasTests : IClassFixture<ApiReservas>
    {
        private readonly ApiReservas _r;

        public ReservasTests(ApiReservas r)
        {
            _r = r;
        }

        [Fact]
        public void ProbarConexionDaElLocalDeLaClave()
        {
            // The trailing slash must not matter: the next test passes the URL without it.
            ClassReservasAPI.clsConexion c = new ClassReservasAPI().ProbarConexion(_r.Api.Url + "/", ApiReservas.Clave);

            Assert.True(c.Ok, c.Mensaje);
            Assert.Equal(7, c.LocalId);
            Assert.Equal(3, c.NegocioId);
            Assert.Equal("Grupo Dorri", c.Negocio);
            Assert.Equal("Terraza", c.Local);
            Assert.Equal(40, c.Aforo);
            // Seconds are dropped and the times are joined with an en dash.
            Assert.Equal("12:30–23:45", c.Horario);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", c.HoraServidor);
        }

        [Fact]
        public void UnaClaveMalaOVaciaNoConecta()
        {
            ClassReservasAPI api = new ClassReservasAPI();

            // A wrong key reads as a connection failure, while a key of only spaces counts as
            // missing and gets its own message.
            ClassReservasAPI.clsConexion mala = api.ProbarConexion(_r.Api.Url, "OTRA");
            Assert.False(mala.Ok);
            Assert.StartsWith("No se pudo conectar", mala.Mensaje);

            ClassReservasAPI.clsConexion vacia = api.ProbarConexion(_r.Api.Url, " ");
            Assert.False(vacia.Ok);
            Assert.Equal("Falta la API-key del local.", vacia.Mensaje);
        }
    }
}
