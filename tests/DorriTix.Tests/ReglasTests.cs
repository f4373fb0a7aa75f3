/*
 * Feeds fixed inputs to the program's pure rule classes and checks each decision. Covered are
 * amount parsing, the VAT breakdown, cash-count arithmetic, void and reprint rules, menu
 * completeness, Verifactu QR sizes and JSON, gstat header parsing with the sweep threshold, and
 * backup rotation. No database or file is touched. D parses invariant-culture strings so
 * InlineData, which cannot hold decimal constants, can still carry exact amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DorriTix.SaludBD;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>Las reglas puras del programa: entran datos y sale la decisión.</summary>
    public class ReglasTests
    {
        private static decimal D(string s)
        {
            return decimal.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Amounts use a dot for thousands and a comma for decimals. Thousand groups must be three
        /// digits, so "1.2.50" and "1.23,45" fail, and "1,002" is refused while "0,500" is read as
        /// 0.5.
        /// </summary>
        [Theory]
        [InlineData("1.002,50", "1002.50")]
        [InlineData("13,19", "13.19")]
        [InlineData("1.234.567", "1234567")]
        [InlineData("-45,50", "-45.50")]
        [InlineData("0,500", "0.5")]
        [InlineData(",5", "0.5")]
        [InlineData("7", "7")]
        [InlineData(null, null)]
        [InlineData("", null)]
        [InlineData("-", null)]
        [InlineData(",", null)]
        [InlineData("12a", null)]
        [InlineData("1.2.50", null)]
        [InlineData("1,002", null)]
        [InlineData("1.23,45", null)]
        public void ImporteParser_AceptaLoClaroYRechazaLoDudoso(string texto, string esperado)
        {
            decimal valor;
            bool ok = ImporteParser.TryParse(texto, out valor);
            // A null expectation means TryParse must return false, and the out value is then not
            // checked.
            Assert.Equal(esperado != null, ok);
            if (ok) Assert.Equal(D(esperado), valor);
        }

        [Fact]
        public void DesgloseIva_SumaPorTipoDeLasLineasConElTipoMasAltoPrimero()
        {
            // Importe is the gross amount. At 21% the 10.00 and 2.00 lines add to 12.00, split
            // into base 9.92 (12.00 / 1.21 rounded) and cuota 2.08. 5.50 at 10% gives 5.00 plus
            // 0.50, and 3.00 at 0% is all base, for totals of 2.58 and 20.50.
            var r = DesgloseIva.Calcular(new[]
            {
                new DesgloseIva.LineaVenta { Importe = 10.00m, Tipo = 21m },
                new DesgloseIva.LineaVenta { Importe = 5.50m, Tipo = 10m },
                new DesgloseIva.LineaVenta { Importe = 2.00m, Tipo = 21m },
                new DesgloseIva.LineaVenta { Importe = 3.00m, Tipo = 0m }
            });

            Assert.Equal(new[] { 21m, 10m, 0m }, r.Detalles.Select(d => d.TipoImpositivo));
            Assert.Equal(new[] { 9.92m, 5.00m, 3.00m }, r.Detalles.Select(d => d.BaseImponible));
            Assert.Equal(new[] { 2.08m, 0.50m, 0m }, r.Detalles.Select(d => d.CuotaRepercutida));
            Assert.Equal(2.58m, r.CuotaTotal);
            Assert.Equal(20.50m, r.ImporteTotal);
            Assert.Empty(DesgloseIva.Calcular(null).Detalles);
        }

        [Fact]
        public void DesgloseIva_RechazaMedioCentimoYMasDeDoceTipos()
        {
            // 1.005 has a fraction of a cent and gets ArgumentException, and thirteen distinct
            // rates get InvalidOperationException.
            Assert.Throws<ArgumentException>(() => DesgloseIva.Calcular(new[]
            {
                new DesgloseIva.LineaVenta { Importe = 1.005m, Tipo = 21m }
            }));
            Assert.Throws<InvalidOperationException>(() => DesgloseIva.Calcular(
                Enumerable.Range(1, 13).Select(t => new DesgloseIva.LineaVenta { Importe = 1m, Tipo = t })));
        }

        [Fact]
        public void ArqueoCaja_CuentasDelCierre()
        {
            DataTable desglose = new DataTable();
            desglose.Columns.Add("Cant", typeof(int));
            desglose.Columns.Add("Monto", typeof(decimal));
            desglose.Rows.Add(2, 50m);
            desglose.Rows.Add(3, 0.5m);
            desglose.Rows.Add(DBNull.Value, 10m);
            desglose.Rows.Add(1, DBNull.Value);
            // Rows with a null count or amount are skipped: 2 × 50 + 3 × 0.5 = 101.5.
            Assert.Equal(101.5m, ArqueoCaja.FondoApertura(desglose));
            Assert.Equal(0m, ArqueoCaja.FondoApertura(null));

            // efectivo 100 + fondo 50 - retiros 30 + ingresos 20
            decimal esperado = ArqueoCaja.Esperado(100m, 50m, 20m, 30m);
            Assert.Equal(140m, esperado);
            // FondoInicial inverts Esperado: 140 - 100 - 20 + 30 = 50. Diferencia is counted minus
            // expected: 135 - 140 = -5.
            Assert.Equal(50m, ArqueoCaja.FondoInicial(esperado, 100m, 20m, 30m));
            Assert.Equal(-5m, ArqueoCaja.Diferencia(135m, esperado));

            Assert.Equal(50m, ArqueoCaja.FondoCierre(200m, 150m));
            // FondoCierre subtracts its second argument from the first and floors at zero, so 200
            // - 150 = 50 while 100 - 150 gives 0. Contado adds them: 50 + 150 = 200.
            Assert.Equal(0m, ArqueoCaja.FondoCierre(100m, 150m));
            Assert.Equal(200m, ArqueoCaja.Contado(50m, 150m));

            ArqueoCaja.RecalculoTurno t = ArqueoCaja.RecalcularHistorico(100m, 50m, 20m, 30m, 145m, 100m);
            // For a past shift the expected amount is again 100 + 50 + 20 - 30 = 140. The
            // difference is 145 - 140 = 5 and the fund is 145 - 100 = 45.
            Assert.Equal(140m, t.MontoReal);
            Assert.Equal(5m, t.Diferencia);
            Assert.Equal(45m, t.Fondo);
        }

        [Theory]
        [InlineData("5", "5", false)]
        [InlineData("-5.01", "5", true)]
        [InlineData("5.01", "5", true)]
        [InlineData("100", "0", false)]
        public void ArqueoCaja_SuperaTolerancia(string diferencia, string tolerancia, bool avisa)
        {
            // The difference's absolute value must strictly exceed the tolerance: 5 against 5 does
            // not warn but -5.01 does, and a tolerance of 0 gives no warning even for 100.
            Assert.Equal(avisa, ArqueoCaja.SuperaTolerancia(D(diferencia), D(tolerancia)));
        }

        // Cada caso rompe una condición (o varias: manda la primera de la lista); permiso null:
        // no hay cuenta.
        [Theory]
        [InlineData(null, false, true, true, 0, "EFECTIVO", 7, ReglasAnulacion.NoSeEncuentra)]
        [InlineData(true, false, true, true, 0, "EFECTIVO", 7, null)]
        [InlineData(false, true, false, false, 0, "EFECTIVO", 7, ReglasAnulacion.SinPermiso)]
        [InlineData(true, true, false, true, 0, "EFECTIVO", 7, ReglasAnulacion.YaAnulada)]
        [InlineData(true, false, false, true, 0, "EFECTIVO", 7, ReglasAnulacion.ComandaAbierta)]
        [InlineData(true, false, true, false, 0, "EFECTIVO", 7, ReglasAnulacion.SinCobrar)]
        [InlineData(true, false, true, true, 2, "EFECTIVO", 7, ReglasAnulacion.CobradaPorComensales)]
        [InlineData(true, false, true, true, 0, " parcial ", 7, ReglasAnulacion.CobradaPorComensales)]
        [InlineData(true, false, true, true, 0, null, 6, ReglasAnulacion.DeOtroTurno)]
        public void ReglasAnulacion_PorQueNoSePuede(bool? permiso, bool anulada, bool completada, bool cobrada,
            int lineasParciales, string tipoPago, int turnoCuenta, string motivo)
        {
            EstadoCuenta c = permiso == null ? null : new EstadoCuenta
            {
                TienePermiso = permiso.Value, Anulada = anulada, Completada = completada, Cobrada = cobrada,
                LineasConPagoParcial = lineasParciales, TipoPago = tipoPago, TurnoDeLaCuenta = turnoCuenta, TurnoActual = 7
            };
            // The first broken condition is the one reported: in the third case permission,
            // completion and payment all fail, and SinPermiso wins. A TipoPago of " parcial "
            // counts like two partially paid lines, and shift 6 against current shift 7 gives
            // DeOtroTurno. SePuede is true exactly when no reason is returned.
            Assert.Equal(motivo, ReglasAnulacion.PorQueNoSePuede(c));
            Assert.Equal(motivo == null, ReglasAnulacion.SePuede(c));
        }

        [Theory]
        [InlineData(0, " 123 ", "2", "100", "123", "2")]
        [InlineData(45, "999", "2", "50", "45", "1")]
        public void ReglasAnulacion_LineaDevuelta(int subopOf, string articulo, string qty, string multiplicador,
            string vuelveA, string cantidad)
        {
            // A plain line (SubopOf 0) returns to its trimmed article code with its own quantity.
            // A modifier line returns to article 45 taken from SubopOf instead of 999, with
            // quantity 1 where the line had 2.
            DevolucionDeLinea d = ReglasAnulacion.LineaDevuelta(subopOf, articulo, D(qty), D(multiplicador));
            Assert.Equal(vuelveA, d.Articulo);
            Assert.Equal(D(cantidad), d.Cantidad);
        }

        [Theory]
        [InlineData(503, "{}", false, ReglasReimpresion.Estado.NuncaSeSello, false, false)]
        [InlineData(200, "<html>", true, ReglasReimpresion.Estado.NoSeSabe, false, false)]
        [InlineData(200, "{\"consta\":false}", true, ReglasReimpresion.Estado.NuncaSeSello, false, false)]
        [InlineData(200, "{\"consta\":true,\"anulado\":true,\"huella\":\"H\"}", true, ReglasReimpresion.Estado.Anulada, false, true)]
        [InlineData(200, "{\"consta\":true,\"huella\":\"H\",\"imprimir_qr\":true,\"qr_png\":\"data:image/png;base64,AA==\"}", true, ReglasReimpresion.Estado.Vigente, true, false)]
        [InlineData(200, "{\"consta\":true,\"huella\":\"H\",\"imprimir_qr\":false,\"qr_png\":\"data:image/png;base64,AA==\"}", true, ReglasReimpresion.Estado.Vigente, false, false)]
        public void ReglasReimpresion_QueSaleEnLaCopia(int http, string cuerpo, bool activo,
            ReglasReimpresion.Estado estado, bool conQr, bool conSello)
        {
            // Interpretar turns the status and body into a lookup result, and Decidir picks what
            // the copy shows. A 503 with activo false is "never sealed", and a non-JSON 200 is
            // "unknown", the only state with a warning. consta false is "never sealed" and anulado
            // gives Anulada with SelloAnulada. A current record prints the QR only when
            // imprimir_qr is true.
            ReglasReimpresion.QueImprimir q = ReglasReimpresion.Decidir(VerifactuConsulta.Interpretar(http, cuerpo), activo);
            Assert.Equal(estado, q.Estado);
            Assert.Equal(conQr, q.ConQr);
            Assert.Equal(conSello ? ReglasReimpresion.SelloAnulada : null, q.Sello);
            Assert.Equal(estado == ReglasReimpresion.Estado.NoSeSabe, q.Aviso != null);
        }

        [Fact]
        public void SeleccionMenu_CuentaPorIdDeGrupo()
        {
            DataTable grupos = new DataTable();
            grupos.Columns.Add("ID", typeof(int));
            grupos.Columns.Add("DESCRIP", typeof(string));
            grupos.Columns.Add("NRO_ITEMS", typeof(int));
            grupos.Rows.Add(1, "Plato", 1);
            grupos.Rows.Add(2, "Plato", 2);
            grupos.Rows.Add(3, "Bebida", 0);
            grupos.Rows.Add(4, "Postre", 1);

            DataTable elegido = new DataTable();
            elegido.Columns.Add("idgrupo", typeof(string));
            elegido.Rows.Add("1");
            elegido.Rows.Add("2 ");
            elegido.Rows.Add("");
            elegido.Rows.Add("4");
            elegido.AcceptChanges();
            // AcceptChanges first makes Delete mark the row as deleted instead of removing it, and
            // marked rows are not counted.
            elegido.Rows[3].Delete();

            // Chosen rows are matched on the trimmed group ID, and empty IDs are ignored. Group 2
            // needs 2 and has 1, and group 4 needs 1 but its row is deleted, so each lacks one.
            // Group 1 is complete although it shares the name Plato, and group 3 needs none.
            // Message lines are joined with \r.
            Assert.Equal("Este menú está incompleto. Falta elegir:\r   - Plato: 1 por elegir\r   - Postre: 1 por elegir",
                SeleccionMenu.QueFalta(grupos, elegido));

            elegido.Rows.Add("2");
            elegido.Rows.Add("4");
            Assert.Null(SeleccionMenu.QueFalta(grupos, elegido));
            // With no group table there is nothing required, so no message is returned.
            Assert.Null(SeleccionMenu.QueFalta(null, elegido));
        }

        [Theory]
        [InlineData(264, 40.92, 0.0)]        // 25 módulos: el margen del PNG ya pasa de 2 mm
        [InlineData(616, 34.5942, 0.2029)]   // 69 módulos: falta blanco hasta los 2 mm
        public void VerifactuQr_MedidasDelCodigo(int anchoPng, double anchoMm, double extraMm)
        {
            // Checks the image width in millimetres, the extra white on each side to reach 2 mm,
            // and the total space. For 616 pixels that is 34.5942 + 2 × 0.2029 = 35.0 mm.
            Assert.Equal(anchoMm, VerifactuQr.AnchoDeLaImagenMm(anchoPng), 4);
            Assert.Equal(extraMm, VerifactuQr.MargenBlancoExtraMm(anchoPng), 4);
            Assert.Equal(anchoMm + 2 * extraMm, VerifactuQr.HuecoTotalMm(anchoPng), 3);
        }

        [Fact]
        public void VerifactuQr_RechazaLoQueNoEsUnQr()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => VerifactuQr.AnchoDeLaImagenMm(0));
            // A width of 0 is out of range and 64 pixels is refused with ArgumentException.
            // DesdeDataUri returns null instead of throwing for a missing or undecodable data URI.
            Assert.Throws<ArgumentException>(() => VerifactuQr.MargenBlancoExtraMm(64));
            Assert.Null(VerifactuQr.DesdeDataUri(null));
            Assert.Null(VerifactuQr.DesdeDataUri(""));
            Assert.Null(VerifactuQr.DesdeDataUri("data:image/png;base64,@@no es base64@@"));
        }

        private static VerifactuRegistro Registro(string tipo)
        {
            // One 12.10 line at 10% gives base 11.00 and cuota 1.10. The issuer name carries
            // quotes and a trailing newline to exercise escaping.
            return new VerifactuRegistro
            {
                TipoFactura = tipo,
                Serie = "A",
                Numero = "0042",
                Fecha = new DateTime(2025, 3, 7),
                NombreRazonEmisor = "Bar \"El Rincón\"\n",
                Descripcion = "Consumición",
                Desglose = DesgloseIva.Calcular(new[] { new DesgloseIva.LineaVenta { Importe = 12.10m, Tipo = 10m } })
            };
        }

        [Fact]
        public void VerifactuJson_FacturaSimplificadaYAnulacion()
        {
            // Dates are written dd-MM-yyyy and amounts with two decimals and a dot. Quotes are
            // escaped and the newline in the name becomes a space. This F2 record carries
            // calificacion S1 and regime 01.
            Assert.Equal("{\"serie\":\"A\",\"numero\":\"0042\",\"fecha\":\"07-03-2025\",\"tipo_factura\":\"F2\","
                + "\"cuota_total\":\"1.10\",\"importe_total\":\"12.10\",\"nombre_razon_emisor\":\"Bar \\\"El Rincón\\\" \","
                + "\"descripcion\":\"Consumición\",\"desglose\":[{\"calificacion_operacion\":\"S1\",\"clave_regimen\":\"01\","
                + "\"tipo_impositivo\":\"10.00\",\"base_imponible\":\"11.00\",\"cuota_repercutida\":\"1.10\"}]}",
                VerifactuJson.Construir(Registro("F2")));
            // The cancellation JSON keeps only series, number and date, with the first two
            // trimmed.
            Assert.Equal("{\"serie\":\"A\",\"numero\":\"0042\",\"fecha\":\"07-03-2025\"}",
                VerifactuJson.ConstruirAnulacion(" A ", "0042 ", new DateTime(2025, 3, 7)));
        }

        [Fact]
        public void VerifactuJson_RectificativaSustitutivaYCompleta()
        {
            VerifactuRegistro r = Registro("R1");
            r.TipoRectificativa = "s";
            r.FacturasRectificadas = new List<VerifactuRegistro.FacturaRectificada>
            {
                new VerifactuRegistro.FacturaRectificada { Numero = " 0041 ", Fecha = new DateTime(2025, 3, 6) }
            };
            r.BaseRectificada = 0m;
            r.CuotaRectificada = 0m;
            // The explicit ImporteTotal replaces the 12.10 worked out from the breakdown, and is
            // written as -12.10.
            r.ImporteTotal = -12.1m;
            string json = VerifactuJson.Construir(r);
            Assert.Contains("\"importe_total\":\"-12.10\"", json);
            // The rectification type is upper-cased and the rectified number trimmed, and base and
            // cuota of 0 still appear as 0.00 under importe_rectificacion.
            Assert.Contains("\"tipo_rectificativa\":\"S\",\"facturas_rectificadas\":[{\"numero\":\"0041\",\"fecha\":\"06-03-2025\"}],"
                + "\"importe_rectificacion\":{\"base\":\"0.00\",\"cuota\":\"0.00\"},", json);

            VerifactuRegistro f1 = Registro("F1");
            f1.Destinatarios = new List<VerifactuRegistro.Destinatario>
            {
                new VerifactuRegistro.Destinatario { NombreRazon = "Cliente SL", Nif = "B12345678" }
            };
            Assert.Contains("\"destinatarios\":[{\"nombre_razon\":\"Cliente SL\",\"nif\":\"B12345678\"}],", VerifactuJson.Construir(f1));
        }

        // numeroRect: null = sin facturas rectificadas; " " = una sin número.
        [Theory]
        [InlineData("F2", null, null, false, false)]   // sin desglose
        [InlineData("F1", null, null, false, true)]    // completa sin destinatario
        [InlineData("F2", "S", null, false, true)]     // no es rectificativa y trae el tipo
        [InlineData("F2", null, "0041", false, true)]  // no es rectificativa y trae a cuál corrige
        [InlineData("F2", null, null, true, true)]     // no es rectificativa y trae el importe sustituido
        [InlineData("R1", "X", "0041", false, true)]   // tipo de rectificativa que no existe
        [InlineData("R2", "I", null, false, true)]     // no dice a qué factura rectifica
        [InlineData("R3", "I", " ", false, true)]      // la rectificada va sin número
        [InlineData("R4", "S", "0041", false, true)]   // sustitutiva sin base ni cuota
        public void VerifactuJson_RechazaLoQueNoDiceLoQueHace(string tipo, string tipoRect, string numeroRect,
            bool conImporte, bool conDesglose)
        {
            VerifactuRegistro r = Registro(tipo);
            r.TipoRectificativa = tipoRect;
            if (numeroRect != null)
                r.FacturasRectificadas = new List<VerifactuRegistro.FacturaRectificada>
                {
                    new VerifactuRegistro.FacturaRectificada { Numero = numeroRect, Fecha = new DateTime(2025, 3, 6) }
                };
            if (conImporte) r.BaseRectificada = r.CuotaRectificada = 0m;
            if (!conDesglose) r.Desglose = null;
            // Each case leaves a record that does not match its type, and Construir must refuse it
            // with ArgumentException instead of producing JSON.
            Assert.Throws<ArgumentException>(() => VerifactuJson.Construir(r));
        }

        [Fact]
        public void GstatParser_LeeLaCabeceraYSweepDecisionMideLaBrecha()
        {
            string salida = "Database \"/datos/DBTPV.FDB\"\r\nDatabase header page information:\r\n"
                + "\tFlags\t\t\t0\r\n\tOldest transaction\t100\r\n\tOldest active\t\t20090\r\n"
                + "\tOldest snapshot\t\t20080\r\n\tNext transaction\t20100\r\n\tNext attachment ID\t55\r\n"
                + "\tOldest transaction\tilegible\r\n";
            // Values come from the tab-separated header lines. The later unreadable Oldest
            // transaction line leaves 100 in place, and null input yields zeros.
            CabeceraGstat c = GstatParser.Parsear(salida);
            Assert.Equal(100, c.OldestTransaction);
            Assert.Equal(20090, c.OldestActive);
            Assert.Equal(20080, c.OldestSnapshot);
            Assert.Equal(20100, c.NextTransaction);
            Assert.Equal(0, GstatParser.Parsear(null).NextTransaction);

            // The gap is Next transaction minus Oldest transaction, 20100 - 100 = 20000. A sweep
            // is due when the gap reaches the threshold, so 20000 triggers one and 20001 does not.
            Assert.Equal(20000, SweepDecision.Brecha(c));
            Assert.True(SweepDecision.HaceFalta(c, 20000));
            Assert.False(SweepDecision.HaceFalta(c, 20001));
        }

        [Theory]
        [InlineData(3, new[] { 2, 1 })]
        [InlineData(0, new[] { 4, 3, 2, 1 })]
        public void Rotacion_BorraLasMasViejasPasadasLasQueSeGuardan(int mantener, int[] dias)
        {
            var backups = new[] { 3, 1, 5, 2, 4 }.Select(d => new BackupInfo("b" + d, new DateTime(2025, 1, d)));
            // Backups are ordered newest first by date and the first mantener of them are kept.
            // With 3, days 5, 4 and 3 stay and 2 and 1 are deleted in that order. With 0, day 5
            // still survives.
            Assert.Equal(dias.Select(d => "b" + d), Rotacion.SeleccionarParaBorrar(backups, mantener).Select(b => b.Ruta));
        }
    }
}
