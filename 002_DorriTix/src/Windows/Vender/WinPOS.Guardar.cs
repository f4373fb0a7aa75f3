/*
 * Saves the sale held in tblDetail to the Firebird database when the finish button is clicked. It
 * first requires at least one detail row and a non-empty ResponID, and shows a dialog otherwise.
 * OpSave then picks the path: 1 inserts a new header through ADD_ORDER_HEADER and one
 * VENTA_DETALLE row per grid line, while 2 updates the saved header, gives stock back for the
 * saved lines, deletes them and inserts the grid again. Each path runs in one transaction, which
 * is rolled back on any exception, and an error row is written to ADM_LOG_ERRORS. After a new save
 * with a nonzero ordertype, the code either prints a ticket and starts a new sale, or calls
 * EnviarPrepa and switches OpSave to 2 so the next click takes the update path.
 */
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.NavBar;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using WinForms = System.Windows.Forms;
using Keyboard = System.Windows.Input.Keyboard;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOS.xaml
    /// </summary>
    public partial class WinPOS : Window
    {
        #region btns
        /// <summary>
        /// Entry point for finishing a sale. It reads the window fields (tblDetail, OpSave, ID,
        /// TABLEID, TABLENEW, CUSTID, ResponID and others) and writes back ID, TABLEID, OpSave,
        /// CustName, CustPhone and swGuardar. Those writes change what the next click does.
        /// </summary>
        private void btnFinishFb_Click(object sender, RoutedEventArgs e)
        {
            // Receives the @ISRESET output of the header procedure in either path. When it is true
            // and a customer is set, a gift certificate is created in the same transaction.
            bool reset = false;
            int giftid = 0;
            // Declared outside both detail loops, so its value carries over from one row to the
            // next. A row that matches none of the three classification tests keeps the previous
            // row's category, and its subtotal stays 0. For example, if row 1 is "GEN" and row 2
            // has grupocombo "5" and esmenu "NO", row 2 is also saved as "GEN" with a subtotal of
            // 0.
            string CatLinea = string.Empty;

            // An empty grid saves nothing. The user is told to pick articles, and focus returns to
            // the barcode box.
            if (tblDetail.Rows.Count == 0)
            {
                Wdialogmessage dlg1 = new Wdialogmessage();
                dlg1.btncancel.Visibility = Visibility.Hidden;
                dlg1.lblmessage.Text = "Por favor, Seleccione los Articulos...!!";
                dlg1.ShowDialog();
                txtbarcode.Focus();
            }
            else if (ResponID == "" )
            {
                Wdialogmessage dlg1 = new Wdialogmessage();
                dlg1.btncancel.Visibility = Visibility.Hidden;
                dlg1.lblmessage.Text = "Por favor, Seleccione Al vendedor...!!";
                dlg1.ShowDialog();
                btnempleado.Focus();
            }
            else // save transaction
            {
                DataTable dt = new DataTable();
                string fut = string.Empty;
                int i = 0;

                // The defaults are written to the window fields themselves, so they stay in place
                // for later saves of the same sale.
                if (CustName == null)
                {
                    CustName = "VARIOS";
                }

                if (CustPhone == null)
                {
                    CustPhone = "000";
                }

                // Runs before lbltotal.Text is parsed in either path. The header TOTAL, and in the
                // update path MONEY_TAKEN, are read from that label.
                CalTotal();

                // One connection object serves the whole click. Each case opens it, starts its own
                // transaction, and closes it on success or in its catch block.
                FbConnection myconnfb = new FbConnection(sqlaccfb.Strconnection);

                switch (OpSave)
                {
                    // First save of this sale. The header, an optional gift certificate, the
                    // detail rows and the stock changes are all inserted in one transaction.
                    case 1://nuevo guarda
                        myconnfb.Open();
                        // Every statement below receives this transaction, so a failure at any row
                        // undoes the header and all rows written before it.
                        FbTransaction mytransfb = myconnfb.BeginTransaction();
                        try
                        {
                            // The wait cursor stays until after commit, or until the catch block
                            // resets it.
                            Cursor = System.Windows.Input.Cursors.Wait;

                            // Moves the sale to another table only when a nonzero TABLENEW differs
                            // from TABLEID. The old table is marked free (ocupada = 0), and the
                            // header is then saved with the new TABLEID.
                            if (TABLENEW!= 0 && TABLENEW != TABLEID)
                            {
                                sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLEID + "; ", myconnfb, mytransfb);
                                TABLEID = TABLENEW;
                            }

                            // Throws if the label text does not parse as a decimal under the
                            // current culture. The catch block then rolls back and nothing is
                            // saved.
                            decimal total = Convert.ToDecimal(lbltotal.Text);

                            // Stored-procedure call. Parameters are bound by name, and the two
                            // outputs added at the end return the new header key and the reset
                            // flag.
                            FbCommand myCmdfb = new FbCommand();
                            myCmdfb.Connection = myconnfb;
                            myCmdfb.CommandType = CommandType.StoredProcedure;
                            myCmdfb.CommandText = "ADD_ORDER_HEADER";
                            myCmdfb.Transaction = mytransfb;
                            myCmdfb.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                            myCmdfb.Parameters.Add("@ORDER_DATE", FbDbType.TimeStamp).Value = DateTime.Now;
                            myCmdfb.Parameters.Add("@TOTAL", FbDbType.Decimal).Value = total;
                            myCmdfb.Parameters.Add("@ORDER_TYPE", FbDbType.VarChar, 10).Value = ordertype.ToString();
                            // The header is stored unpaid: MONEY_TAKEN, CHANGE_BACK and PAID are
                            // 0, PAY_METHOD is empty and TIPO_PAGO is "NONE". Payment data is not
                            // set in this method.
                            myCmdfb.Parameters.Add("@MONEY_TAKEN", FbDbType.Decimal).Value = 0;
                            myCmdfb.Parameters.Add("@GIFT_VALUE", FbDbType.Decimal).Value = GiftAmount;
                            myCmdfb.Parameters.Add("@CHANGE_BACK", FbDbType.Decimal).Value = 0;
                            myCmdfb.Parameters.Add("@IS_DELETED", FbDbType.SmallInt).Value = 0;
                            myCmdfb.Parameters.Add("@TILL_ID", FbDbType.Integer).Value = 0;
                            myCmdfb.Parameters.Add("@USER_ID", FbDbType.VarChar).Value = ParametersClass.UserID;
                            myCmdfb.Parameters.Add("@TABLE_ID", FbDbType.Integer).Value = TABLEID;
                            myCmdfb.Parameters.Add("@STORE_POINTS", FbDbType.Integer).Value = 1;
                            myCmdfb.Parameters.Add("@FUTURE_ORDER", FbDbType.VarChar, 20).Value = fut;
                            myCmdfb.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar, 40).Value = CustName;
                            myCmdfb.Parameters.Add("@CUST_TELEPHONE", FbDbType.VarChar, 15).Value = CustPhone;
                            myCmdfb.Parameters.Add("@PAY_METHOD", FbDbType.VarChar, 11).Value = "";
                            myCmdfb.Parameters.Add("@SURCHARGE", FbDbType.Float).Value = 0;
                            myCmdfb.Parameters.Add("@NETT_VALUE", FbDbType.Decimal).Value = 0;
                            // DiscLoyalty and DiscReason are header-level discount values,
                            // separate from the per-row discounts written to VENTA_DETALLE below.
                            myCmdfb.Parameters.Add("@DISC_VALUE", FbDbType.Decimal).Value = DiscLoyalty;
                            myCmdfb.Parameters.Add("@DISC_REASON", FbDbType.VarChar, 50).Value = DiscReason;
                            myCmdfb.Parameters.Add("@SHIFT_NO", FbDbType.Integer).Value = ParametersClass.NbShift;
                            myCmdfb.Parameters.Add("@PAID", FbDbType.SmallInt).Value = 0;
                            myCmdfb.Parameters.Add("@TRANSTYPE", FbDbType.SmallInt).Value = 1;
                            myCmdfb.Parameters.Add("@WS_ID", FbDbType.SmallInt).Value = ParametersClass.WorkSTID;
                            myCmdfb.Parameters.Add("@SERVICE_CHARGE", FbDbType.Float).Value = 0;
                            // Tip is converted to double because the parameter is declared as
                            // Float.
                            myCmdfb.Parameters.Add("@TOTAL_TIP", FbDbType.Float).Value = Convert.ToDouble(Tip);
                            myCmdfb.Parameters.Add("@RESPONSIBLE", FbDbType.VarChar).Value = ResponID;
                            myCmdfb.Parameters.Add("@CCARD_ID", FbDbType.VarChar, 50).Value = "";
                            myCmdfb.Parameters.Add("@CC_RAW_DATA", FbDbType.VarChar, 250).Value = "";
                            myCmdfb.Parameters.Add("@RESET_POINTS_ON", FbDbType.Decimal).Value = ParametersClass.ResetPointOn;
                            myCmdfb.Parameters.Add("@ACREDITO", FbDbType.SmallInt).Value = Acredito;
                            myCmdfb.Parameters.Add("@NROCAJA", FbDbType.VarChar).Value = ParametersClass.CajaID;
                            myCmdfb.Parameters.Add("@TIPO_PAGO", FbDbType.VarChar).Value = "NONE";
                            

                            //out
                            myCmdfb.Parameters.Add("@ID_REG", FbDbType.Integer).Direction = ParameterDirection.Output;
                            myCmdfb.Parameters.Add("@ISRESET", FbDbType.SmallInt).Direction = ParameterDirection.Output;
                            myCmdfb.ExecuteNonQuery();

                            // ID receives the key produced by ADD_ORDER_HEADER. It is used as
                            // CAB_ID for every detail row, for the SERIE update, for the ticket
                            // and for EnviarPrepa.
                            ID = System.Convert.ToInt32(myCmdfb.Parameters["@ID_REG"].Value);
                            reset = Convert.ToBoolean(myCmdfb.Parameters["@ISRESET"].Value);
                            // SERIE is set with a separate UPDATE inside the same transaction
                            // because the header procedure takes no series parameter. Single
                            // quotes are doubled so the value stays inside the SQL literal, and a
                            // null Serie becomes an empty string.
                            sqlaccfb.ExeSql("update VENTA_CABECERA SET SERIE='" + (ParametersClass.Serie ?? "").Replace("'", "''") + "' where ORDER_NO=" + ID, myconnfb, mytransfb);
                            int giftnew = 0;
                            // A gift certificate is created only when the procedure reports a
                            // reset and a customer is attached (CUSTID nonzero). The same command
                            // object is reused, so its text is switched and its old parameters are
                            // cleared first.
                            if (reset && (CUSTID != 0))
                            {
                                myCmdfb.CommandText = "ADD_GIFT_CERT";
                                myCmdfb.Parameters.Clear();
                                myCmdfb.Parameters.Add("@ID", FbDbType.Integer).Direction = ParameterDirection.Output;
                                myCmdfb.Parameters.Add("@GC_DATE", FbDbType.Date).Value = DateTime.Now;
                                myCmdfb.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                                myCmdfb.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar).Value = CustName;
                                myCmdfb.Parameters.Add("@SHIFT_ID", FbDbType.Integer).Value = ParametersClass.NbShift;
                                myCmdfb.Parameters.Add("@USED", FbDbType.SmallInt).Value = false;
                                // The certificate amount is the fixed value 10, and the
                                // certificate starts out unused.
                                myCmdfb.Parameters.Add("@AMOUNT", FbDbType.SmallInt).Value = 10;
                                myCmdfb.ExecuteNonQuery();
                                giftnew = Convert.ToInt32(myCmdfb.Parameters["@ID"].Value);
                            }

                            // A redeemed certificate (GCNumber nonzero) is marked used in the same
                            // transaction, so a rollback leaves it unused.
                            if (GCNumber != 0)
                            {
                                sqlaccfb.ExeSql("update GIFT_CERTICATE set used=1 where ID=" + GCNumber, myconnfb, mytransfb);
                            }

                            //Maestro Combo
                            FbCommand myCmdfc = new FbCommand();
                            myCmdfc.Connection = myconnfb;
                            myCmdfc.CommandType = CommandType.StoredProcedure;
                            myCmdfc.CommandText = "ADD_ORDER_DETAILS";
                            myCmdfc.Transaction = mytransfb;

                            // A single stock-update command is reused for every row. Only its
                            // parameters are cleared and rebuilt in the loop.
                            FbCommand myCmdfb1 = new FbCommand();
                            myCmdfb1.Connection = myconnfb;
                            myCmdfb1.CommandType = CommandType.StoredProcedure;
                            myCmdfb1.CommandText = "UPDATE_PROD_QTY";
                            myCmdfb1.Transaction = mytransfb;

                            string strsql;
                            string itemid = string.Empty;
                            
                            i = 0;
                            // Walks every grid row in order. NUMBEROFITEM is i + 1, so lines are
                            // numbered 1, 2, 3… in grid order.
                            while (i <= tblDetail.Rows.Count - 1)
                            {
                                // Detail rows go in through a parameterized INSERT rather than a
                                // stored procedure. Each placeholder is bound by name below.
                                strsql = "INSERT INTO VENTA_DETALLE(ITEM_DESCRIPTION, CAB_ID, WS_ID, PRICE, SUB_TOTAL_D, QTY, SUB_TOTAL, ITEM_TYPE, ITEM_ID,IS_SPECIAL_OFFER,SECOND_DESC,DISC_VALUE,NETT_VALUE,DISC_REASON,NUMBEROFITEM,USER_ID,RESPON,SUBOP_OF,INV_MULTIPLIER,NO_TAX,COMBOITEMS,NROCAJA,ELIM,GRUPOCOMBO,COD_OFERTA,SERIE,RECARGO_FRIO,TIPOIVA,ENV_PREP,TIPO_LINEA,GRUPOMENU) VALUES(@ITEM_DESCRIPTION, @CAB_ID, @WS_ID, @PRICE, @SUB_TOTAL_D, @QTY, @SUB_TOTAL, @ITEM_TYPE, @ITEM_ID,@IS_SPECIAL_OFFER,@SECOND_DESC,@DISC_VALUE,@NETT_VALUE,@DISC_REASON,@NUMBEROFITEM, @USER_ID,@RESPON,@SUBOP_OF,@INV_MULTIPLIER,@NO_TAX,@COMBOITEMS,@NROCAJA,@ELIM,@GRUPOCOMBO,@COD_OFERTA,@SERIE,@RECARGO_FRIO,@TIPOIVA,@ENV_PREP,@TIPO_LINEA,@GRUPOMENU)";

                                decimal parPpc = Convert.ToDecimal(tblDetail.Rows[i]["Price"]);
                                decimal parSubTotal = 0;
                                // Line category tests, checked in this order, with a later match
                                // overriding an earlier one. "MD" in Subtotal gives category MD
                                // with subtotal 0. esmenu "SI" gives CME with the grid subtotal.
                                // grupocombo "0" with esmenu "NO" gives GEN with the grid
                                // subtotal.
                                if (tblDetail.Rows[i]["Subtotal"].ToString() == "MD")
                                {
                                    CatLinea = "MD";
                                    parSubTotal = 0;
                                }
                                if (tblDetail.Rows[i]["Subtotal"].ToString() != "MD" && tblDetail.Rows[i]["esmenu"].ToString() == "SI")
                                {
                                    CatLinea = "CME"; //Cabeza de Menu
                                    parSubTotal = Convert.ToDecimal(tblDetail.Rows[i]["Subtotal"]);
                                }
                                // If a row has Subtotal "MD", grupocombo "0" and esmenu "NO", this
                                // test overrides MD, and Convert.ToDecimal("MD") throws a
                                // FormatException. The whole save is then rolled back.
                                if (tblDetail.Rows[i]["grupocombo"].ToString()=="0" && tblDetail.Rows[i]["esmenu"].ToString() == "NO")
                                {
                                    CatLinea = "GEN"; // General
                                    parSubTotal = Convert.ToDecimal(tblDetail.Rows[i]["Subtotal"]);
                                }
                             
                                decimal parQty = Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                                // The percentage in dispercent is stored as DISC_VALUE, while the
                                // amount in disc is subtracted to get NETT_VALUE. For example, a
                                // subtotal of 20.00 with disc 2.00 saves a NETT_VALUE of 18.00.
                                decimal parDiscVal = Convert.ToDecimal(tblDetail.Rows[i]["dispercent"]);
                                decimal parDisc = Convert.ToDecimal(tblDetail.Rows[i]["disc"]);
                                decimal parQtyMul = Convert.ToDecimal(tblDetail.Rows[i]["Qtymul"]);
                                decimal parTip = Convert.ToDecimal(tblDetail.Rows[i]["TipoIva"]);
                                // Convert.ToInt16 throws for values outside the short range or for
                                // text that is not numeric. This aborts and rolls back the save.
                                int parResp = Convert.ToInt16(tblDetail.Rows[i]["Respon"]);
                                int parsubf = Convert.ToInt16(tblDetail.Rows[i]["subopof"]);
                                int parNoiva = Convert.ToInt16(tblDetail.Rows[i]["NoTax"]);
                                // The article code is kept as text. It fills ITEM_ID and is the
                                // stock key when the row is not a sub-option.
                                itemid = tblDetail.Rows[i]["ID"].ToString();
                                

                                // A new command is built for each row with this connection and
                                // transaction, so every insert joins the transaction.
                                FbCommand myCmdDet = new FbCommand(strsql, myconnfb, mytransfb);
                                myCmdDet.Parameters.AddWithValue("@ITEM_DESCRIPTION", tblDetail.Rows[i]["Descrip"].ToString());
                                myCmdDet.Parameters.AddWithValue("@CAB_ID", ID);
                                myCmdDet.Parameters.AddWithValue("@WS_ID", ParametersClass.WorkSTID);
                                myCmdDet.Parameters.AddWithValue("@PRICE", parPpc);
                                myCmdDet.Parameters.AddWithValue("@SUB_TOTAL_D", parSubTotal);
                                myCmdDet.Parameters.AddWithValue("@QTY", parQty);
                                myCmdDet.Parameters.AddWithValue("@SUB_TOTAL", parSubTotal);
                                // Constants for every row: ITEM_TYPE 1, IS_SPECIAL_OFFER 0, and
                                // (further down) NO_TAX 0.
                                myCmdDet.Parameters.AddWithValue("@ITEM_TYPE", 1);
                                myCmdDet.Parameters.AddWithValue("@ITEM_ID", itemid);
                                myCmdDet.Parameters.AddWithValue("@IS_SPECIAL_OFFER", 0);
                                // SECOND_DESC repeats the item description in this path.
                                myCmdDet.Parameters.AddWithValue("@SECOND_DESC", tblDetail.Rows[i]["Descrip"].ToString());
                                myCmdDet.Parameters.AddWithValue("@DISC_VALUE", parDiscVal);
                                myCmdDet.Parameters.AddWithValue("@NETT_VALUE", parSubTotal - parDisc);
                                myCmdDet.Parameters.AddWithValue("@DISC_REASON", tblDetail.Rows[i]["disreason"].ToString());
                                myCmdDet.Parameters.AddWithValue("@NUMBEROFITEM", i + 1);
                                myCmdDet.Parameters.AddWithValue("@USER_ID", ParametersClass.UserID);
                                myCmdDet.Parameters.AddWithValue("@RESPON", parResp);
                                myCmdDet.Parameters.AddWithValue("@SUBOP_OF", parsubf);
                                myCmdDet.Parameters.AddWithValue("@INV_MULTIPLIER", parQtyMul);
                                myCmdDet.Parameters.AddWithValue("@NO_TAX", 0);
                                myCmdDet.Parameters.AddWithValue("@COMBOITEMS", tblDetail.Rows[i]["articuloscombo"].ToString());
                                myCmdDet.Parameters.AddWithValue("@NROCAJA", ParametersClass.CajaID);
                                myCmdDet.Parameters.AddWithValue("@ELIM", tblDetail.Rows[i]["Elim"].ToString());
                                myCmdDet.Parameters.AddWithValue("@GRUPOCOMBO", tblDetail.Rows[i]["grupocombo"].ToString());
                                myCmdDet.Parameters.AddWithValue("@COD_OFERTA", tblDetail.Rows[i]["oferta"].ToString());
                                myCmdDet.Parameters.AddWithValue("@SERIE", ParametersClass.Serie ?? "");
                                myCmdDet.Parameters.AddWithValue("@RECARGO_FRIO", tblDetail.Rows[i]["RecFrio"].ToString());
                                myCmdDet.Parameters.AddWithValue("@TIPOIVA", parTip);
                                myCmdDet.Parameters.AddWithValue("@ENV_PREP", tblDetail.Rows[i]["envprep"].ToString());
                                // Stores the category chosen by the tests above, which may be
                                // carried over from the previous row.
                                myCmdDet.Parameters.AddWithValue("@TIPO_LINEA", CatLinea);
                                myCmdDet.Parameters.AddWithValue("@GRUPOMENU", tblDetail.Rows[i]["grupomenu"].ToString());
                                myCmdDet.ExecuteNonQuery();
                                
                                //Quitar la cantidad
                                myCmdfb1.CommandText = "UPDATE_PROD_QTY";
                                myCmdfb1.Parameters.Clear();
                                // Stock is subtracted per row. A sub-option row (subopof nonzero)
                                // takes stock from the subopof key, scaled by Qtymul as a
                                // percentage: Qty 2 with Qtymul 50 gives -1. Any other row takes
                                // its full Qty from its own ID.
                                if (Convert.ToInt16(tblDetail.Rows[i]["subopof"]) != 0)
                                {
                                    myCmdfb1.Parameters.Add("@BUTTON_ID", FbDbType.VarChar, 31).Value = (tblDetail.Rows[i]["subopof"].ToString());
                                    myCmdfb1.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = (-Convert.ToDecimal(tblDetail.Rows[i]["Qty"]) * (Convert.ToDecimal(tblDetail.Rows[i]["Qtymul"])) / 100);
                                }
                                else
                                {
                                    myCmdfb1.Parameters.Add("@BUTTON_ID", FbDbType.Char, 31).Value = (itemid);
                                    myCmdfb1.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                                }

                                // Runs inside the loop, so each row's insert and its stock change
                                // succeed or fail together with the rest of the transaction.
                                myCmdfb1.ExecuteNonQuery();
                                i++;
                            }
                            // Commits only after every row is inserted and every stock change is
                            // applied.
                            mytransfb.Commit();
                            Cursor = System.Windows.Input.Cursors.None;
                        }
                        catch (Exception t1)
                        {
                            // Rolls back and closes the connection before the log insert. The log
                            // call gets neither the connection nor the transaction, so it is not
                            // part of the discarded work. Apostrophes in the message are doubled,
                            // and the timestamp uses the MM/dd/yyyy HH:mm format.
                            Cursor = null;
                            MessageBox.Show(t1.Message + " obj:" + t1.Source);
                            mytransfb.Rollback();
                            myconnfb.Close();
                            sqlaccfb.ExeSql("INSERT INTO ADM_LOG_ERRORS VALUES(" + ParametersClass.UserID.ToString() + ",'" + DateTime.Now.ToString("MM/dd/yyyy HH:mm") + "','POS','SAVING:" + (t1.Message ?? "").Replace("'", "''") + "')");
                            // Returning here skips printing, EnviarPrepa and the OpSave change, so
                            // the next click tries a new save again.
                            return;
                        }
                        myconnfb.Close();
                        Cursor = null;

                        // The steps after saving run only for a nonzero ordertype. With ordertype
                        // 0, OpSave stays 1 and focus goes back to the barcode box.
                        if (ordertype != 0)
                        {
                            // In presale mode a ticket is printed with the receipt printer and no
                            // dialog. Its code is "T" followed by ID, so ID 57 prints "T57".
                            // nuevaventa then starts a new sale, and the return skips the barcode
                            // focus.
                            if (ParametersClass.CajaPreventa && OpSave == 1)
                            {
                                swGuardar = false;
                                Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\repticket.frx");
                                Report1.SetParameterValue("nro", ID);
                                Report1.SetParameterValue("cod", "T" + ID.ToString());
                                Report1.SetParameterValue("Fecha", DateTime.Now);
                                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                                Report1.PrintSettings.ShowDialog = false;
                                Report1.Print();
                                nuevaventa();
                                return;
                            }
                            else
                            {
                                swGuardar = false;
                                // Otherwise the saved sale goes to EnviarPrepa with true. OpSave
                                // becomes 2, so the next finish click updates this header instead
                                // of inserting a new one.
                                EnviarPrepa(ID, true);
                                OpSave = 2;
                            }
                        }
                        break;
                    // The sale was saved before. The header is updated, the existing unpaid lines
                    // are reversed and deleted, and the grid is written again, all in one
                    // transaction.
                    case 2://ya se guardo se modifica
                        myconnfb.Open();
                        mytransfb = myconnfb.BeginTransaction();
                        try
                        {
                            Cursor = System.Windows.Input.Cursors.Wait;

                            // Same table move as in the first save. The new TABLEID is written to
                            // the header by the separate UPDATE after the procedure call.
                            if (TABLENEW!=0 && TABLENEW != TABLEID)
                            {
                                sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLEID + "; ", myconnfb, mytransfb);
                                TABLEID = TABLENEW;
                            }

                            FbCommand myCmdfb = new FbCommand();
                            myCmdfb.Connection = myconnfb;
                            myCmdfb.Transaction = mytransfb;
                            myCmdfb.CommandType = CommandType.StoredProcedure;
                            // Unlike the insert procedure, this one takes the order key as input
                            // and also receives BeforeTotal as BEF_TOTAL.
                            myCmdfb.CommandText = "UPDATE_ORDER_HEADER";
                            //in
                            myCmdfb.Parameters.Add("@ORDER_NO", FbDbType.Integer).Value = ID;
                            myCmdfb.Parameters.Add("@ACREDITO", FbDbType.SmallInt).Value = Acredito;
                            myCmdfb.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                            myCmdfb.Parameters.Add("@TOTAL", FbDbType.Decimal).Value = Convert.ToDecimal(lbltotal.Text);
                            myCmdfb.Parameters.Add("@BEF_TOTAL", FbDbType.Decimal).Value = BeforeTotal;
                            // ordertype is passed as is here, while the first-save path passes
                            // ordertype.ToString().
                            myCmdfb.Parameters.Add("@ORDER_TYPE", FbDbType.VarChar, 10).Value = ordertype;
                            myCmdfb.Parameters.Add("@ORDER_COMPLETED", FbDbType.SmallInt).Value = 0;
                            myCmdfb.Parameters.Add("@MONEY_TAKEN", FbDbType.Decimal).Value = Convert.ToDecimal(lbltotal.Text);
                            myCmdfb.Parameters.Add("@CHANGE_BACK", FbDbType.Decimal).Value = 0;
                            myCmdfb.Parameters.Add("@GIFT_VALUE", FbDbType.Decimal).Value = GiftAmount;
                            myCmdfb.Parameters.Add("@STORE_POINTS", FbDbType.Integer).Value = 1;
                            // The header stays unpaid on update: PAY_METHOD "NO_PAID", PAID 0 and
                            // ORDER_COMPLETED 0. MONEY_TAKEN is set to the current total.
                            myCmdfb.Parameters.Add("@PAY_METHOD", FbDbType.VarChar, 11).Value = "NO_PAID";
                            myCmdfb.Parameters.Add("@SURCHARGE", FbDbType.Float).Value = 0d;
                            myCmdfb.Parameters.Add("@NETT_VALUE", FbDbType.Decimal).Value = 0;
                            myCmdfb.Parameters.Add("@DISC_VALUE", FbDbType.Decimal).Value = DiscLoyalty;
                            myCmdfb.Parameters.Add("@DISC_REASON", FbDbType.VarChar, 50).Value = DiscReason;
                            myCmdfb.Parameters.Add("@PAID", FbDbType.Integer).Value = 0;
                            myCmdfb.Parameters.Add("@TRANSTYPE", FbDbType.SmallInt).Value = 1;
                            myCmdfb.Parameters.Add("@SERVICE_CHARGE", FbDbType.Float).Value = 0d;
                            myCmdfb.Parameters.Add("@TOTAL_TIP", FbDbType.Float).Value = Tip;
                            myCmdfb.Parameters.Add("@RESPONID", FbDbType.VarChar).Value = ResponID;
                            myCmdfb.Parameters.Add("@RESET_POINTS_ON", FbDbType.Decimal).Value = ParametersClass.ResetPointOn;
                            myCmdfb.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar, 40).Value = CustName;
                            //out
                            myCmdfb.Parameters.Add("@ISRESET", FbDbType.SmallInt).Direction = ParameterDirection.Output;
                            myCmdfb.Parameters.Add("@NB_POINTS", FbDbType.Integer).Direction = ParameterDirection.Output;

                            myCmdfb.ExecuteNonQuery();

                            // Only ISRESET is read back. NB_POINTS is declared as an output but
                            // its value is not used below.
                            reset = Convert.ToBoolean(myCmdfb.Parameters["@ISRESET"].Value);
                            // TABLE_ID is updated separately because the header procedure's
                            // parameter list has no table.
                            sqlaccfb.ExeSql("update VENTA_CABECERA set TABLE_ID=" + TABLEID + " where ORDER_NO=" + ID, myconnfb, mytransfb);
                            giftid = 0;
                            // Same gift certificate rule as the first save: a reset with a known
                            // customer creates a certificate of 10 in this transaction.
                            if (reset && (CUSTID != 0))
                            {
                                myCmdfb.CommandText = "ADD_GIFT_CERT";
                                myCmdfb.Parameters.Clear();
                                myCmdfb.Parameters.Add("@ID", FbDbType.Integer).Direction = ParameterDirection.Output;
                                myCmdfb.Parameters.Add("@GC_DATE", FbDbType.Date).Value = DateTime.Now;
                                myCmdfb.Parameters.Add("@CUSTOMER_ID", FbDbType.Integer).Value = CUSTID;
                                myCmdfb.Parameters.Add("@CUSTOMER_NAME", FbDbType.VarChar).Value = CustName;
                                myCmdfb.Parameters.Add("@SHIFT_ID", FbDbType.Integer).Value = ParametersClass.NbShift;
                                myCmdfb.Parameters.Add("@USED", FbDbType.SmallInt).Value = 0;
                                myCmdfb.Parameters.Add("@AMOUNT", FbDbType.SmallInt).Value = 10;
                                myCmdfb.ExecuteNonQuery();
                                giftid = Convert.ToInt32(myCmdfb.Parameters["@ID"].Value);
                            }

                            // Marks a redeemed certificate used inside the update transaction.
                            if (GCNumber != 0)
                            {
                                sqlaccfb.ExeSql("update GIFT_CERTICATE set used=1 where ID=" + GCNumber, myconnfb, mytransfb);
                            }

                            //Maestro Combo
                            DataTable tt1 = sqlaccfb.LoadTable("Select od.*,pr.ES_COMBO from venta_detalle od INNER JOIN ARTICULOS pr ON pr.CODIGODEARTICULO=od.ITEM_ID where CAB_ID=" + ID + " AND COALESCE(od.ID_PAGO_PAR,0) = 0 order by NUMBEROFITEM ");

                            // tt1 holds the saved lines that are not tied to a partial payment
                            // (ID_PAGO_PAR 0 or null). Stock is first given back for each of them
                            // with positive quantities: Qty 3 returns 3, and a sub-option line
                            // with Qty 2 and INV_MULTIPLIER 50 returns 1 to its SUBOP_OF key.
                            FbCommand myCmdfb1 = new FbCommand();
                            myCmdfb1.Connection = myconnfb;
                            myCmdfb1.CommandType = CommandType.StoredProcedure;
                            myCmdfb1.Transaction = mytransfb;
                            for (i = 0; i <= tt1.Rows.Count - 1; i++)
                            {
                                myCmdfb1.CommandText = "UPDATE_PROD_QTY";
                                myCmdfb1.Parameters.Clear();
                                if (Convert.ToInt16(tt1.Rows[i]["SUBOP_OF"]) != 0)
                                {
                                    // Here the sub-option key is passed as a short number, while
                                    // the first-save path passes the subopof text.
                                    myCmdfb1.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = Convert.ToInt16(tt1.Rows[i]["SUBOP_OF"]);
                                    myCmdfb1.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = (Convert.ToDecimal(tt1.Rows[i]["Qty"])) * Convert.ToDecimal(tt1.Rows[i]["INV_MULTIPLIER"]) / 100;
                                }
                                else
                                {
                                    myCmdfb1.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = tt1.Rows[i]["ITEM_ID"].ToString();
                                    myCmdfb1.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = Convert.ToDecimal(tt1.Rows[i]["Qty"]);
                                }
                                myCmdfb1.ExecuteNonQuery();
                            }

                            ////Delete existing details in the case of retrieving and adding more items
                            sqlaccfb.ExeSql("DELETE from VENTA_DETALLE WHERE CAB_ID=" + ID + " AND COALESCE(ID_PAGO_PAR,0) = 0", myconnfb, mytransfb);

                            // The unpaid lines were just deleted, so this finds the highest line
                            // number among lines with a partial payment. New lines are numbered
                            // after it: with a maximum of 4 they get 5, 6 and so on, and with none
                            // they start at 1.
                            DataTable Td = sqlaccfb.LoadTable("select COALESCE(MAX(NUMBEROFITEM),0) MAXNRO from VENTA_DETALLE where CAB_ID=" + ID + " AND COALESCE(ID_PAGO_PAR,0) <> 0", myconnfb, mytransfb);
                            // A null or empty result table counts as 0, so numbering starts at 1.
                            int numitem = ((Td != null) && (Td.Rows.Count != 0)) ? Convert.ToInt32(Td.Rows[0]["MAXNRO"]) : 0;
                            for (i = 0; i <= tblDetail.Rows.Count - 1; i++)
                            {
                                // Rows for which CobradaAparte returns true are skipped. They get
                                // no new number, no insert and no stock change.
                                if (CobradaAparte(tblDetail.Rows[i]))
                                    continue;
                                numitem++;
                                string strsql;

                                decimal parPpc = Convert.ToDecimal(tblDetail.Rows[i]["Price"]);
                                decimal parSubTotal = 0;

                                // Same category tests and override order as the first save,
                                // including the carry-over of CatLinea and the FormatException
                                // case.
                                if (tblDetail.Rows[i]["Subtotal"].ToString() == "MD")
                                {
                                    CatLinea = "MD";
                                    parSubTotal = 0;
                                }
                                if (tblDetail.Rows[i]["Subtotal"].ToString() != "MD" && tblDetail.Rows[i]["esmenu"].ToString() == "SI")
                                {
                                    CatLinea = "CME"; //Cabeza de Menu
                                    parSubTotal = Convert.ToDecimal(tblDetail.Rows[i]["Subtotal"]);
                                }
                                if (tblDetail.Rows[i]["grupocombo"].ToString() == "0" && tblDetail.Rows[i]["esmenu"].ToString() == "NO")
                                {
                                    CatLinea = "GEN"; // General
                                    parSubTotal = Convert.ToDecimal(tblDetail.Rows[i]["Subtotal"]);
                                }

                                decimal parQty = Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                                decimal parDiscVal = Convert.ToDecimal(tblDetail.Rows[i]["dispercent"]);
                                decimal parDisc = Convert.ToDecimal(tblDetail.Rows[i]["disc"]);
                                decimal parQtyMul = Convert.ToDecimal(tblDetail.Rows[i]["Qtymul"]);
                                int parResp = Convert.ToInt16(tblDetail.Rows[i]["Respon"]);
                                int parsubf = Convert.ToInt16(tblDetail.Rows[i]["subopof"]);
                                int parNoiva = Convert.ToInt16(tblDetail.Rows[i]["NoTax"]);

                                // This insert also sets CATEGORY_ID, CATEGORY_ORDER, PRINT_LABEL,
                                // PAID, COMPLETED, FOOD_DRINK and SERVICE_CHARGE to literals.
                                // SECOND_DESC is written as an empty string rather than the
                                // description.
                                strsql = "INSERT INTO VENTA_DETALLE (ITEM_DESCRIPTION,CAB_ID,WS_ID,PRICE,SUB_TOTAL_D,QTY,SUB_TOTAL,ITEM_TYPE,ITEM_ID,CATEGORY_ID, CATEGORY_ORDER,PRINT_LABEL,IS_SPECIAL_OFFER,SECOND_DESC,DISC_VALUE,NETT_VALUE,DISC_REASON,NUMBEROFITEM,PAID,COMPLETED, USER_ID,FOOD_DRINK,SERVICE_CHARGE,RESPON,SUBOP_OF,INV_MULTIPLIER,NO_TAX,COMBOITEMS,NROCAJA,ELIM,GRUPOCOMBO,COD_OFERTA,SERIE,RECARGO_FRIO,TIPOIVA,ENV_PREP,TIPO_LINEA,GRUPOMENU) VALUES(@ITEM_DESCRIPTION,@CAB_ID,@WS_ID,@PRICE,@SUB_TOTAL_D,@QTY,@SUB_TOTAL,1,@ITEM_ID,1,1,0,0,'',@DISC_VALUE,@NETT_VALUE,@DISC_REASON,@NUMBEROFITEM,0,0,@USER_ID,0,0,@RESPON,@SUBOP_OF,@INV_MULTIPLIER,0,@COMBOITEMS,@NROCAJA,@ELIM,@GRUPOCOMBO,@COD_OFERTA,@SERIE,@RECARGO_FRIO,@TIPOIVA,@ENV_PREP,@TIPO_LINEA,@GRUPOMENU)";
                                FbCommand myCmdDet = new FbCommand(strsql, myconnfb, mytransfb);
                                myCmdDet.Parameters.AddWithValue("@ITEM_DESCRIPTION", tblDetail.Rows[i]["Descrip"].ToString());
                                myCmdDet.Parameters.AddWithValue("@CAB_ID", ID);
                                myCmdDet.Parameters.AddWithValue("@WS_ID", ParametersClass.WorkSTID);
                                myCmdDet.Parameters.AddWithValue("@PRICE", parPpc);
                                myCmdDet.Parameters.AddWithValue("@SUB_TOTAL_D", parSubTotal);
                                myCmdDet.Parameters.AddWithValue("@QTY", parQty);
                                myCmdDet.Parameters.AddWithValue("@SUB_TOTAL", parSubTotal);
                                myCmdDet.Parameters.AddWithValue("@ITEM_ID", tblDetail.Rows[i]["ID"].ToString());
                                myCmdDet.Parameters.AddWithValue("@DISC_VALUE", parDiscVal);
                                myCmdDet.Parameters.AddWithValue("@NETT_VALUE", parSubTotal - parDisc);
                                myCmdDet.Parameters.AddWithValue("@DISC_REASON", tblDetail.Rows[i]["disreason"].ToString());
                                myCmdDet.Parameters.AddWithValue("@NUMBEROFITEM", numitem);
                                myCmdDet.Parameters.AddWithValue("@USER_ID", ParametersClass.UserID);
                                // RESPON is bound as text here but as an integer in the first-save
                                // path.
                                myCmdDet.Parameters.AddWithValue("@RESPON", parResp.ToString());
                                myCmdDet.Parameters.AddWithValue("@SUBOP_OF", parsubf);
                                myCmdDet.Parameters.AddWithValue("@INV_MULTIPLIER", parQtyMul);
                                myCmdDet.Parameters.AddWithValue("@COMBOITEMS", tblDetail.Rows[i]["articuloscombo"].ToString());
                                myCmdDet.Parameters.AddWithValue("@NROCAJA", ParametersClass.CajaID);
                                myCmdDet.Parameters.AddWithValue("@ELIM", tblDetail.Rows[i]["Elim"].ToString());
                                myCmdDet.Parameters.AddWithValue("@GRUPOCOMBO", tblDetail.Rows[i]["grupocombo"].ToString());
                                myCmdDet.Parameters.AddWithValue("@COD_OFERTA", tblDetail.Rows[i]["oferta"].ToString());
                                myCmdDet.Parameters.AddWithValue("@SERIE", ParametersClass.Serie ?? "");
                                myCmdDet.Parameters.AddWithValue("@RECARGO_FRIO", tblDetail.Rows[i]["RecFrio"].ToString());
                                myCmdDet.Parameters.AddWithValue("@TIPOIVA", Convert.ToDecimal(tblDetail.Rows[i]["TipoIva"]));
                                myCmdDet.Parameters.AddWithValue("@ENV_PREP", tblDetail.Rows[i]["envprep"].ToString());
                                myCmdDet.Parameters.AddWithValue("@TIPO_LINEA", CatLinea);
                                myCmdDet.Parameters.AddWithValue("@GRUPOMENU", tblDetail.Rows[i]["grupomenu"].ToString());
                                myCmdDet.ExecuteNonQuery();
                                
                                //Quitar la cantidad
                                myCmdfb1.CommandText = "UPDATE_PROD_QTY";
                                myCmdfb1.Parameters.Clear();
                                // Subtracts stock for the reinserted row with the same rule as the
                                // first save. For a line that did not change, this exactly cancels
                                // the give-back above, so only added or changed quantities move
                                // stock.
                                if (Convert.ToInt16(tblDetail.Rows[i]["subopof"]) != 0)
                                {
                                    myCmdfb1.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = Convert.ToInt16(tblDetail.Rows[i]["subopof"]);
                                    myCmdfb1.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[i]["Qty"]) * Convert.ToDecimal(tblDetail.Rows[i]["Qtymul"]) / 100;
                                }
                                else
                                {
                                    myCmdfb1.Parameters.Add("@BUTTON_ID", FbDbType.VarChar).Value = (tblDetail.Rows[i]["ID"].ToString());
                                    myCmdfb1.Parameters.Add("@QTYADD", FbDbType.Decimal).Value = -Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                                }
                                myCmdfb1.ExecuteNonQuery();
                            }
                            // Commits the header update, the stock give-back, the delete and the
                            // reinsertion together.
                            mytransfb.Commit();
                            Cursor = null;
                        }
                        catch (Exception er1)
                        {
                            // On failure the whole update is rolled back. The error is logged
                            // after rollback and the message is shown, and the return skips
                            // EnviarPrepa.
                            mytransfb.Rollback();
                            myconnfb.Close();
                            Cursor = null;
                            sqlaccfb.ExeSql("INSERT INTO ADM_LOG_ERRORS VALUES(" + ParametersClass.UserID + ",'" + DateTime.Now.ToString("MM/dd/yyyy HH:mm") + "','POS','SAVING:" + (er1.Message ?? "").Replace("'", "''") + "')");

                            MessageBox.Show(er1.Message);
                            return;
                        }
                        myconnfb.Close();
                        // After a successful update the sale goes to EnviarPrepa with false.
                        // OpSave stays 2.
                        swGuardar = false;
                        EnviarPrepa(ID, false);
                        // Unless TerminarPreventa is set, the method returns without moving focus
                        // to the barcode box.
                        if (!ParametersClass.TerminarPreventa)
                        {
                            return;
                        }
                        break;
                }
                // Reached after a first save unless presale printing returned early, after an
                // update when TerminarPreventa is set, and when OpSave is neither 1 nor 2.
                txtbarcode.Focus();
            }
        }
        #endregion
    }
}
