/*
 * Connects the till's sale, partial-payment, cancellation and reprint flows to an external sealing
 * module, and decides for each one whether the ticket may be printed. The sealing entry points
 * read the document from the Firebird tables and hand it to Sellar. Sellar checks the start date,
 * the series, the document number and the line breakdown in that order, sends the record through
 * VerifactuCliente and keeps the outcome in static state: UltimaRespuesta, UltimoNumero and the
 * current ResultadoSellado. PintarEnElTicket and AvisoParaElCajero read that state afterwards, so
 * they belong after the sealing call for the same sale and before the next one. Activation, the
 * module address and the start date are read lazily, once per process, and cached in static
 * fields. Failures that leave a document unregistered are logged and, in most cases, also written
 * to ADM_LOG_ERRORS, without stopping the sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using FastReport;

namespace DorriTix
{
    /// <summary>
    /// Costura VERI*FACTU con el TPV.
    /// </summary>
    public static class VerifactuTPV
    {
        /// <summary>
        /// Cached activation flag; null means it has not been read yet. Once set it is never reset,
        /// so a change in the configuration only takes effect after a restart.
        /// </summary>
        private static bool? _activo;

        /// <summary>
        /// Set the first time the module fails to answer during sealing, so only that first silence
        /// is written to ADM_LOG_ERRORS. Nothing in this class clears it, so for the rest of the
        /// run later silences only reach VerifactuLog.
        /// </summary>
        private static bool _moduloMudoAvisado;

        /// <summary>
        /// Set at the start of AsegurarDireccion, before reading, so the address is resolved at
        /// most once per run even when the read fails.
        /// </summary>
        private static bool _direccionLeida;

        /// <summary>
        /// A separate flag is needed because _arranque may legitimately stay null after being
        /// resolved, so testing _arranque for null could not tell "not read" from "no start date".
        /// </summary>
        private static bool _arranqueLeido;
        private static DateTime? _arranque;

        /// <summary>
        /// Description sent with every partial-payment record, instead of the one used for a full
        /// sale.
        /// </summary>
        public const string DescripcionPagoParcial = "Consumicion en local (cuenta compartida)";

        /// <summary>
        /// State before any sale: nothing attempted and printing allowed, so code that reads
        /// UltimoResultado before the first sealing gets a result instead of null.
        /// </summary>
        private static ResultadoSellado _ultimoResultado = new ResultadoSellado
        {
            Motivo = MotivoSellado.NoIntentado,
            Registrado = false,
            SePuedeImprimir = true
        };

        /// <summary>
        /// Refleja Verifactu/Activo de la configuracion de la maquina.
        /// Se lee UNA vez por ejecucion del TPV: cambiarlo exige reiniciar.
        /// </summary>
        public static bool Activo
        {
            // Lazy and cached: the first access decides the value for the whole run, including
            // when that first read fails.
            get
            {
                if (_activo == null)
                {
                    try
                    {
                        // Only the exact text 1, after trimming, turns it on; any other value,
                        // such as "true", "si" or an empty string, leaves it off, and so does the
                        // default "0".
                        _activo = ConfigMaquina.Leer("Verifactu", "Activo", "0").Trim() == "1";
                    }
                    catch (Exception)
                    {
                        // A failure reading the configuration counts as off and is cached as well,
                        // so it is not retried until a restart.
                        _activo = false;
                    }
                }

                return _activo.Value;
            }
        }

        /// <summary>
        /// Antes de las primeras llamadas acordamos de que sitio esta el modulo. Si no estaba escrito, se usa el
        /// servidor de la base y el puerto 9099.
        /// </summary>
        private static void AsegurarDireccion()
        {
            if (_direccionLeida) return;
            // Marked before the try, so a failing read is not repeated on every call.
            _direccionLeida = true;

            try
            {
                string local = ConfigMaquina.Leer("Base", "Servidor", "127.0.0.1");
                // The module's server defaults to the database server. With Base/Servidor naming a
                // machine and no Verifactu/Servidor key, the module is looked for on that same
                // machine, at port 9099 unless Verifactu/Puerto says otherwise.
                string servidor = ConfigMaquina.Leer("Verifactu", "Servidor", local);
                string puerto = ConfigMaquina.Leer("Verifactu", "Puerto", "9099");

                // Covers keys that still yield blank text despite the defaults passed to Leer.
                if (string.IsNullOrWhiteSpace(servidor)) servidor = "127.0.0.1";
                if (string.IsNullOrWhiteSpace(puerto)) puerto = "9099";

                // Both parts are trimmed so stray spaces in the configuration do not end up inside
                // the address.
                VerifactuCliente.Base = "http://" + servidor.Trim() + ":" + puerto.Trim();
            }
            catch (Exception ex)
            {
                // On failure Base keeps whatever value it already had, which is the one written to
                // the log. Because the flag is already set, no later call tries again.
                VerifactuLog.Excepcion("Leyendo la direccion del modulo; se usa " + VerifactuCliente.Base, ex);
            }
        }

        /// <summary>Respuesta sellada de la venta que se esta imprimiendo. Null si no se ha sellado.</summary>
        public static VerifactuRespuesta UltimaRespuesta { get; private set; }

        /// <summary>Numero registrado de la venta que se esta imprimiendo. Null si no se ha sellado.</summary>
        public static string UltimoNumero { get; private set; }

        /// <summary>
        /// Pinta el bloque VERI*FACTU de la ultima venta en el ticket.
        /// DEVUELVE cuanto alto se ha anyadido, en mm.
        /// </summary>
        public static double PintarEnElTicket(Report informe)
        {
            // Paints from the static state left by the last sealing call. Before any sealing, or
            // after a sale that was not sealed, the response and number passed are null.
            VerifactuTicket.Pintar(informe, UltimaRespuesta, UltimoNumero, UltimaRectificada, null);
            // The height is read from VerifactuTicket after painting; Pintar does not return it.
            return VerifactuTicket.AltoAnyadidoMm;
        }
        #region Reimpresion

        /// <summary>Lo que hay que imprimir al reimprimir una factura, ya decidido.</summary>
        public sealed class Reimpresion
        {
            /// <summary>
            /// The decision from ReglasReimpresion. Its Estado and ConQr go to the log, and ConQr
            /// and Sello drive what PintarReimpresion prints.
            /// </summary>
            public ReglasReimpresion.QueImprimir Que;

            /// <summary>Numero de factura de la cuenta, para pintarlo en el ticket. Null si no la tiene.</summary>
            public string Numero;

            /// <summary>Lo que el modulo tiene registrado de esta factura.</summary>
            public VerifactuRespuesta Registro;
        }

        /// <summary>
        /// Decide que se imprime al reimprimir una cuenta, segun lo que conste de ella en el modulo.
        /// </summary>
        public static Reimpresion ParaReimprimir(SQLClassFB sql, object ordenId)
        {
            // Runs even when VERI*FACTU is off, because a reprint still asks the module what it
            // holds. Activo is only passed on to Decidir.
            AsegurarDireccion();
            try
            {
                Cabecera cab = LeerCabecera(sql, ordenId);
                // A header that was not found, or that failed to read, gives a null number and
                // leads to the not-registered branch below.
                string numeroRegistrado = cab == null
                    ? null
                    : VerifactuPolitica.NumeroRegistrado(cab.Serie, TipoDocumento.Venta, cab.NumeroPropio);
                // Builds a consultation that answered and found nothing, so Decidir takes the same
                // path as for a document the module confirms it does not hold, without calling the
                // module at all.
                if (string.IsNullOrEmpty(numeroRegistrado))
                {
                    // Sin numero no puede constar nada registrado.
                    return new Reimpresion
                    {
                        Que = ReglasReimpresion.Decidir(new VerifactuConsulta { Contesto = true, Consta = false }, Activo),
                        Numero = null,
                        Registro = null
                    };
                }

                string serieFiscal = VerifactuPolitica.SerieDelDocumento(cab.Serie, TipoDocumento.Venta);
                // A null consultation is passed to Decidir as is, and it leaves Registro null.
                VerifactuConsulta consulta = VerifactuCliente.Consultar(serieFiscal, numeroRegistrado);
                ReglasReimpresion.QueImprimir que = ReglasReimpresion.Decidir(consulta, Activo);
                VerifactuLog.Escribir($"Orden {ordenId}: reimpresion de {numeroRegistrado} -> {que.Estado}" + (que.ConQr ? " con QR" : " sin QR"));
                return new Reimpresion
                {
                    Que = que,
                    Numero = numeroRegistrado,
                    Registro = consulta == null ? null : consulta.Registro
                };
            }
            catch (Exception ex)
            {
                // Any failure falls back to Decidir with a null consultation, the same input as a
                // module that did not answer. No number or record is kept, so nothing of the
                // register is printed.
                VerifactuLog.Excepcion("Orden " + ordenId + ": preparando la reimpresion", ex);
                return new Reimpresion
                {
                    Que = ReglasReimpresion.Decidir(null, Activo),
                    Numero = null,
                    Registro = null
                };
            }
        }

        /// <summary>
        /// Pinta en el ticket lo decidido para la reimpresion. DEVUELVE cuanto alto se ha anyadido, en mm.
        /// </summary>
        public static double PintarReimpresion(Report informe, Reimpresion r)
        {
            // Nothing decided means nothing is painted and zero height is added.
            if (r == null || r.Que == null) return 0d;

            VerifactuRespuesta respuesta = null;
            if (r.Registro != null)
            {
                // Rebuilds a response from the stored record so VerifactuTicket paints a reprint
                // through the same method as a fresh sale. ImprimirQr comes from the decision, not
                // from the record, so a record that has a QR can still be reprinted without it.
                respuesta = new VerifactuRespuesta
                {
                    Sellado = r.Registro.Sellado,
                    Huella = r.Registro.Huella,
                    ImprimirQr = r.Que.ConQr,
                    UrlQr = r.Registro.UrlQr,
                    QrPng = r.Registro.QrPng,
                    Tipo = r.Registro.Tipo,
                    TipoFactura = r.Registro.TipoFactura
                };
            }

            // No corrected invoice is passed on a reprint, and the stamp comes from the decision.
            VerifactuTicket.Pintar(informe, respuesta, r.Numero, null, r.Que.Sello);
            return VerifactuTicket.AltoAnyadidoMm;
        }

        public static VerifactuRegistro.FacturaRectificada UltimaRectificada { get; private set; }

        /// <summary>Que paso con el sellado de la ultima venta.</summary>
        public static ResultadoSellado UltimoResultado { get { return _ultimoResultado; } }

        /// <summary>
        /// Resets all per-sale state in one place. A new ResultadoSellado is created each time, so
        /// a reference taken earlier from UltimoResultado keeps its old values, and later changes
        /// made by Sellar do not reach it.
        /// </summary>
        private static void Limpiar(MotivoSellado motivo, bool sePuedeImprimir)
        {
            UltimaRespuesta = null;
            UltimoNumero = null;
            UltimaRectificada = null;
            _ultimoResultado = new ResultadoSellado
            {
                Motivo = motivo,
                Registrado = false,
                SePuedeImprimir = sePuedeImprimir
            };
        }
        public static DateTime? Arranque
        {
            get
            {
                if (!_arranqueLeido)
                {
                    // Marked before reading, so a failed or unparseable value is resolved once and
                    // not retried on every access.
                    _arranqueLeido = true;
                    try
                    {
                        // The NUL character is used as a default that a real configuration value
                        // will not contain. This lets an absent key be told apart from a present
                        // one, and the absent case is passed on as null.
                        string valor = ConfigMaquina.Leer("Verifactu", "Desde", "\0");
                        _arranque = VerifactuPolitica.LeerFechaArranque(valor == "\0" ? null : valor);
                    }
                    catch (Exception ex)
                    {
                        // Si no se entiende la fecha se toma hoy, y asi el historico no se sella.
                        VerifactuLog.Excepcion("VerifactuDesde no se entiende; se tomara HOY como fecha de arranque para no sellar el historico", ex);
                        // Taking today as the start date makes every sale dated before today count
                        // as history.
                        _arranque = DateTime.Today;
                    }
                }
                return _arranque;
            }
        }
        #endregion

        #region Venta normal y mesa

        /// <summary>
        /// La venta (normal y de mesa) ya esta cerrada y pagada cuando se llama.
        /// </summary>
        public static bool SellarVentaAntesDeImprimir(SQLClassFB sql, object ordenId, string razonEmisor)
        {
            // The return value means "the ticket may be printed"; every exit of this method before
            // the call to Sellar returns true.
            if (!Activo)
            {
                Limpiar(MotivoSellado.NoActivo, true);
                return true; // apagado: no se toca NADA de lo nuestro y el ticket sale como antes de instalarlo
            }

            AsegurarDireccion();

            // LeerCabecera returns null both for a missing order and for a read error, and both
            // cases end in the branch below.
            Cabecera cab = LeerCabecera(sql, ordenId);
            if (cab == null)
            {
                VerifactuLog.Escribir($"Orden {ordenId}: no se encuentra la cabecera. NO se sella y el ticket sale igual.");
                Limpiar(MotivoSellado.NoRegistrado, true);
                return true;
            }

            List<VerifactuRegistro.Destinatario> destinatarios = DestinatariosDe(sql, ordenId);

            // DestinatariosDe returns at most one entry, so only the first one is checked. A
            // customer whose CIF is empty counts as having no NIF.
            bool tieneCliente = destinatarios.Count > 0;
            bool tieneNif = tieneCliente && !string.IsNullOrEmpty(destinatarios[0].Nif);

            if (tieneCliente && !tieneNif)
            {
                // Cliente con nombre y SIN CIF: se sella como ticket (F2), sin destinatario.
                VerifactuLog.Escribir($"Orden {ordenId}: la cuenta tiene cliente ({destinatarios[0].NombreRazon}) pero SIN CIF. Se sella como ticket (F2).");
            }

            // Counts the lines of this order already tied to a partial payment. A nonzero
            // ID_PAGO_PAR means the line went into that payment's own record.
            DataTable cobradas = sql.LoadTable(
                "select count(*) N from VENTA_DETALLE d " +
                " where d.CAB_ID = " + cab.OrdenId +
                "   and coalesce(d.ID_PAGO_PAR, 0) <> 0");
            // For example, an order of four lines where two were paid separately gives N = 2. The
            // whole order is then left unsealed, not only the remaining two lines.
            if (cobradas != null && cobradas.Rows.Count > 0 &&
                Convert.ToInt32(cobradas.Rows[0]["N"], CultureInfo.InvariantCulture) > 0)
            {
                // Parte de la cuenta ya se registro en la factura de su pago parcial.
                VerifactuLog.Escribir($"Orden {ordenId}: lleva lineas ya cobradas en un pago parcial (ID_PAGO_PAR), asi que el reparto de la mesa se dejo a medias. " +
                                      "NO SE SELLA y el papel sale igual: esas consumiciones ya estan registradas en la factura de su pago parcial, " +
                                      "y volver a declararlas seria cobrarlas dos veces ante la Agencia. Revise el cobro: el importe tampoco es el que queda.");
                RegistrarSinRegistrar(sql, "Orden " + ordenId, "un reparto de mesa dejado a medias");
                Limpiar(MotivoSellado.RepartoAMedias, true);
                return true;
            }

            // All the lines of the order are read only after the check above has shown that none
            // of them was paid separately.
            DataTable lineas = sql.LoadTable(
                "select d.SUB_TOTAL, d.TIPOIVA from VENTA_DETALLE d " +
                "where d.CAB_ID = " + cab.OrdenId);
            // Recipients are sent only when there is a NIF, and the same flag marks the record as
            // a qualified simplified invoice; otherwise the sale goes as a plain ticket.
            return Sellar(sql, "Orden " + ordenId, lineas, cab.Total, cab.Fecha, cab.Serie, TipoDocumento.Venta,
                          cab.NumeroPropio, cab.Descuento, razonEmisor, "Consumicion en local",
                          tieneNif ? destinatarios : null, tieneNif);
        }

        /// <summary>
        /// El pago parcial de una cuenta compartida. Se registra con su propio numero, el del cobro, y NO toca el
        /// numero de la cuenta.
        /// </summary>
        public static bool SellarPagoParcialAntesDeImprimir(SQLClassFB sql, object idPago, string razonEmisor)
        {
            // Same activation rule as for the full sale: when it is off, nothing is read and
            // printing is allowed.
            if (!Activo)
            {
                Limpiar(MotivoSellado.NoActivo, true);
                return true;
            }

            AsegurarDireccion();

            DataTable ftPago;
            try
            {
                // The series comes from the payment's order through a left join, so a payment
                // whose order row is missing still loads, with a null SERIE.
                ftPago = sql.LoadTable(
                    "select p.ID, p.IDVENTA, p.FECHA, p.TOTAL, c.SERIE " +
                    "  from VENTA_PAGOS p " +
                    "  left join VENTA_CABECERA c on c.ORDER_NO = p.IDVENTA " +
                    " where p.ID = " + IdParaSql(idPago));
            }
            catch (Exception se)
            {
                // Un fallo leyendo el cobro no impide que salga el ticket.
                VerifactuLog.Excepcion("Pago parcial " + idPago + ": leyendo el cobro", se);
                Limpiar(MotivoSellado.NoRegistrado, true);
                return true;
            }
            if (ftPago == null || ftPago.Rows.Count == 0)
            {
                VerifactuLog.Escribir($"Pago parcial {idPago}: no se encuentra. NO se sella y el ticket sale igual.");
                Limpiar(MotivoSellado.NoRegistrado, true);
                return true;
            }

            DataRow rFt = ftPago.Rows[0];
            // The payment's own ID is the document number that gets registered. A null here is
            // left for NumeroRegistrado in Sellar to turn into the missing-number exit.
            long? factura = ANumeroOpcional(rFt["ID"]);
            decimal? total = ADecimalOpcional(rFt["TOTAL"]);
            // A payment without a date is stamped with the current time.
            DateTime fecha = rFt["FECHA"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(rFt["FECHA"]);
            // An empty series falls back to ParametersClass.Serie through SerieDe.
            string serie = SerieDe(rFt["SERIE"]);

            // Only the lines tied to this payment form its breakdown.
            DataTable lineas = sql.LoadTable(
                "select d.SUB_TOTAL, d.TIPOIVA from VENTA_DETALLE d " +
                " where d.ID_PAGO_PAR = " + IdParaSql(idPago));
            // No discount and no recipient: a partial payment always goes as a plain ticket.
            return Sellar(sql, "Pago parcial " + idPago, lineas, total, fecha, serie, TipoDocumento.PagoParcial,
                          factura, decimal.Zero, razonEmisor, DescripcionPagoParcial, null, false);
        }

        /// <summary>
        /// Unlike the sale methods, this does not check activation before calling the module and
        /// does not touch the per-sale static state; the caller gets the result directly.
        /// Registrado is true on each path where the cancellation can go ahead in the till,
        /// including when there was nothing to cancel.
        /// </summary>
        public static ResultadoSellado AnularVentaAnteLaAEAT(SQLClassFB sql, object ordenId)
        {
            AsegurarDireccion();
            Cabecera cab = LeerCabecera(sql, ordenId);
            if (cab == null)
            {
                return new ResultadoSellado
                {
                    Motivo = MotivoSellado.NoRegistrado,
                    Registrado = false,
                    SePuedeImprimir = true,
                    Descripcion = "No se encuentra esta cuenta."
                };
            }
            // An order whose ORDER_NO is 0 has a null NumeroPropio, so it stops here too.
            if (!cab.NumeroPropio.HasValue || string.IsNullOrEmpty(cab.Serie))
            {
                // Sin numero no hay nada registrado, y anular arriesgandose a anular OTRA factura seria peor que no anular.
                RegistrarSinRegistrar(sql, "Anulacion de la orden " + ordenId, "numero o serie de documento");
                return new ResultadoSellado
                {
                    Motivo = MotivoSellado.SinNumeroDeDocumento,
                    Registrado = false,
                    SePuedeImprimir = true,
                    Descripcion = "Esta cuenta no tiene numero de factura, asi que no se puede anular su registro. Avise al responsable."
                };
            }

            string serieFiscal = VerifactuPolitica.SerieDelDocumento(cab.Serie, TipoDocumento.Venta);
            string numeroRegistrado = VerifactuPolitica.NumeroRegistrado(cab.Serie, TipoDocumento.Venta, cab.NumeroPropio);
            // The cancellation is identified by the series, the registered number and the order's
            // date. A null response means the module did not answer.
            VerifactuRespuesta respuesta = VerifactuCliente.Anular(serieFiscal, numeroRegistrado, cab.Fecha);

            if (respuesta == null)
            {
                // Si VERI*FACTU no esta activo no hay nada que anular, y no se le pide al cajero que avise a nadie.
                if (!Activo)
                {
                    VerifactuLog.Escribir($"Orden {ordenId}: VERI*FACTU no esta activo en este local y el modulo no contesta, asi que no hay registro que anular.");
                    return new ResultadoSellado
                    {
                        Motivo = MotivoSellado.NoActivo,
                        Registrado = true,
                        SePuedeImprimir = true
                    };
                }

                VerifactuLog.Escribir($"Orden {ordenId}: el modulo no contesta, asi que NO se anula nada. La cuenta se queda como estaba.");
                return new ResultadoSellado
                {
                    Motivo = MotivoSellado.ModuloMudo,
                    Registrado = false,
                    SePuedeImprimir = true,
                    Descripcion = "El modulo de sellado no contesta. La cuenta NO se ha anulado; vuelva a intentarlo dentro de un momento."
                };
            }
            // The order of these checks matters: a refusal meaning the invoice was never sealed is
            // tested first and lets the cancellation through, while any other refusal blocks it.
            if (!respuesta.Sellado && VerifactuPolitica.NuncaSeSello(respuesta.Error))
            {
                // El modulo no llego a registrar NADA: no hay registro que deshacer, asi que se deja pasar.
                VerifactuLog.Escribir($"Orden {ordenId}: el modulo dice que {numeroRegistrado} nunca estuvo sellada, asi que no hay registro que anular. La cuenta se anula igual.");
                return new ResultadoSellado
                {
                    Motivo = MotivoSellado.NuncaEstuvoSellada,
                    Registrado = true,
                    SePuedeImprimir = true
                };
            }
            if (!respuesta.Sellado)
            {
                VerifactuLog.Escribir($"Orden {ordenId}: el modulo rechazo la anulacion: {respuesta.Error}");
                RegistrarSinRegistrar(sql, "Anulacion de la orden " + ordenId, "aceptacion del modulo");
                return new ResultadoSellado
                {
                    Motivo = MotivoSellado.NoRegistrado,
                    Registrado = false,
                    SePuedeImprimir = true,
                    Descripcion = "El modulo rechazo la anulacion: " + respuesta.Error
                };
            }

            // YaEstaba marks a cancellation the module already had; it is treated as a success.
            VerifactuLog.Escribir($"Orden {ordenId}: anulado el registro {numeroRegistrado}" + (respuesta.YaEstaba ? " (ya estaba anulado)" : ""));
            return new ResultadoSellado
            {
                Motivo = MotivoSellado.Sellado,
                Registrado = true,
                SePuedeImprimir = true
            };
        }

        /// <summary>
        /// Lo que hay que mostrarle al CAJERO cuando la venta no ha quedado como debia. Null si no hay nada que avisar.
        /// </summary>
        public static string AvisoParaElCajero()
        {
            // Reads whatever the last sealing call left behind; cancellations do not change it.
            ResultadoSellado r = _ultimoResultado;
            // A guard only: the field is set by its initializer and by Limpiar.
            if (r == null) return null;

            // Checked first, so when the paper cannot come out this message wins over any reason.
            if (!r.SePuedeImprimir) // no sale el papel
            {
                // Lines are separated by a bare carriage return.
                return "El registro VERI*FACTU no se ha podido hacer, asi que el ticket NO puede imprimirse.\r" +
                       "El cobro SI ha quedado grabado: no lo repita.\r" +
                       "Avise al responsable.";
            }

            if (r.ImpresoSinRegistrar)
            {
                string porque;
                // The motive picks the reason line. Any motive not listed, such as
                // SinNumeroDeDocumento or NoRegistrado, gets the missing-number text.
                if (r.Motivo == MotivoSellado.SinSerie) porque = "El local no tiene serie de facturacion configurada.";
                else if (r.Motivo == MotivoSellado.SinDesglose) porque = "La cuenta no tiene lineas que desglosen el importe.";
                else if (r.Motivo == MotivoSellado.ModuloMudo) porque = "El modulo de sellado no responde. Compruebe que el servidor esta encendido: mientras tanto NADA se esta registrando.";
                else if (r.Motivo == MotivoSellado.RepartoAMedias) porque = "Quedo un reparto de mesa a medias: parte ya se cobro por separado.\rREVISE EL IMPORTE, porque puede haberse cobrado de mas.";
                else porque = "El documento se ha quedado sin numero.";

                return "El ticket ha salido, pero esta cuenta NO ha quedado registrada ante la AEAT.\r" +
                       porque + "\r" +
                       "Avise al responsable.";
            }

            return null;
        }
        /// <summary>
        /// Shared core for the full sale and the partial payment. It returns whether printing is
        /// allowed, and it leaves UltimaRespuesta and UltimoNumero set only when the module seals
        /// the document.
        /// </summary>
        private static bool Sellar(SQLClassFB sql, string quien, DataTable lineas, decimal? total,
                                   DateTime fecha, string serieLocal, TipoDocumento tipo, long? numeroPropio,
                                   decimal descuentoImporte, string razonEmisor, string descripcion,
                                   List<VerifactuRegistro.Destinatario> destinatarios, bool simplificadaCualificada)
        {
            // Se limpia ANTES de nada, y asi cualquier camino de salida por el que no se sella se queda en NoRegistrado.
            Limpiar(MotivoSellado.NoRegistrado, true);

            // Starts as "verifactu", so if Modo() itself throws, the catch below does not allow
            // printing.
            string modo = "verifactu";
            try
            {
                modo = VerifactuCliente.Modo();

                // Solo se sella a partir de la fecha de arranque. El historico se imprime tal y como salio.
                if (!VerifactuPolitica.SeSella(fecha, Arranque))
                {
                    VerifactuLog.Escribir(quien + ": del " + fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) +
                                          ", anterior al arranque (" + Arranque.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) +
                                          "): NO se sella y se imprime igual");
                    // A sale before the start date may be printed, and nothing is written to
                    // ADM_LOG_ERRORS for it.
                    Limpiar(MotivoSellado.AnteriorAlArranque, true);
                    return true;
                }

                // SIN SERIE NO SE SELLA NADA: la serie es lo unico que distingue a dos locales del mismo NIF.
                if (string.IsNullOrEmpty((serieLocal ?? "").Trim()))
                {
                    VerifactuLog.Escribir(quien + ": el local no tiene SERIE fiscal configurada (TIENDAS.SERIE). NO SE SELLA y el papel sale igual. " +
                                          "Sin serie no hay numero de factura, y es lo unico que distingue a dos locales del mismo NIF.");
                    // Unlike the start-date exit, this exit also leaves a row in ADM_LOG_ERRORS.
                    RegistrarSinRegistrar(sql, quien, "SERIE del local sin configurar");
                    Limpiar(MotivoSellado.SinSerie, true);
                    return true; // el cierre rapido NO se rompe
                }

                // Sin numero propio NO se sella: NO hay QR y el papel sale igual.
                string numeroRegistrado = VerifactuPolitica.NumeroRegistrado(serieLocal, tipo, numeroPropio);
                // NumeroRegistrado gives null when no number can be formed. QueNumeroFalta then
                // names, by document type, which source was missing for the logs.
                if (numeroRegistrado == null)
                {
                    string queFalta = QueNumeroFalta(tipo);
                    VerifactuLog.Escribir(quien + ": sin " + queFalta + ". NO SE SELLA y el papel sale igual: " +
                                          "registrarlo con el numero de otro generador puede chocar con el de otro documento del mismo local, " +
                                          "y un numero duplicado tumba el ENVIO ENTERO.");
                    RegistrarSinRegistrar(sql, quien, queFalta);
                    Limpiar(MotivoSellado.SinNumeroDeDocumento, true);
                    return true; // el cierre rapido NO se rompe
                }

                // The record is built from the SUB_TOTAL and TIPOIVA columns of the lines read by
                // the caller. The series sent is the one SerieDelDocumento derives for this
                // document type, not the raw local series.
                VerifactuRegistro registro = VerifactuVenta.Construir(
                    lineas, total, VerifactuPolitica.SerieDelDocumento(serieLocal, tipo), numeroRegistrado,
                    fecha, razonEmisor, descripcion, "SUB_TOTAL", "TIPOIVA", descuentoImporte);
                registro.Destinatarios = destinatarios;
                registro.SimplificadaCualificada = simplificadaCualificada;

                // For example, a total of 12.50 with no lines ends in SinDesglose below. A total
                // of 0 with no lines, or a null total, carries on and is sent to the module.
                bool hayLineas = registro.Desglose != null && registro.Desglose.Detalles.Count > 0;
                bool sePaga = total.HasValue && total.Value != decimal.Zero;
                if (!hayLineas && sePaga)
                {
                    // El cobro se grabo y VENTA_DETALLE no tiene ni una linea: no hay desglose que firmar.
                    VerifactuLog.Escribir(quien + ": se cobraron " + total.Value.ToString("0.00", CultureInfo.InvariantCulture) +
                                          " y no hay ni una linea en VENTA_DETALLE que los desglose. NO SE SELLA y el papel sale igual: " +
                                          "registrarlo seria declarar una factura que cobra dinero y no repercute IVA.");
                    RegistrarSinRegistrar(sql, quien, "lineas que desglosen el importe cobrado");
                    Limpiar(MotivoSellado.SinDesglose, true);
                    return true; // el cierre rapido NO se rompe
                }

                // From here there are three outcomes: no answer (null), sealed, or refused. All of
                // them reach the print decision below.
                VerifactuRespuesta respuesta = VerifactuCliente.Sellar(registro);
                // No answer keeps Registrado false. Only the motive changes, on the object Limpiar
                // created at the start of this call.
                if (respuesta == null)
                {
                    VerifactuLog.Escribir(quien + ": el modulo no contesto (modo " + modo + ")");

                    // Se avisa una vez. Si siguen cayendo no se apunta otro aviso: ADM_LOG_ERRORS se llenaria sola.
                    if (!_moduloMudoAvisado)
                    {
                        // Marked before writing, so a failure in RegistrarSinRegistrar does not
                        // cause repeated rows either.
                        _moduloMudoAvisado = true;
                        RegistrarSinRegistrar(sql, quien, "respuesta del modulo de sellado");
                    }
                    _ultimoResultado.Motivo = MotivoSellado.ModuloMudo;
                }
                else if (respuesta.Sellado)
                {
                    // This is the only place where the response and number are kept;
                    // PintarEnElTicket paints from them.
                    UltimaRespuesta = respuesta;
                    UltimoNumero = numeroRegistrado;
                    _ultimoResultado.Motivo = MotivoSellado.Sellado;
                    _ultimoResultado.Registrado = true;
                    VerifactuLog.Escribir(quien + ": sellada " + numeroRegistrado + " " + respuesta.Huella + (respuesta.YaEstaba ? " (ya estaba)" : "") + " modo " + modo);
                }
                else
                {
                    // Rechazo firme del modulo.
                    VerifactuLog.Escribir(quien + ": RECHAZADA -- " + respuesta.Error);
                }

                // Whether the paper may come out after no answer, a seal or a refusal is decided
                // by VerifactuPolitica from the mode and the response, not here.
                bool imprimir = VerifactuPolitica.SePuedeImprimir(true, modo, respuesta);
                _ultimoResultado.SePuedeImprimir = imprimir;
                return imprimir;
            }
            catch (Exception ex)
            {
                VerifactuLog.Excepcion(quien, ex);
                // Any exception clears the state again. Only in the "preparado" mode is printing
                // still allowed.
                bool imprimir = modo == "preparado"; // solo en modo preparado se deja salir el papel
                Limpiar(MotivoSellado.NoRegistrado, imprimir);
                return imprimir;
            }
        }
        #endregion

        #region Auxiliares de base de datos

        private static string QueNumeroFalta(TipoDocumento tipo)
        {
            // The text names the field and table that should have given the number, for the log
            // and for ADM_LOG_ERRORS.
            return tipo == TipoDocumento.PagoParcial
                ? "VENTA_PAGOS.ID (el cobro no llego a grabarse)"
                : "ORDER_NO (la cuenta no llego a grabarse en VENTA_CABECERA)";
        }
        private static Cabecera LeerCabecera(SQLClassFB sql, object ordenId)
        {
            try
            {
                // The order id goes through IdParaSql, so a non-integer id becomes a null
                // comparison that finds no row.
                DataTable dt = sql.LoadTable(
                    "select c.ORDER_NO, c.TOTAL, c.ORDER_DATE, c.DISC_VALUE, c.SERIE " +
                    "  from VENTA_CABECERA c " +
                    " where c.ORDER_NO = " + IdParaSql(ordenId));
                if (dt == null || dt.Rows.Count == 0) return null;

                DataRow r = dt.Rows[0];
                // A null ORDER_NO would fail to convert and end in the catch, returning null.
                long id = Convert.ToInt64(r["ORDER_NO"], CultureInfo.InvariantCulture);
                // A missing date becomes the current time and a missing discount becomes 0. An
                // ORDER_NO of 0 gives a null NumeroPropio, which later stops sealing and
                // cancellation.
                return new Cabecera
                {
                    OrdenId = id,
                    Total = ADecimalOpcional(r["TOTAL"]),
                    Fecha = r["ORDER_DATE"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["ORDER_DATE"]),
                    Descuento = ADecimalOpcional(r["DISC_VALUE"]) ?? decimal.Zero,
                    Serie = SerieDe(r["SERIE"]),
                    NumeroPropio = id != 0 ? id : (long?)null
                };
            }
            catch (Exception ex)
            {
                VerifactuLog.Excepcion("Orden " + ordenId + ": leyendo la cabecera", ex);
                // Errors and missing rows both give null, so callers cannot tell them apart.
                return null;
            }
        }
        private static List<VerifactuRegistro.Destinatario> DestinatariosDe(SQLClassFB sql, object ordenId)
        {
            List<VerifactuRegistro.Destinatario> lista = new List<VerifactuRegistro.Destinatario>();
            try
            {
                // An inner join: a sale with no customer, or a CUSTOMER_ID with no match in
                // CLIENTESC, gives no row and so no recipient.
                DataTable dt = sql.LoadTable(
                    "select cl.NOMBRE, cl.CIF from VENTA_CABECERA c " +
                    "  join CLIENTESC cl on cl.CODIGODECLIENTE = c.CUSTOMER_ID " +
                    " where c.ORDER_NO = " + IdParaSql(ordenId));
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Null name or CIF becomes an empty string, so callers can test Nif with
                    // IsNullOrEmpty.
                    lista.Add(new VerifactuRegistro.Destinatario
                    {
                        NombreRazon = dt.Rows[0]["NOMBRE"] == DBNull.Value ? "" : dt.Rows[0]["NOMBRE"].ToString().Trim(),
                        Nif = dt.Rows[0]["CIF"] == DBNull.Value ? "" : dt.Rows[0]["CIF"].ToString().Trim()
                    });
                }
            }
            catch (Exception ex)
            {
                // On error the list stays empty, and the sale is then sealed as a ticket without a
                // recipient.
                VerifactuLog.Excepcion("Orden " + ordenId + ": leyendo el destinatario", ex);
            }
            return lista;
        }

        /// <summary>
        /// El identificador como numero entero para la consulta; "null" si no lo es, y asi la consulta no encuentra nada.
        /// </summary>
        private static string IdParaSql(object valor)
        {
            if (valor == null || valor == DBNull.Value) return "null";
            try
            {
                // For example, "125" gives 125, while 12.5 is not whole and gives "null". A value
                // too large for long makes the cast throw, and the catch also turns that into
                // "null".
                decimal d = Convert.ToDecimal(valor, CultureInfo.CurrentCulture);
                if (d != decimal.Truncate(d)) return "null";
                return ((long)d).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return "null";
            }
        }

        /// <summary>
        /// Deja constancia en ADM_LOG_ERRORS de que un documento no se ha registrado; si no es posible, el TPV no se
        /// entera y sigue vendiendo.
        /// </summary>
        private static void RegistrarSinRegistrar(SQLClassFB sql, string quien, string queFalta)
        {
            try
            {
                // Without a connection string nothing is written, and the caller carries on.
                if (sql == null || string.IsNullOrEmpty(sql.Strconnection)) return;

                int usuario;
                // A user id that is not an integer is stored as user 0.
                if (!int.TryParse(ParametersClass.UserID, NumberStyles.Integer, CultureInfo.InvariantCulture, out usuario))
                    usuario = 0;

                string detalle = "SELLADO " + quien + ": sin " + (queFalta ?? "numero de documento") +
                                 ". NO se ha registrado ante la AEAT; el papel SI ha salido.";
                // The text is capped at 300 characters, within the 350 declared for the parameter.
                if (detalle.Length > 300) detalle = detalle.Substring(0, 300);

                // Opens its own connection from the connection string and uses parameters instead
                // of going through LoadTable. Every failure is only logged, so a sale is never
                // stopped by this note.
                using (FirebirdSql.Data.FirebirdClient.FbConnection conn = new FirebirdSql.Data.FirebirdClient.FbConnection(sql.Strconnection))
                {
                    conn.Open();
                    using (FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                        "insert into ADM_LOG_ERRORS (ID_USER,LOG_DATE,MODULE,LOG_DES) values (@u,@f,@m,@d)", conn))
                    {
                        cmd.Parameters.Add("@u", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = usuario;
                        cmd.Parameters.Add("@f", FirebirdSql.Data.FirebirdClient.FbDbType.TimeStamp).Value = DateTime.Now;
                        cmd.Parameters.Add("@m", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, 50).Value = "SIN REGISTRAR";
                        cmd.Parameters.Add("@d", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, 350).Value = detalle;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                VerifactuLog.Excepcion(quien + ": apuntando en ADM_LOG_ERRORS que no se ha registrado", ex);
            }
        }
        /// <summary>
        /// La serie del documento. Si no la tiene, cae a ParametersClass.Serie.
        /// </summary>
        private static string SerieDe(object valor)
        {
            // Blank or null values become an empty string first, so a series of only spaces also
            // falls back.
            string s = valor == DBNull.Value || valor == null ? "" : valor.ToString().Trim();
            if (s.Length > 0) return s;
            // A null ParametersClass.Serie gives an empty string, which Sellar then rejects as a
            // missing series.
            return (ParametersClass.Serie ?? "").Trim();
        }
        private static long? ANumeroOpcional(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            // The cast truncates toward zero, so 12.9 gives 12. A value that does not convert, or
            // that is too large for long, gives null.
            try { return (long)Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }
        private static decimal? ADecimalOpcional(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            // Unlike IdParaSql, this converts with the invariant culture.
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }

        #endregion

        /// <summary>
        /// One header row as read by LeerCabecera. Total may be null, Descuento defaults to 0, and
        /// NumeroPropio is null when ORDER_NO is 0.
        /// </summary>
        private sealed class Cabecera
        {
            public long OrdenId;
            public decimal? Total;
            public DateTime Fecha;
            public decimal Descuento;
            public string Serie;
            public long? NumeroPropio;
        }
    }
}
