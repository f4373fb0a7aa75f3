/*
 * A WPF point-of-sale window. The constructor builds an in-memory ticket detail table, binds it to
 * the grid and loads the category list. A background thread blinks a label once a second and can
 * close the window once the ERROR_SYNC table is empty. A serial-port handler writes scale weights
 * into one ticket row and recalculates totals. Price helpers look up offer and promotion tables to
 * get tiered, lot or percentage prices, but only while the promotion's date range includes today.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using FastReport;

using Newtonsoft.Json;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOSNuevo.xaml
    /// </summary>
    public partial class WinPOSNuevo : Window
    {

        public event EventManager EvMinimizar;
        /// <summary>
        /// Serial port for the scale, read in PuertoBascula_DataReceived, which takes the first
        /// seven characters of each reading as the weight.
        /// </summary>
        private SerialPort PuertoBascula;
        /// <summary>
        /// Set by precioOfertaEkon to the promotion code that produced a price, and set to empty
        /// whenever no offer price results.
        /// </summary>
        private string codoferta = "";
        public string RawData = "0";
        public string CCEpx = string.Empty;
        public string CardNumber = "0";
        SQLClassFB sqlaccfb;
        SQLClassMysql sqlaccMy;
        DataTable tblDetail;
        DataTable tblMenus;
        DataTable tblMenuAntes;
        Report Report1;
        public int ordertype, OpSave, Acredito;
        public string ResponID, tranId, DesOption;
        public int ID, CUSTID, TABLEID, TABLENEW, GCNumber;
        public string CustName, CustPhone, DiscReason, NombEmpleado, tipoCliente;
        private decimal DiscLoyalty = 0;
        bool PromCupon, promCli, porValor;
        decimal MontoTicket, ValorCupon;
        public decimal DeliveryCharge, AmountAuth;
        decimal Discount, Tip, BeforeTotal, GiftAmount;
        int opselitem = 1;
        /// <summary>
        /// Index of the tblDetail row that receives the scale weight; the handler writes only when
        /// it is zero or more.
        /// </summary>
        int filaPeso = 0, nrogrupo;
        /// <summary>
        /// While true, incoming scale data is ignored, so only one weight is stored per reading
        /// cycle.
        /// </summary>
        bool swPesoLeido = false;
        DataTable tblFamilias, tblFamArti, tblMesas;
        public string TipoSelec { get; set; }
        int posibtn = 0, posiback;
        DataTable tblBillMone;
        bool swTicket = false, swAparcar = false, swGuardar = false;
        /// <summary>
        /// Last weight written to the ticket; a repeated identical reading is skipped, and an
        /// unparseable reading resets it to 0.
        /// </summary>
        decimal pesoanterior = 0;

        private Thread trEtiquetas;
        /// <summary>
        /// Volatile so the background label loop sees the value set by the Closed handler on the UI
        /// thread.
        /// </summary>
        private volatile bool _pararEtiquetas;

        /// <summary>
        /// Captured in the constructor so the background thread can post UI work to the thread that
        /// created the window.
        /// </summary>
        private System.Threading.SynchronizationContext SyncContext = null;

        DataTable tblEtReprin;

        private Thread trsync;

        private decimal _yaCobrado;

        bool swrecargoFrio { get; set; }

        public WinPOSNuevo()
        {
            InitializeComponent();

            // The ticket number box and its label are shown only when
            // ParametersClass.TerminarPreventa is set.
            if (!ParametersClass.TerminarPreventa)
            {
                txtticket.Visibility = Visibility.Collapsed;
                lblticket.Visibility = Visibility.Collapsed;
            }

            // Background thread so it does not keep the process alive after the window is gone.
            trEtiquetas = new Thread(AlertaEtiqueta);
            trEtiquetas.IsBackground = true;

            // Setting the flag ends the blink loop at its next check, which comes at most one
            // second later because of the sleep.
            this.Closed += (s, e) => _pararEtiquetas = true;

            // Must run on the UI thread; AlertaEtiqueta posts every UI change through this
            // context.
            SyncContext = System.Threading.SynchronizationContext.Current;

            sqlaccfb = new SQLClassFB();
            sqlaccMy = new SQLClassMysql();

            DiscReason = "NONE";
            Report1 = new Report();
            PromCupon = false;
            TABLENEW = 0;

            #region cargar las categorías            

            // The offers page goes into _oferFrame and uses the same ShowOptions and SelectItem
            // handlers as the category pages.
            PofertasNuevo p1 = new PofertasNuevo();
            p1.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            p1.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            p1.idcate = -10;
            _oferFrame.NavigationService.Navigate(p1);
            #region tbl datatable de tickets  
            // Holds banknote and coin counts with their amounts.
            tblBillMone = new DataTable();
            tblBillMone.Columns.Add("Cant", typeof(Int16));
            tblBillMone.Columns.Add("Monto", typeof(decimal));
            // Ticket lines; the trailing numeric comments give column positions, so adding or
            // reordering columns moves those positions.
            tblDetail = new DataTable();
            tblDetail.Columns.Clear();
            tblDetail.Columns.Add("ID");
            tblDetail.Columns.Add("Qty", typeof(decimal));//1 cantidad
            tblDetail.Columns.Add("CantRe", typeof(decimal));//2 cantidad Real
            tblDetail.Columns.Add("Unidades", typeof(int));
            tblDetail.Columns.Add("Unidad");
            tblDetail.Columns.Add("nroitem", typeof(int));//5
            tblDetail.Columns.Add("pagado");//6
            var pagoparcolumn = tblDetail.Columns.Add("idpagopar", typeof(int));
            // A default of 0 means a new line counts as not paid separately (see CobradaAparte).
            pagoparcolumn.DefaultValue = 0;
            tblDetail.Columns.Add("Descrip");
            // Subtotal is a string column even though the scale handler stores a rounded decimal
            // in it.
            tblDetail.Columns.Add("Subtotal", typeof(string));
            tblDetail.Columns.Add("TipoIva");
            tblDetail.Columns.Add("Price", typeof(decimal));//11
            tblDetail.Columns.Add("PrecioU", typeof(decimal));
            tblDetail.Columns.Add("Enoferta");
            tblDetail.Columns.Add("Tipoferta");
            tblDetail.Columns.Add("Respon");
            tblDetail.Columns.Add("NameRespon");
            tblDetail.Columns.Add("HasRespon", Type.GetType("System.Boolean"));
            tblDetail.Columns.Add("Qtymul");
            tblDetail.Columns.Add("subopof");
            tblDetail.Columns.Add("disc");
            tblDetail.Columns.Add("disreason");
            tblDetail.Columns.Add("dispercent");
            tblDetail.Columns.Add("NoTax", Type.GetType("System.Boolean"));
            tblDetail.Columns.Add("RecFrio", typeof(int));
            tblDetail.Columns.Add("escombo");
            tblDetail.Columns.Add("esmenu");
            tblDetail.Columns.Add("tipolinea");
            tblDetail.Columns.Add("articuloscombo");
            tblDetail.Columns.Add("Elim");
            tblDetail.Columns.Add("grupocombo");
            tblDetail.Columns.Add("grupomenu");
            tblDetail.Columns.Add("oferta");
            tblDetail.Columns.Add("envprep");
            tblDetail.Columns.Add("qtyenviada", typeof(decimal));//34           
            tblDetail.Columns.Add("descenviada");//35             
            // Binding to DefaultView makes row changes, including scale updates, show in the grid
            // immediately.
            grdDetail.ItemsSource = tblDetail.DefaultView;
            #endregion datatable de tickets

            #region datatable de menues
            // One row per item chosen inside a menu, keyed by menu, group and item.
            tblMenus = new DataTable();            
            tblMenus.Columns.Add("nrofila", typeof(Int16));
            tblMenus.Columns.Add("idmenu");
            tblMenus.Columns.Add("idgrupo");
            tblMenus.Columns.Add("iditem");
            tblMenus.Columns.Add("subopde");
            tblMenus.Columns.Add("descrip");
            tblMenus.Columns.Add("cant", typeof(Int16));
            #endregion datatable de menues

            LoadCategories();

            #endregion cargar las categorías

            posibtn = 0;
            txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
            ResponID = ParametersClass.UserID;
            swrecargoFrio = false;
        }       

        /// <summary>
        /// Each pass posts one callback and sleeps one second; Post does not wait, so the loop runs
        /// independently of the UI.
        /// </summary>
        void AlertaEtiqueta()
        {
            DataTable tbl;
            try
            {
                while (!_pararEtiquetas)
                {
                    SyncContext.Post(s =>
                    {
                        // Flipping between Visible and Hidden each second makes lblEtiqueta blink.
                        if (lblEtiqueta.Visibility == Visibility.Visible) lblEtiqueta.Visibility = Visibility.Hidden;
                        else lblEtiqueta.Visibility = Visibility.Visible;

                        // When swApagar is set, the window closes itself once ERROR_SYNC has no
                        // rows left.
                        if (ParametersClass.swApagar)
                        {                           
                            // This query runs inside the posted callback, so it executes on the UI
                            // thread every second while swApagar is set.
                            tbl = sqlaccfb.LoadTable("Select * from ERROR_SYNC Order by fecha Asc");
                            if (tbl.Rows.Count == 0) lblEtiqueta.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(this.Close));
                        }

                        
                    }, null);

                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                trEtiquetas.Abort();
            }

        }

        /// <summary>
        /// Runs on the serial port's own thread; the 200 ms sleep gives the rest of the frame time
        /// to reach the buffer before ReadExisting.
        /// </summary>
        private void PuertoBascula_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (swPesoLeido) return;

            Thread.Sleep(200);
            string kk = PuertoBascula.ReadExisting();

            // A reading shorter than seven characters is dropped without touching pesoanterior.
            if (kk.Length < 7) return;

            string lecturaPeso = kk.Substring(0, 7);                   
            // A comma decimal is turned into a dot so invariant parsing works; for example
            // "001,250 kg" becomes "001.250", which is 1.250.
            lecturaPeso = lecturaPeso.Replace(",", ".");

            decimal r;
            bool canConvert = Decimal.TryParse(lecturaPeso, NumberStyles.Number, CultureInfo.InvariantCulture, out r);
            if (canConvert && filaPeso >= 0)
            {
                r = Convert.ToDecimal(lecturaPeso, CultureInfo.InvariantCulture);
                if (r == pesoanterior) return;
                pesoanterior = r;
                // The ticket table is bound to the grid, so the row update is marshalled to the UI
                // dispatcher.
                Application.Current.Dispatcher.Invoke(new Action(() => 
                {
                    tblDetail.Rows[filaPeso]["Qty"] = r;
                    // Example: weight 1.250 at PrecioU 3.99 gives 4.9875, which is rounded to
                    // 4.99.
                    tblDetail.Rows[filaPeso]["Subtotal"] = Math.Round(r * Convert.ToDecimal(tblDetail.Rows[filaPeso]["PrecioU"]), 2);
                    // AcceptChanges comes before CalTotal so the new Qty and Subtotal are in place
                    // when totals are recalculated.
                    tblDetail.AcceptChanges();
                    CalTotal();
                }));
                swPesoLeido = true;
            }
            else pesoanterior = 0;
        }

        private void btnMas_Click(object sender, RoutedEventArgs e)
        {
            sheetMas.Visibility = sheetMas.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CerrarMas_Click(object sender, RoutedEventArgs e)
        {
            sheetMas.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With lines on an open ticket, the user is asked about saving only if swGuardar is set;
        /// otherwise a ticket with lines closes without changing any table's occupancy.
        /// </summary>
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count != 0 && btnFinish.IsEnabled)
            {
                if (swGuardar)
                {
                    if (WdialogmessageNuevo.Confirmar("¿Desea guardar los cambios?", null, this, TipoMensaje.Pregunta))
                        btnFinishFb_Click(sender, e);
                    else
                        switch (OpSave)
                        {
                            case 1:
                                if (TABLEID != 0) sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLEID + "; ");
                                break;
                            case 2:
                                if (TABLENEW != 0) sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLENEW + "; ");
                                break;
                        }
                }

                if (OpSave == 2) Close();
            }
            else
            {                
                // An empty ticket, or one whose finish button is disabled, frees the table in
                // TABLEID.
                if (TABLEID != 0) sqlaccfb.ExeSql("Update MESAS set OCUPADA=0 where ID=" + TABLEID);                
            }

            Close();
        }

        private void btncustomername_Click(object sender, RoutedEventArgs e)
        {            
        }
        /* MENÚS DE CATEGORÍAS */
        #region cargar las categorías
        private void LoadCategories()
        {
            string sql = "";

            try
            {
                DockPanel wp = new DockPanel();
                DockPanel.SetDock(wp, Dock.Left);
                #region Buscar habilitado    
                // This query text is replaced by the next assignment before any call uses it.
                sql = "select  f.Codigodefamilia GROUP_ID, f.Descripcion GROUP_NAME "
                        + "from FAMILIASDEARTICULOS f  "
                        + "inner join ARTICULOS a on a.familia = f.codigodefamilia  "
                        + "INNER JOIN TARIFAS t on t.CODIGODEARTICULO = a.CODIGODEARTICULO "
                        + "where a.familia <> '0' and a.ocultarentpv = 0 and a.obsoleto = 0 " 
                        + " and t.Tarifa = '1' and t.Precio > 0 "
                        + " and a.CODIGODEARTICULO not in (select CB.CODIGODEARTICULO from CODIGOSDEBARRAS cb where cb.CODIGOBARRAS<> cb.CODIGODEARTICULO) "
                        + "GROUP BY f.Codigodefamilia , f.Descripcion "
                        + "HAVING COUNT(a.CODIGODEARTICULO) > 0 "
                        + "order by  f.Descripcion ";
                #endregion

                // Union of two kinds of family: GEN families that have active articles and MEN
                // families that have active menus, both ordered by POSICION (column 3).
                sql = "Select CODIGO GROUP_ID,DESCRIPCION GROUP_NAME, POSICION, TIPO " +
                " from FAMILIASDEARTICULOS "+
                "   WHERe OCULTARENVENTAS = 0 and TIPO = 'GEN' and" +
                "         codigo <> 0 and" +
                "         codigo IN(" +
                "                          select a.Familia" +
                "                     from ARTICULOS a" +
                "                     where a.ACTIVO = 1" +
                "                     GROUP BY a.Familia" +
                "                     HAVING COUNT(a.codigo) > 0)"+
                "  union" +
                "   Select CODIGO GROUP_ID,DESCRIPCION GROUP_NAME, POSICION, TIPO   "+
                " from FAMILIASDEARTICULOS  "+
                "  WHERe OCULTARENVENTAS = 0 and TIPO = 'MEN' and"+
                "         codigo <> 0 and"+
                "         codigo IN(" +
                "                          select m.FAMILIA" +
                "                     from MENU m" +
                "                     where m.ACTIVO = 1" +
                "                     GROUP BY m.Familia" +
                "                     HAVING COUNT(m.ID) > 0 )"+
                "   order by 3";
                tblFamilias = sqlaccfb.LoadTable(sql);
                // On success the method returns here, so the barcode box is focused only after an
                // error message.
                return;
            }
            catch (Exception e)
            {
                WdialogmessageNuevo.Aviso("Categorías: " + e.Message, "Error", TipoMensaje.Error, this, "Entendido");
            }
            txtbarcode.Focus();
        }

        /// <summary>
        /// Ignored while btnFinish is disabled. The button Tag must be "id,name", because fa[1]
        /// needs a comma.
        /// </summary>
        private void btncateMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled) return;

            opselitem = 1;

            Button lvi = (Button)sender;

            Pcategoryitems p1 = new Pcategoryitems();
            p1.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            p1.SelectItem += new DialogEventHandler(pcategory_SelectItem);

            string[] fa = lvi.Tag.ToString().Split(',');
            string idcate = fa[0];
            p1.idcate = fa[0];
            p1.namecate = fa[1];
            p1.tipo = "MEN";
            TipoSelec = "MENU";            
            // Menu families open the category page with tipo "MEN" and set TipoSelec to "MENU",
            // unlike btncate_Click, which uses "GEN" and "ITEM".
            _mainFrame.NavigationService.Navigate(p1);
            txtbarcode.Focus();
        }

        private void btncate_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled) return;

            opselitem = 1;

            Button lvi = (Button)sender;

            Pcategoryitems p1 = new Pcategoryitems();
            p1.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            p1.SelectItem += new DialogEventHandler(pcategory_SelectItem);

            string[] fa = lvi.Tag.ToString().Split(',');
            string idcate = fa[0];
            p1.idcate = fa[0];
            p1.namecate = fa[1];
            p1.tipo = "GEN";
            TipoSelec = "ITEM";
            _mainFrame.NavigationService.Navigate(p1);
            txtbarcode.Focus();
        }

        /// <summary>
        /// Returns 0 when no offer price applies: an unknown type, no matching tier or lot, or an
        /// inactive, missing or out-of-date promotion.
        /// </summary>
        private decimal precioOferta(string cod, string tipoOfer, decimal cant)
        {
            DataTable tblof, tblO;
            decimal precio = 0;
            int qtyfin = 10000;
            DateTime ofinicio;
            DateTime offin;
            string _sql = string.Empty;
            string codSql = (cod ?? "").Replace("'", "''");

            switch (tipoOfer)
            {
                case "AP":
                    _sql = "select o.* from OFERTASA o where TRIM(CODARTICULO)='" + codSql + "' ORDER BY  INICIO asc";
                    tblof = sqlaccfb.LoadTable(_sql);
                    // AP offers are step tiers ordered by INICIO; each FIN is set in memory to the
                    // next INICIO minus one, and the last tier gets 10000. For example, INICIO 1,
                    // 5, 10 gives FIN 4, 9, 10000.
                    if (tblof.Rows.Count == 1) tblof.Rows[0]["FIN"] = qtyfin;
                    else for (int i = 0; i <= tblof.Rows.Count - 1; i++)
                        {
                            if (i + 1 == tblof.Rows.Count) qtyfin = 10000;
                            else qtyfin = Convert.ToInt32(tblof.Rows[i + 1]["INICIO"]) - 1;
                            tblof.Rows[i]["FIN"] = qtyfin;
                        }
                    break; // paso a paso
                case "BP":
                    tblof = sqlaccfb.LoadTable("select  * from OFERTASB where CODARTICULO='" + codSql + "'");
                    break; // lote  
                default:
                    return precio;
            }

            if (tblof.Rows.Count > 0)
            {
                // Only the first offer row's CODOFERTA is checked for an active promotion, and
                // that check covers every row.
                _sql = "Select *  from Promociones where Activa=1 and CODIGOPROMOCION='" + tblof.Rows[0]["CODOFERTA"].ToString().Trim().Replace("'", "''") + "'";
                tblO = sqlaccfb.LoadTable(_sql);
                if (tblO.Rows.Count > 0)
                {
                    ofinicio = (Convert.ToDateTime(tblO.Rows[0]["FechaInicio"]));
                    // The range covers whole days, from 00:00:00 on the start date to 23:59:59 on
                    // the end date.
                    ofinicio = new DateTime(ofinicio.Year, ofinicio.Month, ofinicio.Day, 0, 0, 0);
                    offin = Convert.ToDateTime(tblO.Rows[0]["FechaFin"]);
                    offin = new DateTime(offin.Year, offin.Month, offin.Day, 23, 59, 59);
                    if (!(DateTime.Now >= ofinicio && DateTime.Now <= offin)) return 0;

                }
                else
                {
                    return 0;
                }
            }

            // Lot offers need an exact quantity match: a lot of 3 does not price a quantity of 4.
            if (tipoOfer == "BP")
            {
                for (int i = 0; i <= tblof.Rows.Count - 1; i++)
                {
                    if (cant == Convert.ToDecimal(tblof.Rows[i]["CANTIDAD"]))
                    {
                        precio = Convert.ToDecimal(tblof.Rows[i]["PRECIO"]);
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i <= tblof.Rows.Count - 1; i++)
                {
                    // Both bounds are inclusive, so with the tiers above, a quantity of 5 uses the
                    // second tier's price.
                    if (cant >= Convert.ToDecimal(tblof.Rows[i]["INICIO"]) && cant <= Convert.ToDecimal(tblof.Rows[i]["FIN"]))
                    {
                        precio = Convert.ToDecimal(tblof.Rows[i]["PRECIO"]);
                        break;
                    }
                }
            }
            return precio;
        }

        private decimal precioOfertaEkon(string cod, string tipoOfer, decimal cant, decimal precio)
        {
            DataTable tblof;
            decimal _precioOferta = 0;
            string sql = string.Empty;
            int cantPromo = 0;
            decimal porDesc = 0;

            // Today's date is written into the SQL as an MM-dd-yyyy literal and compared with the
            // promotion's start and end dates.
            sql = "select p.codigopromocion, p.codigodeArticulo,p.fechainicio, p.fechafin, p.TIPOPROMOCION,o.* " +
                  "  from PROMOCIONES p" +
                  "  inner join OFERTASB o on o.codoferta = p.codigopromocion" +
                  "  where p.codigodeArticulo = '" + (cod ?? "").Replace("'", "''") + "' and " +
                  " '" + System.DateTime.Now.ToString("MM-dd-yyyy") + "' >= p.fechainicio and " +
                  " '" + System.DateTime.Now.ToString("MM-dd-yyyy") + "' <= p.fechafin ";

            tblof = sqlaccfb.LoadTable(sql);
            if (tblof == null)
            {
                codoferta = "";
                return 0;
            }
            else
            {
                if (tblof.Rows.Count == 0) {
                    codoferta = "";
                    return 0;
                }
                else
                {
                    // Only the first matching row is used, and its TIPOPROMOCION replaces the
                    // tipoOfer argument.
                    tipoOfer = tblof.Rows[0]["TIPOPROMOCION"].ToString();
                    codoferta = tblof.Rows[0]["codigopromocion"].ToString();
                    switch (tipoOfer)
                    {
                        case "3": //NxP
                            cantPromo = Convert.ToInt32(tblof.Rows[0]["CANTIDAD"]);
                            // N-for-price: the unit price is PRECIO divided by CANTIDAD, but only
                            // for an exact multiple. For example, CANTIDAD 3 and PRECIO 10 give
                            // 3.3333 at a quantity of 6 and 0 at a quantity of 4.
                            if ( cant % cantPromo == 0 )
                            {
                                _precioOferta = Convert.ToDecimal(tblof.Rows[0]["PRECIO"]) / cantPromo;
                            }
                            break;                        
                        case "4": //X%dto
                            porDesc = Convert.ToDecimal(tblof.Rows[0]["PORDTO"]);                            
                            // Percentage off: at precio 20 and PORDTO 15 the result is 20 - 3 =
                            // 17.
                            _precioOferta = precio - ((porDesc * precio)/100);
                            break;
                    }
                    // This keeps codoferta non-empty only when a nonzero offer price is returned.
                    if (_precioOferta == 0) codoferta = "";

                    return _precioOferta;
                }
            }            
        }
        #endregion cargar las categorías

        /// <summary>
        /// True only when idpagopar holds a nonzero integer, such as "7"; null, DBNull, non-numeric
        /// text and 0 all give false.
        /// </summary>
        private static bool CobradaAparte(DataRow fila)
        {
            var v = fila["idpagopar"];
            if (v == null || v == DBNull.Value) return false;
            int k;
            return int.TryParse(Convert.ToString(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out k) && k != 0;
        }
    }
}
