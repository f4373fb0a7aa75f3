using System;
using System.Data;
using System.Globalization;

namespace DorriTix
{
    //================================================================
    // ANULACION_DE_VENTAS_REGISTRADAS: que se ha de mirar y que se ha
    // de devolver para anular una venta que ya esta sellada ante la
    // AEAT.
    //
    // Un TPV no borra: marca.  La cabecera queda como anulada y el
    // stock se devuelve; el registro ante la AEAT se anula antes.
    //================================================================
    public static class AnulacionVenta
    {
        // ----------------------------------------------------------
        // Lo que se le ensena al cajero antes de anular: la cuenta, las
        // lineas y el motivo por el que el boton no debe activarse.  Se
        // lee con select sueltos.
        // ----------------------------------------------------------
        public static ResumenAnulacion Preparar(SQLClassFB sql, long ordenNo)
        {
            // SePuede starts at its default. Every early return below sets SePuede to false and
            // fills in a Motivo for the cashier.
            var r = new ResumenAnulacion { OrdenNo = ordenNo };

            //--    cabecera: estado y serie con la que se registro
            //--       VENTA_CABECERA.SERIE guarda la serie con la que se registro la venta; si esta vacia se cae a ParametersClass.Serie
            DataTable cab;
            try
            {
                cab = sql.LoadTable(
                    "select c.ORDER_NO, c.ORDER_CANCELED, c.ORDER_COMPLETED, c.PAID, c.SHIFT_NO, " +
                    "       c.TIPO_PAGO, c.TOTAL, c.ORDER_DATE, c.TABLE_ID, c.SERIE " +
                    "  from VENTA_CABECERA c where c.ORDER_NO = " + ordenNo.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A failed read is logged, then shown to the cashier the same way as a missing
                // account, so the button stays off.
                VerifactuLog.Excepcion("Anulacion: leyendo la cabecera de " + ordenNo.ToString(), ex);
                r.SePuede = false;
                r.Motivo = "No se encuentra esta cuenta.";
                return r;
            }
            // No rows means there is no header for this ORDER_NO. Only the first row is used from
            // here on.
            if (cab == null || cab.Rows.Count == 0)
            {
                r.SePuede = false;
                r.Motivo = "No se encuentra esta cuenta.";
                return r;
            }
            DataRow c0 = cab.Rows[0];

            //--    mirar si la cuenta se cobro por comensales; si no se puede mirar se avisa, no se anula
            int lineasConPagoParcial;
            try
            {
                // This opens its own connection instead of going through sql, so the count can
                // bind ordenNo as a BigInt parameter and come back as a scalar.
                using (var cnn = new FirebirdSql.Data.FirebirdClient.FbConnection(sql.Strconnection))
                {
                    cnn.Open();
                    using (var cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                        "select count(*) N from VENTA_DETALLE d where d.CAB_ID = @n " +
                        "   and coalesce(d.ID_PAGO_PAR, 0) <> 0", cnn))
                    {
                        cmd.Parameters.Add("@n", FirebirdSql.Data.FirebirdClient.FbDbType.BigInt).Value = ordenNo;
                        // Counts the lines whose ID_PAGO_PAR is set and not zero. coalesce turns a
                        // null into 0, so lines with a null are not counted.
                        lineasConPagoParcial = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception ex)
            {
                // If this check fails, the cancellation is refused rather than assuming there was
                // no split payment.
                VerifactuLog.Excepcion("Anulacion: mirando si la cuenta " + ordenNo.ToString() + " se cobro por comensales", ex);
                r.SePuede = false;
                r.Motivo = "No se ha podido comprobar si esta mesa se cobró por comensales, así que no se anula. Vuelva a intentarlo.";
                return r;
            }

            // AEntero reads null, DBNull or an unconvertible value as 0. So a missing
            // ORDER_CANCELED counts as not cancelled, and a missing SHIFT_NO as shift 0.
            var estado = new EstadoCuenta
            {
                OrdenNo = ordenNo,
                Anulada = AEntero(c0["ORDER_CANCELED"]) == 1,
                Completada = AEntero(c0["ORDER_COMPLETED"]) == 1,
                Cobrada = AEntero(c0["PAID"]) == 1,
                TurnoDeLaCuenta = AEntero(c0["SHIFT_NO"]),
                TurnoActual = ParametersClass.NbShift,
                TipoPago = c0["TIPO_PAGO"] == DBNull.Value ? "" : c0["TIPO_PAGO"].ToString(),
                LineasConPagoParcial = lineasConPagoParcial,
                TienePermiso = ParametersClass.TienePermiso("VENTA_ANULAR")
            };
            // A null reason from the rules is the only way SePuede becomes true.
            r.Motivo = ReglasAnulacion.PorQueNoSePuede(estado);
            r.SePuede = r.Motivo == null;

            // These fields are only for display. With no ORDER_DATE the current time is shown.
            r.Fecha = c0["ORDER_DATE"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(c0["ORDER_DATE"]);
            r.Mesa = c0["TABLE_ID"] == DBNull.Value ? "" : c0["TABLE_ID"].ToString().Trim();
            r.TipoPago = estado.TipoPago.Trim();
            r.Total = ADecimal(c0["TOTAL"]);
            // The series stored on the header wins. An empty SERIE falls back to the configured
            // ParametersClass.Serie, trimmed, with null read as empty.
            string serieRegistrada = c0["SERIE"] == DBNull.Value ? "" : c0["SERIE"].ToString().Trim();
            if (serieRegistrada.Length == 0) serieRegistrada = (ParametersClass.Serie ?? "").Trim();
            // A null from NumeroRegistrado is shown as an empty invoice number.
            r.NumeroFactura = VerifactuPolitica.NumeroRegistrado(serieRegistrada, TipoDocumento.Venta, ordenNo) ?? "";

            //--    las lineas, que es lo que se le enseña antes de anular
            DataTable det = sql.LoadTable(
                "select d.ITEM_DESCRIPTION, d.QTY, d.PRICE, d.SUB_TOTAL " +
                "  from VENTA_DETALLE d where d.CAB_ID = " + ordenNo.ToString(CultureInfo.InvariantCulture) +
                " order by d.NUMBEROFITEM");
            // A null table leaves Lineas empty. The preview still comes back with whatever SePuede
            // and Motivo the rules gave.
            if (det != null)
            {
                for (int i = 0; i < det.Rows.Count; i++)
                {
                    r.Lineas.Add(new LineaResumen
                    {
                        Descripcion = det.Rows[i]["ITEM_DESCRIPTION"].ToString().Trim(),
                        Cantidad = ADecimal(det.Rows[i]["QTY"]),
                        Precio = ADecimal(det.Rows[i]["PRICE"]),
                        Importe = ADecimal(det.Rows[i]["SUB_TOTAL"])
                    });
                }
            }

            return r;
        }

        // ----------------------------------------------------------
        // La anulacion de verdad.
        //
        // Orden deliberado: primero se anula el registro ante la AEAT y se
        // comprueba que ha ido bien; solo despues se marca la cabecera y
        // se devuelve el stock.  Asi no se puede quedar una cuenta
        // marcada como anulada si el registro no se ha cursado.
        //
        // El stock no se toca a mano con un UPDATE: se devuelve por el
        // procedimiento almacenado UPDATE_PROD_QTY, todo dentro de una
        // misma transaccion.
        // ----------------------------------------------------------
        public static ResultadoAnulacion Ejecutar(SQLClassFB sql, long ordenNo)
        {
            // Preparar runs again here, so the real cancellation is gated by the same checks as
            // the preview, read fresh from the database.
            ResumenAnulacion r = Preparar(sql, ordenNo);
            if (!r.SePuede) return new ResultadoAnulacion { Hecha = false, Motivo = r.Motivo };

            //--    antes de marcar nada: anular el registro ante la AEAT; si no se puede, NO se marca la cabecera y se avisa al cajero
            ResultadoSellado anul = VerifactuTPV.AnularVentaAnteLaAEAT(sql, ordenNo);
            // Nothing in the database has been touched yet when this returns, so the account stays
            // exactly as it was.
            if (!anul.Registrado)
            {
                return new ResultadoAnulacion
                {
                    Hecha = false,
                    Motivo = string.IsNullOrEmpty(anul.Descripcion)
                        ? "No se ha podido anular el registro ante la AEAT. La cuenta NO se ha anulado."
                        : anul.Descripcion
                };
            }

            string orden = ordenNo.ToString(CultureInfo.InvariantCulture);
            try
            {
                using (var cnn = new FirebirdSql.Data.FirebirdClient.FbConnection(sql.Strconnection))
                {
                    cnn.Open();
                    // The header mark and every stock return share one transaction. If any of them
                    // throws, the commit below is never reached.
                    using (FirebirdSql.Data.FirebirdClient.FbTransaction tran = cnn.BeginTransaction())
                    {
                        //--    La cabecera se marca con ORDER_CANCELED = 1 y CANCELED_REASON = 'ANULADA'.
                        using (var cab = new FirebirdSql.Data.FirebirdClient.FbCommand(
                            "update VENTA_CABECERA set ORDER_CANCELED = 1, " +
                            "       CANCELED_REASON = 'ANULADA' where ORDER_NO = @n", cnn, tran))
                        {
                            cab.Parameters.Add("@n", FirebirdSql.Data.FirebirdClient.FbDbType.BigInt).Value = ordenNo;
                            cab.ExecuteNonQuery();
                        }

                        //--    el stock, por el procedimiento que el TPV usa
                        DataTable lin = new DataTable();
                        // The lines are read inside the same transaction, after the header update.
                        using (var qry = new FirebirdSql.Data.FirebirdClient.FbCommand(
                            "select d.ITEM_ID, d.QTY, d.SUBOP_OF, d.INV_MULTIPLIER from VENTA_DETALLE d " +
                            " where d.CAB_ID = " + orden, cnn, tran))
                        using (FirebirdSql.Data.FirebirdClient.FbDataReader rd = qry.ExecuteReader())
                        {
                            lin.Load(rd);
                        }
                        using (var upd = new FirebirdSql.Data.FirebirdClient.FbCommand("UPDATE_PROD_QTY", cnn, tran))
                        {
                            upd.CommandType = CommandType.StoredProcedure;
                            for (int i = 0; i < lin.Rows.Count; i++)
                            {
                                // A line with SUBOP_OF 0 always gets a multiplier of 1. Any other
                                // line passes its own INV_MULTIPLIER.
                                int of = AEntero(lin.Rows[i]["SUBOP_OF"]);
                                string articulo = lin.Rows[i]["ITEM_ID"].ToString();
                                DevolucionDeLinea dev = ReglasAnulacion.LineaDevuelta(
                                    of, articulo, ADecimal(lin.Rows[i]["QTY"]),
                                    of == 0 ? decimal.One : ADecimal(lin.Rows[i]["INV_MULTIPLIER"]));
                                // An empty Articulo from LineaDevuelta means this line returns no
                                // stock, so the procedure is not called for it.
                                if (dev.Articulo.Length == 0) continue;

                                // One command is reused for every line, so its parameters are
                                // cleared before each call.
                                upd.Parameters.Clear();
                                upd.Parameters.Add("@BUTTON_ID", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, 31).Value = dev.Articulo;
                                upd.Parameters.Add("@QTYADD", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = dev.Cantidad;
                                upd.ExecuteNonQuery();
                            }
                        }

                        // This is only reached once every line has gone through UPDATE_PROD_QTY
                        // without an exception.
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // At this point the AEAT record is already cancelled but nothing is marked in the
                // database. The log and the message both say so.
                VerifactuLog.Excepcion("Anulacion de la orden " + ordenNo.ToString() +
                    ": el registro YA se anulo ante la AEAT y la base NO se ha marcado", ex);
                return new ResultadoAnulacion
                {
                    Hecha = false,
                    Motivo = "El registro se anulo ante la AEAT pero no se ha podido marcar en la caja. "
                        + "Vuelva a intentarlo; si sigue igual, avise al responsable."
                };
            }

            return new ResultadoAnulacion { Hecha = true };
        }

        /// <summary>
        /// Null, DBNull or anything that does not convert reads as 0.
        /// </summary>
        private static int AEntero(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Same rule for decimals: an unreadable value counts as 0.
        /// </summary>
        private static decimal ADecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0m; }
        }
    }
}
