/*
 * xUnit tests that drive the sale-sealing client against a local test server standing in for the
 * Verifactu module, then check what gets printed and reprinted. The class fixture starts one
 * server and points the static VerifactuClient.Base at it. Every test in the class shares that
 * server and that Base, so any test that points Base elsewhere puts it back in a finally block.
 * Each test gets a fresh sale from NuevaVenta, then seals, cancels or queries it, and feeds the
 * query result to ReglasReimpresion.Decidir.
 */
using System;
using System.Data;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>El módulo Verifactu en marcha, con VerifactuCliente apuntando a él.</summary>
    public sealed class ModuloVerifactu : IDisposable
    {
        public readonly ServidorPrueba Modulo = new ServidorPrueba("VerifactuModulo", "B12345678");
        /// <summary>
        /// Field initializers run before the constructor body, so this captures Base before the
        /// constructor overwrites it, and Dispose can restore it.
        /// </summary>
        private readonly string _baseAntes = VerifactuCliente.Base;
        /// <summary>
        /// This counter belongs to the single fixture instance that the class shares, so each sale
        /// built during a test run of this class gets its own number.
        /// </summary>
        private int _ultimo;

        public ModuloVerifactu()
        {
            // Lo que hace VerifactuTPV.AsegurarDireccion con [Verifactu] Servidor y Puerto.
            VerifactuCliente.Base = Modulo.Url;
        }

        /// <summary>El registro de una venta nueva de 12,10 al 10 %, como lo arma VerifactuTPV.</summary>
        public VerifactuRegistro NuevaVenta()
        {
            var lineas = new DataTable();
            lineas.Columns.Add("SUB_TOTAL", typeof(decimal));
            lineas.Columns.Add("TIPOIVA", typeof(decimal));
            // There is one line with a 12.10 subtotal at type 10. This matches the 12.10 total
            // passed to Construir, which the QR test expects to see as importe=12.10.
            lineas.Rows.Add(12.10m, 10m);
            // Because this is a pre-increment, the first call registers number 1, the next number
            // 2, and so on.
            string numero = VerifactuPolitica.NumeroRegistrado("PRU", TipoDocumento.Venta, ++_ultimo);
            return VerifactuVenta.Construir(lineas, 12.10m, "PRU", numero, DateTime.Today, "Bar de Prueba");
        }

        public void Dispose()
        {
            // Base is restored before the server is disposed, so Base is never left pointing at a
            // server that has stopped.
            VerifactuCliente.Base = _baseAntes;
            Modulo.Dispose();
        }
    }

    /// <summary>
    /// Sellado, anulación y reimpresión contra el módulo por las piezas que VerifactuTPV junta
    /// (VerifactuVenta, VerifactuCliente, VerifactuPolitica, ReglasReimpresion), y VerifactuTPV
    /// mismo con una venta de la base de pruebas.
    /// </summary>
    public class VerifactuTests : IClassFixture<ModuloVerifactu>
    {
        private readonly ModuloVerifactu _m;

        public VerifactuTests(ModuloVerifactu m)
        {
            _m = m;
        }

        /// <summary>
        /// This queries the module for the sale's current record by series and number, and turns
        /// the result into a reprint decision.
        /// </summary>
        private static ReglasReimpresion.QueImprimir Reimprimir(VerifactuRegistro v)
        {
            return ReglasReimpresion.Decidir(VerifactuCliente.Consultar(v.Serie, v.Numero), true);
        }

        [Fact]
        public void SellarUnaVentaDevuelveHuellaYQr()
        {
            VerifactuRegistro v = _m.NuevaVenta();

            VerifactuRespuesta r = VerifactuCliente.Sellar(v);

            Assert.True(r.Sellado, r.Error);
            // The hash must be exactly 64 uppercase hexadecimal characters.
            Assert.Matches("^[0-9A-F]{64}$", r.Huella);
            Assert.False(r.YaEstaba);
            Assert.True(r.ImprimirQr);
            Assert.StartsWith("data:image/png;base64,", r.QrPng);
            // The trailing & makes the match cover the whole numserie parameter, not just a prefix
            // of a longer value.
            Assert.Contains("numserie=" + Uri.EscapeDataString(v.Numero) + "&", r.UrlQr);
            Assert.Contains("importe=12.10", r.UrlQr);
            Assert.True(VerifactuPolitica.SePuedeImprimir(true, VerifactuCliente.Modo(), r));
        }

        [Fact]
        public void ReimprimirUnaVentaSelladaLlevaSuQr()
        {
            VerifactuRegistro v = _m.NuevaVenta();
            string huella = VerifactuCliente.Sellar(v).Huella;

            VerifactuConsulta c = VerifactuCliente.Consultar(v.Serie, v.Numero);
            ReglasReimpresion.QueImprimir que = ReglasReimpresion.Decidir(c, true);

            Assert.Equal(ReglasReimpresion.Estado.Vigente, que.Estado);
            Assert.True(que.ConQr);
            Assert.Equal(huella, c.Registro.Huella);
        }

        [Fact]
        public void AnularUnaVentaSelladaYSuCopiaSaleAnulada()
        {
            VerifactuRegistro v = _m.NuevaVenta();
            VerifactuCliente.Sellar(v);

            // The sale's original date is passed along with series and number to cancel it.
            VerifactuRespuesta a = VerifactuCliente.Anular(v.Serie, v.Numero, v.Fecha);

            Assert.True(a.Sellado, a.Error);
            Assert.Equal("anulacion", a.Tipo);
            ReglasReimpresion.QueImprimir que = Reimprimir(v);
            Assert.Equal(ReglasReimpresion.Estado.Anulada, que.Estado);
            Assert.Equal(ReglasReimpresion.SelloAnulada, que.Sello);
            Assert.False(que.ConQr);
        }

        [Fact]
        public void UnaVentaNuncaSelladaSeAnulaSinRegistroYSuCopiaSaleSinQr()
        {
            VerifactuRegistro v = _m.NuevaVenta();

            // There is no Sellar call before this. The cancellation is expected to fail with an
            // error that NuncaSeSello recognises.
            VerifactuRespuesta a = VerifactuCliente.Anular(v.Serie, v.Numero, v.Fecha);

            Assert.False(a.Sellado);
            Assert.True(VerifactuPolitica.NuncaSeSello(a.Error), a.Error);
            ReglasReimpresion.QueImprimir que = Reimprimir(v);
            Assert.Equal(ReglasReimpresion.Estado.NuncaSeSello, que.Estado);
            Assert.False(que.ConQr);
        }

        [Fact]
        public void ConElModuloCalladoNoSeImprimeNiSeAnulaYLaCopiaAvisa()
        {
            VerifactuRegistro v = _m.NuevaVenta();
            // Base now points at a free port on which no server is started. Sellar and Anular are
            // expected to return null rather than a response.
            VerifactuCliente.Base = "http://127.0.0.1:" + ServidorPrueba.PuertoLibre();
            try
            {
                Assert.Null(VerifactuCliente.Sellar(v));
                Assert.False(VerifactuPolitica.SePuedeImprimir(true, VerifactuCliente.Modo(), null));
                Assert.Null(VerifactuCliente.Anular(v.Serie, v.Numero, v.Fecha));

                ReglasReimpresion.QueImprimir que = Reimprimir(v);
                Assert.Equal(ReglasReimpresion.Estado.NoSeSabe, que.Estado);
                Assert.False(que.ConQr);
                Assert.NotNull(que.Aviso);
            }
            finally
            {
                // Base is restored so that later tests, which share the fixture, reach the module
                // again.
                VerifactuCliente.Base = _m.Modulo.Url;
            }
        }

        [Fact]
        public void ConElModuloCalladoCadaVentaDelTpvQuedaComoModuloMudo()
        {
            ConfigPrueba.Escribir("[Verifactu]\nActivo=1\nServidor=127.0.0.1\nPuerto=" + ServidorPrueba.PuertoLibre() + "\n");
            var sql = new SQLClassFB();
            // These deletes run before the inserts, to clear rows left by an earlier run, and run
            // again in finally.
            const string borrar = "delete from VENTA_DETALLE where CAB_ID = 990901;\ndelete from VENTA_CABECERA where ORDER_NO = 990901;\n";
            sql.ExeSqltran(borrar +
                "insert into VENTA_CABECERA (ORDER_NO, ORDER_ID, SERIE, ORDER_DATE, TOTAL) values (990901, 990901, 'PRU', current_timestamp, 12.10);\n" +
                "insert into VENTA_DETALLE (ITEM_DESCRIPTION, CAB_ID, QTY, ITEM_ID, NUMBEROFITEM, SUB_TOTAL, TIPOIVA) values ('CAÑA', 990901, 1, '1', 1, 12.10, 10);\n");
            try
            {
                // La primera venta de la ejecución y también las siguientes.
                for (int venta = 1; venta <= 2; venta++)
                {
                    Assert.False(VerifactuTPV.SellarVentaAntesDeImprimir(sql, 990901, "Bar de Prueba"));
                    Assert.Equal(MotivoSellado.ModuloMudo, VerifactuTPV.UltimoResultado.Motivo);
                }
            }
            finally
            {
                sql.ExeSqltran(borrar);
                // The sale path may have pointed Base at the silent port from the configuration,
                // so Base is reset for the other tests.
                VerifactuCliente.Base = _m.Modulo.Url;
            }
        }

        [Fact]
        public void EnModoPreparadoSeSellaSinQrYSeImprimeAunqueNoConteste()
        {
            // This is a second server started in preparado mode. The using block stops it when the
            // test ends, while the fixture's server keeps running.
            using (var preparado = new ServidorPrueba("VerifactuModulo", "B12345678", "preparado"))
            {
                VerifactuCliente.Base = preparado.Url;
                try
                {
                    VerifactuRegistro v = _m.NuevaVenta();
                    string modo = VerifactuCliente.Modo();

                    VerifactuRespuesta r = VerifactuCliente.Sellar(v);

                    Assert.Equal(VerifactuSalud.ModoPreparado, modo);
                    Assert.True(r.Sellado, r.Error);
                    Assert.False(r.ImprimirQr);
                    Assert.False(Reimprimir(v).ConQr);
                    // Unlike the silent-module case, preparado mode allows printing even when the
                    // response is null.
                    Assert.True(VerifactuPolitica.SePuedeImprimir(true, modo, null));
                }
                finally
                {
                    VerifactuCliente.Base = _m.Modulo.Url;
                }
            }
        }
    }
}
