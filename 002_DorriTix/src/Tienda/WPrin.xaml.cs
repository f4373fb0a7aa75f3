/*
 * Main point-of-sale window. It sums sales per order type for the open shift or a date range,
 * filtered by order type and by state, and shows the result in a grid and two charts. It also
 * builds one tab per dining area with a button per table showing free, occupied or partly paid.
 * Before editing, charging or opening a table it takes an ArriendoMesa lock and shows the lock's
 * explanation if it is refused. After each dialog closes it refreshes the summary and rebuilds the
 * area tabs. VerTurno makes sure a shift is open and opens one with a cash count if needed. Two
 * DispatcherTimers run: a one-second blink for the update notice and a sixty-second background
 * sync of reservations and panel data.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Fast= FastReport;
using System.Windows.Threading;
using DorriTix.Admin;
namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WPrin.xaml
    /// </summary>
    public partial class WPrin : Window
    {
        /// <summary>
        /// Database helper used for every query in this window. It is also captured by the
        /// background Task.Run calls for reservations and panel pushes, so it is shared with
        /// thread-pool work.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// Index into tbltipoOr of the selected order type. -1 means all types, and btnTipo_Click
        /// cycles it from -1 through each row and back.
        /// </summary>
        public int PosTipoOr { get; set; }
        /// <summary>
        /// ORDERTYPEID of the selected type. mostrarOrdenes only reads it while PosTipoOr is 0 or
        /// more.
        /// </summary>
        public int tipoOrden { get; set; }
        /// <summary>
        /// Value compared with ORDER_COMPLETED. Together with anulOr it gives the three states
        /// cycled by btnEstado_Click: (0,0) open, (1,0) finished, (0,1) cancelled.
        /// </summary>
        public int estadoOr { get; set; }
        /// <summary>
        /// Value compared with ORDER_CANCELED in the summary query.
        /// </summary>
        public int anulOr { get; set; }
        /// <summary>
        /// Set to true by the exit button, by a successful shift close and by Window_Closed, so
        /// once the window has closed it is always true.
        /// </summary>
        public bool swCerrar { get; set; }
        /// <summary>
        /// True from construction until Window_Loaded has set up the filters. While it is true
        /// mostrarOrdenes returns at once, so the SelectedDateChanged events raised when the date
        /// pickers are first set run no query.
        /// </summary>
        bool swcargando { get; set; }
        /// <summary>
        /// Enabled order types ordered by ORDERTYPEID, loaded once in Window_Loaded. btnTipo_Click
        /// uses its row count as the wrap point.
        /// </summary>
        DataTable tbltipoOr;
        /// <summary>
        /// FastReport instance of the last receipt preview. Each Btnrecibo_Click replaces it.
        /// </summary>
        Fast.Report report;
        /// <summary>
        /// Frame created in Window_Loaded and placed in column 2, row 1 of gridGeneral. The table,
        /// delivery and take-away buttons navigate it to a new POrdenes page, so it must exist
        /// before the first of those clicks.
        /// </summary>
        Frame frmordenes;
        /// <summary>
        /// Cash count of the shift opened by this window. VerTurno fills it row by row from
        /// WMoneBill's table.
        /// </summary>
        DataTable tblBillMone;
        /// <summary>
        /// Drives the update notice. Its tick only blinks a label while
        /// ParametersClass.ActualizarApp is set.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// True shows the summary for the current shift (NbShift) and ignores the date pickers.
        /// False uses the date range.
        /// </summary>
        bool swturno { get; set; }
        /// <summary>
        /// Every tick starts a reservation sync and the closings and sales pushes on background
        /// threads.
        /// </summary>
        DispatcherTimer timerReservas;
        ClassReservasAPI reservasApi;
        ClassPanelSync panelSync;
        /// <summary>
        /// Only creates objects and sets timer intervals. Tick handlers are attached and timers
        /// started in Window_Loaded, so nothing runs before the window has loaded.
        /// </summary>
        public WPrin()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            swCerrar = false;
            swcargando = true;
            tblBillMone = new DataTable();
            // VerTurno copies WMoneBill rows by ItemArray, so that table must supply values in
            // this column order that convert to Int16 and Decimal.
            tblBillMone.Columns.Add("Cant", typeof(Int16));
            tblBillMone.Columns.Add("Monto", typeof(Decimal));

            timer = new DispatcherTimer();
            // The tick toggles a label's visibility, so the update notice blinks with one-second
            // phases.
            timer.Interval = TimeSpan.FromSeconds(1.0);

            reservasApi = new ClassReservasAPI();
            timerReservas = new DispatcherTimer();
            // Sixty-second period for reservation sync and panel pushes, on top of the one-time
            // calls made in Window_Loaded.
            timerReservas.Interval = TimeSpan.FromSeconds(60.0);
            panelSync = new ClassPanelSync();
        }

        private void btnSalir_Click(object sender, RoutedEventArgs e)
        {
            swCerrar = true;
            Close();
        }

        /// <summary>
        /// Builds a grouped query on VENTA_CABECERA joined to TIPOS_ORDENES. It totals TOTAL and
        /// counts ORDER_NO per order type, then fills PORCEN with each type's share of the overall
        /// total. The same table feeds the grid, the pie chart and the bar chart. Filter state
        /// comes from the fields swturno, PosTipoOr/tipoOrden and estadoOr/anulOr.
        /// </summary>
        void mostrarOrdenes() 
        {
            string sql = string.Empty;
            // Guard for the loading phase described on swcargando. Without it a null SelectedDate
            // would throw on .Value during start-up.
            if (swcargando)
                return;
            string sfecha1;
            string stipo;
            sfecha1 = "";
            stipo = "";
            try
            {
                stipo = "";
                // Compares only the date part of ORDER_DATE, and BETWEEN includes both ends.
                // Picking the same day in both pickers therefore gives that whole day. This string
                // is only used in date mode.
                sfecha1 = " and CAST( o.ORDER_DATE as Date) between '" + fdesde.SelectedDate.Value.ToString(ParametersClass.StrFormatDate2) +
                    "' and  '" + fhasta.SelectedDate.Value.ToString(ParametersClass.StrFormatDate2) + "' ";
                // A type filter is added only when a specific type is selected. With -1 every type
                // is summed.
                if (PosTipoOr >= 0 )
                    stipo = " and  ORDER_TYPE='" + tipoOrden.ToString() + "'";
                // The state filter is always added. For example "Finalizadas" appends
                // ORDER_COMPLETED=1 and ORDER_CANCELED=0.
                stipo = stipo + " and ORDER_COMPLETED=" + estadoOr.ToString() + " and ORDER_CANCELED=" + anulOr.ToString();
                string appPath;
                appPath = Path.GetDirectoryName(
    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                // Shift mode filters by SHIFT_NO = ParametersClass.NbShift, which VerTurno sets,
                // and ignores the date range.
                if (swturno)
                {
                    // PORCEN starts as 0.0 in SQL and is filled in memory below. ORDER BY 1 sorts
                    // groups by the summed total, lowest first.
                    sql = "SELECT SUM( o.TOTAL) Total, COUNT(o.ORDER_NO) nro, o.ORDER_TYPE,t.ORDERTYPE Tipo " +
           " , 0.0 PORCEN " +
          "  from VENTA_CABECERA o " +
           "  INNER JOIN TIPOS_ORDENES t on t.ORDERTYPEID = o.ORDER_TYPE " +
           "   where o.SHIFT_NO = " + ParametersClass.NbShift.ToString() + stipo+ "   GROUP by o.ORDER_TYPE,t.ORDERTYPE ORDER BY 1 ASC";
                }
                else
                {
                    // Date mode. "ORDER_NO is not null" gives a base condition, so the appended
                    // date, type and state filters can all begin with "and".
                    sql = "SELECT SUM( o.TOTAL) Total, COUNT(o.ORDER_NO) nro, o.ORDER_TYPE,t.ORDERTYPE Tipo " +
          " , 0.0 PORCEN " +
          "  from VENTA_CABECERA o " +
          "  INNER JOIN TIPOS_ORDENES t on t.ORDERTYPEID = o.ORDER_TYPE " +
          "   where  ORDER_NO is not null "+ sfecha1
          + stipo + "   GROUP by o.ORDER_TYPE,t.ORDERTYPE ORDER BY 1 ASC";
                }

                // The grid is emptied before the query. On an empty result the method returns
                // right after the load, leaving the grid empty while the charts keep their
                // previous DataSource.
                grdresumen.ItemsSource = null;

                DataTable tbl = cnnfb.LoadTable(sql);

                if (tbl.Rows.Count == 0)
                    return;


                // Denominator for the percentages: the sum of TOTAL over rows with TOTAL >= 0. If
                // it is 0, the loop is skipped and every PORCEN stays 0.
                object  valGrp = tbl.Compute("Sum(TOTAL)", "TOTAL>=0");

                if (Convert.ToDecimal(valGrp) != 0)
                {
                    foreach (DataRow row in tbl.Rows)
                    {
                        // Worked example: totals 30 and 70 give a denominator of 100, so PORCEN is
                        // 30.00 and 70.00. A share of one third rounds to 33.33.
                        row["PORCEN"] = Math.Round((Convert.ToDecimal(row["TOTAL"])*100) / Convert.ToDecimal(valGrp),2); 
                    }
                }
                // Commits the PORCEN edits so the rows are in the Unchanged state when handed to
                // the grid and charts.
                tbl.AcceptChanges();
                grdresumen.ItemsSource = tbl.DefaultView;
                chrPieVentas.DataSource = tbl;
                chrBarVentas.DataSource = tbl;
            }
            catch (Exception e) 
            {
                // Any failure, such as a query error or a missing date, ends up here as a message
                // box, and the previous displays are left as they were.
                MessageBox.Show("Error :"+e.Message,"Aviso",MessageBoxButton.OK,MessageBoxImage.Exclamation);
            }

        }

        /// <summary>
        /// The button Tag starts with the order number before the first ';'. The ArriendoMesa lock
        /// for that order lives until the using block ends, which is after the editor closes and
        /// both views have been rebuilt.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            string[] sdata = btn.Tag.ToString().Split(';');
            int iOrdenID = Convert.ToInt32(sdata[0].Trim());

            using (ArriendoMesa am = ArriendoMesa.PedirParaOrden(cnnfb, iOrdenID)) {
                // Lock refused: show the holder's explanation from Candado.Explicacion() and stop
                // without opening the editor.
                if (!am.Conseguido) {
                    Wdialogmessage messageBoxWindow = new Wdialogmessage();
                    messageBoxWindow.lblmessage.Text = am.Candado.Explicacion();
                    messageBoxWindow.btncancel.Visibility = Visibility.Collapsed;
                    messageBoxWindow.ShowDialog();
                    return;
                }

                // dynamic lets either POS window be used without a shared type. Members such as
                // OpSave, paneladm01 and ID are resolved at run time, so a window lacking one
                // throws a RuntimeBinderException on that line.
                dynamic WinPOSNuevo = null;

                if (!ParametersClass.UsarWinPOSNuevo)
                    WinPOSNuevo = new WinPOS();
                else
                    WinPOSNuevo = new DorriTix.WinPOSNuevo();
                // OpSave 2 with an ID edits an existing order. Btn_Click and btnRecoger_Click use
                // OpSave 1 with customer data to start a new one.
                WinPOSNuevo.OpSave = 2;
                WinPOSNuevo.paneladm01.Visibility = Visibility.Hidden;
                WinPOSNuevo.ID = iOrdenID;
                WinPOSNuevo.ShowDialog();
                mostrarOrdenes();
                // mostrarZonas only appends tabs, so the tab control must be cleared first or
                // every area would appear twice.
                tbZonas.Items.Clear();
                mostrarZonas();
            }
        }

        /// <summary>
        /// Charges an order under the same order lock. Table orders (type 2) go to WtipoCobro.
        /// Other types open Wpay filled from the order header with the pending amount from
        /// SaldoComanda. A cancelled, or both paid and completed, order does nothing.
        /// </summary>
        private void BtnCobrar_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            string[] sdata = btn.Tag.ToString().Split(';');
            string iOrdenID = sdata[0];

            using (ArriendoMesa am = ArriendoMesa.PedirParaOrden(cnnfb, Convert.ToInt32(iOrdenID.Trim()))) {
                if (!am.Conseguido) {
                    Wdialogmessage messageBoxWindow = new Wdialogmessage();
                    messageBoxWindow.lblmessage.Text = am.Candado.Explicacion() + " No se puede cobrar todavia.";
                    messageBoxWindow.btncancel.Visibility = Visibility.Collapsed;
                    messageBoxWindow.ShowDialog();
                    return;
                }

                DataTable dttable = new DataTable();
                Wpay wpay = new Wpay();

                // Reads Rows[0] without checking the count, so the order must exist when its
                // button is pressed.
                dttable = cnnfb.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + Convert.ToInt32(iOrdenID.Trim()).ToString());

                // Worked cases: PAID=1, COMPLETED=0, CANCELED=0 proceeds. PAID=1, COMPLETED=1 does
                // nothing. Any order with CANCELED=1 does nothing, whatever its other flags.
                if ((Convert.ToBoolean(dttable.Rows[0]["PAID"]) == false || Convert.ToBoolean(dttable.Rows[0]["ORDER_COMPLETED"]) == false )
                    && Convert.ToBoolean(dttable.Rows[0]["ORDER_CANCELED"]) == false)
                {
                    // Table orders take their own payment path with order and table ids. The views
                    // are refreshed and the method returns before Wpay is filled.
                    if (Convert.ToInt32(dttable.Rows[0]["ORDER_TYPE"]) == 2) {
                        WtipoCobro wt = new WtipoCobro();
                        wt.IDOrden = Convert.ToInt32(dttable.Rows[0]["ORDER_NO"]);
                        wt.IDMesa = Convert.ToInt32(dttable.Rows[0]["TABLE_ID"]);
                        wt.ShowDialog();
                        mostrarOrdenes();
                        tbZonas.Items.Clear();
                        mostrarZonas();
                        return;
                    }

                    wpay.Typeorder = Convert.ToInt32(dttable.Rows[0]["ORDER_TYPE"]);
                    wpay.OrderID = Convert.ToInt32(dttable.Rows[0]["ORDER_NO"]);
                    wpay.CUSTID = Convert.ToInt32(dttable.Rows[0]["CUSTOMER_ID"]);
                    wpay.CustName = dttable.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
                    wpay.tableID = Convert.ToInt32(dttable.Rows[0]["TABLE_ID"]);
                    wpay.Discount = Convert.ToDecimal(dttable.Rows[0]["DISC_VALUE"]);
                    wpay.ResponID = dttable.Rows[0]["RESPONSIBLE"].ToString();
                    wpay.tip = Convert.ToDecimal(dttable.Rows[0]["TOTAL_TIP"]);
                    wpay.CardNumber = dttable.Rows[0]["CCARD_ID"].ToString();
                    // total pendiente del ticket
                    Decimal pendiente = SaldoComanda.PendienteDe(cnnfb, dttable.Rows[0]["ORDER_NO"], Convert.ToDecimal(dttable.Rows[0]["TOTAL"]));
                    // "#,#0.00" uses the current culture's separators, so 1234.5 shows as 1,234.50
                    // under an English culture.
                    wpay.txttotal.Text = pendiente.ToString("#,#0.00");

                    // Only order type 1 gets the paid box prefilled with the full pending amount.
                    // Other types leave it for the cashier.
                    if (Convert.ToInt32(dttable.Rows[0]["ORDER_TYPE"]) == 1)
                        wpay.txtpaid.Text = pendiente.ToString("#,#0.00");
                    wpay.ShowDialog();
                    mostrarOrdenes();
                    tbZonas.Items.Clear();
                    mostrarZonas();
                }
            }
        }

        /// <summary>
        /// Tag holds "orderNo;typeCode". The first part selects the order and the second chooses
        /// the label printed as OrderType. It shows a FastReport preview of the header joined with
        /// every detail line.
        /// </summary>
        private void Btnrecibo_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            string[] sdata = btn.Tag.ToString().Split(';');
            int ordenNo;
            // A non-numeric order number ends the method quietly, with no query and no message.
            if (!int.TryParse(sdata[0].Trim(), out ordenNo))
                return;

            string appPath;
            appPath = Path.GetDirectoryName(
    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            DataTable tbl;
            string repsFile="";
            // Inner join to VENTA_DETALLE gives one row per detail line, ordered by NUMBEROFITEM.
            // The left join to MESAS keeps orders with no table, whose TABLE_NAME is then null.
            tbl = cnnfb.LoadTable(" select oh.*,d.*,tb.DESCRIPCION TABLE_NAME from " +
                " VENTA_CABECERA oh " +
                "  inner join VENTA_DETALLE d on d.CAB_ID=oh.ORDER_NO "+
                "  left join MESAS tb on oh.TABLE_ID=tb.ID "+
                " where oh.ORDER_NO=" + ordenNo.ToString() + " ORDER BY  d.NUMBEROFITEM"

            );


            // An order with no detail lines produces no rows, so no preview opens.
            if (tbl.Rows.Count == 0)
                return;
            string stype = "";
            // Every listed code uses the same template and differs only in the label. A code not
            // listed (for example "8") leaves both stype and repsFile empty.
            switch (sdata[1])
            {
                case "1":
                    stype = "BAR";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "2":
                    stype = " PARA LA MESA";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "3":
                    stype = "DELIVERY";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "4":
                    stype = "COUNTER";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "5":
                    stype = "DRIVE-THRU";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "6":
                    stype = " PARA RECOGER";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "7":
                    stype = "RETAIL";
                    repsFile = "RepOrderEatIn.frx";
                    break;
                case "9":
                    stype = " PARA LLEVAR ";
                    repsFile = "RepOrderEatIn.frx";
                    break;
            }

            report = new Fast.Report();
            // Templates are read from the Reportes folder next to the running executable, not from
            // ParametersClass.pathapp.
            report.Load(appPath + "\\Reportes\\" + repsFile);
            // The logo is the configured file under pathapp\img when it exists. Otherwise the
            // fallback logo01.fw.png in pathapp is used.
            Fast.PictureObject pic = report.FindObject("imglogo") as Fast.PictureObject;
           if (File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
                pic.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo);
            else
                pic.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/logo01.fw.png");
            // These names must match parameters defined in the template. SetParameterValue fills
            // them before the preview renders.
            report.SetParameterValue("Company", ParametersClass.Company);
            report.SetParameterValue("CompanyAddress", ParametersClass.Address);
            report.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
            report.SetParameterValue("OrderType", stype);
            // The template's bands must reference the data source by the name "Table" for the
            // joined rows to appear.
            report.RegisterData(tbl, "Table");
            report.Show();
            
        }

        /// <summary>
        /// Needs an open shift. It highlights this button, resets the other two to the neutral
        /// colours and navigates the frame to a new POrdenes page with tipoOrden 1.
        /// </summary>
        private void btnMesas_Click(object sender, RoutedEventArgs e)
        {
            if (!VerTurno()) {
                Wdialogmessage MessageBoxWindow201 = new Wdialogmessage();
                MessageBoxWindow201.lblmessage.Text = "Debe Abrir el Turno para hacer las Ordenes!!";
                MessageBoxWindow201.btncancel.Visibility = Visibility.Collapsed;
                MessageBoxWindow201.ShowDialog();
                return;
            }
            btnMesas.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF726DD3");
            lblbMesas.Foreground = new SolidColorBrush(Colors.White);
            btnDelivery.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9F3F3");
            lblbDelivery.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0C00FF");
            btnLlevar.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9F3F3");
            lblbLlevar.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0C00FF");

            POrdenes pord = new POrdenes();
            // When the page raises EvActuOrdenes, the sales summary is reloaded. The area tabs are
            // not rebuilt by this event.
            pord.EvActuOrdenes+= Pordenes_EvActuOrdenes;
            pord.tipoOrden = 1;
            frmordenes.Navigate(pord);

        }

        /// <summary>
        /// Reloads the summary only, through the same filters as the manual refresh button.
        /// </summary>
        private void Pordenes_EvActuOrdenes()
        {
            mostrarOrdenes();
        }

        /// <summary>
        /// Returns true when there is no logged-in user. Otherwise it looks for shifts with no
        /// SHIFT_END. With none, it opens the drawer, asks for a cash count and opens a new shift
        /// through Abrir_Turno. With one, it accepts only when STARTED_BY is the current user.
        /// ParametersClass.NbShift is set in both success paths.
        /// </summary>
        bool VerTurno()
        {
            string sql = string.Empty;
            Wdialogmessage MessageBoxWindow301;
            WMoneBill pm;
            DataTable dlda;
            if (ParametersClass.UserID != "")
            {
                // When several shifts are open, only the first returned row is used.
                dlda = cnnfb.LoadTable("Select s.Shift_id, s.STARTED_BY ,s.TIENDA, s.CAJA , e.NOMBRE from Shifts s " +
                    "  left join  VENDEDORES e on e.CODIGO=s.STARTED_BY " +
                    " where s.SHIFT_END IS NULL  ");
                if (dlda.Rows.Count == 0)
                {
                    MessageBoxWindow301 = new Wdialogmessage();
                    MessageBoxWindow301.lblmessage.Text = "Abriendo Turno!!!";
                    MessageBoxWindow301.btncancel.Visibility = Visibility.Collapsed;
                    MessageBoxWindow301.ShowDialog();
                    AbrirCajon();

                    // The local count is cleared before copying so it holds only the count of the
                    // shift being opened.
                    tblBillMone.Rows.Clear();

                   

                    pm = new WMoneBill();
                    pm.ShowDialog();
                    // Closing the counting window without entering rows leaves no shift open, and
                    // callers then refuse to create orders.
                    if (pm.tblBillMone.Rows.Count == 0)
                    {
                        MessageBoxWindow301 = new Wdialogmessage();
                        MessageBoxWindow301.lblmessage.Text = "Debe Realizar el conteo de Billetes y Monedas!!!";
                        MessageBoxWindow301.btncancel.Visibility = Visibility.Collapsed;
                        MessageBoxWindow301.ShowDialog();
                        return false;
                    }
                    if (pm.tblBillMone.Rows.Count != 0)
                    {
                        // Opening needs the user, workstation 1 and register "100" set in
                        // Window_Loaded, plus the count. A returned id of 0 means the shift was
                        // not opened.
                        int idt= cnnfb.Abrir_Turno(DateTime.Now, ParametersClass.UserID, ParametersClass.WorkSTID, ParametersClass.CajaID,pm.tblBillMone);
                        if (idt == 0)
                            return false;
                        else
                            ParametersClass.NbShift = idt;
                        // Each row is copied into a NewRow of the local table, because a DataRow
                        // can belong to only one table.
                        for (int row = 0; row <= pm.tblBillMone.Rows.Count - 1; row++)
                        {
                            DataRow r1 = tblBillMone.NewRow();
                            r1.ItemArray = pm.tblBillMone.Rows[row].ItemArray;
                            tblBillMone.Rows.Add(r1);
                        }
                       
                        cnnfb.ExeSqltran(sql);
                        return true;
                    }
                }
                else
                {
                    // A shift started by another user closes this main window and returns false.
                    // Window_Loaded ignores that return value.
                    if (ParametersClass.UserID != dlda.Rows[0]["STARTED_BY"].ToString())
                    {
                        MessageBoxWindow301 = new Wdialogmessage();
                        MessageBoxWindow301.lblmessage.Text = "El usuario del Turno Abierto :" + dlda.Rows[0]["NOMBRE"].ToString() +
                            "\r no coincide con el Ingresado!!!";
                        MessageBoxWindow301.btncancel.Visibility = Visibility.Collapsed;
                        MessageBoxWindow301.ShowDialog();
                        this.Close();
                        return false;
                    }
                    // Reuses the open shift's id from its first column, Shift_id, so shift mode
                    // summarises that shift.
                    ParametersClass.NbShift =Convert.ToInt32( dlda.Rows[0][0]);
                }
            }
            // Also reached when UserID is empty, so without a logged-in user no shift check is
            // made.
            return true;

        }

        /// <summary>
        /// Table button handler. Tag is "tableId;description;OCUPADA;orderNo", built in
        /// mostrarZonas, and parts are read by position. Convert.ToInt16 means table ids above
        /// 32767 throw OverflowException.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            string[] sdata = btn.Tag.ToString().Split(';');
            int idMesa = Convert.ToInt16(sdata[0]);

            // Takes the table lock instead of an order lock. The description is passed to
            // Explicacion so the message can name the table.
            using (ArriendoMesa am = ArriendoMesa.Pedir(cnnfb, idMesa)) {
                if (!am.Conseguido) {
                    Wdialogmessage messageBoxWindow = new Wdialogmessage();
                    messageBoxWindow.lblmessage.Text = am.Candado.Explicacion(sdata[1]);
                    messageBoxWindow.btncancel.Visibility = Visibility.Collapsed;
                    messageBoxWindow.ShowDialog();
                    // After a refusal the tabs are rebuilt so the grid shows the table's current
                    // state.
                    tbZonas.Items.Clear();
                    mostrarZonas();
                    return;
                }

                // An occupied table opens its open order for editing. If no open table order was
                // found when the tabs were built, sdata[3] is "0" and the editor gets ID 0.
                if (sdata[2] == "1") {
                    dynamic WinPOSEdit = null;

                    if (!ParametersClass.UsarWinPOSNuevo)
                        WinPOSEdit = new WinPOS();
                    else
                        WinPOSEdit = new DorriTix.WinPOSNuevo();
                    WinPOSEdit.OpSave = 2;
                    WinPOSEdit.paneladm01.Visibility = Visibility.Hidden;
                    WinPOSEdit.ID = Convert.ToInt32(sdata[3].Trim());
                    WinPOSEdit.ShowDialog();
                    mostrarOrdenes();
                    tbZonas.Items.Clear();
                    mostrarZonas();
                    return;
                }

                // A free table is claimed in the database while the lock is held. The shift check
                // comes after this call.
                cnnfb.Tomar_Mesa(idMesa);

                if (!VerTurno()) {
                    Wdialogmessage MessageBoxWindow1 = new Wdialogmessage();
                    MessageBoxWindow1.lblmessage.Text = "Debe Abrir el Turno para hacer las Ordenes!!";
                    MessageBoxWindow1.btncancel.Visibility = Visibility.Collapsed;
                    MessageBoxWindow1.ShowDialog();
                    return;
                }

                dynamic WinPOSNuevo = null;

                if (!ParametersClass.UsarWinPOSNuevo)
                    WinPOSNuevo = new WinPOS();
                else
                    WinPOSNuevo = new DorriTix.WinPOSNuevo();
                // New table order defaults: the logged-in user as responsible, type 2, anonymous
                // customer with id 0 and phone "000", no credit and no delivery charge.
                WinPOSNuevo.ResponID = ParametersClass.UserID;
                WinPOSNuevo.TABLEID = idMesa;
                WinPOSNuevo.ordertype = 2;
                WinPOSNuevo.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
                WinPOSNuevo.Acredito = 0;
                WinPOSNuevo.CustPhone = "000";
                WinPOSNuevo.lblcustomer.Text = "Cliente:ANONIMO";
                WinPOSNuevo.CustName = "ANONIMO";
                WinPOSNuevo.CUSTID = 0;
                WinPOSNuevo.DeliveryCharge = 0;
                WinPOSNuevo.OpSave = 1;
                WinPOSNuevo.ShowDialog();
                mostrarOrdenes();
                tbZonas.Items.Clear();
                mostrarZonas();
            }
        }

        /// <summary>
        /// Always uses Spanish formatting whatever the machine culture. For example 12345.5 becomes
        /// "12.345,50 €".
        /// </summary>
        static string Euros(decimal importe)
        {
            var es = CultureInfo.GetCultureInfo("es-ES");
            return importe.ToString("N2", es) + " €";
        }

        /// <summary>
        /// Null and DBNull read as 0, and so does any value Convert.ToDecimal rejects. Invariant
        /// culture means a string "12.50" reads as 12.5.
        /// </summary>
        static decimal ADecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            try
            {
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Appends one tab per enabled area, sorted by name. Each tab holds a 5 by 5 grid of table
        /// buttons whose Tag and status text come from MESAS and from the open table orders. It
        /// never clears the tab control itself.
        /// </summary>
        void mostrarZonas()
        {


            DataTable dtm = null;
            string appPath;
            appPath = Path.GetDirectoryName(
System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            DataTable dta = cnnfb.LoadTable("Select * from area_mesas " +
                " where ENABLED=1 order by AREA_NAME ");
            // Loaded once for all areas: every open, uncancelled table order with its payments
            // summed as COBRADO. Coalesce makes an order with no payments read 0.
            DataTable dtCob = cnnfb.LoadTable(
                " SELECT c.ORDER_NO,c.TABLE_ID MESA, c.TOTAL," +
                "        (select coalesce(sum(p.TOTAL),0) from VENTA_PAGOS p " +
                "          where p.IDVENTA = c.ORDER_NO) COBRADO " +
                "   from VENTA_CABECERA c " +
                "  where c.ORDER_COMPLETED = 0 and c.ORDER_CANCELED = 0 " +
                " and c.ORDER_TYPE = '2' ");
            for (int row = 0; row <= dta.Rows.Count - 1; row++)
            {
                TabItem tabItem = new TabItem();
                tabItem.FontSize = 16;
                tabItem.FontWeight = FontWeights.Bold;
                tabItem.Header = dta.Rows[row]["AREA_NAME"].ToString();
                Grid grdtable = new Grid();
                grdtable.Margin = new Thickness(5, 10, 5, 10);
                ColumnDefinition colDef;
                RowDefinition gridRow = new RowDefinition();
                // Five equal star columns and five equal star rows, so up to 25 buttons share the
                // tab evenly.
                for (int i = 1; i <= 5; ++i)
                {
                    colDef = new ColumnDefinition();
                    colDef.Width = new GridLength(15, GridUnitType.Star);
                    grdtable.ColumnDefinitions.Add(colDef);
                }
                for (int i = 1; i <= 5; ++i)
                {
                    gridRow = new RowDefinition();
                    gridRow.Height = new GridLength(18, GridUnitType.Star);
                    grdtable.RowDefinitions.Add(gridRow);
                }
                tabItem.Content = grdtable;
                tbZonas.Items.Add(tabItem);
                int iposCol = 1;
                int iposRow = 1;

                // One query per area for its tables.
                dtm = cnnfb.LoadTable("Select * from mesas where AREA_ID=" + dta.Rows[row]["ID"].ToString());

                for (int rm = 0; rm <= dtm.Rows.Count - 1; rm++)
                {
                    Grid grdActions = new Grid();

                    colDef = new ColumnDefinition();
                    colDef.Width = new GridLength(50, GridUnitType.Star);
                    grdActions.ColumnDefinitions.Add(colDef);

                    colDef = new ColumnDefinition();
                    colDef.Width = new GridLength(50, GridUnitType.Star);
                    grdActions.ColumnDefinitions.Add(colDef);



                    gridRow = new RowDefinition();
                    gridRow.Height = new GridLength(30, GridUnitType.Star);
                    grdActions.RowDefinitions.Add(gridRow);

                    gridRow = new RowDefinition();
                    gridRow.Height = new GridLength(40, GridUnitType.Star);
                    grdActions.RowDefinitions.Add(gridRow);

                    gridRow = new RowDefinition();
                    gridRow.Height = new GridLength(30, GridUnitType.Star);
                    grdActions.RowDefinitions.Add(gridRow);

                    // If a table has several open orders, the first match supplies the order
                    // number and amounts.
                    DataRow[] odrM = dtCob.Select("MESA=" + dtm.Rows[rm]["ID"].ToString());

                    Button btn = new Button();
                    // The last Tag part is the order number, or "0" when the table has no open
                    // table order. Btn_Click relies on this four-part format.
                    if (odrM.Length != 0)
                        btn.Tag = dtm.Rows[rm]["ID"].ToString() + ";" + dtm.Rows[rm]["DESCRIPCION"].ToString() + ";" +
                            dtm.Rows[rm]["OCUPADA"].ToString() + ";" + odrM[0]["ORDER_NO"].ToString();
                    else
                        btn.Tag = dtm.Rows[rm]["ID"].ToString() + ";" + dtm.Rows[rm]["DESCRIPCION"].ToString() + ";" +
                            dtm.Rows[rm]["OCUPADA"].ToString() + ";0";
                    btn.MinWidth = 80;
                    btn.Background = Brushes.Black;
                    btn.Margin = new Thickness(2, 2, 2, 2);
                    btn.Cursor = System.Windows.Input.Cursors.Hand;
                    btn.VerticalContentAlignment = VerticalAlignment.Stretch;
                    btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    btn.Click += Btn_Click;

                    Image icong = new Image();
                    // The icon is read from the img folder next to the executable as an absolute
                    // file Uri.
                    icong.Source = new BitmapImage(new Uri(@appPath + "\\img\\table4.png"));
                    icong.Width = 48;
                    icong.VerticalAlignment = VerticalAlignment.Top;
                    icong.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetColumn(icong, 0);
                    Grid.SetRow(icong, 0);

                    TextBlock lblname = new TextBlock();
                    lblname.Foreground = Brushes.White;
                    lblname.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                    lblname.FontSize = 14;
                    lblname.FontStretch = FontStretches.UltraExpanded;
                    lblname.FontStyle = FontStyles.Italic;
                    lblname.FontWeight = FontWeights.UltraBold;
                    lblname.LineHeight = Double.NaN;
                    lblname.TextAlignment = TextAlignment.Center;
                    lblname.TextWrapping = TextWrapping.Wrap;
                    lblname.Typography.NumeralStyle = FontNumeralStyle.OldStyle;
                    lblname.Typography.SlashedZero = true;
                    lblname.Text = "Mesa :" + dtm.Rows[rm]["DESCRIPCION"].ToString();
                    lblname.HorizontalAlignment = HorizontalAlignment.Center;
                    lblname.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(lblname, 0);
                    Grid.SetRow(lblname, 1);
                    Grid.SetColumnSpan(lblname, 2);

                    TextBlock lblstatus = new TextBlock();
                    lblstatus.Foreground = System.Windows.Media.Brushes.AliceBlue;
                    lblstatus.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                    lblstatus.FontSize = 14;
                    lblstatus.TextWrapping = TextWrapping.Wrap;
                    lblstatus.TextAlignment = TextAlignment.Center;
                    // ADecimal turns missing or null amounts into 0, so a table without an order
                    // has 0 paid and 0 total.
                    decimal otCobrado = odrM.Length != 0 ? ADecimal(odrM[0]["COBRADO"]) : 0m;
                    decimal otTotal = odrM.Length != 0 ? ADecimal(odrM[0]["TOTAL"]) : 0m;
                    // Partial payment wins over the OCUPADA flag. Example: total 50 with 20 paid
                    // shows PARCIAL and "Saldo 30,00 €". Paying exactly 50 or more falls through
                    // to the occupied check.
                    if (otCobrado > 0m && otCobrado < otTotal)
                    {
                        // Cobro parcial de la cuenta: queda un saldo pendiente
                        lblstatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 210, 74));
                        lblstatus.FontWeight = FontWeights.Bold;
                        lblstatus.Text = "PARCIAL" + Environment.NewLine +
                            "Saldo " + Euros(otTotal - otCobrado);
                    }
                    else if (dtm.Rows[rm]["OCUPADA"].ToString() == "1")
                    {
                        lblstatus.Foreground = System.Windows.Media.Brushes.DarkOrange;
                        lblstatus.Text = "Ocupada";
                    }
                    else
                    {
                        lblstatus.Foreground = System.Windows.Media.Brushes.DeepSkyBlue;
                        lblstatus.Text = "Libre";
                    }
                    Grid.SetColumn(lblstatus, 0);
                    // Row index 3 is past the three defined rows, and WPF places it in the last
                    // row.
                    Grid.SetRow(lblstatus, 3);
                    Grid.SetColumnSpan(lblstatus, 2);

                    grdActions.Children.Add(icong);
                    grdActions.Children.Add(lblname);
                    grdActions.Children.Add(lblstatus);
                    btn.Content = grdActions;

                    // The counters are 1-based, so 1 is subtracted for Grid's 0-based indexes.
                    Grid.SetColumn(btn, iposCol - 1);
                    Grid.SetRow(btn, iposRow - 1);
                    grdtable.Children.Add(btn);
                    // Fills left to right, five per row. The 6th table lands at row 1, column 0.
                    // After the 25th both counters return to 1.
                    if (iposCol < 5)
                        iposCol += 1;
                    else
                    {
                        iposCol = 1;
                        if (iposRow < 5)
                            iposRow += 1;
                        else
                            iposRow = 1;
                    }
                }
            }

        }
        /// <summary>
        /// Start-up order matters. Filters are set to open orders of every type, then timers start,
        /// reservation settings load before the first sync calls, the shift is checked, and
        /// printers come from settings. The dates are set while swcargando is still true. The frame
        /// is created before btnMesas_Click navigates it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            estadoOr = 0;
            anulOr = 0;
            PosTipoOr = -1;
            ParametersClass.WorkSTID = 1;
            ParametersClass.CajaID = "100";

            swturno = true;

            timer.Tick += new EventHandler(Timer_Tick);

            timer.Start();

            // The sync and push methods skip work when their key is empty, so settings must load
            // before the first call and the first tick.
            CargarConfigReservas();
            timerReservas.Tick += new EventHandler(TimerReservas_Tick);
            timerReservas.Start();
            // One-time calls at load. PublicarSalon runs only here, while the other three also run
            // on every reservation tick.
            PublicarSalonAsync();
            SincronizarReservasAsync();
            PushCierresAsync();
            PushVentasAsync();
            VerTurno();
            ParametersClass.prnReceipt = Properties.Settings.Default.ImpresoraTPV;
            ParametersClass.prnNormal = Properties.Settings.Default.ImpresoraDOC;
            ParametersClass.prnBarra = Properties.Settings.Default.ImpresoraBAR;
            ParametersClass.prnCocina = Properties.Settings.Default.ImpresoraCocina;

        
            // Both pickers default to today, so switching to date mode first shows today's sales.
            fdesde.SelectedDate = DateTime.Now;
            fhasta.SelectedDate = DateTime.Now;
            tbltipoOr = cnnfb.LoadTable("select ORDERTYPEID,ORDERTYPE from TIPOS_ORDENES " 
                +
                " WHERE disable=0  order by ORDERTYPEID ");
            // From here date changes and filter clicks run real queries.
            swcargando = false;
            mostrarOrdenes();
            tbZonas.Items.Clear();
            pnlMesas.Visibility = Visibility.Collapsed;
            frmordenes = new Frame();
            frmordenes.NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden;

            gridGeneral.Children.Add(frmordenes);
            Grid.SetColumn(frmordenes, 2);
            Grid.SetRow(frmordenes, 1);

            lblversion.Text = "Version " + ParametersClass.VersionTPV;

            // Opens the table-orders page by default through the same handler as the button, which
            // checks the shift again.
            btnMesas_Click(sender, e);
        }

        /// <summary>
        /// Lanza el actualizador de la aplicacion.
        /// </summary>
        private void ActualizarDesdeHosting(string sVersion)
        {
            ActualizadorApp.Aplicar(sVersion);
        }

        /// <summary>
        /// The reservations URL is replaced only by a non-blank setting, so an empty setting keeps
        /// ParametersClass's existing value. Keys and panel URL are trimmed, and null becomes an
        /// empty string.
        /// </summary>
        private void CargarConfigReservas()
        {
            string url = Properties.Settings.Default.URLReservas;
            if (!string.IsNullOrWhiteSpace(url))
                ParametersClass.URLReservas = url.Trim();
            ParametersClass.ApiKeyReservas = (Properties.Settings.Default.ApiKeyReservas ?? "").Trim();
            ParametersClass.ReservasLocalId = Properties.Settings.Default.ReservasLocalId;
            ParametersClass.URLPanel = (Properties.Settings.Default.URLPanel ?? "").Trim();
            ParametersClass.ApiKeyPanel = (Properties.Settings.Default.ApiKeyPanel ?? "").Trim();
        }

        /// <summary>
        /// Runs every sixty seconds. Each call starts its own background task.
        /// </summary>
        private void TimerReservas_Tick(object sender, EventArgs e)
        {
            SincronizarReservasAsync();
            PushCierresAsync();
            PushVentasAsync();
        }

        /// <summary>
        /// Skipped without a panel key. The push runs on the thread pool, and any exception is
        /// discarded so a failed push simply waits for the next tick.
        /// </summary>
        private void PushCierresAsync()
        {
            if (string.IsNullOrEmpty(ParametersClass.ApiKeyPanel)) return;
            Task.Run(() => { try { panelSync.PushCierres(cnnfb); } catch { } });
        }

        private void PushVentasAsync()
        {
            if (string.IsNullOrEmpty(ParametersClass.ApiKeyPanel)) return;
            Task.Run(() => { try { panelSync.PushVentas(cnnfb); } catch { } });
        }

        /// <summary>
        /// Same pattern as the panel pushes, gated on the reservations key instead.
        /// </summary>
        private void SincronizarReservasAsync()
        {
            if (string.IsNullOrEmpty(ParametersClass.ApiKeyReservas)) return;
            Task.Run(() => { try { reservasApi.SincronizarReservas(cnnfb); } catch { } });
        }

        private void PublicarSalonAsync()
        {
            if (string.IsNullOrEmpty(ParametersClass.ApiKeyReservas)) return;
            Task.Run(() => { try { reservasApi.PublicarSalon(cnnfb); } catch { } });
        }

        /// <summary>
        /// While an update is flagged, the panel stays visible and the alarm label flips each
        /// second. Otherwise the panel is hidden and the label is left as it was.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (ParametersClass.ActualizarApp)
                pnlActualizar.Visibility = Visibility.Visible;
            else
            {
                pnlActualizar.Visibility = Visibility.Hidden;
                return;
            }
            if (lblAlarmaActu.Visibility == Visibility.Visible)
                lblAlarmaActu.Visibility = Visibility.Hidden;
            else
                lblAlarmaActu.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cycles -1, 0, 1, ... , Count-1 and back. With 3 types, the step after 2 makes PosTipoOr
        /// 3, which equals Count, so it resets to -1 and shows "Todas".
        /// </summary>
        private void btnTipo_Click(object sender, RoutedEventArgs e)
        {
            PosTipoOr += 1;
            if (PosTipoOr == tbltipoOr.Rows.Count)
            {
                lblTipo.Text = "Todas";
                PosTipoOr = -1;
            }

            else
                if (PosTipoOr >= 0)
            {
                lblTipo.Text = tbltipoOr.Rows[PosTipoOr]["ORDERTYPE"].ToString();
                tipoOrden = Convert.ToInt16(tbltipoOr.Rows[PosTipoOr]["ORDERTYPEID"]);
            }
            mostrarOrdenes();
        }

        /// <summary>
        /// Cycles Abiertas to Finalizadas to Anuladas to Abiertas using the label text as state.
        /// Any other text changes nothing but still refreshes.
        /// </summary>
        private void btnEstado_Click(object sender, RoutedEventArgs e)
        {
            switch (lblestado.Text)
            {
                case "Abiertas":
                    estadoOr = 1;
                    anulOr = 0;
                    lblestado.Text = "Finalizadas";
                    imgestado.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imagenes\\final96.fw.png"));
                    break;
                case "Finalizadas":
                    estadoOr = 0;
                    lblestado.Text = "Anuladas";
                    anulOr = 1;
                    imgestado.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imagenes\\cancel96.fw.png"));
                    break;
                case "Anuladas":
                    estadoOr = 0;
                    anulOr = 0;
                    lblestado.Text = "Abiertas";
                    imgestado.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imagenes\\OrdenAb96.fw.png"));
                    break;
            }
            mostrarOrdenes();
        }

        private void btnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            mostrarOrdenes();
        }

        private void btnAdmin_Click(object sender, RoutedEventArgs e)
        {
            DorriTix.Admin.WAdmin admWindow = new DorriTix.Admin.WAdmin();
            admWindow.ShowDialog();
        }

        /// <summary>
        /// Covers every way the window closes, not only the exit button.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            swCerrar = true;
        }

        private void btnDelivery_Click(object sender, RoutedEventArgs e)
        {
            if (!VerTurno()) {
                Wdialogmessage MessageBoxWindow201 = new Wdialogmessage();
                MessageBoxWindow201.lblmessage.Text = "Debe Abrir el Turno para hacer las Ordenes!!";
                MessageBoxWindow201.btncancel.Visibility = Visibility.Collapsed;
                MessageBoxWindow201.ShowDialog();
                return;
            }
            btnDelivery.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF726DD3");
            lblbDelivery.Foreground = new SolidColorBrush(Colors.White);
            btnMesas.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9F3F3");
            lblbMesas.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0C00FF");
            btnLlevar.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9F3F3");
            lblbLlevar.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0C00FF");

            POrdenes pord = new POrdenes();
            pord.EvActuOrdenes += Pordenes_EvActuOrdenes;
            // Delivery page uses tipoOrden 2. The table button uses 1 and take-away uses 3.
            pord.tipoOrden = 2;
            frmordenes.Navigate(pord);

        }

        private void btnLlevar_Click(object sender, RoutedEventArgs e)
        {

            if (!VerTurno()) {
                Wdialogmessage MessageBoxWindow201 = new Wdialogmessage();
                MessageBoxWindow201.lblmessage.Text = "Debe Abrir el Turno para hacer las Ordenes!!";
                MessageBoxWindow201.btncancel.Visibility = Visibility.Collapsed;
                MessageBoxWindow201.ShowDialog();
                return;
            }
            btnLlevar.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF726DD3");
            lblbLlevar.Foreground = new SolidColorBrush(Colors.White);
            btnMesas.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9F3F3");
            lblbMesas.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0C00FF");
            btnDelivery.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9F3F3");
            lblbDelivery.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0C00FF");
            POrdenes pord = new POrdenes();
            pord.EvActuOrdenes += Pordenes_EvActuOrdenes;
            pord.tipoOrden = 3;
            frmordenes.Navigate(pord);
        }

        /// <summary>
        /// Starts a new order of type 6 with no table and an anonymous customer, straight in the
        /// POS window. Neither the summary nor the tabs are refreshed afterwards.
        /// </summary>
        private void btnRecoger_Click(object sender, RoutedEventArgs e)
        {
            if (!VerTurno()) {
                Wdialogmessage messageBoxWindow = new Wdialogmessage();
                messageBoxWindow.lblmessage.Text = "Debe Abrir el Turno para hacer las Ordenes!!";
                messageBoxWindow.btncancel.Visibility = Visibility.Collapsed;
                messageBoxWindow.ShowDialog();
                return;
            }

            dynamic WinPOSNuevo = null;

            if (!ParametersClass.UsarWinPOSNuevo)
                WinPOSNuevo = new WinPOS();
            else
                WinPOSNuevo = new DorriTix.WinPOSNuevo();
            WinPOSNuevo.ResponID = ParametersClass.UserID;
            WinPOSNuevo.ordertype = 6;
            WinPOSNuevo.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
            WinPOSNuevo.Acredito = 0;
            WinPOSNuevo.CustPhone = "000";
            WinPOSNuevo.lblcustomer.Text = "Cliente:ANONIMO";
            WinPOSNuevo.CustName = "ANONIMO";
            WinPOSNuevo.CUSTID = 0;
            WinPOSNuevo.DeliveryCharge = 0;
            WinPOSNuevo.OpSave = 1;
            WinPOSNuevo.ShowDialog();
        }

        /// <summary>
        /// In shift mode this still reruns the query, but the shift branch ignores the dates.
        /// </summary>
        private void fdesde_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            mostrarOrdenes();
        }

        private void fhasta_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            mostrarOrdenes();
        }
        /// <summary>
        /// Sends a fixed five-byte command to the receipt printer named in
        /// ParametersClass.prnReceipt. The bytes are copied into a CoTaskMem buffer because
        /// RawPrinterHelper takes an IntPtr and a length. Errors are shown in a message box.
        /// </summary>
        void AbrirCajon()
        {


            try
            {
                Byte[] szCmd = new Byte[5] { (byte)27, (byte)112, (byte)0, (byte)25, (byte)250 };
                IntPtr pUnmanagedBytes = new IntPtr(0);
                int nLength;
                nLength = 5;
                pUnmanagedBytes = Marshal.AllocCoTaskMem(5);
                Marshal.Copy(szCmd, 0, pUnmanagedBytes, 5);

                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, pUnmanagedBytes, nLength);
                Marshal.FreeCoTaskMem(pUnmanagedBytes);
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

        }

        private void btnAbrirCaja_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
        }

        /// <summary>
        /// Closing a shift requires the shift check to pass. A confirmed close also closes this
        /// main window.
        /// </summary>
        private void btnTurno_Click(object sender, RoutedEventArgs e)
        {
            if (!VerTurno())
                return;
            Wcloseshift ftimpe = new Wcloseshift();
            ftimpe.ShowDialog();
            if (ftimpe.swShiftClose)
            {
                swCerrar = true ;
                this.Close();
            }

        }

        private void btnEstadisticas_Click(object sender, RoutedEventArgs e)
        {
            WEstadistica west = new WEstadistica();
            west.ShowDialog();
        }

        private void DockPanel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            WActivarLic fact = new WActivarLic();
            fact.op = 2;
            fact.ShowDialog();

        }

        /// <summary>
        /// Opens the drawer, then the cash movement window with Tipo 2. The withdrawal button uses
        /// Tipo 1, and both use op 1.
        /// </summary>
        private void btnIngresoCaja_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            Wtranscaja fac = new Wtranscaja();
            fac.Tipo = 2;
            fac.op = 1;
            fac.ShowDialog();
        }

        private void btnRetiroCaja_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            Wtranscaja fac = new Wtranscaja();
            fac.Tipo = 1;
            fac.op = 1;
            fac.ShowDialog();
        }

        private void btnTurno_Click_1(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Toggles between shift and date mode, shows or hides the date pickers, and refreshes the
        /// summary right away.
        /// </summary>
        private void btnTipoTurno_Click(object sender, RoutedEventArgs e)
        {
            if (swturno)
            {
                lblTipoturno.Text = "Por Fechas";
                swturno = false;
                pnlfechas.Visibility = Visibility.Visible;
            }
            else
            {
                lblTipoturno.Text = "Turno";
                swturno = true;
                pnlfechas.Visibility = Visibility.Collapsed;
            }
            mostrarOrdenes();

        }

        private void StackPanel_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {

        }

        /// <summary>
        /// Asks for confirmation, then passes the version held in ParametersClass.NuevaVersionTPV
        /// to the updater.
        /// </summary>
        private void btnactualizar_Click(object sender, RoutedEventArgs e)
        {

            if (MessageBox.Show("Desea Actualizar la aplicacion ahora?", "Aviso",
               MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            ActualizarDesdeHosting(ParametersClass.NuevaVersionTPV);
        }
    }

}
