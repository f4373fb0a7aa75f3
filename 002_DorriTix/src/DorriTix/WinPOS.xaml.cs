/*
 * Runs a point-of-sale window that keeps the current sale as rows of an in-memory DataTable bound
 * to the detail grid. The constructor builds the sale, menu and cash tables, wires the offers page
 * and loads categories; category buttons then open item pages whose events come back to the same
 * handlers. A scale on a serial port writes weights into the row chosen by filaPeso, from the port
 * thread through the dispatcher. A background loop posts to the UI context captured in the
 * constructor to blink a label and may close the window. Offer prices and table releases are read
 * or written through SQL built by string concatenation.
 */
using FastReport;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Globalization;
using System.Management;
using DevExpress.Xpf.Core;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Net.Http;
using System.Data.SqlClient;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOS.xaml
    /// </summary>
    public partial class WinPOS : Window
    {

        /// <summary>
        /// Serial port of the scale; its DataReceived handler reads it on a port thread, never on
        /// the UI thread.
        /// </summary>
        private SerialPort PuertoBascula;
        /// <summary>
        /// Starts false in the constructor; no shown code reads it.
        /// </summary>
        private bool swrecargoFrio { get; set; }
        public string TipoSelec { get; set; }

        /// <summary>
        /// Data access object used here for every query and update: categories, offers, promotions,
        /// tables and the sync error list.
        /// </summary>
        private SQLClassFB sqlaccfb;
        private SQLClassMysql sqlaccMy;
        /// <summary>
        /// Rows of the sale being built; the grid shows its DefaultView, so changing a row here
        /// changes what the cashier sees.
        /// </summary>
        private DataTable tblDetail;
        private DataTable tblMenus;
        /// <summary>
        /// Read by the menu edit branch of cargar_menu, which looks up rows by ID to copy their
        /// envprep value, so it must be loaded before that branch runs.
        /// </summary>
        private DataTable tblMenuAntes;
        private Report Report1;
        /// <summary>
        /// Set by precioOfertaEkon to the code of the promotion that produced a price, and emptied
        /// whenever no offer price results.
        /// </summary>
        private string codoferta = "";
        public string RawData = "0";
        public string CCEpx = string.Empty;
        public string CardNumber = "0";
        public int ordertype;
        /// <summary>
        /// Chooses which table id btnclose_Click releases when changes are discarded: 1 frees
        /// TABLEID, 2 frees TABLENEW and also closes the window early.
        /// </summary>
        public int OpSave;
        public int Acredito;
        public string ResponID;
        public int ID;
        public int CUSTID;
        public int TABLEID;
        public int TABLENEW;
        public int GCNumber;
        public string CustName;
        public string CustPhone;
        public string DiscReason;
        public decimal AmountAuth; //Tiene visibilidad publica
        private Decimal Discount;
        private Decimal DiscLoyalty = 0;
        private Decimal Tip;
        public decimal DeliveryCharge;
        public string tranId;
        public string DesOption;
        public event EventManager EvMinimizar;
        private Decimal BeforeTotal;

        /// <summary>
        /// Set back to 1 by both category buttons before they open an item page.
        /// </summary>
        private int opselitem = 1;
        private decimal GiftAmount;
        /// <summary>
        /// Index in tblDetail of the row that receives scale weights; readings are dropped while it
        /// is negative.
        /// </summary>
        private int filaPeso;
        private int nrogrupo;
        /// <summary>
        /// Once a weight has been written, further scale data is ignored until this flag is cleared
        /// again.
        /// </summary>
        private bool swPesoLeido;
        private Boolean swTicket = false;
        public string NombEmpleado;

        private DataTable tblFamilias;
        private DataTable tblFamArti;
        private bool swAparcar = false;
        /// <summary>
        /// Marks unsaved changes; cargar_menu sets it, and btnclose_Click only offers to save when
        /// it is true.
        /// </summary>
        private bool swGuardar = false;
        private DataTable tblMesas;
        public string tipoCliente;
        private bool PromCupon = false;
        private bool promCli = false;
        private bool porValor;
        private int posibtn;
        private int posiback;
        private DataTable tblBillMone;
        private Decimal MontoTicket;
        private Decimal ValorCupon;
        /// <summary>
        /// Last weight written to the grid; an identical reading is skipped so the row is not
        /// rewritten with the same value.
        /// </summary>
        private decimal pesoanterior = 0;
        private DataTable tblEtReprin;
        private Thread trsync;
        /// <summary>
        /// Volatile because the UI thread sets it on Closed while the label thread reads it in its
        /// loop; setting it ends that loop within about one second.
        /// </summary>
        private volatile bool _pararEtiquetas;

        public WinPOS()
        {
            InitializeComponent();
            // The ticket box and its label stay visible only when the TerminarPreventa setting is
            // on.
            if (!ParametersClass.TerminarPreventa)
            {
                txtticket.Visibility = System.Windows.Visibility.Collapsed;
                lblticket.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Background thread, so it cannot keep the process alive after the window is gone; the
            // Closed handler stops its loop through _pararEtiquetas.
            trEtiquetas = new Thread(AlertaEtiqueta);
            trEtiquetas.IsBackground = true;
            Closed += (s, e) => _pararEtiquetas = true;
            // contexto de sincronización
            SyncContext = SynchronizationContext.Current;

            //Creando clases para el acceso a los datos
            sqlaccfb = new SQLClassFB();
            sqlaccMy = new SQLClassMysql();
            // The discount reason starts as "NONE" for every new sale.
            DiscReason = "NONE";
            //Instacioando el reporte
            Report1 = new FastReport.Report();

            PromCupon = false;
            TABLENEW = 0;

            //creando eventos del control de ofertas
            Pofertas pofertas = new Pofertas();
            // Offers and category item pages raise the same two events, so a product chosen from
            // either path goes through pcategory_ShowOptions and pcategory_SelectItem.
            pofertas.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            pofertas.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            pofertas.idcate = -10;
            _oferFrame.NavigationService.Navigate(pofertas);

            // Two-column table of counts and amounts, typed Int16 and decimal.
            tblBillMone = new DataTable();
            tblBillMone.Columns.Add("Cant", typeof(System.Int16));
            tblBillMone.Columns.Add("Monto", typeof(System.Decimal));

            //creando la tabla para almacenar los items de la venta
            tblDetail = new DataTable();
            tblDetail.Columns.Clear();
            tblDetail.Columns.Add("ID");
            tblDetail.Columns.Add("Qty", typeof(decimal));
            tblDetail.Columns.Add("CantRe", typeof(System.Decimal));
            tblDetail.Columns.Add("Unidades", typeof(System.Int32));
            tblDetail.Columns.Add("Unidad");
            tblDetail.Columns.Add("nroitem", typeof(System.Int32));
            tblDetail.Columns.Add("pagado");
            // Defaults to 0 so new rows count as not paid separately; CobradaAparte reads this
            // column.
            tblDetail.Columns.Add("idpagopar", typeof(Int32)).DefaultValue = 0;
            tblDetail.Columns.Add("Descrip");
            tblDetail.Columns.Add("Subtotal", typeof(string));
            tblDetail.Columns.Add("TipoIva");
            tblDetail.Columns.Add("Price", typeof(System.Decimal));
            tblDetail.Columns.Add("PrecioU", typeof(System.Decimal));
            tblDetail.Columns.Add("Enoferta");
            tblDetail.Columns.Add("Tipoferta");
            tblDetail.Columns.Add("Respon");
            tblDetail.Columns.Add("NameRespon");
            tblDetail.Columns.Add("HasRespon", System.Type.GetType("System.Boolean"));
            tblDetail.Columns.Add("Qtymul");
            tblDetail.Columns.Add("subopof");
            tblDetail.Columns.Add("disc");
            tblDetail.Columns.Add("disreason");
            tblDetail.Columns.Add("dispercent");
            tblDetail.Columns.Add("NoTax", System.Type.GetType("System.Boolean"));
            tblDetail.Columns.Add("RecFrio", typeof(System.Int32));
            tblDetail.Columns.Add("escombo");
            tblDetail.Columns.Add("esmenu");
            tblDetail.Columns.Add("tipolinea");
            tblDetail.Columns.Add("articuloscombo");
            tblDetail.Columns.Add("Elim");
            tblDetail.Columns.Add("grupocombo");
            tblDetail.Columns.Add("grupomenu");
            tblDetail.Columns.Add("oferta");
            tblDetail.Columns.Add("envprep");


            // Binding to the DefaultView lets rows added, inserted or deleted in tblDetail show in
            // the grid at once.
            grdDetail.ItemsSource = tblDetail.DefaultView;

            //creando la tabla para el control de los menus y opciones
            tblMenus = new DataTable();
            tblMenus.Columns.Add("nrofila", typeof(System.Int16));
            tblMenus.Columns.Add("idmenu");
            tblMenus.Columns.Add("idgrupo");
            tblMenus.Columns.Add("iditem");
            tblMenus.Columns.Add("subopde");
            tblMenus.Columns.Add("descrip");
            tblMenus.Columns.Add("cant", typeof(System.Int16));

            // Loads tblFamilias; a failure there shows a message and the constructor goes on.
            LoadCategories();

            posibtn = 0;

            txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
            // The logged-in user becomes the default responsible person for the sale.
            ResponID = ParametersClass.UserID;

            swrecargoFrio = false;

        }

        /// <summary>
        /// Background thread that runs AlertaEtiqueta.
        /// </summary>
        private Thread trEtiquetas;
        private SynchronizationContext SyncContext;

        /// <summary>
        /// Loop of the label thread: once per second it posts work to the UI context, so every
        /// control and the window close run on the UI thread. Because Post does not wait, the
        /// one-second sleep sets the pace of the blinking.
        /// </summary>
        private void AlertaEtiqueta()
        {
            DataTable tbl;
            try
            {
                while (!_pararEtiquetas)
                {
                    SyncContext.Post((s) =>
                    {
                        // Alternating between Visible and Hidden on each pass makes the label
                        // blink with a two-second period.
                        if (lblEtiqueta.Visibility == System.Windows.Visibility.Visible)
                            lblEtiqueta.Visibility = Visibility.Hidden;
                        else
                            lblEtiqueta.Visibility = Visibility.Visible;

                        // When swApagar is set the window waits for the ERROR_SYNC table to empty
                        // and closes as soon as a pass finds no rows.
                        if (ParametersClass.swApagar)
                        {
                            tbl = sqlaccfb.LoadTable("Select * from ERROR_SYNC Order by fecha Asc");
                            if (tbl.Rows.Count == 0)
                                lblEtiqueta.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(this.Close));
                        }
                    }, null);
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in the loop ends the label thread here.
                trEtiquetas.Abort();
            }
        }

        // Datos en el puerto de la balanza electronica
        private void PuertoBascula_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (swPesoLeido == true) return;
            // The 200 ms pause lets the rest of the scale frame arrive before ReadExisting drains
            // the buffer.
            Thread.Sleep(200);
            string sBuffer = PuertoBascula.ReadExisting();

            // The weight is the first seven characters of the frame; shorter reads are dropped
            // without touching pesoanterior.
            if (sBuffer.Length < 7) return;
            string PesoBalanza = sBuffer.Substring(0, 7);
            // A decimal comma becomes a point so the invariant parse accepts it, e.g. "0001,25"
            // becomes "0001.25" and parses as 1.25.
            PesoBalanza = PesoBalanza.Replace(",", ".");
            decimal valor;
            if (decimal.TryParse(PesoBalanza, NumberStyles.Number, CultureInfo.InvariantCulture, out valor) && filaPeso >= 0)
            {
                valor = Convert.ToDecimal(PesoBalanza, CultureInfo.InvariantCulture);
                if (valor == pesoanterior) return;
                // tblDetail is bound to the grid, so the row must be changed on the UI thread;
                // Invoke blocks this port thread until the update and CalTotal have run.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    tblDetail.Rows[filaPeso]["Qty"] = valor;
                    // Subtotal is weight times unit price rounded to two places, e.g. 1.25 × 3.49
                    // = 4.3625, stored as 4.36.
                    tblDetail.Rows[filaPeso]["Subtotal"] = Math.Round(valor * Convert.ToDecimal(tblDetail.Rows[filaPeso]["PrecioU"]), 2);
                    tblDetail.AcceptChanges();
                    CalTotal();
                }));
                pesoanterior = valor;
                swPesoLeido = true;

            }
            else pesoanterior = 0;

        }

        /// <summary>
        /// Closes the sale window and decides whether to save or to release the occupied table
        /// first.
        /// </summary>
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            // With lines present and Finish still enabled, unsaved changes lead to a prompt; with
            // no lines or Finish disabled, TABLEID is freed at once.
            if (tblDetail.Rows.Count != 0 && btnFinish.IsEnabled == true)
            {
                if (swGuardar)
                {
                    // Answering Yes runs the same path as the Finish button; answering No frees
                    // the table chosen by OpSave without saving.
                    if (MessageBox.Show("Desea Guardar los Cambios?", "Aviso",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        btnFinishFb_Click(sender, e);

                    else
                    {
                        switch (OpSave)
                        {
                            case 1:
                                if (TABLEID != 0)
                                    sqlaccfb.ExeSql(" update mesas set ocupada = 0 " +
                                                    " where ID = " + TABLEID + "; ");

                                break;

                            case 2:
                                if (TABLENEW != 0)
                                    sqlaccfb.ExeSql(" update mesas set ocupada = 0 " +
                                                    " where ID = " + TABLENEW + "; ");
                                break;
                        }
                    }
                }

                // With OpSave 2 the window is closed here as well as at the end.
                if (OpSave == 2)
                    Close();
            }
            else
            {
                if (TABLEID != 0)
                    sqlaccfb.ExeSql("Update MESAS set OCUPADA=0 where ID=" + TABLEID);
            }

            Close();
        }

        private void btncustomername_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Fills tblFamilias with the families shown in sales: general families that have at least
        /// one active article and menu families that have at least one active menu.
        /// </summary>
        private void LoadCategories()
        {
            try
            {
                // Both halves leave out hidden families and code 0, and "order by 3" sorts the
                // union by POSICION, the button order.
                tblFamilias = sqlaccfb.LoadTable("Select CODIGO GROUP_ID,DESCRIPCION GROUP_NAME, POSICION, TIPO " +
                                                 "  from FAMILIASDEARTICULOS  " +
                                                 " WHERe OCULTARENVENTAS = 0 and TIPO = 'GEN' and " +
                                                 "       codigo <> 0 and " +
                                                 "       codigo IN( " +
                                                 "                          select a.Familia " +
                                                 "                     from ARTICULOS a " +
                                                 "                     where a.ACTIVO = 1 " +
                                                 "                     GROUP BY a.Familia " +
                                                 "                     HAVING COUNT(a.codigo) > 0) " +
                                                 "  union " +
                                                 " Select CODIGO GROUP_ID,DESCRIPCION GROUP_NAME, POSICION, TIPO " +
                                                 "  from FAMILIASDEARTICULOS " +
                                                 " WHERe OCULTARENVENTAS = 0 and TIPO = 'MEN' and " +
                                                 "       codigo <> 0 and " +
                                                 "       codigo IN( " +
                                                 "                          select m.FAMILIA " +
                                                 "                     from MENU m " +
                                                 "                    where m.ACTIVO = 1 " +
                                                 "                     GROUP BY m.Familia " +
                                                 "                     HAVING COUNT(m.ID) > 0 ) " +
                                                 "  order by 3");

            }
            catch (Exception ex)
            {
                // On error the message is shown and tblFamilias keeps whatever it held before.
                MessageBox.Show("Categorias :" + ex.Message);
                txtbarcode.Focus();
            }


        }

        /// <summary>
        /// Opens the item page for a menu family; nothing happens while the Finish button is
        /// disabled.
        /// </summary>
        private void btncateMenu_Click(object sender, RoutedEventArgs e)
        {
            if (btnFinish.IsEnabled == false)
                return;
            opselitem = 1;
            Button btn = (Button)sender;
            Pcategoryitems pcateitems = new Pcategoryitems();
            pcateitems.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            pcateitems.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            // The button Tag must hold "id,name"; a Tag without a comma makes datos[1] throw an
            // index error.
            string[] datos = btn.Tag.ToString().Split(new Char[] { ',' });
            pcateitems.idcate = datos[0];
            pcateitems.namecate = datos[1];
            pcateitems.tipo = "MEN";
            // TipoSelec records that the next selection comes from a menu family, not from
            // articles.
            TipoSelec = "MENU";

            _mainFrame.NavigationService.Navigate(pcateitems);
            // Focus goes back to the barcode box so scanning keeps working after a category is
            // chosen.
            txtbarcode.Focus();
        }

        /// <summary>
        /// Same as btncateMenu_Click but for general article families, with tipo "GEN" and
        /// TipoSelec "ITEM".
        /// </summary>
        private void btncate_Click(object sender, RoutedEventArgs e)
        {
            if (btnFinish.IsEnabled == false)
                return;
            opselitem = 1;
            Button btn = (Button)sender;
            Pcategoryitems pcateitems = new Pcategoryitems();
            pcateitems.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            pcateitems.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            string[] datos = btn.Tag.ToString().Split(new Char[] { ',' });
            pcateitems.idcate = datos[0];
            pcateitems.namecate = datos[1];
            pcateitems.tipo = "GEN";
            TipoSelec = "ITEM";
            _mainFrame.NavigationService.Navigate(pcateitems);
            txtbarcode.Focus();
        }

        //******************FUNCIONES  PARA CARGAR LAS OFERTA  ************************
        //******************************************************************************

        //Escapa las comillas simples de un valor de texto para la sentencia SQL
        private static string EscaparSql(string valor)
        {
            // Doubles each single quote so the value stays inside one SQL string literal, e.g.
            // O'Neil becomes O''Neil; null is returned as null.
            return valor == null ? null : valor.Replace("'", "''");
        }

        //Funcion para obtener el precio de la oferta según códigos y cantidad

        private decimal precioOferta(string cod, string tipoOfer, decimal cant)
        {
            DataTable tbl, tbl1;
            decimal retval = 0;
            // 10000 serves as the open upper bound of the last quantity tier.
            int fin = 10000;
            DateTime desde, hasta;
            string sql = string.Empty;

            switch (tipoOfer)
            {
                case "AP":      //Oferta por articulo
                    sql = "select o.* from OFERTASA o where TRIM(CODARTICULO)='" + EscaparSql(cod) + "' ORDER BY  INICIO asc";
                    ////Buscando el codigo en la tabla ofertaA
                    tbl = sqlaccfb.LoadTable(sql);
                    // A single tier covers every quantity from its INICIO up to 10000.
                    if (tbl.Rows.Count == 1)
                    {
                        tbl.Rows[0]["FIN"] = fin;
                    }
                    else
                    {
                        //Reordenando la descripcion de la cantidad - preventivo
                        for (int i = 0; i <= tbl.Rows.Count - 1; i++)
                        {
                            if (i + 1 == tbl.Rows.Count)
                            {
                                fin = 10000;
                            }
                            else
                            {
                                // Each tier ends just below the next one's start, e.g. INICIO 1, 5
                                // and 10 give FIN 4, 9 and 10000, so a quantity of 6 takes the
                                // price of the second tier.
                                fin = Convert.ToInt32(tbl.Rows[i + 1]["INICIO"]) - 1;
                            }

                            tbl.Rows[i]["FIN"] = fin;
                        }
                    }
                    //Obteniendo Precio
                    if (tbl.Rows.Count > 0)
                    {
                        // Only the first tier's CODOFERTA is checked against Promociones, so all
                        // tiers share that promotion's active flag and dates.
                        sql = "Select *  from Promociones where Activa=1 and CODIGOPROMOCION='" + EscaparSql(tbl.Rows[0]["CODOFERTA"].ToString().Trim()) + "'";
                        tbl1 = sqlaccfb.LoadTable(sql);
                        if (tbl1.Rows.Count > 0)
                        {
                            desde = Convert.ToDateTime(tbl1.Rows[0]["FechaInicio"]);
                            // The window runs from 00:00:00 of the start day to 23:59:59 of the
                            // end day, so both whole days count.
                            desde = new DateTime(desde.Year, desde.Month, desde.Day, 0, 0, 0);
                            hasta = Convert.ToDateTime(tbl1.Rows[0]["FechaFin"]);
                            hasta = new DateTime(hasta.Year, hasta.Month, hasta.Day, 23, 59, 59);
                            //Validamos la fecha
                            if ((DateTime.Now >= desde) && (DateTime.Now <= hasta))
                            {
                                //buscando el precio segun la cantidad
                                for (int i = 0; i <= (tbl.Rows.Count - 1); i++)
                                {
                                    // The first tier with INICIO ≤ cant ≤ FIN sets the price; a
                                    // quantity below every tier leaves 0.
                                    if ((cant >= Convert.ToDecimal(tbl.Rows[i]["INICIO"]) && (cant <= Convert.ToDecimal(tbl.Rows[i]["FIN"]))))
                                    {
                                        retval = Convert.ToDecimal(tbl.Rows[i]["PRECIO"]);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                retval = 0;
                                return retval;
                            }
                        }
                        else
                        {
                            retval = 0;
                            return retval;
                        }
                    }

                    break;
                // Combo offers price only an exact quantity: a row whose CANTIDAD equals cant
                // gives its PRECIO, and any other quantity gives 0.
                case "BP":      //Oferta por combo

                    //verificando los datos que vienen de la oferta
                    tbl = sqlaccfb.LoadTable("select  * from OFERTASB where CODARTICULO='" + EscaparSql(cod) + "'");
                    if (tbl.Rows.Count > 0)
                    {
                        //Comprobando la vigencia y si esta activa la oferta
                        sql = "Select *  from Promociones where Activa=1 and CODIGOPROMOCION='" + EscaparSql(tbl.Rows[0]["CODOFERTA"].ToString().Trim()) + "'";
                        tbl1 = sqlaccfb.LoadTable(sql);
                        if (tbl1.Rows.Count > 0)
                        {
                            desde = Convert.ToDateTime(tbl1.Rows[0]["FechaInicio"]);
                            desde = new DateTime(desde.Year, desde.Month, desde.Day, 0, 0, 0);
                            hasta = Convert.ToDateTime(tbl1.Rows[0]["FechaFin"]);
                            hasta = new DateTime(hasta.Year, hasta.Month, hasta.Day, 23, 59, 59);
                            //Validamos la fecha
                            if ((DateTime.Now >= desde) && (DateTime.Now <= hasta))
                            {
                                for (int i = 0; i <= (tbl.Rows.Count - 1); i++)
                                {
                                    if (cant == Convert.ToDecimal(tbl.Rows[i]["CANTIDAD"]))
                                    {
                                        retval = Convert.ToDecimal(tbl.Rows[i]["PRECIO"]);
                                        return retval;
                                    }
                                }
                            }
                            else
                            {
                                retval = 0;
                                return retval;
                            }
                        }
                        else
                        {
                            retval = 0;
                            return retval;
                        }
                    }
                    break;
            }


            return retval;
        }

        //Funcion para obtener el precio de la oferta según códigos y cantidad
        private decimal precioOfertaEkon(string cod, string tipoOfer, decimal cant, decimal precio)
        {
            DataTable tbl;
            decimal retval = 0;
            string sql = string.Empty;
            Int32 valor = 0;
            decimal porden = 0;

            //Buscando el Articulo y si esta en oferta la busco por fecha de inicio y fecha de fin

            sql = "select p.codigopromocion, p.codigodeArticulo,p.fechainicio, p.fechafin, p.TIPOPROMOCION,o.* " +
                  "  from PROMOCIONES p  " +
                  "  inner join OFERTASB o on o.codoferta = p.codigopromocion  " +
                  "  where p.codigodeArticulo = '" + EscaparSql(cod) + "' and " +
                  "  '" + DateTime.Now.ToString("MM-dd-yyyy") + "' <= p.fechafin and " +
                  "  p.fechainicio <= '" + DateTime.Now.ToString("MM-dd-yyyy") + "' ";
            tbl = sqlaccfb.LoadTable(sql);
            if (tbl == null)
            {
                codoferta = "";
                retval = 0;
                return retval;
            }
            else if (tbl.Rows.Count == 0)
            {
                codoferta = "";
                retval = 0;
                return retval;
            }
            else
            {
                // The tipoOfer argument is replaced by the promotion type of the first row found,
                // and only that first row is used.
                tipoOfer = tbl.Rows[0]["TIPOPROMOCION"].ToString();
                codoferta = tbl.Rows[0]["codigopromocion"].ToString();
                //Verificando el tipo de promocion
                switch (tipoOfer)
                {
                    case "3":  //promocion 3 x2 3x1000 - fecha de fin 

                        valor = Convert.ToInt32(tbl.Rows[0]["CANTIDAD"]);
                        //verificando si multiplo
                        if (cant % valor == 0)
                        {
                            retval = (Convert.ToDecimal(tbl.Rows[0]["PRECIO"]) / valor);
                        }
                        else retval = 0;
                        break;

                    case "4":   //promocion x descuento 
                        porden = Convert.ToDecimal(tbl.Rows[0]["PORDTO"]);
                        //Calculo segun el porcentaje de descuento
                        retval = precio - (porden * precio) / 100;

                        break;
                }
                // Any other type, or a quantity that is not a multiple, leaves 0, and codoferta is
                // emptied to match.
                if (retval == 0) codoferta = "";
                return retval;
            }
        }

       

        /// <summary>
        /// True only when idpagopar parses as a non-zero integer; null, DBNull, text that is not a
        /// number and 0 all give false.
        /// </summary>
        private static bool CobradaAparte(DataRow fila)
        {
            object v = fila["idpagopar"];
            if (v == null || v == DBNull.Value) return false;
            return Int32.TryParse(Convert.ToString(v), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int n) && n != 0;
        }

        /// <summary>
        /// Adds a menu with its chosen options to tblDetail, or replaces an existing one. fila −1
        /// appends at the end; any other value is the row index where the rebuilt menu goes, and
        /// grupomenu names the group to remove first. tbldet must supply iditem, Descrip, idgrupo
        /// and subopde for each option.
        /// </summary>
        private void cargar_menu(DataTable tbldet, int idmenu, string descrip, decimal precio, int fila, string grupomenu, object ivaDeLaLineaVendida = null)
        {
            string opcionadic = "";
            int n;
            string codgrupo = "";
            // The tax value is worked out once, from the sold line when one is passed or else from
            // the menu, and every line of the menu shows it.
            decimal ivaMenu = IvaMenu.DeLaLineaODelMenu(sqlaccfb, idmenu, ivaDeLaLineaVendida);
            try
            {
                switch (fila)
                {
                    case -1:
                        //los nuevos menus se agregan al final
                        n = tblDetail.Rows.Count + 1;
                        // The group code is the menu id joined as text with the new row number,
                        // e.g. menu 12 added to a sale of 4 rows gives "125"; the parent and all
                        // its options share it.
                        codgrupo = idmenu.ToString() + n;
                        //Agregando el menu padre en detail
                        DataRow row = tblDetail.NewRow();

                        row["ID"] = idmenu;
                        row["nroitem"] = tblDetail.Rows.Count + 1;
                        row["Unidad"] = "UN";
                        row["Qty"] = 1;
                        row["CantRe"] = 0;
                        row["Unidades"] = 0;
                        row["PrecioU"] = precio;
                        row["Descrip"] = descrip;
                        row["articuloscombo"] = opcionadic;
                        row["escombo"] = "0";
                        row["esmenu"] = "SI";
                        row["TipoIva"] = IvaMenu.ParaLaRejilla(ivaMenu);
                        row["Enoferta"] = "0";
                        row["Price"] = precio.ToString("#,#0.00");
                        row["Subtotal"] = precio.ToString("#,#0.00");
                        row["Tipoferta"] = "";
                        row["Respon"] = 0;
                        row["HasRespon"] = false;
                        row["NoTax"] = false;
                        row["Elim"] = 0;
                        row["grupocombo"] = codgrupo;
                        row["grupomenu"] = "";
                        row["tipolinea"] = "CME";
                        row["Qtymul"] = 1;
                        row["subopof"] = 0;
                        row["disc"] = 0;
                        row["disreason"] = "";
                        row["dispercent"] = 0;
                        row["RecFrio"] = 0;
                        row["envprep"] = "NO";

                        // The parent line carries the full menu price; the option lines that
                        // follow are priced at 0.
                        tblDetail.Rows.Add(row);
                        tblDetail.AcceptChanges();

                        //agregando las opciones del menu
                        foreach (DataRow row1 in tbldet.Rows)
                        {
                            DataRow row2 = tblDetail.NewRow();

                            row2["ID"] = row1["iditem"];
                            // Each option is numbered after the rows already present, so parent
                            // and options get consecutive item numbers.
                            row2["nroitem"] = tblDetail.Rows.Count + 1;
                            row2["Unidad"] = "UN";
                            row2["Qty"] = 1;
                            row2["CantRe"] = 0;
                            row2["Unidades"] = 0;
                            row2["PrecioU"] = 0.00;
                            row2["Descrip"] = row1["Descrip"];
                            row2["articuloscombo"] = "";
                            row2["escombo"] = "0";
                            row2["esmenu"] = "SI";
                            row2["TipoIva"] = IvaMenu.ParaLaRejilla(ivaMenu);
                            row2["Enoferta"] = "0";
                            row2["Price"] = "0.00";
                            row2["Subtotal"] = "MD"; // Mas Dinero
                            row2["Tipoferta"] = "";
                            row2["Respon"] = 0;
                            row2["HasRespon"] = false;
                            row2["NoTax"] = false;
                            row2["Elim"] = 0;
                            row2["grupocombo"] = codgrupo;
                            row2["grupomenu"] = row1["idgrupo"];
                            row2["tipolinea"] = "MD"; // Mas Dinero
                            row2["Qtymul"] = 1;
                            row2["subopof"] = row1["subopde"];
                            row2["disc"] = 0;
                            row2["disreason"] = "";
                            row2["dispercent"] = 0;
                            row2["RecFrio"] = 0;
                            row2["envprep"] = "NO";
                            tblDetail.Rows.Add(row2);
                        }

                        //Seleccionando la ultima fila del detalle
                        object last = grdDetail.Items[tblDetail.Rows.Count - 1];
                        grdDetail.SelectedItem = last;
                        grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                        grdDetail.Focus();

                        swGuardar = true;
                        CalTotal();
                        break;
                    default:
                        //eliminando los codigos del grupo de ser necesario
                        for (int i = tblDetail.Rows.Count - 1; i >= 0; i--)
                        {
                            DataRow row1 = tblDetail.Rows[i];
                            if (row1["grupocombo"].ToString() == grupomenu)
                                row1.Delete();
                        }
                        tblDetail.AcceptChanges();

                        //para renderizar el menu padre
                        n = fila;
                        // The new group code uses the row position, e.g. menu 12 rebuilt at fila 3
                        // gives "123", so it can differ from the code the group had before.
                        codgrupo = idmenu.ToString() + n;
                        DataRow rowM = tblDetail.NewRow();

                        rowM["ID"] = idmenu;
                        rowM["nroitem"] = fila;
                        rowM["Unidad"] = "UN";
                        rowM["Qty"] = 1;
                        rowM["CantRe"] = 0;
                        rowM["Unidades"] = 0;
                        rowM["PrecioU"] = precio;
                        rowM["Descrip"] = descrip;
                        rowM["articuloscombo"] = opcionadic;
                        rowM["escombo"] = "0";
                        rowM["esmenu"] = "SI";
                        rowM["TipoIva"] = IvaMenu.ParaLaRejilla(ivaMenu);
                        rowM["Enoferta"] = "0";
                        rowM["Price"] = precio.ToString("#,#0.00");
                        rowM["Subtotal"] = precio.ToString("#,#0.00");
                        rowM["Tipoferta"] = "";
                        rowM["Respon"] = 0;
                        rowM["HasRespon"] = false;
                        rowM["NoTax"] = false;
                        rowM["Elim"] = 0;
                        rowM["grupocombo"] = codgrupo;
                        rowM["grupomenu"] = codgrupo;
                        rowM["tipolinea"] = "CME";
                        rowM["Qtymul"] = 1;
                        rowM["subopof"] = 0;
                        rowM["disc"] = 0;
                        rowM["disreason"] = "";
                        rowM["dispercent"] = 0;
                        rowM["RecFrio"] = 0;
                        rowM["envprep"] = "NO";

                        // The parent goes back in at fila, so the menu takes the position of the
                        // lines removed, assuming they started at that index.
                        tblDetail.Rows.InsertAt(rowM, fila);
                        tblDetail.AcceptChanges();

                        //recorriendo las opciones del menu
                        foreach (DataRow row1 in tbldet.Rows)
                        {
                            // Each option is inserted right after the previous one, keeping the
                            // options in tbldet order below the parent.
                            fila++;
                            //busco el valor de enviar a preparacion de la opcion
                            DataRow[] rowsAnt = tblMenuAntes.Select("ID=" + row1["iditem"]);

                            DataRow rowD = tblDetail.NewRow();

                            rowD["ID"] = row1["iditem"];
                            rowD["nroitem"] = fila;
                            rowD["Unidad"] = "UN";
                            rowD["Qty"] = 1;
                            rowD["CantRe"] = 0;
                            rowD["Unidades"] = 0;
                            rowD["PrecioU"] = 0.00;
                            rowD["Descrip"] = row1["Descrip"];
                            rowD["articuloscombo"] = "";
                            rowD["escombo"] = "0";
                            rowD["esmenu"] = "SI";
                            rowD["TipoIva"] = IvaMenu.ParaLaRejilla(ivaMenu);
                            rowD["Enoferta"] = "0";
                            rowD["Price"] = "0.00";
                            rowD["Subtotal"] = "MD"; // Mas Dinero
                            rowD["Tipoferta"] = "";
                            rowD["Respon"] = 0;
                            rowD["HasRespon"] = false;
                            rowD["NoTax"] = false;
                            rowD["Elim"] = 0;
                            rowD["grupocombo"] = codgrupo;
                            rowD["grupomenu"] = row1["idgrupo"];
                            rowD["tipolinea"] = "MD"; // Mas Dinero
                            rowD["Qtymul"] = 1;
                            rowD["subopof"] = row1["subopde"];
                            rowD["disc"] = 0;
                            rowD["disreason"] = "";
                            rowD["dispercent"] = 0;
                            rowD["RecFrio"] = 0;
                            if (rowsAnt.Length != 0)
                            {
                                rowD["envprep"] = rowsAnt[0]["envprep"];
                            }
                            else
                                rowD["envprep"] = "NO";

                            tblDetail.Rows.InsertAt(rowD, fila);
                        }
                        tblDetail.AcceptChanges();

                        //tengo que renumerar los renglones
                        for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                        {
                            tblDetail.Rows[i]["nroitem"] = i + 1;
                        }
                        tblDetail.AcceptChanges();

                        //guardando la fila de seleccion
                        if (fila > grdDetail.Items.Count - 1) fila = grdDetail.Items.Count - 1;
                        if (fila >= 0)
                        {
                            object focus = grdDetail.Items[fila];
                            grdDetail.SelectedItem = focus;
                            grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                            grdDetail.Focus();
                        }

                        swGuardar = true;
                        CalTotal();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the menu is shown as a warning, and rows already
                // added or deleted stay as they are.
                MessageBox.Show("Error: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
