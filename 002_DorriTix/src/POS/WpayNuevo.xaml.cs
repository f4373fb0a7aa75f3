/*
 * Takes payment for one order at the till. The cashier picks cash, card (VISA), mixed, or
 * delivery-note (ALBARAN) payment and types amounts on an on-screen keypad; the TextChanged
 * handlers keep the paid, cash, card and change boxes consistent, using swModimontos as a re-entry
 * guard. A receipt button validates through CheckData. When swpagoparcial is false, UpdateOrder
 * writes the totals to VENTA_CABECERA, finishes the order, queues it in ERROR_SYNC, and, if a
 * receipt is wanted, stamps the sale through VerifactuTPV before printing a FastReport ticket.
 * When swpagoparcial is true, PagoParcial inserts one VENTA_PAGOS row in its own transaction and
 * keeps the new key in IdPago. The caller reads cancelar, VentaPagada and IdPago after the window
 * closes, and _resuelto decides whether a close counts as a cancel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Drawing.Printing;
using System.Drawing;
using System.Net.NetworkInformation;
using FirebirdSql.Data.FirebirdClient;
using FastReport.Export.Email;
using FastReport;
using System.Diagnostics;

namespace DorriTix
{
    public partial class WpayNuevo : Window
    {
        /// <summary>
        /// SplitPayments refuses to run unless this equals the order total shown in txttotal.
        /// </summary>
        decimal SplitAmount = 0;
        decimal DifSplitAmount = 0;
        /// <summary>
        /// Read by the caller after the window closes. It is set by the close button, by Escape,
        /// and by Window_Closing whenever the window closes before _resuelto was set.
        /// </summary>
        public bool cancelar = false;
        /// <summary>
        /// Starts true. The delivery-note flow sets it false when the cashier answers that the note
        /// is unpaid, and UpdateOrder then writes PAID=0 on the order header.
        /// </summary>
        public bool VentaPagada = true;
        /// <summary>
        /// Set by the receipt buttons. UpdateOrder prints a ticket only while this is true, and tab
        /// index 1 of the buttons clears it or sets it without saving.
        /// </summary>
        bool swReceipt = false;
        bool swPaid = false;
        /// <summary>
        /// Set to 1 by the delivery-note button and back to 0 by the cash, card and mixed buttons.
        /// </summary>
        int escredito = 0;
        /// <summary>
        /// Number of ticket copies, 1 or 2 depending on the button pressed. It is copied into
        /// Report1.PrintSettings.Copies.
        /// </summary>
        int ReceiptNb = 0;
        /// <summary>
        /// Passed as the second argument of Finish_Order in CerrarComandaCobrada. It keeps its
        /// initial zero in this window.
        /// </summary>
        decimal AmountGC = 0;
        int GCNumber = 0;
        SQLClassMysql sqlaccMy;
        /// <summary>
        /// Created empty in the constructor. SplitPayments reads its Amount, TIP, IS_PROC, PayDes,
        /// CC, CEXP and RDATA columns row by row.
        /// </summary>
        DataTable tblsplitdetail;
        public string CCard;
        public string CCEXP;
        public string CustNameCC;
        public string CurrenRdata;
        public string CustName;
        public string ResponID;
        public int Typeorder = 0;
        public int OrderID;
        public int CUSTID;
        public int tableID;
        public decimal tip;
        public decimal Discount;
        public decimal DeliveryCharge;
        public string CardNumber;
        /// <summary>
        /// Set true on every deliberate close: a payment saved, the close button, or Escape.
        /// Window_Closing turns any close without it into a cancellation.
        /// </summary>
        bool _resuelto;
        /// <summary>
        /// PagoParcial resets this to 0 before inserting. After a failed or skipped insert the
        /// caller therefore sees 0, not the key of an earlier payment.
        /// </summary>
        public int IdPago;   // Variable para almacenar Id_Pago generado
        /// <summary>
        /// Chooses between PagoParcial (true) and UpdateOrder (false) in each receipt button. The
        /// constructor sets it false, so the caller must set it after construction and before
        /// showing the window.
        /// </summary>
        public bool swpagoparcial { get; set; }
        /// <summary>
        /// Holds "CASH", "VISA", "MIXTO", "ALBARAN", "CHIP" or "CREDIT CARD", or stays empty.
        /// UpdateOrder acts on the first four and PagoParcial on the first three; for any other
        /// value their switches write nothing.
        /// </summary>
        string TypePaid = string.Empty;

        SQLClassFB sqlaccfb;
        private FastReport.Report Report1;
        /// <summary>
        /// Creates the database helpers and an empty report only. OrderID, CUSTID, CustName,
        /// tableID and Typeorder must be assigned by the caller before the window loads, because
        /// Window_Loaded calls CustName.Trim() and the save methods build their SQL from the
        /// others.
        /// </summary>
        public WpayNuevo()
        {
            InitializeComponent();
            this.sqlaccfb = new SQLClassFB();
            this.sqlaccMy = new SQLClassMysql();
            Report1 = new FastReport.Report();
            this.tblsplitdetail = new DataTable();
            swModimontos = false;
            this.swpagoparcial = false;
        }
        /// <summary>
        /// The amount box the keypad buttons write into, set by the GotFocus handlers of txtpaid,
        /// txtcc and txtcash. btncash_Click, run from Window_Loaded, focuses txtpaid, so a box is
        /// normally selected before the first keypad press.
        /// </summary>
        System.Windows.Controls.TextBox txtActual;
        /// <summary>
        /// Re-entry guard shared by the three TextChanged handlers. Each handler sets it while it
        /// rewrites the other boxes, so those writes return at once instead of recalculating and
        /// overwriting the values being set.
        /// </summary>
        bool swModimontos ;
        //Calculates the split amount
        private void CalsplitAmount()
        {
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            // Marking the window resolved first keeps Window_Closing from changing anything;
            // cancelar is then set explicitly.
            this._resuelto=true;
            cancelar = true;
            this.Close(); 
        }

        private void btnsplit_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnapplycg_Click(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>Marca la comanda como terminada. Si no se puede, lanza un aviso
        /// de que el cobro ya ha quedado grabado, para que no se vuelva a cobrar.</summary>
        private void CerrarComandaCobrada(int tipoOrden)
        {
            // tipoOrden is 4 for cash, 5 for a delivery note, and 1 for card and mixed payments. A
            // true return from Finish_Order ends the method quietly.
            if (sqlaccfb.Finish_Order(OrderID, AmountGC, "0", 0, "", tipoOrden, "", ""))
                return;
            // Throwing instead of returning false sends the failure to UpdateOrder's catch. That
            // catch logs it, shows this text and returns before printing, leaving the window open
            // while the payment rows stay written.
            throw new Exception("El cobro de la comanda " + OrderID + " SI ha quedado grabado, pero la comanda no se ha podido marcar como terminada." +
                                "\rNO la vuelva a cobrar: avise al responsable.");
        }

        /// <summary>Avisa, en la pantalla de caja, de un ticket que no se ha podido
        /// sellar y que se imprimirá sin código VERI*FACTU. Bloquea hasta que el
        /// cajero pulsa OK, porque el ticket sale enseguida y daría tiempo de verlo.</summary>
        void AvisarDelSellado()
        {
            // A null notice means the last stamp needs no warning, so no dialog is shown.
            string aviso = VerifactuTPV.AvisoParaElCajero();
            if (aviso == null) return;

            // UpdateOrder can run inside a CursorOcupado scope opened by btnnoreceipt_Click, so
            // the dialog is shown through CursorOcupado.SinEspera.
            CursorOcupado.SinEspera(() =>
            {
                WdialogmessageNuevo wp7 = new WdialogmessageNuevo();
                // Hiding the cancel button and its label leaves OK as the only way out of the
                // notice.
                wp7.btncancel.Visibility = Visibility.Hidden;
                wp7.lblcancel.Visibility = Visibility.Hidden;
                wp7.lblok.Text = "OK";
                wp7.lblmessage.Text = aviso;
                wp7.ShowDialog();
            });
        }

        /// <summary>
        /// Works in two phases. First it saves the payment for the chosen TypePaid and finishes the
        /// order; any failure there is logged, shown, and ends the method with the window still
        /// open. If swReceipt is set, it then builds and prints the ticket, where errors are only
        /// shown. Finally it marks the window resolved and closes it.
        /// </summary>
        private void UpdateOrder()
        {
            decimal cashed = 0;
            FastReport.Export.Pdf.PDFExport pdf = new FastReport.Export.Pdf.PDFExport();
            FastReport.Export.Email.EmailExport email = new EmailExport();
            List<string> Emails = new List<string>();
            string selectStatement = string.Empty;
            string stReport = string.Empty;
            string Reporst=string.Empty;
            decimal VTOTAL = Convert.ToDecimal(txttotal.Text);

            string attachPath = string.Empty;
            string attachPath1 = string.Empty;
            string NroVenta = string.Empty;
            string strsql = string.Empty;
            string nomCli = string.Empty;

            // Folder of the running executable. Ticket templates are loaded from its Reportes
            // subfolder.
            string pathapp = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            try
            {
                decimal dPaid, dChange;
                // An unparsable amount throws before any database write, so the catch below logs
                // it and nothing about the payment is stored.
                if (!ImporteParser.TryParse(txtpaid.Text, out dPaid))
                    throw new Exception("No se pudo interpretar el importe entregado: \"" + txtpaid.Text + "\".");
                if (!ImporteParser.TryParse(txtchange.Text, out dChange))
                    throw new Exception("No se pudo interpretar el cambio: \"" + txtchange.Text + "\".");

                decimal dcc;
                switch (TypePaid)
                {
                    case "CASH":
                        // One ExeSqltran batch updates the header, marks every detail line PAID=1
                        // and frees the table. TOTAL_CASH receives the amount handed over, not the
                        // order total: paying 50 on 42.30 stores MONEY_TAKEN=50, CHANGE_BACK=7.70,
                        // TOTAL_CASH=50. InvariantCulture keeps a decimal comma out of the SQL,
                        // and doubled quotes keep a name like O'Neil intact.
                        if (!sqlaccfb.ExeSqltran("Update VENTA_CABECERA set MONEY_TAKEN=" + dPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                ",CHANGE_BACK=" + dChange.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",TOTAL_CASH=" +
                                                dPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",NROCAJA = '" + ParametersClass.CajaID + "',CUSTOMER_ID=" + CUSTID +
                                                ",CUSTOMER_NAME='" + (CustName ?? string.Empty).Replace("'", "''") + "',TIPO_PAGO='CASH'" +
                                                " Where ORDER_NO=" + OrderID + " and WS_ID=" + ParametersClass.WorkSTID + "; update VENTA_DETALLE set PAID=1 where CAB_ID=" + OrderID + "; update mesas set ocupada=0 " +
                                                " where ID=" + tableID + ";"))
                            throw new Exception("No se pudo grabar el cobro en efectivo de la comanda " + OrderID + ".");
                        else
                        {
                            // Runs only after the batch succeeded, so a failed batch never
                            // finishes the order.
                            CerrarComandaCobrada(4);
                            // Adds the op-1 sync row for this order only if none exists yet, so a
                            // repeated payment of the same order does not queue it twice.
                            var nrof = this.sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + this.OrderID + "'");
                            if (nrof.Rows.Count == 0) this.sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + this.OrderID + "','" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        }
                        break;
                    case "ALBARAN":
                        // The sale type is changed to 5 first. Unlike cash and card, this batch
                        // stores only MONEY_TAKEN, CHANGE_BACK and NROCAJA; it does not mark
                        // detail lines paid or free the table.
                        sqlaccfb.Actualizar_TipoVenta(OrderID, CUSTID, "5", CustName);
                        if (!sqlaccfb.ExeSqltran("Update VENTA_CABECERA set MONEY_TAKEN=" + dPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                ",CHANGE_BACK=" + dChange.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",NROCAJA='" + ParametersClass.CajaID + "' Where ORDER_NO=" + OrderID + " and WS_ID=" + ParametersClass.WorkSTID))
                            throw new Exception("No se pudo grabar el albaran de la comanda " + OrderID + ".");
                        else
                        {
                            CerrarComandaCobrada(5);
                            // Written after Finish_Order, so PAID=0 is the last value left on the
                            // header of an unpaid delivery note.
                            if (this.VentaPagada == false)
                            {
                                this.sqlaccfb.ExeSql("update venta_cabecera set PAID=0 where ORDER_NO=" + this.OrderID);
                            }
                            // Makes the ticket switch below take case 5, which prints the ticket
                            // with no heading text.
                            this.Typeorder = 5;
                            var nrof = this.sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + this.OrderID + "'");
                            if (nrof.Rows.Count == 0) this.sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + this.OrderID + "','" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        }
                        break;
                    case "VISA":
                        // TOTAL_CC receives the amount in txtpaid. btncc_Click fills that box with
                        // the exact total and locks it, so change is normally 0.
                        if (!sqlaccfb.ExeSqltran("Update VENTA_CABECERA set MONEY_TAKEN=" + dPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                ",CHANGE_BACK=" + dChange.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",TOTAL_CC=" +
                                                dPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",NROCAJA='" + ParametersClass.CajaID + "',CUSTOMER_ID=" + CUSTID +
                                                ",CUSTOMER_NAME='" + (CustName ?? string.Empty).Replace("'", "''") + "',TIPO_PAGO='TARJETA' " +
                                                " Where ORDER_NO=" + OrderID + " and WS_ID=" + ParametersClass.WorkSTID + "; update VENTA_DETALLE set PAID=1 where CAB_ID=" + OrderID + "; update mesas set ocupada=0 " +
                                                " where ID=" + tableID + ";"))
                            throw new Exception("No se pudo grabar el cobro con tarjeta de la comanda " + OrderID + ".");
                        else
                        {
                            CerrarComandaCobrada(1);
                            var nrof = this.sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + this.OrderID + "'");
                            if (nrof.Rows.Count == 0) this.sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + this.OrderID + "','" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        }
                        break;
                    case "MIXTO":
                        // Both portions are parsed here. CheckData has already required them to
                        // add up exactly to the order total.
                        if (!ImporteParser.TryParse(txtcc.Text, out dcc) || !ImporteParser.TryParse(txtcash.Text, out cashed))
                            throw new Exception("No se pudo interpretar el importe Efectivo/Tarjeta del pago mixto.");
                        // MONEY_TAKEN is the cash handed over, TOTAL_CASH the cash portion and
                        // TOTAL_CC the card portion. For example, total 60, card 40, cash 20 and
                        // 30 handed over store MONEY_TAKEN=30, CHANGE_BACK=10, TOTAL_CASH=20,
                        // TOTAL_CC=40.
                        if (!sqlaccfb.ExeSqltran("Update VENTA_CABECERA set MONEY_TAKEN=" + dPaid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                ",CHANGE_BACK=" + dChange.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",TOTAL_CC=" +
                                                dcc.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",TOTAL_CASH=" + cashed.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",NROCAJA='" + ParametersClass.CajaID + "'" +
                                                ",CUSTOMER_ID=" + CUSTID + ",CUSTOMER_NAME='" + (CustName ?? string.Empty).Replace("'", "''") + "',TIPO_PAGO='MIXTO' " +
                                                " Where ORDER_NO=" + OrderID + " and WS_ID=" + ParametersClass.WorkSTID + "; update VENTA_DETALLE set PAID=1 where CAB_ID=" + OrderID + "; update mesas set ocupada=0 " +
                                                " where ID=" + tableID + ";"))
                            throw new Exception("No se pudo grabar el cobro mixto de la comanda " + OrderID + ".");
                        else
                        {
                            /* conviene re-sincronizar por si acaso */
                            CerrarComandaCobrada(1);
                            var nrof = this.sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + this.OrderID + "'");
                            if (nrof.Rows.Count == 0) this.sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + this.OrderID + "','" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        }
                        break;
                }

            }
            catch (Exception ex)      // Otherwise an error was generated
            {
                // Logs the user, the date in StrFormatDate format, the source 'POS' and the order
                // number with the message. Quotes in the message are doubled so the literal stays
                // valid.
                this.sqlaccfb.ExeSql("INSERT INTO ADM_LOG_ERRORS VALUES(" +
                        ParametersClass.UserID + ",'" +
                       System.DateTime.Now.ToString(ParametersClass.StrFormatDate) + "','POS'" +
                       ",'FINISH ORDER:" + this.OrderID + " " + ex.Message.Replace("'", "''") + "')");

                System.Windows.MessageBox.Show(ex.Message);
                // Returns without setting _resuelto. The window stays open for another try, and
                // closing it later reports a cancellation.
                return;
            }
            if (swReceipt)
            {
                try
                {

                    DataTable tblcli;
                    DataTable tbdet;
                    // One row per detail line with the header and table name repeated on each row,
                    // ordered by item number. Row 0 therefore also supplies the header's
                    // CUSTOMER_ID further down.
                    selectStatement = "select oh.*,d.*,tb.DESCRIPCION TABLE_NAME " +
                                    "from VENTA_CABECERA oh " +
                                    " inner join VENTA_DETALLE d on d.CAB_ID=oh.ORDER_NO " +
                                    " left join MESAS tb on oh.TABLE_ID=tb.ID where oh.ORDER_NO=" + OrderID +
                                    " ORDER BY  d.NUMBEROFITEM";
                    tblcli = this.sqlaccfb.LoadTable(selectStatement);

                    int vwidth = 0;
                    int vwidth2 = 0;
                    // Adds up the lengths of all item descriptions to size the ticket.
                    for (int i = 0; i <= tblcli.Rows.Count - 1; i++)
                    {
                        vwidth = vwidth + tblcli.Rows[i]["ITEM_DESCRIPTION"].ToString().Length;
                    }
                    vwidth2 = vwidth % 15;
                    // Roughly one unit per 32 description characters, handed to PintarYFijarAlto.
                    // For example, 100 characters in total give 100 / 32 = 3 in integer division.
                    vwidth = vwidth / 32;

                    selectStatement = " select sum (d.Sub_total),d.TIPOIVA  from  VENTA_DETALLE d " +
                         "  inner join ARTICULOS a on d.ITEM_ID = a.CODIGODEARTICULO " +
                         "  where d.CAB_ID =" + OrderID + " group by d.TIPOIVA ";

                    tbdet = sqlaccfb.LoadTable(selectStatement);
                    // Typeorder only chooses the heading printed on the ticket; every listed case
                    // loads the same template. Cases 4 and 5 leave the heading empty.
                    switch (Typeorder)
                    {
                        case 2:
                            NroVenta = "PARA LA MESA";
                            Reporst = "RepOrderEatIn.frx";
                            break;
                        case 3:
                            NroVenta = "DELIVERY";
                            Reporst = "RepOrderEatIn.frx";
                            break;
                        case 6:
                            NroVenta = "PARA RECOGER";
                            Reporst = "RepOrderEatIn.frx";
                            break;
                        case 9:
                            NroVenta = "PARA LLEVAR";
                            Reporst = "RepOrderEatIn.frx";
                            break;
                        case 4:
                            Reporst = "RepOrderEatIn.frx";
                            break;
                        case 5:
                            Reporst = "RepOrderEatIn.frx";
                            break;
                    }
                    // A fresh report per ticket, so parameters and data registered for an earlier
                    // ticket do not carry over.
                    Report1 = new FastReport.Report();
                    Report1.Load(pathapp + "\\Reportes\\" + Reporst);

                    FastReport.PictureObject picture = Report1.FindObject("imglogo") as FastReport.PictureObject;
                    // Uses the configured logo from the img folder when that file exists,
                    // otherwise logo01.fw.png in the application folder.
                    if(File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
                        picture.Image = new Bitmap(ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo);
                    else
                        picture.Image = new Bitmap(ParametersClass.pathapp + "/logo01.fw.png");

                    Report1.SetParameterValue("Company", ParametersClass.Company);
                    Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                    Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                    Report1.SetParameterValue("OrderType", NroVenta);

                    // The template binds its bands to a data source named "Table", so that name
                    // must stay the same.
                    Report1.RegisterData(tblcli, "Table");
                    Report1.PrintSettings.Copies = ReceiptNb;
                    Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                    // Prints straight to the configured receipt printer without a printer dialog.
                    Report1.PrintSettings.ShowDialog = false;

                    // The sale is stamped before printing. If stamping fails, the cashier is
                    // warned and the window closes with no ticket printed, while the payment stays
                    // saved.
                    if (!VerifactuTPV.SellarVentaAntesDeImprimir(sqlaccfb, OrderID, ParametersClass.Company))
                    {
                        AvisarDelSellado();
                        this.Close();
                        return;
                    }
                    // Lays out the ticket and fixes its height from vwidth before printing.
                    ImpresionTicket.PintarYFijarAlto(Report1, vwidth, false);
                    Report1.Print();
                    // Shown after printing as well, so any warning about the stamp appears while
                    // the ticket comes out. It shows nothing when AvisoParaElCajero returns null.
                    AvisarDelSellado();

                    // A nonzero customer on the header means a named customer, so the cashier is
                    // asked about an invoice. If the query returned no rows, Rows[0] throws and
                    // the catch below shows it.
                    if (Convert.ToInt32(tblcli.Rows[0]["CUSTOMER_ID"]) != 0)
                    {
                        WdialogmessageNuevo wp7 = new WdialogmessageNuevo();
                        wp7.lblok.Text = "SI";
                        wp7.lblcancel.Text = "NO";
                        wp7.lblmessage.Text = "Desea imprimir la factura?";
                        wp7.ShowDialog();
                        if (wp7.resDialog == MessageBoxResult.Yes)
                        {
                        }
                    }
                }

                catch (Exception ex)      // Otherwise an error was generated
                {
                    // Printing errors are only shown. The payment is already saved, so the method
                    // still closes the window below.
                    System.Windows.MessageBox.Show(ex.Source + "  Error :" + ex.Message, "Aviso",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                }

            }
            // Reached after a successful save, whether or not the ticket printed.
            this._resuelto=true;
            this.Close();
        }
        //Valid Form Entry
        bool CheckData()
        {
            WdialogmessageNuevo wp7 = new WdialogmessageNuevo();
            wp7.btncancel.Visibility = Visibility.Hidden;
            wp7.lblcancel.Visibility = Visibility.Hidden;
            if (txtpaid.Text.Trim() == string.Empty)
            {
                txtpaid.Focus();
                wp7.lblok.Text = "OK";
                wp7.lblmessage.Text = "Introduzca el Importe de Pago";
                wp7.ShowDialog();
                return false;
            }
            decimal importe;
            if (!ImporteParser.TryParse(txtpaid.Text, out importe))
            {
                // A bad amount is replaced by "0.0", which fires txtpaid_TextChanged and
                // recalculates change against the total.
                txtpaid.Text = "0.0";
                txtpaid.Focus();
                wp7.lblok.Text = "OK";
                wp7.lblmessage.Text = "Verifique el Importe de Pago!!";
                wp7.ShowDialog();
                return false;
            }
            if (TypePaid == "ALBARAN")
                return true;
            if (txtchange.Text.Trim() != string.Empty && ((TypePaid == "CASH")|| (TypePaid == "VISA")))
            {
                // Negative change means less was handed over than the total. For example, 40 paid
                // on 42.30 gives -2.30 and is rejected.
                decimal dec = Convert.ToDecimal(txtchange.Text);
                if (dec < 0)
                {
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "El Importe de pago debe ser >= a la Venta Total!!";
                    wp7.ShowDialog();
                    return false;
                }
            }
            else
            {
                if (txtcash.Text.Trim() == string.Empty)
                {
                    txtcash.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Introduzca el Importe de Pago Efectivo";
                    wp7.ShowDialog();
                    return false;
                }
                decimal imppagoefec;
                if (!ImporteParser.TryParse(txtcash.Text, out imppagoefec))
                {
                    txtcash.Text = "0.0";
                    txtcash.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Verifique el Importe de Pago Efectivo!!";
                    wp7.ShowDialog();
                    return false;
                }
                if (imppagoefec <= 0)
                {
                    txtcash.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Importe de Pago Efectivo debe ser Mayor a Cero!!";
                    wp7.ShowDialog();
                    return false;
                }
                // The cash portion can't exceed the cash handed over. With 30 handed over, a cash
                // portion of 35 is rejected and 20 passes.
                if(imppagoefec > importe)
                {
                    txtcash.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "El Monto Efectivo debe ser Menor o Igual al Total Efectivo :" + txtpaid.Text+" !!!";
                    wp7.ShowDialog();
                    return false;
                }
                if (txtcc.Text.Trim() == string.Empty)
                {
                    txtcc.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Introduzca el Importe de Pago VISA";
                    wp7.ShowDialog();
                    return false;
                }
                decimal imppagocc;
                if (!ImporteParser.TryParse(txtcc.Text, out imppagocc))
                {
                    txtcc.Text = "0.0";
                    txtcc.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Verifique el Importe de Pago VISA!!";
                    wp7.ShowDialog();
                    return false;
                }
                if (imppagocc <= 0)
                {
                    txtcc.Focus();
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Importe de Pago VISA debe ser Mayor a Cero!!";
                    wp7.ShowDialog();
                    return false;
                }
                // Exact decimal equality with no tolerance. For a total of 60, card 40 plus cash
                // 20 passes, and 40 plus 19.99 does not.
                decimal sumpagos = imppagocc + imppagoefec;
                
                if(sumpagos != Convert.ToDecimal(txttotal.Text))
                {
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "La suma de los montos VISA y Cach deben ser igual a "+txttotal.Text+"!!!";
                    wp7.ShowDialog();
                    return false;
                }
            }
            return true;
        }
        /// <summary>Open the Cash drawer</summary>
        void OpenCashDrawer()
        {
            // Sends a fixed five-byte sequence raw to the receipt printer. Errors are only shown,
            // so choosing cash still completes when the drawer can't be reached.
            try
            {
                Byte[] bytDesCADR = { 27, 112, 0, 25, 250 };
                System.IntPtr pUnmanagedBytes = new System.IntPtr(0);
                // Allocate some unmanaged memory for those bytes.
                pUnmanagedBytes = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(5);
                System.Runtime.InteropServices.Marshal.Copy(bytDesCADR, 0, pUnmanagedBytes, 5);
                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, pUnmanagedBytes, 5);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pUnmanagedBytes);
            }
            catch (Exception ex)      // Otherwise an error was generated
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Records a partial payment as one VENTA_PAGOS row and leaves VENTA_CABECERA untouched.
        /// For each method it opens the connection and its own transaction; a failed insert rolls
        /// back, shows the error and returns with the window open. After a successful insert, or
        /// for a TypePaid with no case such as ALBARAN, it marks the window resolved and closes it
        /// without printing.
        /// </summary>
        private void PagoParcial()
        {
            decimal cashed = 0;
            FastReport.Export.Pdf.PDFExport pdf = new FastReport.Export.Pdf.PDFExport();
            FastReport.Export.Email.EmailExport email = new EmailExport();
            List<string> Emails = new List<string>();
            string selectStatement = string.Empty;
            string stReport = string.Empty;
            decimal VTOTAL = Convert.ToDecimal(txttotal.Text);

            string attachPath = string.Empty;
            string attachPath1 = string.Empty;
            string NroVenta = string.Empty;
            string strsql = string.Empty;
            string nomCli = string.Empty;

            IdPago = 0;  // Inicializar variable en caso de que no se ejecute el INSERT
            try
            {
                decimal del;
                if (!ImporteParser.TryParse(txtpaid.Text, out del))
                    throw new Exception("No se pudo interpretar el importe entregado: \"" + txtpaid.Text + "\".");
                decimal change;
                if (!ImporteParser.TryParse(txtchange.Text, out change))
                    throw new Exception("No se pudo interpretar el cambio: \"" + txtchange.Text + "\".");

                // RETURNING ID makes ExecuteScalar return the new payment key, which goes into
                // IdPago.
                string strsql1= "insert into venta_pagos (IDVENTA,FECHA,IDCLI,TIPO,TOTAL,TOTAL_CASH,MONTO_CASH, MONTO_CC, CAMBIO ,USR_RESP,IDMESA)  Values(" +
                                                    "@IDVENTA,@FECHA,@IDCLI,@TIPO,@TOTAL,@TOTAL_CASH,@MONTO_CASH, @MONTO_CC, @CAMBIO ,@USR_RESP,@IDMESA)  RETURNING ID";
                // The using declaration disposes the connection when the method ends, on every
                // return path including the early ones inside the cases.
                using var myconn = new FbConnection(this.sqlaccfb.Strconnection);    //Conexion a la BD
                switch (TypePaid)
                {
                    case "CASH":
                        myconn.Open();
                        // Cash case: TOTAL and MONTO_CASH get the order total, TOTAL_CASH the cash
                        // handed over, and CAMBIO the change. For example, 30 paid on 25 stores
                        // TOTAL_CASH=30, MONTO_CASH=25, CAMBIO=5.
                        var myTransAD = myconn.BeginTransaction();

                        try
                        {
                            FbCommand sqlcmd1 = new FbCommand(strsql1, myconn, myTransAD);
                            sqlcmd1.Parameters.AddWithValue("@IDVENTA", this.OrderID);
                            sqlcmd1.Parameters.AddWithValue("@FECHA", System.DateTime.Now);
                            sqlcmd1.Parameters.AddWithValue("@IDCLI", this.CUSTID);
                            sqlcmd1.Parameters.AddWithValue("@TIPO", TypePaid);
                            sqlcmd1.Parameters.AddWithValue("@TOTAL", Convert.ToDecimal(txttotal.Text));
                            sqlcmd1.Parameters.AddWithValue("@TOTAL_CASH", del);
                            sqlcmd1.Parameters.AddWithValue("@MONTO_CASH", Convert.ToDecimal(txttotal.Text));
                            sqlcmd1.Parameters.AddWithValue("@MONTO_CC",0);
                            sqlcmd1.Parameters.AddWithValue("@CAMBIO", change);
                            sqlcmd1.Parameters.AddWithValue("@USR_RESP", ParametersClass.UserID);
                            sqlcmd1.Parameters.AddWithValue("@IDMESA",this.tableID);

                            IdPago = Convert.ToInt32(sqlcmd1.ExecuteScalar());
                            
                            myTransAD.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rolling back keeps a failed insert from leaving a partial row.
                            // IdPago keeps 0 unless ExecuteScalar had already returned before the
                            // failure.
                            myTransAD.Rollback();
                            MessageBox.Show(ex.Message);
                            return;
                        }
                        break;
                    case "VISA":
                        myconn.Open();
                        // Card case: MONTO_CC gets the amount in txtpaid, and the cash fields and
                        // change are stored as 0.
                        myTransAD = myconn.BeginTransaction();

                        try
                        {
                            FbCommand sqlcmd1 = new FbCommand(strsql1, myconn, myTransAD);
                            sqlcmd1.Parameters.AddWithValue("@IDVENTA", this.OrderID);
                            sqlcmd1.Parameters.AddWithValue("@FECHA", System.DateTime.Now);
                            sqlcmd1.Parameters.AddWithValue("@IDCLI", this.CUSTID);
                            sqlcmd1.Parameters.AddWithValue("@TIPO", TypePaid);
                            sqlcmd1.Parameters.AddWithValue("@TOTAL", Convert.ToDecimal(txttotal.Text));
                            sqlcmd1.Parameters.AddWithValue("@TOTAL_CASH", 0);
                            sqlcmd1.Parameters.AddWithValue("@MONTO_CASH", 0);
                            sqlcmd1.Parameters.AddWithValue("@MONTO_CC", del);
                            sqlcmd1.Parameters.AddWithValue("@CAMBIO", 0);
                            sqlcmd1.Parameters.AddWithValue("@USR_RESP", ParametersClass.UserID);
                            sqlcmd1.Parameters.AddWithValue("@IDMESA", this.tableID);

                            IdPago = Convert.ToInt32(sqlcmd1.ExecuteScalar());
                            

                            myTransAD.Commit();
                        }
                        catch (Exception ex)
                        {
                            myTransAD.Rollback();
                            MessageBox.Show(ex.Message);
                            return;
                        }
                        break;
                    case "MIXTO":
                        decimal cc, cash;
                        // Both portions are parsed before the connection opens, so a bad entry
                        // never starts a transaction.
                        if (!ImporteParser.TryParse(txtcash.Text, out cash) || !ImporteParser.TryParse(txtcc.Text, out cc))
                        {
                            MessageBox.Show("No se pudo interpretar el importe Efectivo/Tarjeta del pago mixto.");
                            return;
                        }
                        myconn.Open();
                        myTransAD = myconn.BeginTransaction();

                        try
                        {
                            FbCommand sqlcmd1 = new FbCommand(strsql1, myconn, myTransAD);
                            sqlcmd1.Parameters.AddWithValue("@IDVENTA", this.OrderID);
                            sqlcmd1.Parameters.AddWithValue("@FECHA", System.DateTime.Now);
                            sqlcmd1.Parameters.AddWithValue("@IDCLI", this.CUSTID);
                            sqlcmd1.Parameters.AddWithValue("@TIPO", TypePaid);
                            sqlcmd1.Parameters.AddWithValue("@TOTAL", Convert.ToDecimal(txttotal.Text));
                            // TOTAL_CASH is the cash handed over, MONTO_CASH the cash portion and
                            // MONTO_CC the card portion, the same split that UpdateOrder stores on
                            // the header.
                            sqlcmd1.Parameters.AddWithValue("@TOTAL_CASH", del);
                            sqlcmd1.Parameters.AddWithValue("@MONTO_CASH", cash);
                            sqlcmd1.Parameters.AddWithValue("@MONTO_CC", cc);
                            sqlcmd1.Parameters.AddWithValue("@CAMBIO", change);
                            sqlcmd1.Parameters.AddWithValue("@USR_RESP", ParametersClass.UserID);
                            sqlcmd1.Parameters.AddWithValue("@IDMESA", this.tableID);

                            IdPago = Convert.ToInt32(sqlcmd1.ExecuteScalar());
                            

                            myTransAD.Commit();
                        }
                        catch (Exception ex)
                        {
                            myTransAD.Rollback();
                            MessageBox.Show(ex.Message);
                            return;
                        }
                        break;
                }

                this._resuelto=true;
                this.Close();
            }
            catch (Exception ex)      // Otherwise an error was generated
            {
                // Catches the parse failures and connection errors raised outside the per-case
                // transactions. The window stays open.
                System.Windows.MessageBox.Show("Error :" + ex.Message, "Aviso",
                      MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }
        /// <summary>
        /// With tab index 1 selected this only clears swReceipt. Otherwise it validates the form,
        /// requires a payment method and a nonzero Typeorder, and saves with one ticket copy under
        /// a busy cursor.
        /// </summary>
        private void btnnoreceipt_Click(object sender, RoutedEventArgs e)
        {
            if (tabpayments.SelectedIndex == 1)
            {

                swReceipt = false;

            }
            else
            {
                if (!CheckData())
                {
                    return;
                }
                // Only this button blocks when Typeorder is 0. The other receipt buttons go
                // straight to saving once CheckData passes.
                if (TypePaid == string.Empty || Typeorder == 0)
                {
                    WdialogmessageNuevo wp7 = new WdialogmessageNuevo();
                    wp7.btncancel.Visibility = Visibility.Hidden;
                    wp7.lblcancel.Visibility = Visibility.Hidden;
                    wp7.lblok.Text = "OK";
                    wp7.lblmessage.Text = "Seleccione el Método de Pago";
                    wp7.ShowDialog();
                    return;
                }
                ReceiptNb = 1;
                swReceipt = true;
                using (new CursorOcupado())
                {
                    if (!swpagoparcial)
                        UpdateOrder();
                    else
                        PagoParcial();

                }
                // Set once the save method returns, whatever its outcome, because UpdateOrder and
                // PagoParcial report their own errors instead of throwing.
                swPaid = true;
            }
        }
        private void EnviarEmailDescuentos()
        {
            try
            {
                FastReport.Export.Pdf.PDFExport pdf = new FastReport.Export.Pdf.PDFExport();
                FastReport.Export.Email.EmailExport email = new EmailExport();
                List<string> Emails = new List<string>();
                string selectStatement = string.Empty;
                // The SMTP account is built from ParametersClass: the company address is both
                // sender and user name, SSL is on, and the port string is converted to a 16-bit
                // number.
                email.Account.Address = ParametersClass.CmpEmail;
                email.Account.UserName = ParametersClass.CmpEmail;
                email.Account.EnableSSL = true;
                email.Account.Host = ParametersClass.SMTPServer;
                email.Account.Port = Convert.ToInt16(ParametersClass.SMTPPort);

                email.Address = ParametersClass.CmpTargetEmail;
                email.MessageBody = " Discount  Report ";
                email.Subject = "Discount Report Order # " + OrderID;
                selectStatement = " select h.ORDER_ID, h.ORDER_DATE,h.TOTAL,d.DISC_REASON,d.DISC_VALUE,d.ITEM_DESCRIPTION,d.QTY,d.PRICE,d.SUB_TOTAL, (d.qty * d.PRICE) SUBT, e.EMPLOYEE_NAME " +
                    "  from ORDER_HEADER h " +
                    "   inner join ORDER_DETAILS d on d.ORDER_HEADER_ID = h.ORDER_ID " +
                      " inner Join EMPLOYEE e on e.EMPLOYEE_ID = h.USER_ID " +
                    "   where h.ORDER_CANCELED = 0 And h.ORDER_COMPLETED = 1 And d.DISC_VALUE > 0 And h.ORDER_ID = " + OrderID.ToString();
                DataTable tbl = new DataTable();
                if (tbl.Rows.Count > 0)
                {
                    Report1.Load(System.AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\RepDetailDisc.frx");

                    Report1.SetParameterValue("Company", ParametersClass.Company);
                    Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);

                    Report1.SetParameterValue("From", DateTime.Now);
                    Report1.SetParameterValue("To", DateTime.Now);


                    Report1.RegisterData(tbl, "Table");
                    Report1.Prepare();
                    Report1.Export(pdf, System.AppDomain.CurrentDomain.BaseDirectory + "\\Alerts\\DiscountRep.pdf");
                    email.Export = pdf;
                    email.SendEmail(Report1);
                }
            }
            catch (Exception ex)      // Otherwise an error was generated
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            // Closes the window whether or not an exception was caught above.
            this.Close();
        }
        /// <summary>
        /// Same flow as btnnoreceipt_Click with one copy, but with no busy cursor and no check on
        /// the payment method or Typeorder.
        /// </summary>
        private void btn1rec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tabpayments.SelectedIndex == 1)
                {
                    ReceiptNb = 1;
                    swReceipt = true;

                }
                else
                {
                    if (!CheckData())
                        return;
                    ReceiptNb = 1;
                    swReceipt = true;
                    if (!swpagoparcial)
                        UpdateOrder();
                    else
                        PagoParcial();
                    swPaid = true;

                }
            }
            catch (Exception ex)      // Otherwise an error was generated
            {
                System.Windows.MessageBox.Show(ex.Message);
            }


        }

        private void SplitPayments()
        {
            // The split amounts must add up to exactly the order total before any row is looked
            // at.
            if (SplitAmount != Convert.ToDecimal(txttotal.Text))
            {
                System.Windows.MessageBox.Show("The Split Amounts must to be Adjusted !!", "Warning");
                return;   //If the amount of the split do not agree, shows a message
            }
            string cc;
            string cexp;
            string track, RDATA;
            bool cardRaw;
            bool strCredit;
            // A zero amount on any row stops the whole split before processing starts.
            for (int i = 0; i <= tblsplitdetail.Rows.Count - 1; i++)
            {
                if (Convert.ToDecimal(tblsplitdetail.Rows[i]["Amount"]) == 0)
                {
                    System.Windows.MessageBox.Show("The Split's Amount must to be different than Zero !!", "Warning");
                    return;
                }
            }

            decimal surcharge = 0;   //Surcharge
            decimal cardSurcharge = 0; //Surcharge
            decimal TotSurch = 0;
            decimal StotDel = 0;
            DataTable Trx = null;

            try
            {
                this.Cursor = System.Windows.Input.Cursors.None;
                //Charges the voucher

                for (int i = 0; i <= tblsplitdetail.Rows.Count - 1; i++)
                {
                    // Only rows not yet processed are examined. Rows other than card rows are
                    // simply marked processed.
                    if (!Convert.ToBoolean(tblsplitdetail.Rows[i]["IS_PROC"]))
                    {
                        if (tblsplitdetail.Rows[i]["PayDes"].ToString().Trim() == "CC")
                        {
                            cc = tblsplitdetail.Rows[i]["CC"].ToString();
                            cexp = tblsplitdetail.Rows[i]["CEXP"].ToString();

                            track = cc.Trim() + cexp.Trim();
                            RDATA = tblsplitdetail.Rows[i]["RDATA"].ToString();
                            if (RDATA.Contains("="))
                            {
                                cardRaw = true;

                            }
                            else
                            {
                                cardRaw = false;
                            }

                            //Calculates the value of the tip
                            StotDel = Convert.ToDecimal(tblsplitdetail.Rows[i]["Amount"]) + Convert.ToDecimal(tblsplitdetail.Rows[i]["TIP"]);
                            // The surcharge is a percentage of amount plus tip. For example,
                            // amount 40, tip 5 and SurchargeCCBar 3 give 45 × 3 / 100 = 1.35,
                            // added to TotSurch.
                            TotSurch = TotSurch + ((StotDel * ParametersClass.SurchargeCCBar) / 100);
                            cardSurcharge = (StotDel * ParametersClass.SurchargeCCBar) / 100;

                        }
                        else
                        {
                            tblsplitdetail.Rows[i]["IS_PROC"] = true;
                        }
                    }
                }
                // The loop above never marks card rows processed, so any card row whose IS_PROC
                // was still false stops here with the warning.
                for (int i = 0; i <= tblsplitdetail.Rows.Count - 1; i++)
                {
                    if (!Convert.ToBoolean(tblsplitdetail.Rows[i]["IS_PROC"]))
                    {
                        System.Windows.MessageBox.Show("You must to process All Split Values", "Warning");
                        this.Cursor = System.Windows.Input.Cursors.None;
                        return;
                    }
                }
                if (swReceipt)
                {
                    DataTable selectStatement = new DataTable();
                    string stReport = "SPLIT SALE";

                    // Loaded from the Reports folder under the application base directory, unlike
                    // UpdateOrder, which uses Reportes next to the executable.
                    Report1.Load(System.AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\RepOrderSplit.frx");

                    Report1.SetParameterValue("Company", ParametersClass.Company);
                    Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                    Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                    Report1.SetParameterValue("OrderType", stReport);

                    Report1.SetParameterValue("CCType", string.Empty);
                    Report1.SetParameterValue("CreditC", string.Empty);
                    Report1.SetParameterValue("Nbauth", string.Empty);
                    Report1.SetParameterValue("surcharge", ParametersClass.SurchargeCCBar);
                    Report1.SetParameterValue("tax", ParametersClass.Tax);
                    // TotSurch is the surcharge summed over all card rows, printed as the ticket's
                    // card surcharge total.
                    Report1.SetParameterValue("TotCCSurcharge", TotSurch);
                    Report1.RegisterData(selectStatement, "Table");
                    Report1.RegisterData(Trx, "Table2");
                    Report1.PrintSettings.Copies = ReceiptNb;
                    Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                    Report1.PrintSettings.ShowDialog = false;
                    Report1.Print();
                }
                this.Cursor = System.Windows.Input.Cursors.None;
            }
            catch (Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.None;
                MessageBox.Show(ex.Message);
            }
         
            // Closes the window even after the catch above has shown an error.
            this._resuelto=true;
            this.Close();
        }
        /// <summary>
        /// Same flow as btn1rec_Click but prints two ticket copies.
        /// </summary>
        private void btn2rec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tabpayments.SelectedIndex == 1)
                {
                    ReceiptNb = 2;
                    swReceipt = true;
                }
                else
                {
                    if (!CheckData())
                        return;
                    ReceiptNb = 2;
                    swReceipt = true;
                    if (!swpagoparcial)
                        UpdateOrder();
                    else
                        PagoParcial();
                    swPaid = true;
                }

            }
            catch (Exception ex)      // Otherwise an error was generated
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Appends the button's Tag to the focused amount box. The box's TextChanged handler then
        /// recalculates the other boxes.
        /// </summary>
        private void btn7_Click(object sender, RoutedEventArgs e)
        {
            Button bt= (Button) sender;
            this.txtActual.Text += bt.Tag.ToString();
        }

        private void btnpoint_Click(object sender, RoutedEventArgs e)
        {
            // Allows only one dot per box. Typing into an empty box gives ".", which then
            // continues as a normal decimal.
            if (txtActual.Text.IndexOf(".") >= 0) return;
            this.txtActual.Text += ".";
        }

        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            if (this.txtActual.Text.Trim() == string.Empty)
                return;
            // Removes the last character. An empty or blank box is left unchanged.
            string strText = this.txtActual.Text.Remove(this.txtActual.Text.Length - 1, 1);
            this.txtActual.Text = strText;
        }

        /// <summary>
        /// For CASH or VISA, change = paid − total, so 50 on a total of 42.30 shows 7.70, and an
        /// emptied paid box clears the change. For MIXTO, change = paid − cash portion once both
        /// are filled. The guard stops the rewrites of txtchange and txtcc from recalculating this
        /// box again.
        /// </summary>
        private void txtpaid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (swModimontos) return;
            swModimontos = true;
            switch(TypePaid)
            {
                case "CASH":
                case "VISA":
                    if (txtpaid.Text.Trim() == string.Empty)
                        if ((TypePaid == "CASH") || (TypePaid == "VISA")) txtchange.Text = string.Empty; else txtcc.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
                    decimal vdec;
                    if (ImporteParser.TryParse(txtpaid.Text, out vdec))
                    {
                        if ((TypePaid == "CASH" )|| (TypePaid == "VISA"))
                        {
                            if (txttotal.Text.Trim() != string.Empty)
                            {
                                if (txtpaid.Text.Trim() != string.Empty)
                                    txtchange.Text = (vdec - Convert.ToDecimal(txttotal.Text)).ToString("#,#0.00");
                            }
                        }
                        else
                        {
                            txtcc.Text = (Convert.ToDecimal(txttotal.Text) - vdec).ToString("#,#0.00");
                            txtchange.Text = "0.00";
                        }

                    }
                    break;
                // Mixed example: 30 handed over against a cash portion of 20 shows change 10.00.
                case "MIXTO":
                    if (txtpaid.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty)
                    {
			    decimal vdec1, vdec2;
                            if(ImporteParser.TryParse(txtpaid.Text, out vdec1) && ImporteParser.TryParse(txtcash.Text, out vdec2))
				    txtchange.Text = (vdec1 - vdec2 ).ToString("#,#0.00");
                    }
                    break;

            }
            swModimontos = false;
        }

        private void btnexact_Click(object sender, RoutedEventArgs e)
        {
            // Copying the total into the paid box fires txtpaid_TextChanged, which shows 0.00
            // change for CASH and VISA.
            txtpaid.Text = txttotal.Text;
        }

        private void btn01_Click(object sender, RoutedEventArgs e)
        {
            Button bt = (Button)sender;
            this.txtActual.Text = bt.Tag.ToString();
        }

        /// <summary>
        /// TypePaid is set before btnexact_Click so the change calculation treats the copied total
        /// as a card payment and shows 0.00. The paid box is then locked so the card amount stays
        /// equal to the total.
        /// </summary>
        private void btncc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lbltypepayment.Text = "Metodo de Pago -> VISA";
                escredito = 0;
                TypePaid = "VISA";
                lblcash.Text = " Total VISA ";
                pnlmontomix.Visibility = Visibility.Hidden;
                pnlcambio.Visibility = Visibility.Hidden;
                txtcc.Text = "";
                txtchange.Text = "0.00";
                txtpaid.Focus();
                btnexact_Click(sender, e);
                txtpaid.IsReadOnly = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return;
            }

        }

        /// <summary>
        /// Sets the method only. CHIP has no case in UpdateOrder or PagoParcial.
        /// </summary>
        private void btnchip_Click(object sender, RoutedEventArgs e)
        {
            lbltypepayment.Text = "Payment Method -> CHIP";
            TypePaid = "CHIP";
        }

        private void btncash_Click(object sender, RoutedEventArgs e)
        {
            lbltypepayment.Text = "Metodo de Pago -> Efectivo";
            escredito = 0;
            TypePaid = "CASH";
            pnlmontomix.Visibility = Visibility.Hidden;
            pnlcambio.Visibility = Visibility.Visible;
            lblcash.Text = " Total Efectivo ";
            txtcc.Text = "";
            txtchange.Text = "";
            txtpaid.Focus();
            // Clearing the paid box after TypePaid is CASH fires txtpaid_TextChanged, which also
            // clears the change box.
            txtpaid.Text = "";
            txtpaid.IsReadOnly = false;
            if (TypePaid == "CASH")
            {
                // The drawer opens every time cash is chosen, including the automatic choice made
                // on load.
                OpenCashDrawer();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // CustName must be non-null here. An empty or blank name clears the customer label.
            if (CustName.Trim() != string.Empty)
            {
                lblcliente.Text = "Cliente :" + CustName;
            }
            else
                lblcliente.Text = string.Empty;

            tabdirect.Visibility = Visibility.Visible;
            tabpayments.SelectedIndex = 0;

            swPaid = false;
            // Whatever this switch sets, the btncash_Click call below makes CASH the starting
            // method and opens the drawer.
            switch (Typeorder)
            {
                case 1:
                    lbltypepayment.Text = "Metodo de Pago -> VISA";
                    TypePaid = "CREDIT CARD";
                    break;
                case 2:

                    break;
                case 3:
                    break;
                case 0:

                    break;
                case 4:

                    break;
                default:
                    break;
            }
            btncash_Click(sender, e);

        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the direct-payment tab. Amounts and the chosen method are left as they
            // were.
            tabdirect.Visibility = Visibility.Visible;
            tabpayments.SelectedIndex = 0;

        }

        /// <summary>
        /// Shows both the mixed-amounts panel and the change panel and clears every amount box. The
        /// paid amount has to be entered first, because the cash and card handlers wipe their own
        /// box while the paid box is empty.
        /// </summary>
        private void btnmixto_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lbltypepayment.Text = "Metodo de Pago -> MIXTO";
                escredito = 0;
                TypePaid = "MIXTO";
                pnlmontomix.Visibility = Visibility.Visible;
                pnlcambio.Visibility = Visibility.Visible;
                lblcash.Text = " Total Efectivo ";
                txtpaid.Focus();
                txtcc.Text = "";
                txtcash.Text = "";
                txtchange.Text = "";
                txtpaid.Text = "";
                txtpaid.IsReadOnly = false;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return;
            }
        }

        /// <summary>
        /// In order: an emptied card box resets the paid box to the total (non-mixed) or the cash
        /// box to the total (mixed); in mixed mode a card amount typed before any paid amount is
        /// wiped and focus moves to the paid box; a parsable card amount sets cash = total − card
        /// and change = paid − cash. For example, total 60 and card 40 give cash 20; with 30 paid,
        /// change is 10.
        /// </summary>
        private void txtcc_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            if (swModimontos) return;
            swModimontos = true;
            if (txtcc.Text.Trim() == string.Empty && TypePaid != "MIXTO")
            {
                txtpaid.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
            }

            if (txtcc.Text.Trim() == string.Empty && TypePaid == "MIXTO")
            {
                txtcash.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
		decimal vdec1, vdec2;
                if(ImporteParser.TryParse(txtpaid.Text, out vdec1) && ImporteParser.TryParse(txtcash.Text, out vdec2))
			txtchange.Text = (vdec1 - vdec2 ).ToString("#,#0.00");
            }
            if (txtcc.Text.Trim() != string.Empty && TypePaid == "MIXTO" && txtpaid.Text==string.Empty )
            {
                // Clearing this box from inside its own handler fires TextChanged again, but
                // swModimontos makes that nested call return at once.
                txtcc.Text = "";
                txtpaid.Focus();
                txtchange.Text = "";
            }
            decimal vdec;
            if (ImporteParser.TryParse(txtcc.Text, out vdec))
            {
                if (txttotal.Text.Trim() != string.Empty)
                {
                    if (txtcc.Text.Trim() != string.Empty)
                        txtcash.Text = (Convert.ToDecimal(txttotal.Text) - vdec).ToString("#,#0.00");
                }

                if (txtpaid.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty)
                {
		    decimal vdec1, vdec2;
		    if(ImporteParser.TryParse(txtpaid.Text, out vdec1) && ImporteParser.TryParse(txtcash.Text, out vdec2))
		    {
             		txtchange.Text = (vdec1 - vdec2).ToString("#,#0.00");
		    }
                }
            }
            swModimontos = false;
        }

        private void txtpaid_GotFocus(object sender, RoutedEventArgs e)
        {
            // Points the keypad at the paid box.
            txtActual = txtpaid;
        }

        private void txtcc_GotFocus(object sender, RoutedEventArgs e)
        {
            txtActual = txtcc;

        }

        /// <summary>
        /// Mirrors the card handler. An emptied cash box puts the whole total on card and clears
        /// the change; in mixed mode a cash amount typed before the paid amount is wiped; otherwise
        /// card = total − cash and change = paid − cash. For example, total 60 and cash 25 give
        /// card 35, and 50 paid gives change 25.
        /// </summary>
        private void txtcash_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (swModimontos) return;
            swModimontos = true;
            // This branch runs for any TypePaid, so clearing the cash box also overwrites the card
            // box with the total.
            if (txtcash.Text.Trim() == string.Empty)
            {
                txtcc.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
                txtchange.Text = "";
            }
            if (txtcash.Text.Trim() != string.Empty && TypePaid == "MIXTO" && txtpaid.Text==string.Empty)
            {
                txtcash.Text = "";
                txtpaid.Focus();
                txtchange.Text = "";
            }

            decimal vdec;
            if (ImporteParser.TryParse(txtcash.Text, out vdec))
            {
                if (txttotal.Text.Trim() != string.Empty)
                {
                    if (txtcash.Text.Trim() != string.Empty)
                        txtcc.Text = (Convert.ToDecimal(txttotal.Text) - vdec).ToString("#,#0.00");
                }

                decimal vdec1;
                if (txtpaid.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty && ImporteParser.TryParse(txtpaid.Text, out vdec1))
                {
                    txtchange.Text = (vdec1 - vdec).ToString("#,#0.00");

                }
            }
            swModimontos = false;
        }

        private void txtcash_GotFocus(object sender, RoutedEventArgs e)
        {
            txtActual = txtcash;

        }

        private void btncliente_Click(object sender, RoutedEventArgs e)
        {
            WListaClientes wcli = new WListaClientes();
            wcli.swselec = true;
            wcli.ShowDialog();
            // A codcli of 0 means no customer was picked, and the current customer is kept.
            if (wcli.codcli != 0)
            {
                CUSTID = wcli.codcli;
                CustName = wcli.nomcli;
                lblcliente.Text = "Cliente :" + CustName;
            }
        }
        //Converts from Unicode to ASCII
        private string UnicodeToUTF8(string strFrom)
        {
            byte[] bytFrom;
            byte[] bytTo;
            string rs = string.Empty;
            //Gets the bytes from the Unicode string
            bytFrom = System.Text.Encoding.Unicode.GetBytes(strFrom);

            //Converts them from Unicode to ASCII
            bytTo = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.ASCII, bytFrom);

            //Gets the resulting string
            rs = System.Text.Encoding.ASCII.GetString(bytTo);

            return rs;
        }

        private void pcustomer_SelectCustomer(object sender, DialogEventArgs args)
        {
            // args.Text is read as "id,name". Only the first two parts are used, and text without
            // a comma makes resultsplit[1] throw.
            string[] resultsplit;
            resultsplit = args.Text.Split(new char[] { ',' });
            this.CustName = UnicodeToUTF8(resultsplit[1]);
            this.CUSTID = Convert.ToInt32(resultsplit[0]);
            // The label shows the name as received, while CustName, which is written to the
            // database, holds the ASCII version.
            lblcliente.Text = "Cliente :" + resultsplit[1];
        }

        private void btnemple_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Switches to a delivery note with order type 5 and the exact total, then asks whether the
        /// note has been paid. Both answers queue the order in PENDIENTES_FACTU and add an op-7
        /// ERROR_SYNC row, then save and print one copy through btn1rec_Click. These rows are
        /// written before btn1rec_Click runs CheckData, so they remain even if validation then
        /// stops the save.
        /// </summary>
        private void btnalbaran_Click(object sender, RoutedEventArgs e)
        {
            string vSql = string.Empty;
            lbltypepayment.Text = "Metodo de Pago -> ALBARAN";
            Typeorder = 5;
            TypePaid = "ALBARAN";
            escredito = 1;
            txtchange.Text = "0.00";
            btnexact_Click(sender, e);

            WdialogmessageNuevo wp7 = new WdialogmessageNuevo();
 
            wp7.lblmessage.Text = " Esta Pagado el Albaran? ";
            wp7.lblok.Text = "SI";
            wp7.lblcancel.Text = "NO";
            wp7.ShowDialog();
            // "NO" means unpaid: one batch records the pending invoice and sync rows and sets
            // PAID=0 with PAYMENT_METHOD 'SINPAGO'. VentaPagada is then set false so UpdateOrder
            // writes PAID=0 again after finishing the order.
            if (wp7.resDialog == MessageBoxResult.No)
            {
                vSql = "Insert into PENDIENTES_FACTU (NRO_VENTA,FECHA,TIENDA,NRO_CAJA) values("+OrderID.ToString()+",'"+
                      System.DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "'," +ParametersClass.WorkSTID + ","+ParametersClass.CajaID+"); ";
                vSql = vSql + " insert into ERROR_SYNC( OP,NRODOC,FECHA ) VALUES(7,'" + OrderID.ToString()+"','" +
                                      System.DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "');";
               
                vSql = vSql + " update VENTA_CABECERA set PAID=0, PAYMENT_METHOD='SINPAGO' where ORDER_NO=" + this.OrderID + "; ";
                sqlaccfb.ExeSqltran(vSql);
                VentaPagada = false;
                btn1rec_Click(sender,e);

            }
            else
            {
                VentaPagada = true;
                // For a paid note, PAID=1 is written at once. The next dialog records how it was
                // paid.
                sqlaccfb.ExeSqltran("update VENTA_CABECERA set PAID=1 where ORDER_NO=" + OrderID);
            
                WdialogmessageNuevo wp8 = new WdialogmessageNuevo();
                wp8.lblmessage.Text = " Elija el Tipo de Pago...";
                wp8.lblok.Text = "Efectivo";
                wp8.lblcancel.Text = "VISA";
                wp8.ShowDialog();
                // The dialog's OK button is labelled Efectivo and its cancel button VISA, so a No
                // result means the note was paid by card.
                if (wp8.resDialog == MessageBoxResult.No)
                {
                    sqlaccfb.ExeSqltran("update VENTA_CABECERA set PAYMENT_METHOD='VISA' where ORDER_NO=" + OrderID);
                }
                else
                {
                    sqlaccfb.ExeSqltran("update VENTA_CABECERA set PAYMENT_METHOD='EFECTIVO' where ORDER_NO=" + OrderID);
                }

                vSql = "Insert into PENDIENTES_FACTU (NRO_VENTA,FECHA,TIENDA,NRO_CAJA) values(" + OrderID.ToString() + ",'" +
                      System.DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "'," + ParametersClass.WorkSTID + "," + ParametersClass.CajaID + "); ";
                vSql = vSql + " insert into ERROR_SYNC( OP,NRODOC,FECHA ) VALUES(7,'" + OrderID.ToString() + "','" +
                                      System.DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "');";
                sqlaccfb.ExeSqltran(vSql);

                btn1rec_Click(sender, e);
               
            }

        }

      

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels exactly like the close button.
            if (e.Key == Key.Escape)
            {
                this._resuelto = true;
                cancelar = true;
                this.Close();
            }
        }
       
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any close without a resolved payment or explicit cancel, such as the window's own
            // close box or an early return in UpdateOrder, is reported to the caller as cancelled.
            if (!_resuelto) this.cancelar = true;
        }

        // Only digits and a single decimal separator reach the amount boxes.
        private void NumericTextBoxInput(object sender, TextCompositionEventArgs e)
        {
            // Checks only the text being typed, not the whole box. A separator is refused when the
            // box already holds either "." or ",", so typing "," into "12.5" is blocked. The
            // keypad buttons set Text directly and do not pass through this check.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]*(?:[.,][0-9]*)?$");
            string texto = ((System.Windows.Controls.TextBox)sender).Text;
            bool esSeparador = e.Text == "." || e.Text == ",";
            bool yaTieneSeparador = texto.Contains(".") || texto.Contains(",");
            e.Handled = !regex.IsMatch(e.Text) || (esSeparador && yaTieneSeparador);
        }
    }
}
