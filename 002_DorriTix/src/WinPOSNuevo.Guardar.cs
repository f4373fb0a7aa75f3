/*
 * Saves the order shown in the window to a Firebird database inside one transaction, either by
 * inserting a new order or by rewriting an existing open one, and logs any failure. The
 * finish-button handler first checks that there are detail lines and a seller, fills in customer
 * defaults, then branches on OpSave. For OpSave 1 it creates a header through ADD_ORDER_HEADER and
 * inserts every row of tblDetail. For OpSave 2 it updates the header through UPDATE_ORDER_HEADER,
 * returns the stock of the unsettled old lines, deletes them and inserts the current rows again.
 * Every inserted line also deducts stock through UPDATE_PROD_QTY, and gift certificates are issued
 * or marked used in the same transaction. On an exception the transaction is rolled back, the
 * message is shown, and RegistrarErrorGuardado records it on a separate connection.
 */
using DevExpress.Xpf.Grid;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WinPOSNuevo.xaml
    /// </summary>
    /// 
    public partial class WinPOSNuevo : Window
    {

        #region btnFinish-FuncionalidadGuardarVenta
        // Aqui guarda la venta, y, ajusta las ordenes al finalizar la misma
        private void btnFinishFb_Click(object sender, RoutedEventArgs e)
        {
            // 1ero, creamos algunas variables necesarias
            //   Donde esReset indica si se reinician los puntos del cliente
            //   Donde idVale se utilizara para almacenar el id del vale de regalo generado
            bool esReset = false;
            int idVale = 0;
            // Per-line working values, overwritten for each row of tblDetail. tipoLinea is
            // declared outside the loops, so a row that matches none of the line-type tests keeps
            // the previous row's type, or the empty string on the first row.
            decimal precio, subtotal, cantidad, porcDescuento, descuento, multiplicador, tipoIva;
            int respon,
                subOpOf,
                noTax;
            decimal qtyEnviada;
            string tipoLinea = string.Empty,
                descEnviada,
                sqlDetalle,
                itemId = string.Empty;

            DataTable context;
            // Comprueba que se hayan seleccionado artículos
            if (tblDetail.Rows.Count == 0)
            {
                // With no detail lines nothing is opened or written. The user is warned and focus
                // goes back to the barcode box so scanning can continue.
                WdialogmessageNuevo aviso = new WdialogmessageNuevo();
                aviso.btncancel.Visibility = Visibility.Hidden;
                aviso.lblmessage.Text = "Por favor, Seleccione los Articulos...!!";
                aviso.ShowDialog();
                txtbarcode.Focus();
                return;
            }
            // Comprueba que tenia el vendedor
            else if (ResponID == "")
            {
                // An empty ResponID stops the save before any database work. Focus moves to the
                // employee button so a seller can be chosen.
                WdialogmessageNuevo aviso = new WdialogmessageNuevo();
                aviso.btncancel.Visibility = Visibility.Hidden;
                aviso.lblmessage.Text = "Por favor, Seleccione Al vendedor...!!";
                aviso.ShowDialog();
                btnempleado.Focus();
                return;
            }

            

            // Recopilación de datos de la venta, cliente, encargado y artículos
            context = new DataTable();

            // text stays empty and is passed as FUTURE_ORDER. num is the row index used by the
            // insert loops.
            string text = string.Empty;
            int num = 0;

            // A missing customer name or phone is replaced with fixed placeholders, so the header
            // parameters CUSTOMER_NAME and CUST_TELEPHONE never receive null from these fields.
            if (CustName == null)
            {
                CustName = "VARIOS";
            }

            if (CustPhone == null)
            {
                CustPhone = "000";
            }

            // CalTotal runs before either branch, and both branches then read lbltotal.Text to get
            // the header total.
            CalTotal();

            // Apertura de conexión SQL firebird

            FbConnection myConnection = new FbConnection(sqlaccfb.Strconnection);
            // Assigned in each case right after the connection is opened. All commands in a branch
            // share this one transaction, so a failure anywhere undoes the header, the lines, the
            // table release, the gift certificates and the stock changes together.
            FbTransaction myTrans;

            // 1 inserts a new order and 2 rewrites the order whose number is in ID. Any other
            // value skips both branches and only refocuses the barcode box.
            switch (OpSave) // Mediante el switch decide si es una nueva venta o una ya existente es una comida que continua en proceso
            {


                // Di es una nueva venta
                case 1:
                    {

                        // Se abre conexion
                        myConnection.Open();

                        // Se inicia la transacción
                        myTrans = myConnection.BeginTransaction();

                        // Inicio de intento de guardado
                        try
                        {
                            // Se indica al usuario que se está guardando con fines visuales
                            Cursor = Cursors.Wait;


                            // The previous table is freed only when a new table was picked and it
                            // differs from the current one. After that, TABLEID holds the new
                            // table, and that value is written into the header.
                            if (TABLENEW != 0)
                                if (TABLENEW != TABLEID)
                                {
                                    // ExeSql returning false is turned into an exception, so the
                                    // catch block rolls back everything done in this transaction.
                                    if (!sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLEID + "; ", myConnection, myTrans))
                                    {
                                        throw new Exception("No se pudo liberar la mesa " + TABLEID + ".");
                                    }
                                    TABLEID = TABLENEW;
                                }

                            // The header total is parsed from the label text. A value that does
                            // not parse throws, which leads to the rollback path.
                            decimal TOTAL = Convert.ToDecimal(lbltotal.Text);

                            // ADD_ORDER_HEADER receives the header values, with payment fields set
                            // to zero or empty for an order not yet paid. It returns the new order
                            // number in ID_REG and a points-reset flag in ISRESET.
                            FbCommand command = new FbCommand();
                            command.Connection = myConnection;
                            command.CommandType = CommandType.StoredProcedure;
                            command.CommandText = "ADD_ORDER_HEADER";
                            command.Transaction = myTrans;
                            command.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                            command.Parameters.Add("@ORDER_DATE", FbDbType.TimeStamp).Value = DateTime.Now;
                            command.Parameters.Add("@TOTAL", FbDbType.Decimal).Value = TOTAL;
                            command.Parameters.Add("@ORDER_TYPE", FbDbType.VarChar, 10).Value = ordertype.ToString();
                            command.Parameters.Add("@MONEY_TAKEN", FbDbType.Decimal).Value = 0;
                            command.Parameters.Add("@GIFT_VALUE", FbDbType.Decimal).Value = GiftAmount;
                            command.Parameters.Add("@CHANGE_BACK", FbDbType.Decimal).Value = 0;
                            command.Parameters.Add("@IS_DELETED", FbDbType.SmallInt).Value = 0;
                            command.Parameters.Add("@TILL_ID", FbDbType.Integer).Value = 0;
                            command.Parameters.Add("@USER_ID", FbDbType.VarChar).Value = ParametersClass.UserID;
                            command.Parameters.Add("@TABLE_ID", FbDbType.Integer).Value = TABLEID;
                            command.Parameters.Add("@STORE_POINTS", FbDbType.Integer).Value = 1;
                            command.Parameters.Add("@FUTURE_ORDER", FbDbType.VarChar, 20).Value = text;
                            command.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar, 40).Value = CustName;
                            command.Parameters.Add("@CUST_TELEPHONE", FbDbType.VarChar, 15).Value = CustPhone;
                            command.Parameters.Add("@PAY_METHOD", FbDbType.VarChar, 11).Value = "";
                            command.Parameters.Add("@SURCHARGE", FbDbType.Float).Value = 0;
                            command.Parameters.Add("@NETT_VALUE", FbDbType.Decimal).Value = 0;
                            command.Parameters.Add("@DISC_VALUE", FbDbType.Decimal).Value = DiscLoyalty;
                            command.Parameters.Add("@DISC_REASON", FbDbType.VarChar, 50).Value = DiscReason;
                            command.Parameters.Add("@SHIFT_NO", FbDbType.Integer).Value = ParametersClass.NbShift;
                            command.Parameters.Add("@PAID", FbDbType.SmallInt).Value = 0;
                            command.Parameters.Add("@TRANSTYPE", FbDbType.SmallInt).Value = 1;

                            command.Parameters.Add("@WS_ID", FbDbType.SmallInt).Value = ParametersClass.WorkSTID;
                            command.Parameters.Add("@SERVICE_CHARGE", FbDbType.Float).Value = 0;
                            command.Parameters.Add("@TOTAL_TIP", FbDbType.Float).Value = Convert.ToDouble(Tip);
                            command.Parameters.Add("@RESPONSIBLE", FbDbType.VarChar).Value = ResponID;
                            command.Parameters.Add("@CCARD_ID", FbDbType.VarChar, 50).Value = "";
                            command.Parameters.Add("@CC_RAW_DATA", FbDbType.VarChar, 250).Value = "";
                            command.Parameters.Add("@RESET_POINTS_ON", FbDbType.Decimal).Value = ParametersClass.ResetPointOn;
                            command.Parameters.Add("@ACREDITO", FbDbType.SmallInt).Value = Acredito;

                            command.Parameters.Add("@NROCAJA", FbDbType.VarChar).Value = ParametersClass.CajaID;

                            command.Parameters.Add("@TIPO_PAGO", FbDbType.VarChar).Value = "NONE";

                            // Output parameters have no value when added. The procedure fills them
                            // during ExecuteNonQuery, and they are read right after it.
                            command.Parameters.Add("@ID_REG", FbDbType.Integer).Direction = ParameterDirection.Output;

                            command.Parameters.Add("@ISRESET", FbDbType.SmallInt).Direction = ParameterDirection.Output;
                            command.ExecuteNonQuery();
                            // ID is a window-level field. The serie update, every detail line
                            // (CAB_ID), the printed ticket and later OpSave 2 saves all use this
                            // value.
                            ID = Convert.ToInt32(command.Parameters["@ID_REG"].Value);


                            // ISRESET comes back as a small integer, and Convert.ToBoolean treats
                            // any nonzero value as true.
                            esReset = Convert.ToBoolean(command.Parameters["@ISRESET"].Value);
                            idVale = 0;

                            // The serie is set with a separate update on the header just created,
                            // inside the same transaction. A null ParametersClass.Serie is stored
                            // as an empty string.
                            FbCommand commandSerie = new FbCommand("update VENTA_CABECERA SET SERIE=@SERIE where ORDER_NO=@ORDER_NO", myConnection, myTrans);
                            commandSerie.Parameters.AddWithValue("@SERIE", ParametersClass.Serie ?? "");
                            commandSerie.Parameters.AddWithValue("@ORDER_NO", ID);
                            commandSerie.ExecuteNonQuery();


                            // Aca se verifica el registro de puntos del cliente
                            if (esReset && CUSTID != 0)
                            {
                                // When the procedure reports a points reset and the sale has a
                                // real customer (CUSTID not 0), the header command is reused to
                                // call ADD_GIFT_CERT. It clears the old parameters and passes a
                                // fixed amount of 10. The new certificate id is kept in idVale.
                                command.CommandText = "ADD_GIFT_CERT";
                                command.Parameters.Clear();
                                command.Parameters.Add("@ID", FbDbType.Integer).Direction = ParameterDirection.Output;
                                command.Parameters.Add("@GC_DATE", FbDbType.Date).Value = DateTime.Now;
                                command.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                                command.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar).Value = CustName;
                                command.Parameters.Add("@SHIFT_ID", FbDbType.Integer).Value = ParametersClass.NbShift;
                                command.Parameters.Add("@USED", FbDbType.SmallInt).Value = false;
                                command.Parameters.Add("@AMOUNT", FbDbType.SmallInt).Value = 10;
                                command.ExecuteNonQuery();
                                idVale = Convert.ToInt32(command.Parameters["@ID"].Value);
                            }

                            // A gift certificate applied to this sale (GCNumber not 0) is marked
                            // used within the transaction, so a later failure leaves it unused.
                            if (GCNumber != 0)
                            {
                                if (!sqlaccfb.ExeSql("update GIFT_CERTICATE set used=1 where ID=" + GCNumber, myConnection, myTrans))
                                {
                                    throw new Exception("No se pudo marcar como usado el vale de regalo " + GCNumber + ".");
                                }
                            }

                            // Aqui guarda el detalle del pedido
                            FbCommand command2 = new FbCommand
                            {
                                Connection = myConnection,
                                CommandType = CommandType.StoredProcedure,
                                CommandText = "ADD_ORDER_DETAILS"

                            };
                            // command2 is prepared but the loop below inserts lines with command4
                            // and adjusts stock with command3.
                            command2.Transaction = myTrans;

                            FbCommand command3 = new FbCommand
                            {
                                Connection = myConnection,
                                CommandType = CommandType.StoredProcedure,
                                CommandText = "UPDATE_PROD_QTY"

                            };
                            // command3 is created once and reused for every row's stock update;
                            // its parameters are cleared on each pass.
                            command3.Transaction = myTrans;

                            num = 0;
                            // Walks every row of tblDetail by index, from 0 to Count - 1. Each row
                            // yields one VENTA_DETALLE insert followed by one stock update.
                            while (num <= tblDetail.Rows.Count - 1)
                            {


                                // The insert is parameterized, and a new command is built for each
                                // row from this statement.
                                String st1 = "INSERT INTO VENTA_DETALLE(ITEM_DESCRIPTION, CAB_ID, WS_ID, PRICE, SUB_TOTAL_D, QTY, SUB_TOTAL, ITEM_TYPE, ITEM_ID,IS_SPECIAL_OFFER,SECOND_DESC,DISC_VALUE,NETT_VALUE,DISC_REASON,NUMBEROFITEM,USER_ID,RESPON,SUBOP_OF,INV_MULTIPLIER,NO_TAX,COMBOITEMS,NROCAJA,ELIM,GRUPOCOMBO,COD_OFERTA,SERIE,RECARGO_FRIO,TIPOIVA,ENV_PREP,TIPO_LINEA,GRUPOMENU,QTY_ENVIADA,DESC_ENVIADA) " +
                                                                        "VALUES(@ITEM_DESCRIPTION, @CAB_ID, @WS_ID, @PRICE, @SUB_TOTAL_D, @QTY, @SUB_TOTAL, @ITEM_TYPE, @ITEM_ID,@IS_SPECIAL_OFFER,@SECOND_DESC,@DISC_VALUE,@NETT_VALUE,@DISC_REASON,@NUMBEROFITEM, @USER_ID,@RESPON,@SUBOP_OF,@INV_MULTIPLIER,@NO_TAX,@COMBOITEMS,@NROCAJA,@ELIM,@GRUPOCOMBO,@COD_OFERTA,@SERIE,@RECARGO_FRIO,@TIPOIVA,@ENV_PREP,@TIPO_LINEA,@GRUPOMENU,@QTY_ENVIADA,@DESC_ENVIADA)";
                                // subtotal is reset to 0 before the line-type tests, so a row that
                                // matches none of them is stored with a subtotal of 0.
                                precio = Convert.ToDecimal(tblDetail.Rows[num]["Price"]);
                                subtotal = 0;

                                // Line type comes from two columns. Subtotal "MD" gives type MD
                                // with subtotal 0. Otherwise esmenu "SI" gives CME. esmenu "NO"
                                // gives GEN. Both CME and GEN use the numeric Subtotal.
                                if (tblDetail.Rows[num]["Subtotal"].ToString() == "MD")
                                {
                                    tipoLinea = "MD";
                                    subtotal = 0;
                                }
                                if ((tblDetail.Rows[num]["Subtotal"].ToString() != "MD") && (tblDetail.Rows[num]["esmenu"].ToString() == "SI"))
                                {
                                    tipoLinea = "CME";
                                    subtotal = Convert.ToDecimal(tblDetail.Rows[num]["Subtotal"]);
                                }
                                if (tblDetail.Rows[num]["esmenu"].ToString() == "NO")
                                {
                                    tipoLinea = "GEN";
                                    subtotal = Convert.ToDecimal(tblDetail.Rows[num]["Subtotal"]);
                                }

                                // Each numeric column goes through Convert. A DBNull or
                                // non-numeric cell throws here and the whole save is rolled back.
                                cantidad = Convert.ToDecimal(tblDetail.Rows[num]["Qty"]);
                                porcDescuento = Convert.ToDecimal(tblDetail.Rows[num]["dispercent"]);
                                descuento = Convert.ToDecimal(tblDetail.Rows[num]["disc"]);
                                multiplicador = Convert.ToDecimal(tblDetail.Rows[num]["Qtymul"]);
                                tipoIva = Convert.ToDecimal(tblDetail.Rows[num]["TipoIva"]);
                                respon = Convert.ToInt16(tblDetail.Rows[num]["Respon"]);
                                subOpOf = Convert.ToInt16(tblDetail.Rows[num]["subopof"]);
                                noTax = Convert.ToInt16(tblDetail.Rows[num]["NoTax"]);
                                itemId = tblDetail.Rows[num]["ID"].ToString();

                                // Each row gets its own command bound to the shared connection and
                                // transaction.
                                FbCommand command4 = new FbCommand(st1, myConnection,myTrans);

                                command4.Parameters.AddWithValue("@ITEM_DESCRIPTION", tblDetail.Rows[num]["Descrip"].ToString());
                                command4.Parameters.AddWithValue("@CAB_ID", ID);
                                command4.Parameters.AddWithValue("@WS_ID", ParametersClass.WorkSTID);
                                command4.Parameters.AddWithValue("@PRICE", precio);
                                // The same subtotal goes into SUB_TOTAL_D and SUB_TOTAL.
                                command4.Parameters.AddWithValue("@SUB_TOTAL_D", subtotal);
                                command4.Parameters.AddWithValue("@QTY", cantidad);
                                command4.Parameters.AddWithValue("@SUB_TOTAL", subtotal);
                                command4.Parameters.AddWithValue("@ITEM_TYPE", 1);
                                command4.Parameters.AddWithValue("@ITEM_ID", itemId);
                                command4.Parameters.AddWithValue("@IS_SPECIAL_OFFER", 0);
                                command4.Parameters.AddWithValue("@SECOND_DESC", tblDetail.Rows[num]["Descrip"].ToString());
                                // DISC_VALUE takes the percentage from dispercent, while
                                // NETT_VALUE subtracts the absolute discount. For example,
                                // subtotal 20 and disc 3 store a net value of 17.
                                command4.Parameters.AddWithValue("@DISC_VALUE", porcDescuento);
                                command4.Parameters.AddWithValue("@NETT_VALUE", subtotal - descuento);
                                command4.Parameters.AddWithValue("@DISC_REASON", tblDetail.Rows[num]["disreason"].ToString());
                                // Lines are numbered from 1 in grid order, so row index 0 becomes
                                // item 1.
                                command4.Parameters.AddWithValue("@NUMBEROFITEM", num + 1);
                                command4.Parameters.AddWithValue("@USER_ID", ParametersClass.UserID);
                                command4.Parameters.AddWithValue("@RESPON", respon);
                                command4.Parameters.AddWithValue("@SUBOP_OF", subOpOf);
                                command4.Parameters.AddWithValue("@INV_MULTIPLIER", multiplicador);
                                command4.Parameters.AddWithValue("@NO_TAX", 0);
                                command4.Parameters.AddWithValue("@COMBOITEMS", tblDetail.Rows[num]["articuloscombo"].ToString());
                                command4.Parameters.AddWithValue("@NROCAJA", ParametersClass.CajaID);
                                command4.Parameters.AddWithValue("@ELIM", tblDetail.Rows[num]["Elim"].ToString());
                                command4.Parameters.AddWithValue("@GRUPOCOMBO", tblDetail.Rows[num]["grupocombo"].ToString());
                                command4.Parameters.AddWithValue("@COD_OFERTA", tblDetail.Rows[num]["oferta"].ToString());
                                command4.Parameters.AddWithValue("@SERIE", ParametersClass.Serie ?? "");
                                command4.Parameters.AddWithValue("@RECARGO_FRIO", tblDetail.Rows[num]["RecFrio"].ToString());
                                command4.Parameters.AddWithValue("@TIPOIVA", tipoIva);
                                command4.Parameters.AddWithValue("@ENV_PREP", tblDetail.Rows[num]["envprep"].ToString());
                                command4.Parameters.AddWithValue("@TIPO_LINEA", tipoLinea);
                                command4.Parameters.AddWithValue("@GRUPOMENU", tblDetail.Rows[num]["grupomenu"].ToString());
                                // The raw cell is passed through, so a DBNull here is stored as
                                // NULL.
                                command4.Parameters.AddWithValue("@QTY_ENVIADA", tblDetail.Rows[num]["qtyenviada"]);
                                command4.Parameters.AddWithValue("@DESC_ENVIADA", tblDetail.Rows[num]["descenviada"].ToString());

                                command4.ExecuteNonQuery();

                                // Se actualiza la cantidad
                                command3.CommandText = "UPDATE_PROD_QTY";
                                // Parameters are cleared because command3 is reused and would
                                // otherwise pile up parameters from earlier rows.
                                command3.Parameters.Clear();
                                // A row with a nonzero subopof deducts stock from the item named
                                // by subopof, scaled by Qtymul as a percentage. Qty 2 with Qtymul
                                // 50 gives a QTYADD of -2 * 50 / 100 = -1.
                                if (Convert.ToInt16(tblDetail.Rows[num]["subopof"]) != 0)
                                {
                                    command3.Parameters.Add("@BUTTON_ID", FbDbType.VarChar, 31).Value = tblDetail.Rows[num]["subopof"].ToString();
                                    command3.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[num]["Qty"]) * Convert.ToDecimal(tblDetail.Rows[num]["Qtymul"]) / 100;
                                }
                                else
                                {
                                    // A row with no sub-option parent deducts its own full
                                    // quantity from its own item ID. Qty 3 gives a QTYADD of -3.
                                    command3.Parameters.Add("@BUTTON_ID", FbDbType.Char, 31).Value = itemId;
                                    command3.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[num]["Qty"]);
                                }

                                command3.ExecuteNonQuery();

                                num++;
                            }


                            // Si todos pasaron sin problemas, se finaliza la transacción
                            myTrans.Commit();

                            // Reached only after the commit has succeeded.
                            Cursor = Cursors.None;

                        }
                        catch (Exception ex2)
                        {
                            // Setting Cursor to null drops the wait cursor set at the start of the
                            // save.
                            Cursor = null;

                            WdialogmessageNuevo.Aviso(ex2.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
                            // En caso de error en la comanda, se avisa
                            myTrans.Rollback();
                            myConnection.Close();

                            // The failure is logged after the rollback and on its own connection,
                            // so the rollback cannot remove the log entry.
                            RegistrarErrorGuardado(ex2.Message);

                            // Nothing is printed or sent, and OpSave stays 1, so pressing finish
                            // again tries a fresh insert.
                            return;
                        }

                        // Si todo salio bien, se finaliza la conexión


                        myConnection.Close();

                        // The wait cursor is cleared only after the connection is closed.
                        Cursor = null;


                        // Para impresiones
                        if (ordertype != 0)
                        {


                            // With a pre-sale till configured, a ticket is printed instead of
                            // sending the order for preparation. The window is then reset for a
                            // new sale and the method returns without refocusing the barcode box.
                            if (ParametersClass.CajaPreventa && OpSave == 1)
                            {
                                swGuardar = false;
                                // The report layout is loaded from Reports under the application
                                // base directory. For order 57, it gets nro 57 and the code "T57",
                                // is stamped with the current time, and prints to the receipt
                                // printer without a dialog.
                                Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\repticket.frx");

                                Report1.SetParameterValue("nro", ID);
                                Report1.SetParameterValue("cod", "T" + ID);
                                Report1.SetParameterValue("Fecha", DateTime.Now);

                                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                                Report1.PrintSettings.ShowDialog = false;
                                Report1.Print();

                                nuevaventa();
                                return;
                            }
                            else
                            {
                                // The order is sent for preparation, and OpSave becomes 2. The
                                // next finish on this same order then goes through the update
                                // branch instead of inserting a second header.
                                swGuardar = false;
                                EnviarPrepa(ID, true);
                                OpSave = 2;
                            }

                        }

                        // With ordertype 0, the order is saved but nothing is printed or sent, and
                        // OpSave stays 1.
                        break;
                    }



                // En caso de que fuera ua comanda, llamada, OpSave = 2
                case 2:


                    // The update branch opens its own connection and transaction. Every step below
                    // uses them, except the first LoadTable call.
                    myConnection.Open();
                    myTrans = myConnection.BeginTransaction();


                    try
                    {
                        Cursor = Cursors.Wait;


                        // The table is swapped the same way as for a new sale. The new TABLEID is
                        // written to the header further down.
                        if (TABLENEW != 0)
                            if (TABLENEW != TABLEID)
                            {
                                if (!sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLEID + "; ", myConnection, myTrans))
                                {
                                    throw new Exception("No se pudo liberar la mesa " + TABLEID + ".");
                                }
                                TABLEID = TABLENEW;
                            }


                        // UPDATE_ORDER_HEADER updates the header of the existing order in ID. It
                        // marks the order not paid (PAY_METHOD NO_PAID, PAID 0), sets MONEY_TAKEN
                        // to the label total, and returns the points-reset flag in ISRESET.
                        FbCommand command = new FbCommand();
                        command.Connection = myConnection;
                        command.Transaction = myTrans;
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "UPDATE_ORDER_HEADER";
                        command.Parameters.Add("@ORDER_NO", FbDbType.Integer).Value = ID;
                        command.Parameters.Add("@ACREDITO", FbDbType.SmallInt).Value = Acredito;
                        command.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                        command.Parameters.Add("@TOTAL", FbDbType.Decimal).Value = Convert.ToDecimal(lbltotal.Text);
                        command.Parameters.Add("@BEF_TOTAL", FbDbType.Decimal).Value = BeforeTotal;
                        command.Parameters.Add("@ORDER_TYPE", FbDbType.VarChar, 10).Value = ordertype;
                        command.Parameters.Add("@ORDER_COMPLETED", FbDbType.SmallInt).Value = 0;
                        command.Parameters.Add("@MONEY_TAKEN", FbDbType.Decimal).Value = Convert.ToDecimal(lbltotal.Text);
                        command.Parameters.Add("@CHANGE_BACK", FbDbType.Decimal).Value = 0;
                        command.Parameters.Add("@GIFT_VALUE", FbDbType.Decimal).Value = GiftAmount;
                        command.Parameters.Add("@STORE_POINTS", FbDbType.Integer).Value = 1;
                        command.Parameters.Add("@PAY_METHOD", FbDbType.VarChar, 11).Value = "NO_PAID";
                        command.Parameters.Add("@SURCHARGE", FbDbType.Float).Value = 0.0;
                        command.Parameters.Add("@NETT_VALUE", FbDbType.Decimal).Value = 0;
                        command.Parameters.Add("@DISC_VALUE", FbDbType.Decimal).Value = DiscLoyalty;
                        command.Parameters.Add("@DISC_REASON", FbDbType.VarChar, 50).Value = DiscReason;
                        command.Parameters.Add("@PAID", FbDbType.Integer).Value = 0;
                        command.Parameters.Add("@TRANSTYPE", FbDbType.SmallInt).Value = 1;
                        command.Parameters.Add("@SERVICE_CHARGE", FbDbType.Float).Value = 0.0;
                        command.Parameters.Add("@TOTAL_TIP", FbDbType.Float).Value = Tip;
                        command.Parameters.Add("@RESPONID", FbDbType.VarChar).Value = ResponID;
                        command.Parameters.Add("@RESET_POINTS_ON", FbDbType.Decimal).Value = ParametersClass.ResetPointOn;
                        command.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar, 40).Value = CustName;
                        command.Parameters.Add("@ISRESET", FbDbType.SmallInt).Direction = ParameterDirection.Output;
                        command.Parameters.Add("@NB_POINTS", FbDbType.Integer).Direction = ParameterDirection.Output;
                        command.ExecuteNonQuery();

                        // Same reset handling as for a new sale. The flag drives the ADD_GIFT_CERT
                        // call below.
                        esReset = Convert.ToBoolean(command.Parameters["@ISRESET"].Value);
                        idVale = 0;


                        // The table is written with a separate update because the header procedure
                        // is not given a table parameter.
                        sqlaccfb.ExeSql("update VENTA_CABECERA set TABLE_ID=" + TABLEID + " where ORDER_NO=" + ID, myConnection, myTrans);
                                               
                        // Aca se verifica el registro de puntos del cliente
                        if (esReset && CUSTID != 0)
                        {
                            // The header command is reused to issue a gift certificate with the
                            // fixed amount 10, only when points were reset and a customer is set.
                            command.CommandText = "ADD_GIFT_CERT";
                            command.Parameters.Clear();
                            command.Parameters.Add("@ID", FbDbType.Integer).Direction = ParameterDirection.Output;
                            command.Parameters.Add("@GC_DATE", FbDbType.Date).Value = DateTime.Now;
                            command.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                            command.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar).Value = CustName;
                            command.Parameters.Add("@SHIFT_ID", FbDbType.Integer).Value = ParametersClass.NbShift;
                            command.Parameters.Add("@USED", FbDbType.SmallInt).Value = 0;
                            command.Parameters.Add("@AMOUNT", FbDbType.SmallInt).Value = 10;
                            command.ExecuteNonQuery();
                            idVale = Convert.ToInt32(command.Parameters["@ID"].Value);
                        }

                        // The applied gift certificate is marked used inside the transaction, as
                        // in the insert branch.
                        if (GCNumber != 0)
                        {
                            if (!sqlaccfb.ExeSql("update GIFT_CERTICATE set used=1 where ID=" + GCNumber, myConnection, myTrans))
                            {
                                throw new Exception("No se pudo marcar como usado el vale de regalo " + GCNumber + ".");
                            }
                        }



                        //Borra los anteriores


                        DataTable d = sqlaccfb.LoadTable("Select od.*,pr.ES_COMBO from venta_detalle od LEFT JOIN ARTICULOS pr ON pr.CODIGODEARTICULO=od.ITEM_ID where CAB_ID=" + ID + " AND COALESCE(od.ID_PAGO_PAR,0) = 0 order by NUMBEROFITEM ");
                        // command2 is configured as a stored procedure; its CommandText is set to
                        // UPDATE_PROD_QTY before each use in the reinsert loop.
                        FbCommand command2 = new FbCommand();
                        command2.Connection = myConnection;
                        command2.CommandType = CommandType.StoredProcedure;
                        command2.Transaction = myTrans;


                        // Gives back the stock of every unsettled old line with a positive QTYADD,
                        // undoing the negative amount taken when the line was saved. A line of Qty
                        // 3 adds +3, and reinserting it unchanged takes -3, so the stock nets to
                        // zero.
                        for (int i = 0; i <= d.Rows.Count - 1; i++)
                        {
                            command.CommandText = "UPDATE_PROD_QTY";
                            command.Parameters.Clear();

                            // Lines tied to a sub-option return Qty * INV_MULTIPLIER / 100 to the
                            // parent in SUB_OP_OF, the reverse of the deduction made at insert
                            // time.
                            if (Convert.ToInt16(d.Rows[i]["SUBOP_OF"]) != 0)
                            {
                                command.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = Convert.ToInt16(d.Rows[i]["SUBOP_OF"]);
                                command.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = Convert.ToDecimal(d.Rows[i]["Qty"]) * Convert.ToDecimal(d.Rows[i]["INV_MULTIPLIER"]) / 100;
                            }
                            else
                            {
                                command.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = d.Rows[i]["ITEM_ID"].ToString();
                                command.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = Convert.ToDecimal(d.Rows[i]["Qty"]);
                            }

                            command.ExecuteNonQuery();
                        }


                        // Removes only the unsettled lines whose stock was just returned. Lines
                        // already tied to a partial payment stay in place.
                        if (!sqlaccfb.ExeSql("DELETE from VENTA_DETALLE WHERE CAB_ID="+ID+" AND COALESCE(ID_PAGO_PAR,0) = 0",myConnection,myTrans))
                        {
                            throw new Exception("No se pudo borrar el detalle anterior de la comanda "+ID+" para regrabarlo.");
                        }


                        // Algunas cargas de datos

                        DataTable tb1 = sqlaccfb.LoadTable("select COALESCE(MAX(NUMBEROFITEM),0) MAXNRO from VENTA_DETALLE where CAB_ID=" + ID + " AND COALESCE(ID_PAGO_PAR,0) <> 0", myConnection, myTrans);
                        int nro = (tb1 != null && tb1.Rows.Count != 0) ? Convert.ToInt32(tb1.Rows[0]["MAXNRO"]) : 0;

                        // Y aca se guarda todo
                        num = 0;
                        // Rewrites the current grid rows as new detail lines.
                        while (num <= tblDetail.Rows.Count - 1)
                        {
                            // Rows for which CobradaAparte returns true are skipped completely: no
                            // insert, no number and no stock change. This keeps them from
                            // duplicating the partially paid lines left in the table.
                            if ( ! CobradaAparte(tblDetail.Rows[num] ))
                            {

                                // nro only advances for rows actually inserted, so numbering has
                                // no gaps.
                                nro++;

                                // Line type and subtotal follow the same rules as in the insert
                                // branch: MD with 0, CME for menu rows, GEN for non-menu rows.
                                precio = Convert.ToDecimal(tblDetail.Rows[num]["Price"]);
                                subtotal = 0;
                                if (tblDetail.Rows[num]["Subtotal"].ToString() == "MD")
                                {
                                    tipoLinea = "MD";
                                    subtotal = 0;
                                }
                                if ((tblDetail.Rows[num]["Subtotal"].ToString() != "MD") && (tblDetail.Rows[num]["esmenu"].ToString() == "SI"))
                                {
                                    tipoLinea = "CME";
                                    subtotal = Convert.ToDecimal(tblDetail.Rows[num]["Subtotal"]);
                                }
                                if (tblDetail.Rows[num]["esmenu"].ToString() == "NO")
                                {
                                    tipoLinea = "GEN";
                                    subtotal = Convert.ToDecimal(tblDetail.Rows[num]["Subtotal"]);
                                }
                                cantidad = Convert.ToDecimal(tblDetail.Rows[num]["Qty"]);
                                porcDescuento = Convert.ToDecimal(tblDetail.Rows[num]["dispercent"]);
                                descuento = Convert.ToDecimal(tblDetail.Rows[num]["disc"]);
                                multiplicador = Convert.ToDecimal(tblDetail.Rows[num]["Qtymul"]);
                                respon = Convert.ToInt16(tblDetail.Rows[num]["Respon"]);
                                subOpOf = Convert.ToInt16(tblDetail.Rows[num]["subopof"]);
                                noTax = Convert.ToInt16(tblDetail.Rows[num]["NoTax"]);

                                // A DBNull sent quantity is stored as 0 here, unlike the insert
                                // branch, which passes the cell value through.
                                qtyEnviada = tblDetail.Rows[num]["qtyenviada"] == DBNull.Value ? 0 : Convert.ToDecimal(tblDetail.Rows[num]["qtyenviada"]);
                                descEnviada = tblDetail.Rows[num]["descenviada"].ToString();


                                // This statement also fills CATEGORY_ID, CATEGORY_ORDER,
                                // PRINT_LABEL, PAID, COMPLETED, FOOD_DRINK and SERVICE_CHARGE with
                                // fixed values. PAID and COMPLETED stay 0 for a rewritten open
                                // order.
                                sqlDetalle = "INSERT INTO VENTA_DETALLE " +
                                    "(ITEM_DESCRIPTION,CAB_ID,WS_ID,PRICE,SUB_TOTAL_D,QTY,SUB_TOTAL,ITEM_TYPE,ITEM_ID,CATEGORY_ID, " +
                                    "CATEGORY_ORDER,PRINT_LABEL,IS_SPECIAL_OFFER,SECOND_DESC,DISC_VALUE,NETT_VALUE,DISC_REASON, " +
                                    "NUMBEROFITEM,PAID,COMPLETED, USER_ID,FOOD_DRINK, " +
                                    "SERVICE_CHARGE,RESPON,SUBOP_OF,INV_MULTIPLIER,NO_TAX,COMBOITEMS,NROCAJA,ELIM,GRUPOCOMBO,COD_OFERTA,SERIE,RECARGO_FRIO,TIPOIVA,ENV_PREP,TIPO_LINEA,GRUPOMENU,QTY_ENVIADA,DESC_ENVIADA) " +
                                    "VALUES(@ITEM_DESCRIPTION,@CAB_ID,@WS_ID,@PRICE,@SUB_TOTAL_D,@QTY,@SUB_TOTAL,@ITEM_TYPE,@ITEM_ID,@CATEGORY_ID,  " +
                                    "@CATEGORY_ORDER,@PRINT_LABEL,@IS_SPECIAL_OFFER,@SECOND_DESC,@DISC_VALUE,@NETT_VALUE,@DISC_REASON,  " +
                                    "@NUMBEROFITEM,@PAID,@COMPLETED, @USER_ID,@FOOD_DRINK, " +
                                    "@SERVICE_CHARGE,@RESPON,@SUBOP_OF,@INV_MULTIPLIER,@NO_TAX,@COMBOITEMS,@NROCAJA,@ELIM,@GRUPOCOMBO,@COD_OFERTA,@SERIE,@RECARGO_FRIO,@TIPOIVA,@ENV_PREP,@TIPO_LINEA,@GRUPOMENU,@QTY_ENVIADA,@DESC_ENVIADA)";
                                // A new command is built for each row on the shared connection and
                                // transaction. This local command3 exists only in this branch.
                                FbCommand command3 = new FbCommand(sqlDetalle, myConnection, myTrans);


                                command3.Parameters.AddWithValue("@ITEM_DESCRIPTION", tblDetail.Rows[num]["Descrip"].ToString());
                                command3.Parameters.AddWithValue("@CAB_ID", ID);
                                command3.Parameters.AddWithValue("@WS_ID", ParametersClass.WorkSTID);
                                command3.Parameters.AddWithValue("@PRICE", precio);
                                command3.Parameters.AddWithValue("@SUB_TOTAL_D", subtotal);
                                command3.Parameters.AddWithValue("@QTY", cantidad);
                                command3.Parameters.AddWithValue("@SUB_TOTAL", subtotal);
                                command3.Parameters.AddWithValue("@ITEM_TYPE", 1);
                                command3.Parameters.AddWithValue("@ITEM_ID", tblDetail.Rows[num]["ID"].ToString());
                                command3.Parameters.AddWithValue("@CATEGORY_ID", 1);
                                command3.Parameters.AddWithValue("@CATEGORY_ORDER", 1);
                                command3.Parameters.AddWithValue("@PRINT_LABEL", 0);
                                command3.Parameters.AddWithValue("@IS_SPECIAL_OFFER", 0); //IS_SPECIAL_OFFER
                                // SECOND_DESC is stored empty here, while the insert branch copies
                                // the description into it.
                                command3.Parameters.AddWithValue("@SECOND_DESC", "");
                                command3.Parameters.AddWithValue("@DISC_VALUE", porcDescuento);
                                command3.Parameters.AddWithValue("@NETT_VALUE", subtotal - descuento);
                                command3.Parameters.AddWithValue("@DISC_REASON", tblDetail.Rows[num]["disreason"].ToString());
                                // nro, not the grid index, becomes the item number, so it
                                // continues after any kept partially paid lines.
                                command3.Parameters.AddWithValue("@NUMBEROFITEM", nro);
                                command3.Parameters.AddWithValue("@PAID", 0);
                                command3.Parameters.AddWithValue("@COMPLETED", 0);
                                command3.Parameters.AddWithValue("@USER_ID", ParametersClass.UserID);
                                command3.Parameters.AddWithValue("@FOOD_DRINK", 0);
                                command3.Parameters.AddWithValue("@SERVICE_CHARGE", 0);
                                command3.Parameters.AddWithValue("@RESPON", respon);
                                command3.Parameters.AddWithValue("@SUBOP_OF", subOpOf);
                                command3.Parameters.AddWithValue("@INV_MULTIPLIER", multiplicador);
                                command3.Parameters.AddWithValue("@NO_TAX", 0);
                                command3.Parameters.AddWithValue("@COMBOITEMS", tblDetail.Rows[num]["articuloscombo"].ToString());
                                command3.Parameters.AddWithValue("@NROCAJA", ParametersClass.CajaID);
                                command3.Parameters.AddWithValue("@ELIM", tblDetail.Rows[num]["Elim"].ToString());
                                command3.Parameters.AddWithValue("@GRUPOCOMBO", tblDetail.Rows[num]["grupocombo"].ToString());
                                command3.Parameters.AddWithValue("@COD_OFERTA", tblDetail.Rows[num]["oferta"].ToString());
                                command3.Parameters.AddWithValue("@SERIE", ParametersClass.Serie ?? "");
                                command3.Parameters.AddWithValue("@RECARGO_FRIO", tblDetail.Rows[num]["RecFrio"].ToString());
                                command3.Parameters.AddWithValue("@TIPOIVA", Convert.ToDecimal(tblDetail.Rows[num]["TipoIva"]));

                                command3.Parameters.AddWithValue("@ENV_PREP", tblDetail.Rows[num]["envprep"].ToString());
                                command3.Parameters.AddWithValue("@TIPO_LINEA", tipoLinea);
                                command3.Parameters.AddWithValue("@GRUPOMENU", tblDetail.Rows[num]["grupomenu"].ToString());
                                command3.Parameters.AddWithValue("@QTY_ENVIADA", qtyEnviada);
                                // An empty sent description is stored as NULL rather than as an
                                // empty string.
                                command3.Parameters.AddWithValue("@DESC_ENVIADA", descEnviada == "" ? (object)DBNull.Value : descEnviada);

                                command3.ExecuteNonQuery();

                                // Deducts stock for the reinserted line, using the same sub-option
                                // or own-item rule and the same percentage scaling as for a new
                                // sale.
                                command2.CommandText = "UPDATE_PROD_QTY";
                                command2.Parameters.Clear();
                                if (Convert.ToInt16(tblDetail.Rows[num]["subopof"]) != 0)
                                {
                                    command2.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = Convert.ToInt16(tblDetail.Rows[num]["subopof"]);
                                    command2.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[num]["Qty"]) * Convert.ToDecimal(tblDetail.Rows[num]["Qtymul"]) / 100;
                                }
                                else
                                {
                                    command2.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = tblDetail.Rows[num]["ID"].ToString();
                                    command2.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[num]["Qty"]);
                                }
                                command2.ExecuteNonQuery();

                            }
                            // num advances for every grid row, including the skipped ones.
                            num++;


                        }

                        // The commit makes the header update, the returned stock, the deletions,
                        // the new lines and the new deductions permanent together.
                        myTrans.Commit();
                        Cursor = null;
                    }
                    catch (Exception ex2)
                    {
                        // Rolling back restores the old detail lines and stock. OpSave stays 2, so
                        // another attempt updates the same order again.
                        myTrans.Rollback();
                        myConnection.Close();
                        Cursor = null;
                        RegistrarErrorGuardado(ex2.Message);

                        WdialogmessageNuevo.Aviso(ex2.Message, "Error", TipoMensaje.Error, this, "Entendido", false);

                        return;
                    }

                    // After a successful update, the connection is closed and the order is sent
                    // for preparation again.
                    myConnection.Close();

                    swGuardar = false;
                    EnviarPrepa(ID, false);

                    // Unless ParametersClass.TerminarPreventa is set, the method ends here without
                    // refocusing the barcode box.
                    if (!ParametersClass.TerminarPreventa)
                        return;
                    break;
            }


            // Reached after a new-sale save that did not print a pre-sale ticket, after an update
            // when TerminarPreventa is set, or when OpSave matched no case.
            txtbarcode.Focus();
        }

        // Registra en el log de errores un fallo al guardar la venta
        private void RegistrarErrorGuardado(string mensaje)
        {
            // Any failure while logging is swallowed, so a database error here never adds a second
            // error on top of the one being reported.
            try
            {
                // A fresh connection is used instead of the rolled-back transaction, so the entry
                // is committed on its own. Both objects are disposed when the block ends.
                using (FbConnection logConnection = new FbConnection(sqlaccfb.Strconnection))
                using (FbCommand logCommand = new FbCommand("INSERT INTO ADM_LOG_ERRORS VALUES(@USER_ID,@FECHA,'POS',@MENSAJE)", logConnection))
                {
                    logCommand.Parameters.AddWithValue("@USER_ID", ParametersClass.UserID);
                    // The date is stored as text in month/day/year hour:minute form, and the
                    // message gets the prefix "SAVING:".
                    logCommand.Parameters.AddWithValue("@FECHA", DateTime.Now.ToString("MM/dd/yyyy HH:mm"));
                    logCommand.Parameters.AddWithValue("@MENSAJE", "SAVING:" + mensaje);
                    logConnection.Open();
                    logCommand.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // El registro del error no debe interrumpir el flujo de la venta
            }
        }
        #endregion

    }
}
