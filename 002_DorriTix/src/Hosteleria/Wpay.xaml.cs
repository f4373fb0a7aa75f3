/*
 * A WPF payment window that takes payment for one order, records it in a Firebird database and can
 * print the receipt. The caller sets the public fields (order, customer, table, order type,
 * partial-payment flag) before showing the window, and reads cancelar afterwards. The cashier
 * picks a method, which sets TypePaid, and types amounts with an on-screen keypad that writes into
 * whichever box last had focus (txtActual). The TextChanged handlers keep paid, cash, card and
 * change consistent, using swModimontos so they do not re-enter each other. A receipt button runs
 * CheckData and then either UpdateOrder, which settles the whole order and may print, or
 * PagoParcial, which inserts one row into venta_pagos.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Management;
using System.Printing;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastReport;
using FastReport.Export.Email;
using FastReport.Export.Pdf;

namespace DorriTix
{
    public partial class Wpay : Window
    {
        private SQLClassMysql sqlaccMy;
        /// <summary>
        /// Split rows read by SplitPayments, which uses the columns Amount, TIP, IS_PROC, PayDes,
        /// CC, CEXP and RDATA; the constructor creates the table empty.
        /// </summary>
        private DataTable tblsplitdetail;
        public string CCard;
        public string CCEXP;
        public string CustNameCC;
        public string CurrenRdata;
        public string CustName;
        public string ResponID;
        /// <summary>
        /// Key of the order: VENTA_CABECERA.ORDER_NO and VENTA_DETALLE.CAB_ID in every statement
        /// here, and IDVENTA in venta_pagos.
        /// </summary>
        public int OrderID;
        public int CUSTID;
        /// <summary>
        /// MESAS row whose ocupada flag is cleared on a full cash, card or mixed payment; stored as
        /// IDMESA on a partial payment.
        /// </summary>
        public int tableID;
        public decimal tip;
        public decimal Discount;
        public decimal DeliveryCharge;
        /// <summary>
        /// Order type chosen by the caller. It picks the receipt label in UpdateOrder and must be
        /// non-zero for the no-receipt button to proceed; the albaran button forces it to 5.
        /// </summary>
        public int Typeorder = 0;

        /// <summary>
        /// When true, the receipt buttons call PagoParcial instead of UpdateOrder.
        /// </summary>
        public bool swpagoparcial { set; get; }
        /// <summary>
        /// SplitPayments only proceeds when this equals the numeric value of txttotal.
        /// </summary>
        decimal SplitAmount = 0;
        decimal DifSplitAmount = 0;
        /// <summary>
        /// Set only by the close button and the Escape key, so the caller can tell a cancel from a
        /// payment.
        /// </summary>
        public bool cancelar = false;
        /// <summary>
        /// Set by the albaran button: false when the cashier answers that the albaran is unpaid, in
        /// which case UpdateOrder writes PAID=0 back after closing the order.
        /// </summary>
        public bool VentaPagada = true;
        /// <summary>
        /// When true, UpdateOrder goes on to stamp and print once the payment is recorded; each
        /// receipt button sets it.
        /// </summary>
        private bool swReceipt = false;
        /// <summary>
        /// Reset on load and set after a receipt button has run the recording method.
        /// </summary>
        private bool swPaid = false;
        /// <summary>
        /// 1 after choosing albaran, 0 after choosing cash, card or mixed.
        /// </summary>
        private int escredito = 0;
        /// <summary>
        /// Number of receipt copies printed: 1 or 2 depending on the button used.
        /// </summary>
        private int ReceiptNb = 0;
        /// <summary>
        /// Passed as the second argument to Finish_Order when the order is closed.
        /// </summary>
        private decimal AmountGC = 0;
        private int GCNumber = 0;

        /// <summary>
        /// Payment method chosen by the buttons: "CASH", "VISA", "MIXTO", "ALBARAN", "CHIP" or
        /// "CREDIT CARD". UpdateOrder and PagoParcial only write for the values their switch lists;
        /// CheckData and the TextChanged handlers also branch on it.
        /// </summary>
        private string TypePaid = string.Empty;
        public string CardNumber;
        /// <summary>
        /// ID returned by the venta_pagos insert in PagoParcial. It is reset to 0 at the start of
        /// that method, so it stays 0 when nothing was inserted.
        /// </summary>
        public int IdPago;
        SQLClassFB sqlaccfb;
        /// <summary>
        /// Replaced with a new instance before each receipt in UpdateOrder, so layout and data from
        /// an earlier load are not reused.
        /// </summary>
        FastReport.Report Report1;
        /// <summary>
        /// Box the keypad buttons write into, set by the GotFocus handlers of txtpaid, txtcc and
        /// txtcash. It is null until one of them has had focus.
        /// </summary>
        private TextBox txtActual;
        /// <summary>
        /// Re-entry guard for the TextChanged handlers: each handler writes into the other boxes,
        /// and without this flag every write would fire the other handlers and recalculate again.
        /// </summary>
        private bool swModimontos = false;

        public Wpay()
        {
            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            sqlaccMy = new SQLClassMysql();
            Report1 = new FastReport.Report();
            tblsplitdetail = new DataTable();
            swModimontos = false;
            // The window starts in full-payment mode; the caller sets swpagoparcial after
            // construction to switch to partial payment.
            swpagoparcial = false;

        }
        private void CalsplitAmount()
        {

        }
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            // Closing here records nothing; cancelar tells the caller that no payment was taken.
            cancelar = true;
            Close();
        }
        private void btnsplit_Click(object sender, RoutedEventArgs e)
        {

        }
        private void btnapplycg_Click(object sender, RoutedEventArgs e)
        {


        }
        /// <summary>
        /// Called only after the payment UPDATE has succeeded, passing the order type that
        /// Finish_Order stores: 4 for cash, 5 for albaran, 1 for card and mixed. On failure it
        /// throws a message telling the cashier that the charge is saved and must not be repeated;
        /// UpdateOrder's catch logs that message and shows it.
        /// </summary>
        private void CerrarComandaCobrada(int tipoOrden)
        {
            if (sqlaccfb.Finish_Order(OrderID, AmountGC, "0", 0, "", tipoOrden, "", ""))
                return;
            throw new Exception("El cobro de la comanda " + OrderID + " SI ha quedado grabado, pero la comanda no se ha podido marcar como terminada.\rNO la vuelva a cobrar: avise al responsable.");
        }
        private void AvisarDelSellado()
        {
            // VerifactuTPV decides whether there is a notice; a null result shows nothing,
            // otherwise a single OK dialog shows the text.
            var aviso = VerifactuTPV.AvisoParaElCajero();
            if (aviso != null)
                CursorOcupado.SinEspera(() =>
                    new Wdialogmessage
                    {
                        btncancel = { Visibility = Visibility.Collapsed },
                        lblcancel = { Visibility = Visibility.Collapsed },
                        lblok = { Text = "OK" },
                        lblmessage = { Text = aviso }
                    }.ShowDialog());
        }

        /// <summary>
        /// Settles the whole order. It parses paid and change, builds the shared SET prefix, runs
        /// the UPDATE batch for the chosen method, closes the order and queues a sync row. Any
        /// failure up to that point is logged to ADM_LOG_ERRORS, shown, and returns with the window
        /// still open. Only then, if swReceipt is set, does it stamp and print the receipt and
        /// close the window.
        /// </summary>
        void UpdateOrder()
        {
            decimal totalCcparse = 0;
            string strsql = string.Empty;
            string ReceiptName = string.Empty;
            string OrderType = string.Empty;
            string RepName = string.Empty;
            PDFExport pdfExport = new PDFExport();
            EmailExport EmailExport = new EmailExport();
            List<string> tos = new List<string>();
            string strscript = string.Empty;
            string subjectdata = string.Empty;
            string CompanyName = string.Empty;
            string CompanyAddress = string.Empty;
            string CompanyCity = string.Empty;
            string CompanyState = string.Empty;
            string CompanyZip = string.Empty;
            string CompanyPhone = string.Empty;
            // This conversion sits before the try block, so a non-numeric total is thrown to the
            // calling button handler instead of being logged here.
            decimal valgiftcertificate = Convert.ToDecimal(this.txttotal.Text);
            string datestr = string.Empty;
            string sql2 = string.Empty;
            string paso_caja = string.Empty;
            string dirweb = string.Empty;


            // Folder of the running executable; the receipt layout is loaded from its Reportes
            // subfolder.
            string pathexe = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            try
            {
                // Text that cannot be parsed becomes an exception carrying the offending text, so
                // the catch below logs it and shows it.
                if (!ImporteParser.TryParse(txtpaid.Text, out decimal montoPagado))
                    throw new Exception("No se pudo interpretar el importe entregado: \"" + txtpaid.Text + "\".");
                if (!ImporteParser.TryParse(txtchange.Text, out decimal montoCambio))
                    throw new Exception("No se pudo interpretar el cambio: \"" + txtchange.Text + "\".");
                // Amounts are written with InvariantCulture so the SQL always gets a dot as the
                // decimal separator; for example, 12.5m becomes "12.5" whatever the Windows
                // locale. The prefix ends with a comma so each case appends its own columns.
                strsql = "Update VENTA_CABECERA set " +
                             "MONEY_TAKEN=" + montoPagado.ToString(CultureInfo.InvariantCulture) + "," +
                             "CHANGE_BACK=" + montoCambio.ToString(CultureInfo.InvariantCulture) + ",";

                // A TypePaid with no case here (such as "CHIP") writes nothing and goes straight
                // on to the receipt step.
                switch (TypePaid)
                {
                    case "CASH":
                        // One transactional batch updates the header, marks every detail line
                        // PAID=1 and frees the table. A null CustName becomes empty, and each ' is
                        // doubled to '' so the name stays inside its SQL literal.
                        if (!sqlaccfb.ExeSqltran(strsql +
                                "TOTAL_CASH=" + montoPagado.ToString(CultureInfo.InvariantCulture) + "," +
                                "NROCAJA = '" + ParametersClass.CajaID + "'," +
                                "CUSTOMER_ID=" + CUSTID + "," +
                                "CUSTOMER_NAME='" + (CustName ?? string.Empty).Replace("'", "''") + "',TIPO_PAGO='CASH'  " +
                                " Where ORDER_NO=" + OrderID + " and WS_ID=" +
                                ParametersClass.WorkSTID + "; " +
                                " update VENTA_DETALLE set PAID=1 where CAB_ID=" + OrderID +
                                "; update mesas set ocupada=0  where ID=" + tableID + ";"))
                            throw new Exception("No se pudo grabar el cobro en efectivo de la comanda " + OrderID + ".");
                        // The order is closed only after the payment batch has committed, so a
                        // closing failure leaves the payment recorded.
                        CerrarComandaCobrada(4);
                        // A sync row with op 1 is inserted only when none exists yet for this
                        // order, so retrying a payment does not queue the order twice.
                        if (sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + OrderID + "'").Rows.Count == 0)
                            sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + OrderID + "','" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        break;
                    case "ALBARAN":
                        // The order is first re-typed to 5 with the current customer; the
                        // following UPDATE sets only money, change and till, without marking lines
                        // paid or freeing the table.
                        sqlaccfb.Actualizar_TipoVenta(OrderID, CUSTID, "5", CustName);	//Albaran

                        if (!sqlaccfb.ExeSqltran(strsql +
                                "NROCAJA='" + ParametersClass.CajaID + "'" +
                                " Where ORDER_NO=" + OrderID + " and WS_ID=" + ParametersClass.WorkSTID))
                            throw new Exception("No se pudo grabar el albaran de la comanda " + OrderID + ".");
                        CerrarComandaCobrada(5);
                        // This runs after CerrarComandaCobrada, so for an unpaid albaran it is the
                        // last write to PAID in this method.
                        if (!VentaPagada)
                        {
                            sqlaccfb.ExeSql("update venta_cabecera set PAID=0 where ORDER_NO=" + OrderID);
                        }
                        // Makes the receipt switch below take the albaran case.
                        Typeorder = 5;
                        if (sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + OrderID + "'").Rows.Count == 0)
                            sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + OrderID + "','" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        break;
                    case "VISA":

                        // Same batch as cash, but the paid amount goes to TOTAL_CC and TIPO_PAGO
                        // is 'TARJETA'.
                        if (!sqlaccfb.ExeSqltran(strsql +
                                "TOTAL_CC=" + montoPagado.ToString(CultureInfo.InvariantCulture) + "," +
                                "NROCAJA='" + ParametersClass.CajaID + "'," +
                                "CUSTOMER_ID=" + CUSTID + "," +
                                "CUSTOMER_NAME='" + (CustName ?? string.Empty).Replace("'", "''") + "',TIPO_PAGO='TARJETA'  " +
                                " Where ORDER_NO=" + OrderID + " and WS_ID=" +
                                ParametersClass.WorkSTID + "; " +
                                "update VENTA_DETALLE set PAID=1 where CAB_ID=" + OrderID +
                                "; update mesas set ocupada=0  where ID=" + tableID + ";"))
                            throw new Exception("No se pudo grabar el cobro con tarjeta de la comanda " + OrderID + ".");
                        CerrarComandaCobrada(1);
                        if (sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + OrderID + "'").Rows.Count == 0)
                            sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + OrderID + "','" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        break;
                    case "MIXTO":
                        // Both parts are parsed before any SQL is sent, so a bad value aborts
                        // without touching the database.
                        if (!ImporteParser.TryParse(txtcc.Text, out decimal montoTarjeta)
                            || !ImporteParser.TryParse(txtcash.Text, out decimal montoEfectivo))
                            throw new Exception("No se pudo interpretar el importe Efectivo/Tarjeta del pago mixto.");
                        // MONEY_TAKEN still comes from txtpaid, while TOTAL_CC and TOTAL_CASH take
                        // the two split amounts; the order is then closed with type 1, the same as
                        // card.
                        if (!sqlaccfb.ExeSqltran(strsql +
                                    "TOTAL_CC=" + montoTarjeta.ToString(CultureInfo.InvariantCulture) + "," +
                                    "TOTAL_CASH=" + montoEfectivo.ToString(CultureInfo.InvariantCulture) + "," +
                                    "NROCAJA='" + ParametersClass.CajaID + "'," +
                                    "CUSTOMER_ID=" + CUSTID + "," +
                                    "CUSTOMER_NAME='" + (CustName ?? string.Empty).Replace("'", "''") + "'," +
                                    "TIPO_PAGO='MIXTO'  Where ORDER_NO=" + OrderID + " and WS_ID=" +
                                    ParametersClass.WorkSTID + "; update VENTA_DETALLE set PAID=1 where CAB_ID=" + OrderID +
                                    "; update mesas set ocupada=0  where ID=" + tableID + ";"))
                            throw new Exception("No se pudo grabar el cobro mixto de la comanda " + OrderID + ".");
                        CerrarComandaCobrada(1);
                        if (sqlaccfb.LoadTable("select * from ERROR_SYNC where op=1 and nrodoc='" + OrderID + "'").Rows.Count == 0)
                            sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(1,'" + OrderID + "','" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");
                        break;
                }

            }
            catch (Exception exx)
            {
                // Single quotes in the message are doubled so it fits inside the SQL literal; the
                // row records user, date, the source 'POS', the order and the message.
                sqlaccfb.ExeSql("INSERT INTO ADM_LOG_ERRORS VALUES(" + ParametersClass.UserID + ",'" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "','POS','FINISH ORDER:" + OrderID + " " + exx.Message.Replace("'", "''") + "')");
                MessageBox.Show(exx.Message);
                // Returning here skips printing and keeps the window open.
                return;
            }

            // Reached only after the recording step completed without an exception.
            if (swReceipt)
            {
                try
                {
                    DataTable dt = new DataTable();
                    DataTable dt1 = new DataTable();
                    // Header joined to every detail line plus the optional table name, ordered by
                    // NUMBEROFITEM, so there is one row per item.
                    sql2 = " select oh.*,d.*,tb.DESCRIPCION TABLE_NAME from VENTA_CABECERA oh "
                    + " inner join VENTA_DETALLE d on d.CAB_ID=oh.ORDER_NO"
                     + " left join MESAS tb on oh.TABLE_ID=tb.ID where oh.ORDER_NO=" + OrderID + " ORDER BY  d.NUMBEROFITEM";
                    dt = sqlaccfb.LoadTable(sql2);
                    int lenght = 0;
                    int diferencia = 0;

                    for (int ii = 0; ii <= dt.Rows.Count - 1; ii++)
                    {
                        // Total length of all item descriptions, used to estimate how tall the
                        // ticket must be.
                        lenght = lenght + dt.Rows[ii]["ITEM_DESCRIPTION"].ToString().Length;
                    }
                    diferencia = lenght % 15;
                    // Integer division into 32-character lines; descriptions totalling 100
                    // characters give 100 / 32 = 3.
                    lenght = lenght / 32;
                    // Subtotals grouped by VAT type for this order; the inner join keeps only
                    // lines whose ITEM_ID matches an article.
                    string sqliva = " select sum (d.Sub_total),d.TIPOIVA  from  VENTA_DETALLE d   inner join ARTICULOS a on d.ITEM_ID = a.CODIGODEARTICULO "
                                    + " where d.CAB_ID =" + OrderID + " group by d.TIPOIVA ";
                    dt1 = sqlaccfb.LoadTable(sqliva);
                    // Every listed case uses RepOrderEatIn.frx. Only 2, 3, 6 and 9 set an
                    // OrderType label, while 4 and 5 leave it empty. Any other value leaves
                    // RepName empty, so Load gets a folder path, fails, and the catch below
                    // reports it.
                    switch (Typeorder)
                    {
                        case 2:
                            OrderType = "PARA LA MESA";
                            RepName = "RepOrderEatIn.frx";

                            break;
                        case 3:
                            OrderType = "DELIVERY";
                            RepName = "RepOrderEatIn.frx";

                            break;
                        case 6:
                            OrderType = "PARA RECOGER";
                            RepName = "RepOrderEatIn.frx";

                            break;
                        case 9:
                            OrderType = "PARA LLEVAR";
                            RepName = "RepOrderEatIn.frx";

                            break;
                        case 4:
                            RepName = "RepOrderEatIn.frx";
                            break;
                        case 5:
                            RepName = "RepOrderEatIn.frx";
                            break;

                    }
                    Report1 = new FastReport.Report();
                    Report1.Load(pathexe + "\\Reportes\\" + RepName);

                    // LOAD LOGO
                    var picture1 = Report1.FindObject("imglogo") as FastReport.PictureObject;
                    // The logo is looked up in pathapp\img under the configured name; when that
                    // file is missing, pathapp\logo01.fw.png is used instead.
                    if (File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
                        picture1.Image = new System.Drawing.Bitmap((ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo));
                    else
                        picture1.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/logo01.fw.png");

                    Report1.SetParameterValue("Company", ParametersClass.Company);
                    Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                    Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                    Report1.SetParameterValue("OrderType", OrderType);
                    // The name "Table" must match the data source the .frx layout binds to.
                    Report1.RegisterData(dt, "Table");
                    Report1.PrintSettings.Copies = ReceiptNb;
                    Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                    // The receipt printer and copy count come from settings, and no print dialog
                    // is shown.
                    Report1.PrintSettings.ShowDialog = false;
                    // El sellado va ANTES de la impresión.
                    if (!VerifactuTPV.SellarVentaAntesDeImprimir(sqlaccfb, OrderID, ParametersClass.Company))
                    {
                        // When sealing fails, the cashier sees the notice and the window closes
                        // without printing; the payment stays committed.
                        AvisarDelSellado();
                        Close();
                        return;
                    }
                    // The line estimate sets the ticket height before printing.
                    ImpresionTicket.PintarYFijarAlto(Report1, lenght, false);
                    Report1.Print();
                    AvisarDelSellado();

                    // Rows[0] needs at least one detail line; an order with none throws here, and
                    // the catch below reports it. Orders with a customer get the invoice question.
                    if (Convert.ToInt32(dt.Rows[0]["CUSTOMER_ID"]) != 0)
                    {

                        Wdialogmessage eldialog = new Wdialogmessage();
                        eldialog.lblok.Text = "SI";
                        eldialog.lblcancel.Text = "NO";
                        eldialog.lblmessage.Text = "Desea imprimir la factura?";
                        eldialog.ShowDialog();

                    }

                }
                catch (Exception ex)
                {

                    // Printing and stamping errors are only shown; the payment already committed
                    // stays, and the window still closes below.
                    MessageBox.Show(ex.Source + "  Error :" + ex.Message, "Aviso", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            this.Close();
        }
        /// <summary>
        /// Checks the amount boxes before any database write, stopping at the first problem with a
        /// one-button dialog, usually focusing the box at fault. Paid must be present and numeric,
        /// and albaran passes from there. Cash or card with a change value only needs change of
        /// zero or more; every other case must pass the split checks.
        /// </summary>
        bool CheckData()
        {
            Wdialogmessage eldialog = new Wdialogmessage();
            eldialog.btncancel.Visibility = Visibility.Collapsed;
            eldialog.lblcancel.Visibility = Visibility.Collapsed;
            decimal chequetotal;
            chequetotal = 0;
            if (txtpaid.Text.Trim() == string.Empty)
            {
                txtpaid.Focus();
                eldialog.lblok.Text = "OK";
                eldialog.lblmessage.Text = "Introduzca el Importe de Pago";
                eldialog.ShowDialog();
                // The empty case returns before the numeric check, so a blank box is never reset
                // to "0.0".
                return false;
            }
            else
            {
                if (!sqlaccfb.IsNumeric(txtpaid.Text))
                {
                    // The box is reset to "0.0" so the next attempt starts from a number.
                    txtpaid.Text = "0.0";
                    txtpaid.Focus();
                    eldialog.lblok.Text = "OK";
                    eldialog.lblmessage.Text = "Verifique el Importe de Pago!!";
                    eldialog.ShowDialog();
                    return false;
                }
                else
                {
                    if (TypePaid == "ALBARAN")
                        return true;
                    // Only cash and card with a non-empty change use this short check; mixed
                    // payments and an empty change box fall through to the cash/card split checks.
                    if (txtchange.Text.Trim() != string.Empty && (TypePaid == "CASH" || TypePaid == "VISA"))
                    {

                        // A negative change means less was handed over than the total; for
                        // example, paid 20 on a total of 23.40 gives -3.40.
                        if (Convert.ToDecimal(txtchange.Text) < 0)
                        {
                            eldialog.lblok.Text = "OK";
                            eldialog.lblmessage.Text = "El Importe de pago debe ser >= a la Venta Total!!";
                            eldialog.ShowDialog();
                            return false;

                        }

                    }
                    else
                    {
                        // verified Effectivo & CC Amounts
                        if (txtcash.Text.Trim() == string.Empty)
                        {
                            txtcash.Focus();
                            eldialog.lblok.Text = "OK";
                            eldialog.lblmessage.Text = "Introduzca el Importe de Pago Efectivo";
                            eldialog.ShowDialog();
                            return false;
                        }
                        else
                        {
                            if (!sqlaccfb.IsNumeric(txtcash.Text))
                            {
                                txtcash.Text = "0.0";
                                txtcash.Focus();
                                eldialog.lblok.Text = "OK";
                                eldialog.lblmessage.Text = "Verifique el Importe de Pago Efectivo!!";
                                eldialog.ShowDialog();
                                return false;
                            }
                            else
                            {
                                // Each part of a split must be strictly positive, so a split of 0
                                // plus the full amount is rejected.
                                if (Convert.ToDecimal(txtcash.Text) <= 0)
                                {
                                    txtcash.Focus();
                                    eldialog.lblok.Text = "OK";
                                    eldialog.lblmessage.Text = "Importe de Pago Efectivo debe ser Mayor a Cero!!";
                                    eldialog.ShowDialog();
                                    return false;

                                }
                                else
                                {
                                    // The cash part may not exceed the amount handed over in
                                    // txtpaid.
                                    if (Convert.ToDecimal(txtcash.Text) > Convert.ToDecimal(txtpaid.Text))
                                    {
                                        txtcash.Focus();
                                        eldialog.lblok.Text = "OK";
                                        eldialog.lblmessage.Text = "El Monto Efectivo debe ser Menor o Igual al Total Efectivo :" + txtpaid.Text + " !!!";
                                        eldialog.ShowDialog();
                                        return false;
                                    }
                                    if (txtcc.Text.Trim() == string.Empty)
                                    {
                                        txtcc.Focus();
                                        eldialog.lblok.Text = "OK";
                                        eldialog.lblmessage.Text = "Introduzca el Importe de Pago VISA";
                                        eldialog.ShowDialog();
                                        return false;
                                    }
                                    else
                                    {
                                        if (!sqlaccfb.IsNumeric(txtcc.Text))
                                        {
                                            txtcc.Text = "0.0";
                                            txtcc.Focus();
                                            eldialog.lblok.Text = "OK";
                                            eldialog.lblmessage.Text = "Verifique el Importe de Pago VISA!!";
                                            eldialog.ShowDialog();
                                            return false;
                                        }
                                        else
                                        {
                                            if (Convert.ToDecimal(txtcc.Text) <= 0)
                                            {
                                                txtcc.Focus();
                                                eldialog.lblok.Text = "OK";
                                                eldialog.lblmessage.Text = "Importe de Pago VISA debe ser Mayor a Cero!!";
                                                eldialog.ShowDialog();
                                                return false;
                                            }
                                            else
                                            {
                                                // The two parts must add up exactly to the total:
                                                // with a total of 30.00, cash 10 plus card 20
                                                // passes, while cash 10 plus card 19.99 is rejected.
                                                chequetotal = Convert.ToDecimal(txtcc.Text) + Convert.ToDecimal(txtcash.Text);

                                                if (chequetotal != Convert.ToDecimal(txttotal.Text))
                                                {
                                                    eldialog.lblok.Text = "OK";
                                                    eldialog.lblmessage.Text = "La suma de los montos VISA y Cach deben ser igual a " + txttotal.Text + "!!!";
                                                    eldialog.ShowDialog();
                                                    return false;

                                                }

                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }

                }
            }
            return true;
        }



        /// <summary>
        /// Copies a fixed five-byte sequence into unmanaged memory, because SendBytesToPrinter
        /// takes a pointer and length, and sends it raw to the receipt printer. Any error is shown
        /// in a message box. btncash_Click calls it each time cash is chosen.
        /// </summary>
        private void OpenCashDrawer()
        {
            try
            {
                byte[] bytes1 = { 27, 0x70, 0, 25, 250 };
                IntPtr p = new IntPtr();
                // The block is exactly as long as the array, and the same length 5 is passed to
                // the copy and to the send.
                p = Marshal.AllocCoTaskMem(5);
                Marshal.Copy(bytes1, 0, p, 5);
                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, p, 5);
                Marshal.FreeCoTaskMem(p);

            }
            catch (Exception exx)
            {

                MessageBox.Show(exx.Message);
            }
        }


        /// <summary>
        /// Records one partial payment as a new venta_pagos row instead of settling the order. It
        /// does not mark lines paid, free the table or print. Each method opens its own connection
        /// and transaction, runs the parameterised insert, and reads the new ID from RETURNING
        /// through ExecuteScalar. Errors roll back, show a message and return with the window open;
        /// success closes the window.
        /// </summary>
        void PagoParcial()
        {
            PDFExport pdfExport = new PDFExport();
            EmailExport EmailExport = new EmailExport();
            List<string> tos = new List<string>();
            string strscript = string.Empty;
            string subjectdata = string.Empty;
            string CompanyName = string.Empty;
            string CompanyAddress = string.Empty;
            string CompanyCity = string.Empty;
            string CompanyState = string.Empty;
            string CompanyZip = string.Empty;
            string CompanyPhone = string.Empty;
            decimal valgiftcertificate = Convert.ToDecimal(this.txttotal.Text);
            string paso_caja = string.Empty;
            string fileexist = string.Empty;
            string Report = string.Empty;
            decimal montopagado;
            decimal montocambio;
            string sql = string.Empty;

            IdPago = 0;
            try
            {
                if (!ImporteParser.TryParse(txtpaid.Text, out montopagado))
                    throw new Exception("No se pudo interpretar el importe entregado: \"" + txtpaid.Text + "\".");
                if (!ImporteParser.TryParse(txtchange.Text, out montocambio))
                    throw new Exception("No se pudo interpretar el cambio: \"" + txtchange.Text + "\".");
                // RETURNING ID makes the insert yield the generated key as a scalar, which becomes
                // IdPago.
                sql = "insert into venta_pagos (IDVENTA,FECHA,IDCLI,TIPO,TOTAL,TOTAL_CASH,MONTO_CASH, MONTO_CC, CAMBIO ,USR_RESP,IDMESA) " +
                      " Values(@IDVENTA,@FECHA,@IDCLI,@TIPO,@TOTAL,@TOTAL_CASH,@MONTO_CASH, @MONTO_CC, @CAMBIO ,@USR_RESP,@IDMESA) " +
                      " RETURNING ID";






                string pathexe = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                // Methods with no case here (albaran, chip) insert nothing, leave IdPago at 0, and
                // still reach the Close below.
                switch (TypePaid)
                {
                    case "CASH":
                        var conexionCash = new FbConnection(sqlaccfb.Strconnection);
                        // Opening sits outside the inner try, so a failed connection is reported
                        // by the outer catch without a rollback.
                        conexionCash.Open();
                        FbTransaction transaccioncash;
                        transaccioncash = conexionCash.BeginTransaction();
                        try
                        {

                            FbCommand IdPagocash = new FbCommand(sql, conexionCash, transaccioncash);
                            IdPagocash.Parameters.AddWithValue("@IDVENTA", OrderID);
                            IdPagocash.Parameters.AddWithValue("@FECHA", DateTime.Now);
                            IdPagocash.Parameters.AddWithValue("@IDCLI", CUSTID);
                            IdPagocash.Parameters.AddWithValue("@TIPO", TypePaid);
                            IdPagocash.Parameters.AddWithValue("@TOTAL", Convert.ToDecimal(txttotal.Text));
                            IdPagocash.Parameters.AddWithValue("@TOTAL_CASH", montopagado);
                            // For cash, TOTAL_CASH holds the amount handed over and MONTO_CASH the
                            // order total, with the change alongside; for example, 50 handed over
                            // on 23.40 gives 50, 23.40 and 26.60.
                            IdPagocash.Parameters.AddWithValue("@MONTO_CASH", Convert.ToDecimal(txttotal.Text));
                            IdPagocash.Parameters.AddWithValue("@MONTO_CC", 0);
                            IdPagocash.Parameters.AddWithValue("@CAMBIO", montocambio);
                            IdPagocash.Parameters.AddWithValue("@USR_RESP", ParametersClass.UserID);
                            IdPagocash.Parameters.AddWithValue("@IDMESA", tableID);
                            IdPago = Convert.ToInt32(IdPagocash.ExecuteScalar());
                            transaccioncash.Commit();

                        }
                        catch (Exception ex)
                        {
                            transaccioncash.Rollback();
                            MessageBox.Show(ex.Message);
                            // The finally block still disposes the connection on this early
                            // return.
                            return;
                        }
                        finally
                        {
                            conexionCash.Dispose();
                        }



                        break;
                    case "VISA":
                        var conexionCC = new FbConnection(sqlaccfb.Strconnection);
                        conexionCC.Open();
                        FbTransaction transacccionCC;
                        transacccionCC = conexionCC.BeginTransaction();
                        try
                        {

                            FbCommand IdPagocc = new FbCommand(sql, conexionCC, transacccionCC);
                            IdPagocc.Parameters.AddWithValue("@IDVENTA", OrderID);
                            IdPagocc.Parameters.AddWithValue("@FECHA", DateTime.Now);
                            IdPagocc.Parameters.AddWithValue("@IDCLI", CUSTID);
                            IdPagocc.Parameters.AddWithValue("@TIPO", TypePaid);
                            IdPagocc.Parameters.AddWithValue("@TOTAL", Convert.ToDecimal(txttotal.Text));
                            IdPagocc.Parameters.AddWithValue("@TOTAL_CASH", 0);
                            IdPagocc.Parameters.AddWithValue("@MONTO_CASH", 0);
                            // For card, only MONTO_CC carries the amount, and the cash and change
                            // columns are 0.
                            IdPagocc.Parameters.AddWithValue("@MONTO_CC", montopagado);
                            IdPagocc.Parameters.AddWithValue("@CAMBIO", 0);
                            IdPagocc.Parameters.AddWithValue("@USR_RESP", ParametersClass.UserID);
                            IdPagocc.Parameters.AddWithValue("@IDMESA", tableID);
                            IdPago = Convert.ToInt32(IdPagocc.ExecuteScalar());
                            transacccionCC.Commit();
                        }
                        catch (Exception ex)
                        {
                            transacccionCC.Rollback();
                            MessageBox.Show(ex.Message);
                            return;
                        }
                        finally
                        {
                            conexionCC.Dispose();
                        }


                        break;

                    case "MIXTO":
                        var conexionmixto = new FbConnection(sqlaccfb.Strconnection);
                        conexionmixto.Open();
                        FbTransaction transacccionmixto;
                        transacccionmixto = conexionmixto.BeginTransaction();
                        try
                        {

                            // Parsing is inside the inner try, so a bad split value rolls back the
                            // empty transaction and returns.
                            if (!ImporteParser.TryParse(txtcc.Text, out decimal montoTarjeta)
                                || !ImporteParser.TryParse(txtcash.Text, out decimal montoEfectivo))
                                throw new Exception("No se pudo interpretar el importe Efectivo/Tarjeta del pago mixto.");
                            FbCommand IdPagomix = new FbCommand(sql, conexionmixto, transacccionmixto);
                            IdPagomix.Parameters.AddWithValue("@IDVENTA", OrderID);
                            IdPagomix.Parameters.AddWithValue("@FECHA", DateTime.Now);
                            IdPagomix.Parameters.AddWithValue("@IDCLI", CUSTID);
                            IdPagomix.Parameters.AddWithValue("@TIPO", TypePaid);
                            IdPagomix.Parameters.AddWithValue("@TOTAL", Convert.ToDecimal(txttotal.Text));
                            IdPagomix.Parameters.AddWithValue("@TOTAL_CASH", montopagado);
                            IdPagomix.Parameters.AddWithValue("@MONTO_CASH", montoEfectivo);
                            IdPagomix.Parameters.AddWithValue("@MONTO_CC", montoTarjeta);
                            IdPagomix.Parameters.AddWithValue("@CAMBIO", montocambio);
                            IdPagomix.Parameters.AddWithValue("@USR_RESP", ParametersClass.UserID);
                            IdPagomix.Parameters.AddWithValue("@IDMESA", tableID);
                            IdPago = Convert.ToInt32(IdPagomix.ExecuteScalar());
                            transacccionmixto.Commit();
                        }
                        catch (Exception ex)
                        {
                            transacccionmixto.Rollback();
                            MessageBox.Show(ex.Message);
                            return;
                        }
                        finally
                        {
                            conexionmixto.Dispose();
                        }

                        break;

                }

                this.Close();
            }
            catch (Exception exx)
            {

                MessageBox.Show("Error :" + exx.Message, "Aviso", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        private void btnnoreceipt_Click(object sender, RoutedEventArgs e)
        {
            // When the second tab is shown, this only turns the receipt off and records nothing.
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
                // Typeorder 0 means the caller gave no order type, and the albaran button has not
                // set one.
                if ((TypePaid == string.Empty || Typeorder == 0))
                {
                    Wdialogmessage eldialog = new Wdialogmessage();
                    eldialog.btncancel.Visibility = Visibility.Collapsed;
                    eldialog.lblcancel.Visibility = Visibility.Collapsed;

                    eldialog.lblok.Text = "OK";
                    eldialog.lblmessage.Text = "Seleccione el Método de Pago";
                    eldialog.ShowDialog();
                }
                else
                {
                    ReceiptNb = 1;
                    swReceipt = true;
                    // The recording runs inside a CursorOcupado scope that ends when the call
                    // returns.
                    using (new CursorOcupado())
                    {
                        if (!this.swpagoparcial)
                            UpdateOrder();
                        else
                            PagoParcial();
                    }
                    // Set after UpdateOrder or PagoParcial returns, whatever outcome they
                    // reported.
                    swPaid = true;
                }
            }
        }
        /// <summary>
        /// Sets up FastReport's email export from the company settings (account, SSL, SMTP host and
        /// port, target address). It exports the discount report to Alerts\DiscountRep.pdf and
        /// mails it only when dt2 has rows, then closes the window in every case.
        /// </summary>
        void EnviarEmailDescuentos()
        {
            try
            {
                PDFExport pdfExport = new PDFExport();
                EmailExport EmailExport = new EmailExport();
                List<string> tos = new List<string>();
                String strsql = string.Empty;

                EmailExport.Account.Address = ParametersClass.CmpEmail;
                EmailExport.Account.UserName = ParametersClass.CmpEmail;
                EmailExport.Account.EnableSSL = true;
                EmailExport.Account.Host = ParametersClass.SMTPServer;
                // The configured port is converted with Convert.ToInt16, so it must be numeric and
                // fit in a short.
                EmailExport.Account.Port = Convert.ToInt16(ParametersClass.SMTPPort);
                EmailExport.Address = ParametersClass.CmpTargetEmail;
                EmailExport.MessageBody = " Discount  Report ";
                EmailExport.Subject = "Discount Report Order # " + OrderID;
                strsql = " select h.ORDER_ID, h.ORDER_DATE,h.TOTAL,d.DISC_REASON,d.DISC_VALUE,d.ITEM_DESCRIPTION,d.QTY,d.PRICE,d.SUB_TOTAL, (d.qty * d.PRICE) SUBT, e.EMPLOYEE_NAME "
                         + " from ORDER_HEADER h "
                         + " inner join ORDER_DETAILS d on d.ORDER_HEADER_ID = h.ORDER_ID "
                         + " inner Join EMPLOYEE e on e.EMPLOYEE_ID = h.USER_ID "
                         + " where h.ORDER_CANCELED = 0 And h.ORDER_COMPLETED = 1 And d.DISC_VALUE > 0 And h.ORDER_ID = " + OrderID;


                DataTable dt2 = new DataTable();

                if (dt2.Rows.Count > 0)
                {

                    Report1.Load(System.AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\RepDetailDisc.frx");
                    Report1.SetParameterValue("Company", ParametersClass.Company);
                    Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                    Report1.SetParameterValue("From", DateTime.Now);
                    Report1.SetParameterValue("To", DateTime.Now);
                    Report1.RegisterData(dt2, "Table");
                    Report1.Prepare();
                    Report1.Export(pdfExport, System.AppDomain.CurrentDomain.BaseDirectory + "\\Alerts\\DiscountRep.pdf");
                    EmailExport.Export = pdfExport;
                    EmailExport.SendEmail(Report1);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            this.Close();
        }
        private void btn1rec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On the second tab this only stores one copy and turns the receipt on; no payment
                // is taken.
                if (tabpayments.SelectedIndex == 1)
                {
                    ReceiptNb = 1;
                    swReceipt = true;
                    return;
                }
                if (!CheckData())
                {
                    return;
                }
                // Copies and receipt flag are set before the recording method runs, because
                // UpdateOrder reads them.
                ReceiptNb = 1;
                swReceipt = true;
                if (!this.swpagoparcial)
                    UpdateOrder();
                else
                    PagoParcial();
                swPaid = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }



        }
        /// <summary>
        /// Finishes a split payment. SplitAmount must equal the total and no split row may be zero.
        /// The first pass marks unprocessed non-card rows as processed and adds up the card
        /// surcharge; any row still unprocessed then stops the process with a warning. If swReceipt
        /// is set, the split receipt is printed, and the window closes.
        /// </summary>
        private void SplitPayments()
        {
            if (SplitAmount != Convert.ToDecimal(this.txttotal.Text))
            {

                MessageBox.Show("The Split Amounts must to be Adjusted !!", "Warning");
            }
            else
            {

                string CreditCard;
                string valrdata;
                string valCEXP;
                string valJoinCICEXP;
                string strsql;
                string strmerchant = string.Empty;
                string strresultstr = string.Empty;
                string strretcode = string.Empty;
                string pathexe = string.Empty;
                decimal surcharge = 0;
                decimal surchargecc;
                string dataxml = string.Empty;
                bool contsplit;
                bool swpesosplit;
                DataTable dt = null;
                for (int ii = 0; ii <= tblsplitdetail.Rows.Count - 1; ii++)
                {
                    if (Convert.ToDecimal(tblsplitdetail.Rows[ii]["Amount"]) == 0)
                    {

                        MessageBox.Show("The Split's Amount must to be different than Zero !!", "Warning");
                        return;
                    }
                }
                surchargecc = 0;


                surcharge = 0;
                surchargecc = 0;

                try
                {
                    this.Cursor = Cursors.None;

                    for (int ii = 0; ii <= tblsplitdetail.Rows.Count - 1; ii++)
                    {
                        if (!Convert.ToBoolean(tblsplitdetail.Rows[ii]["IS_PROC"]))
                        {

                            if (tblsplitdetail.Rows[ii]["PayDes"].ToString().Trim() == "CC")
                            {

                                CreditCard = tblsplitdetail.Rows[ii]["CC"].ToString();
                                valCEXP = tblsplitdetail.Rows[ii]["CEXP"].ToString();
                                valJoinCICEXP = CreditCard.Trim() + valCEXP.Trim();
                                valrdata = tblsplitdetail.Rows[ii]["RDATA"].ToString();
                                // swpesosplit records whether the stored RDATA text contains '='.
                                contsplit = valrdata.Contains("=");
                                if (contsplit)
                                {

                                    swpesosplit = true;

                                }
                                else
                                {

                                    swpesosplit = false;
                                }

                                decimal amountpayment = Convert.ToDecimal(tblsplitdetail.Rows[ii]["Amount"]) + Convert.ToDecimal(tblsplitdetail.Rows[ii]["TIP"]);
                                // The surcharge is a percentage of amount plus tip: 50 + 5 at
                                // SurchargeCCBar 3 gives 55 * 3 / 100 = 1.65, added to the running
                                // total.
                                surchargecc = surchargecc + (amountpayment * ParametersClass.SurchargeCCBar / 100);
                                surcharge = (amountpayment * ParametersClass.SurchargeCCBar / 100);

                            }
                            else
                            {

                                // Non-card rows need no further processing and are marked done
                                // here.
                                tblsplitdetail.Rows[ii]["IS_PROC"] = true;
                            }
                        }
                    }

                    for (int ii = 0; ii <= tblsplitdetail.Rows.Count - 1; ii++)
                    {
                        // Any row not marked processed blocks the receipt and the close.
                        if (!Convert.ToBoolean(tblsplitdetail.Rows[ii]["IS_PROC"]))
                        {

                            MessageBox.Show("You must to process All Split Values", "Warning");
                            this.Cursor = Cursors.None;
                            return;
                        }
                    }


                    if (swReceipt)
                    {
                        DataTable dt1 = new DataTable();
                        string date = string.Empty;
                        string OrderType = string.Empty;
                        OrderType = "SPLIT SALE";
                        Report1.Load(System.AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\RepOrderSplit.frx");
                        Report1.SetParameterValue("Company", ParametersClass.Company);
                        Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                        Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                        Report1.SetParameterValue("OrderType", OrderType);
                        Report1.SetParameterValue("CCType", string.Empty);
                        Report1.SetParameterValue("CreditC", string.Empty);

                        Report1.SetParameterValue("Nbauth", string.Empty);
                        Report1.SetParameterValue("surcharge", ParametersClass.SurchargeCCBar);
                        Report1.SetParameterValue("tax", ParametersClass.Tax);
                        // The accumulated card surcharge is passed to the split receipt as
                        // TotCCSurcharge.
                        Report1.SetParameterValue("TotCCSurcharge", surchargecc);
                        Report1.RegisterData(dt1, "Table");
                        Report1.RegisterData(dt, "Table2");
                        Report1.PrintSettings.Copies = ReceiptNb;
                        Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                        Report1.PrintSettings.ShowDialog = false;
                        Report1.Print();



                    }
                    this.Cursor = Cursors.None;
                }

                catch (Exception ex)
                {
                    this.Cursor = Cursors.None;
                    MessageBox.Show(ex.Message);
                }
                this.Close();
            }
        }


        private void btn2rec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tabpayments.SelectedIndex == 1)
                {
                    // Same as the one-copy button, but with two copies.
                    ReceiptNb = 2;
                    swReceipt = true;
                    return;
                }
                if (!CheckData())
                {
                    return;
                }
                ReceiptNb = 2;
                swReceipt = true;
                if (!this.swpagoparcial)
                    UpdateOrder();
                else
                    PagoParcial();
                swPaid = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        private void btn7_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // Appends the pressed key's Tag text to the box that last had focus.
            txtActual.Text += btn.Tag.ToString();


        }

        private void btnpoint_Click(object sender, RoutedEventArgs e)
        {
            // Only one decimal point is allowed per box.
            if (txtActual.Text.IndexOf(".") >= 0)
            {
                return;
            }
            txtActual.Text += ".";
        }

        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only text is left alone; otherwise the last character is
            // removed.
            if (txtActual.Text.Trim() == string.Empty)
            {
                return;
            }
            string result = txtActual.Text.Remove(txtActual.Text.Length - 1, 1);
            txtActual.Text = result;


        }

        /// <summary>
        /// Recalculates change while the paid box is edited. For cash and card, change = paid −
        /// total; for example, 50 − 23.40 shows 26.60. For mixed, change = paid − cash part; for
        /// example, 20 − 15.50 gives 4.50. The "#,#0.00" format groups thousands with the current
        /// culture's separator.
        /// </summary>
        private void txtpaid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (swModimontos) return;
            // Set before writing to other boxes so their handlers return at once; cleared at the
            // end.
            swModimontos = true;

            switch (TypePaid)
            {
                case "CASH":
                case "VISA":
                    // Clearing the paid box clears the change box for cash and card.
                    if (txtpaid.Text.Trim() == string.Empty)
                    {
                        if (TypePaid == "CASH" || TypePaid == "VISA")
                            txtchange.Text = string.Empty;
                        else
                            txtcc.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
                    }
                    // Non-numeric text leaves the change box as it was.
                    if (sqlaccfb.IsNumeric(txtpaid.Text))
                    {
                        if (TypePaid == "CASH" || TypePaid == "VISA")
                        {
                            if (txttotal.Text.Trim() != string.Empty && txtpaid.Text.Trim() != string.Empty)
                            {
                                txtchange.Text = (Convert.ToDecimal(txtpaid.Text) - Convert.ToDecimal(txttotal.Text)).ToString("#,#0.00");

                            }
                        }
                        else
                        {
                            txtcc.Text = (Convert.ToDecimal(txttotal.Text) - Convert.ToDecimal(txtpaid.Text)).ToString("#,#0.00");
                            txtchange.Text = "0.00";
                        }
                    }
                    break;
                case "MIXTO":
                    if (txtpaid.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty)
                    {
                        txtchange.Text = (Convert.ToDecimal(txtpaid.Text) - Convert.ToDecimal(txtcash.Text)).ToString("#,#0.00");
                    }
                    break;
            }
            swModimontos = false;
        }

        private void btnexact_Click(object sender, RoutedEventArgs e)
        {
            // Copying the total fires txtpaid_TextChanged, which sets change to 0.00 for cash and
            // card.
            txtpaid.Text = txttotal.Text;
        }

        private void btn01_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // Replaces the box's text with the key's Tag instead of appending.
            txtActual.Text = btn.Tag.ToString();

        }

        private void btncc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lbltypepayment.Text = "Metodo de Pago -> VISA";
                escredito = 0;
                // TypePaid is set before btnexact_Click so the change calculation it triggers uses
                // card rules.
                TypePaid = "VISA";
                lblcash.Text = " Total VISA ";
                pnlmontomix.Visibility = Visibility.Collapsed;
                pnlcambio.Visibility = Visibility.Collapsed;
                txtcc.Text = "";
                txtchange.Text = "0.00";
                txtpaid.Focus();
                btnexact_Click(sender, e);
                // Paid is locked to the total, so a card charge is always exactly the order total.
                txtpaid.IsReadOnly = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }


        }

        private void btnchip_Click(object sender, RoutedEventArgs e)
        {
            lbltypepayment.Text = "Payment Method -> CHIP";
            // Only the label and TypePaid change; none of the amount boxes are reset.
            TypePaid = "CHIP";
        }

        private void btncash_Click(object sender, RoutedEventArgs e)
        {
            lbltypepayment.Text = "Metodo de Pago -> Efectivo";
            escredito = 0;
            TypePaid = "CASH";
            pnlmontomix.Visibility = Visibility.Collapsed;
            pnlcambio.Visibility = Visibility.Visible;
            lblcash.Text = " Total Efectivo ";
            txtcc.Text = "";
            txtchange.Text = "";
            txtpaid.Focus();
            txtpaid.Text = "";
            // Cash starts with empty boxes and an editable paid amount, and the change panel is
            // visible.
            txtpaid.IsReadOnly = false;

            if (TypePaid == "CASH")
            {
                // The drawer opens as soon as cash is selected, including the automatic selection
                // on load.
                OpenCashDrawer();
            }

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // CustName must be non-null before the window loads, since it is trimmed here.
            if (CustName.Trim() != string.Empty)
            {
                lblcliente.Text = "Cliente :" + CustName;
            }
            else
            {
                lblcliente.Text = string.Empty;
            }

            tabdirect.Visibility = Visibility.Visible;
            tabpayments.SelectedIndex = 0;
            swPaid = false;
            switch (Typeorder)
            {
                case 1: // credito 

                    lbltypepayment.Text = "Metodo de Pago -> VISA";
                    TypePaid = "CREDIT CARD";
                    break;
            }


            // This runs last, so every load ends with cash selected, empty amounts and the drawer
            // opened, replacing the labels set for type 1 above.
            btncash_Click(sender, e);





        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the first tab without changing method or amounts.
            tabdirect.Visibility = Visibility.Visible;
            tabpayments.SelectedIndex = 0;

        }
        private void btnmixto_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                lbltypepayment.Text = "Metodo de Pago -> MIXTO";
                escredito = 0;
                TypePaid = "MIXTO";
                // Both the split panel and the change panel are shown, and every amount is cleared
                // so the paid amount is entered first.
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
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Keeps the mixed split consistent while the card part is edited: cash = total − card,
        /// change = paid − cash. With a total of 40, paid 50 and card 25, cash becomes 15.00 and
        /// change 35.00.
        /// </summary>
        private void txtcc_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            if (swModimontos) return;
            swModimontos = true;
            if (txtcc.Text.Trim() == string.Empty && TypePaid != "MIXTO")
            {
                // Emptying the card box outside mixed mode resets paid to the full total.
                txtpaid.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
            }
            if (txtcc.Text.Trim() == string.Empty && TypePaid == "MIXTO")
            {
                // In mixed mode an empty card part puts the whole total on cash.
                txtcash.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
                txtchange.Text = (Convert.ToDecimal(txtpaid.Text) - Convert.ToDecimal(txtcash.Text)).ToString("#,#0.00");
            }
            // In mixed mode a card amount typed before paid is discarded, and focus returns to
            // paid.
            if (txtcc.Text.Trim() != string.Empty && TypePaid == "MIXTO" && txtpaid.Text == string.Empty)
            {
                txtcc.Text = "";
                txtpaid.Focus();
                txtchange.Text = "";
            }
            // Non-numeric card text leaves the other boxes unchanged.
            if (sqlaccfb.IsNumeric(txtcc.Text))
            {
                if (txttotal.Text.Trim() != string.Empty && txtcc.Text.Trim() != string.Empty)
                {

                    txtcash.Text = (Convert.ToDecimal(txttotal.Text) - Convert.ToDecimal(txtcc.Text)).ToString("#,#0.00");
                }
                if (txtpaid.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty)
                    txtchange.Text = (Convert.ToDecimal(txtpaid.Text) - Convert.ToDecimal(txtcash.Text)).ToString("#,#0.00");
            }

            swModimontos = false;
        }

        private void txtpaid_GotFocus(object sender, RoutedEventArgs e)
        {
            txtActual = txtpaid;

        }

        private void txtcc_GotFocus(object sender, RoutedEventArgs e)
        {
            txtActual = txtcc;
        }

        /// <summary>
        /// Mirror of the card handler for the cash part: card = total − cash, change = paid − cash.
        /// With a total of 40, paid 20 and cash 20, card becomes 20.00 and change 0.00.
        /// </summary>
        private void txtcash_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (swModimontos) return;
            swModimontos = true;
            if (txtcash.Text.Trim() == string.Empty)
            {
                // Emptying the cash box puts the whole total on card and clears the change.
                txtcc.Text = Convert.ToDecimal(txttotal.Text).ToString("#,#0.00");
                txtchange.Text = "";
            }
            // In mixed mode a cash amount typed before paid is discarded, and focus returns to
            // paid.
            if (txtcash.Text.Trim() != string.Empty && TypePaid == "MIXTO" && txtpaid.Text == string.Empty)
            {
                txtcash.Text = "";
                txtpaid.Focus();
                txtchange.Text = "";
            }
            if (sqlaccfb.IsNumeric(txtcash.Text))
            {
                if (txttotal.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty)
                {
                    txtcc.Text = (Convert.ToDecimal(txttotal.Text) - Convert.ToDecimal(txtcash.Text)).ToString("#,#0.00");
                }
                if (txtpaid.Text.Trim() != string.Empty && txtcash.Text.Trim() != string.Empty)
                {
                    txtchange.Text = (Convert.ToDecimal(txtpaid.Text) - Convert.ToDecimal(txtcash.Text)).ToString("#,#0.00");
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
            // Opens the customer list in selection mode and waits for it to close.
            WListaClientes winclientes = new WListaClientes();
            winclientes.swselec = true;

            winclientes.ShowDialog();
            // A code of 0 means nothing was chosen, so the current customer is kept.
            if (winclientes.codcli != 0)
            {
                CUSTID = winclientes.codcli;
                CustName = winclientes.nomcli;
                lblcliente.Text = "Cliente :" + CustName;

            }

        }
        /// <summary>
        /// Encodes the text as ASCII, so each character outside ASCII becomes '?'; for example,
        /// "Peña" becomes "Pe?a".
        /// </summary>
        string UnicodeToUTF8(String strFrom)
        {
            byte[] bytes, bytesTo;
            string strTo = string.Empty;
            bytes = System.Text.Encoding.Unicode.GetBytes(strFrom);
            bytesTo = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.ASCII, bytes);
            strTo = System.Text.Encoding.ASCII.GetString(bytesTo);
            return strTo;
        }

        private void pcustomer_SelectCustomer(object sender, DialogEventArgs args)
        {
            // args.Text is expected as "id,name". A name containing a comma keeps only the part
            // before that comma, and the label shows the raw name while CustName holds the ASCII
            // form.
            string[] result = args.Text.Split(',');
            CustName = UnicodeToUTF8(result[1]);
            CUSTID = Convert.ToInt32(result[0]);
            lblcliente.Text = "Cliente :" + result[1];
        }

        private void btnemple_Click(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Turns the sale into an albaran. It sets ALBARAN, order type 5 and paid = total, then
        /// asks whether it is paid. Both answers queue a PENDIENTES_FACTU row and an op 7 sync row
        /// and then go through the one-receipt path. These writes run before btn1rec_Click
        /// validates and records the payment.
        /// </summary>
        private void btnalbaran_Click(object sender, RoutedEventArgs e)
        {
            string strsql = string.Empty;
            lbltypepayment.Text = "Metodo de Pago -> ALBARAN";
            Typeorder = 5; // albaran
            TypePaid = "ALBARAN";
            escredito = 1;
            txtchange.Text = "0.00";
            btnexact_Click(sender, e);
            Wdialogmessage eldialog = new Wdialogmessage();
            eldialog.lblmessage.Text = " Esta Pagado el Albaran? ";
            eldialog.lblok.Text = "SI";
            eldialog.lblcancel.Text = "NO";
            eldialog.ShowDialog();
            // Only an explicit No counts as unpaid; any other result takes the paid branch.
            if (eldialog.resDialog == MessageBoxResult.No)
            {
                strsql = "Insert into PENDIENTES_FACTU (NRO_VENTA,FECHA,TIENDA,NRO_CAJA) " +
                         " values(" + OrderID + ",'" + DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "'," +
                         ParametersClass.WorkSTID + "," + ParametersClass.CajaID + "); ";
                strsql = strsql + " insert into ERROR_SYNC( OP,NRODOC,FECHA ) " +
                         " VALUES(7,'" + OrderID + "','" + DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "');";
                strsql = strsql + " update VENTA_CABECERA set PAID=0, PAYMENT_METHOD='SINPAGO' where ORDER_NO=" + OrderID + "; ";
                // Queue rows and the PAID=0 / 'SINPAGO' header update go in one transactional
                // batch.
                sqlaccfb.ExeSqltran(strsql);
                // Must be set before btn1rec_Click so UpdateOrder rewrites PAID=0 after closing
                // the order.
                VentaPagada = false;
                btn1rec_Click(sender, e);
            }
            else
            {
                VentaPagada = true;
                sqlaccfb.ExeSqltran("update VENTA_CABECERA set PAID=1 where ORDER_NO=" + OrderID);
                Wdialogmessage eldialog1 = new Wdialogmessage();
                eldialog1.lblmessage.Text = " Elija el Tipo de Pago...";
                eldialog1.lblok.Text = "Efectivo";
                eldialog1.lblcancel.Text = "VISA";
                eldialog1.ShowDialog();

                // In this dialog No stands for the VISA button; any other result stores EFECTIVO.
                if (eldialog1.resDialog == MessageBoxResult.No)
                {
                    sqlaccfb.ExeSqltran("update VENTA_CABECERA set PAYMENT_METHOD='VISA' where ORDER_NO=" + OrderID);
                }
                else
                {
                    sqlaccfb.ExeSqltran("update VENTA_CABECERA set PAYMENT_METHOD='EFECTIVO' where ORDER_NO=" + OrderID);
                }
                // Same queue rows as the unpaid branch, written after the payment method has been
                // stored.
                strsql = "Insert into PENDIENTES_FACTU (NRO_VENTA,FECHA,TIENDA,NRO_CAJA) " +
                       " values(" + OrderID + ",'" + DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "'," +
                       ParametersClass.WorkSTID + "," + ParametersClass.CajaID + "); ";
                strsql = strsql + " insert into ERROR_SYNC( OP,NRODOC,FECHA ) " +
                     " VALUES(7,'" + OrderID + "','" + DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "');";
                sqlaccfb.ExeSqltran(strsql);
                btn1rec_Click(sender, e);
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape behaves like the close button: nothing is recorded, and cancelar is set.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                cancelar = true;
                this.Close();
            }
        }
    }
}
