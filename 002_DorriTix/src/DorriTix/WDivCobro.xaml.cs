/*
 * Runs a window that splits an order's unpaid lines so part of the bill can be paid on its own. On
 * load, ShowOrder reads the order's unpaid lines into tblDetail. The move buttons shift rows
 * between tblDetail and tblDetParcial, keeping menu groups together, and recompute both totals.
 * Paying opens Wpay for the total of the partial table. When that payment goes through,
 * ActualizarDet marks those lines paid, seals and prints a receipt, and closes the window once
 * nothing is left. Window_Closing turns the payments made and the remaining rows into the swcancel
 * flag that the caller reads.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Data;
using System.Windows.Documents;
using System.Linq;
using System.Windows.Media;
using FastReport;
using System.IO;


namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WDivCobro.xaml
    /// </summary>
    public partial class WDivCobro : Window
    {
        /// <summary>
        /// Database helper used for every query, batch update and receipt seal in this window.
        /// </summary>
        SQLClassFB sqlacc;
        /// <summary>
        /// tblDetail holds the order lines still unpaid and not yet chosen; tblDetParcial holds the
        /// lines chosen for the payment now being taken. Both tables have the same columns, so a
        /// row's ItemArray can be copied from one to the other.
        /// </summary>
        DataTable tblDetail, tblDetParcial;
        /// <summary>
        /// Set only by CalTotalParcial, and handed to Wpay as the amount to pay, so it must be
        /// recomputed after every change to tblDetParcial.
        /// </summary>
        double totalParcial;
        /// <summary>
        /// Must be set before the window loads, because ShowOrder, the payment header lookup and
        /// the paid-line updates all filter by this order number.
        /// </summary>
        public int IDOrden { get; set; }
        public bool swcancel { get; set; }
        /// <summary>
        /// Becomes true after the first payment that is not cancelled; Window_Closing uses it to
        /// decide swcancel.
        /// </summary>
        private bool swPagosHechos;
        /// <summary>
        /// Created here and replaced with a fresh instance before each receipt is loaded in
        /// ActualizarDet.
        /// </summary>
        FastReport.Report Report1;
        public WDivCobro()
        {
            InitializeComponent();
            sqlacc = new SQLClassFB();
            swcancel = false;
            // Create report instance
            Report1 = new FastReport.Report();
            tblDetParcial = new DataTable();
            tblDetail = new DataTable();
            tblDetail.Columns.Clear(); tblDetail.Columns.Add("ID"); 
            tblDetail.Columns.Add("Qty",typeof(decimal)); 
            tblDetail.Columns.Add("CantRe",typeof(decimal));
            tblDetail.Columns.Add("Unidades",typeof(int));
            tblDetail.Columns.Add("Unidad"); 
            tblDetail.Columns.Add("nroitem",typeof(int)); 
            tblDetail.Columns.Add("Descrip"); tblDetail.Columns.Add("Subtotal");
            tblDetail.Columns.Add("TipoIva"); tblDetail.Columns.Add("Price",typeof(decimal)); 
            tblDetail.Columns.Add("PrecioU",typeof(decimal));
            tblDetail.Columns.Add("Enoferta"); tblDetail.Columns.Add("Tipoferta"); 
            tblDetail.Columns.Add("Respon");tblDetail.Columns.Add("NameRespon");
            tblDetail.Columns.Add("HasRespon",System.Type.GetType("System.Boolean"));
            tblDetail.Columns.Add("Qtymul");
            tblDetail.Columns.Add("subopof");tblDetail.Columns.Add("disc"); tblDetail.Columns.Add("disreason"); 
            tblDetail.Columns.Add("dispercent");
            tblDetail.Columns.Add("NoTax",System.Type.GetType("System.Boolean"));
            tblDetail.Columns.Add("RecFrio",typeof(int)); tblDetail.Columns.Add("escombo");
            tblDetail.Columns.Add("esmenu");tblDetail.Columns.Add("tipolinea");tblDetail.Columns.Add("articuloscombo");
            tblDetail.Columns.Add("Elim");tblDetail.Columns.Add("grupocombo");tblDetail.Columns.Add("grupomenu");
            tblDetail.Columns.Add("oferta");tblDetail.Columns.Add("envprep");
            // Copy is taken while tblDetail still has no rows, so tblDetParcial starts empty with
            // an identical schema.
            tblDetParcial = tblDetail.Copy();
            // Each grid is bound to its table's DefaultView, so rows deleted from a table leave
            // the grid and its selection.
            grdDetail.ItemsSource = tblDetail.DefaultView;
            grdDetParcial.ItemsSource = tblDetParcial.DefaultView;
            swPagosHechos = false;
        }

        private void btnvolver_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void grdDetail_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {

        }

        
        private void grdDetail_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void grdDetail_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void grdDetail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            

        }
        /// <summary>
        /// Totals the lines chosen for this payment, stores the result in totalParcial and shows it
        /// rounded to two decimals with a euro sign.
        /// </summary>
        private void CalTotalParcial()
        {
           
            int j;
            double stot = 0;
            double stot1 = 0;
            double totalitbis3 = 0;
            double totaldisc = 0;
            double totaladddisc = 0;
            double totalrecar = 0;
            double total = 0;

            for (j = 0; j <= tblDetParcial.Rows.Count - 1; j++)
            {
                // A row whose Subtotal is not numeric is skipped entirely, including its tax and
                // its discount. ShowOrder writes "MD" into Subtotal for lines of type MD, so those
                // lines add nothing to the total.
                if (!double.TryParse(tblDetParcial.Rows[j]["Subtotal"].ToString(), out total))
                    continue;

                // Takes the tax share out of an amount that already includes tax, at 21%, 4% or
                // 10% for TipoIva 3, 1 or 2. For example, 12.10 at 21% gives 12.10 * 0.21 / 1.21 =
                // 2.10.
                switch (tblDetParcial.Rows[j]["TipoIva"].ToString())
                {
                    case "3":
                        stot1 = Convert.ToDouble(tblDetParcial.Rows[j]["Subtotal"]) * 0.21 / 1.21;
                        totalitbis3 = totalitbis3 + stot1;
                        break;
                    case "1":
                        stot1 = Convert.ToDouble(tblDetParcial.Rows[j]["Subtotal"]) * 0.04 / 1.04;
                        totalitbis3 = totalitbis3 + stot1;
                        break;
                    case "2":
                        stot1 = Convert.ToDouble(tblDetParcial.Rows[j]["Subtotal"]) * 0.1 / 1.1;
                        totalitbis3 = totalitbis3 + stot1;
                        break;
                }
                // The "price" lookup finds the "Price" column, because DataRow lookup by name
                // falls back to a match that ignores case.
                stot = stot + Convert.ToDouble(tblDetParcial.Rows[j]["price"]) * Convert.ToDouble(tblDetParcial.Rows[j]["Qty"]);
                totaldisc = totaldisc + Convert.ToDouble(tblDetParcial.Rows[j]["Subtotal"]);
                totalrecar = totalrecar + Convert.ToDouble(tblDetParcial.Rows[j]["disc"]);
            }
           
            // totalrecar is added and then subtracted, and totaladddisc stays zero, so the result
            // is just the sum of the numeric Subtotal values. For example, Subtotals of 12.50, MD
            // and 7.30 give 19.80, shown as "19.80€".
            var valtotal = totaldisc + totalrecar - totalrecar
                                - totaladddisc;
            totalParcial = valtotal;
            lbltotalPar.Text = Math.Round(valtotal, 2).ToString("#0.00€");
        }

        /// <summary>
        /// Runs the same calculation as CalTotalParcial over the remaining lines, but only updates
        /// lbltotal and stores nothing.
        /// </summary>
        private void CalTotal()
        {
            int j;
            double stot = 0;
            double stot1 = 0;
            double totalitbis3 = 0;
            double totaldisc = 0;
            double totaladddisc = 0;
            double totalrecar = 0;

            double total = 0;

            for (j = 0; j <= tblDetail.Rows.Count - 1; j++)
            {
              
                if (!double.TryParse(tblDetail.Rows[j]["Subtotal"].ToString(), out total))
                    continue;

                switch (tblDetail.Rows[j]["TipoIva"].ToString())
                {
                    case "3":
                        stot1 = Convert.ToDouble(tblDetail.Rows[j]["Subtotal"]) * 0.21 / 1.21;
                        totalitbis3 = totalitbis3 + stot1;
                        break;
                    case "1":
                        stot1 = Convert.ToDouble(tblDetail.Rows[j]["Subtotal"]) * 0.04 / 1.04;
                        totalitbis3 = totalitbis3 + stot1;
                        break;
                    case "2":
                        stot1 = Convert.ToDouble(tblDetail.Rows[j]["Subtotal"]) * 0.10 / 1.1;
                        totalitbis3 = totalitbis3 + stot1;
                        break;
                }

                stot = stot + Convert.ToDouble(tblDetail.Rows[j]["price"]) * Convert.ToDouble(tblDetail.Rows[j]["Qty"]);
                totaldisc = totaldisc + Convert.ToDouble(tblDetail.Rows[j]["Subtotal"]);
                totalrecar = totalrecar + Convert.ToDouble(tblDetail.Rows[j]["disc"]);
            }

            var _val = totaldisc + totalrecar - totalrecar - totaladddisc;
            lbltotal.Text = Math.Round(_val, 2).ToString("#0.00€");
        }
        /// <summary>
        /// Loads the order's unpaid lines, with article data, into tblDetail. An incoming item that
        /// already has a row in tblDetail adds its quantity to that row instead of creating a new
        /// one. Ends by refreshing the total; a failure is shown in a message box instead of being
        /// thrown.
        /// </summary>
        private void ShowOrder()
        {
            decimal _qty = 0;
            DataTable dt2 = new DataTable();
            var quetax = string.Empty;
            DataRow[] dr;
            Decimal _recgoFriodb = 0;
            // Built here but not run by this method.
            string sqlh = "Select Oh.*,cus.ADDRESS,l.DESCRIP,l.L_VALUE,l.RESET_POINTS_ON " +
                ", m.DESCRIPCION MESA ,z.AREA_NAME ZONA " +
            " from VENTA_CABECERA Oh " +
                " LEFT Join CLIENTES cus on Oh.CUSTOMER_ID=cus.CUSTOMER_ID LEFT Join LOYALTY_TYPES l on l.ID=cus.LOYALTY_TYPE" +
                " LEFT Join mesas m on m.ID=oh.TABLE_ID  LEFT Join AREA_MESAS z on z.ID =m.AREA_ID "+
                " WHERE oh.ORDER_NO=" + IDOrden.ToString();

            try
            {
                // The constant column filtrar starts at 0 on every line and later marks the lines
                // that were merged into existing rows. Sorting by NUMBEROFITEM keeps the lines in
                // order on the grid.
                dt2 = sqlacc.LoadTable("Select od.*,a.TIPOIVA,a.ENOFERTA ,A.TIPOPROMOCION," +
                   "a.ES_COMBO,a.UNIDADDEMEDIDA,0 filtrar from VENTA_DETALLE od " +
                   " left join ARTICULOS a on a.CODIGO=od.ITEM_ID " +
                    " WHERE PAID=0 and " +
                   " CAB_ID=" + IDOrden.ToString() + " order by od.NUMBEROFITEM asc ");
                // First pass: flags each loaded line whose ITEM_ID already appears as an ID in
                // tblDetail.
                for (int i = 0; i <= dt2.Rows.Count - 1; i++)
                {
                    dr = tblDetail.Select("ID='" + dt2.Rows[i]["ITEM_ID"].ToString() + "'");
                    if (dr.Length > 0)
                    {
                        dt2.Rows[i]["filtrar"] = 1;
                    }
                }
                dt2.AcceptChanges();
                // Second pass: adds the quantity of the first matching loaded line to the existing
                // row. If two loaded lines share an item, only the first one's Qty is added, and
                // both are then dropped as flagged.
                for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                {
                    dr = dt2.Select("ITEM_ID='" + tblDetail.Rows[i]["ID"].ToString() + "'");
                    if (dr.Length > 0)
                    {
                        _recgoFriodb = Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                        tblDetail.Rows[i]["Qty"] = _recgoFriodb + Convert.ToDecimal(dr[0]["Qty"]);
                    }
                }
                tblDetail.AcceptChanges();
                // Flagged lines are removed so that only items not yet in tblDetail get new rows.
                dr = dt2.Select("filtrar=1");
                foreach (DataRow ro in dr)
                {
                    ro.Delete();
                }
                dt2.AcceptChanges();
                for (int i = 0; i <= dt2.Rows.Count - 1; i++)
                {
                    DataRow row2 = tblDetail.NewRow();
                    row2["ID"] = dt2.Rows[i]["ITEM_ID"].ToString();
                    row2["nroitem"] = dt2.Rows[i]["NUMBEROFITEM"].ToString();
                    // Qty keeps the database quantity, while Unidades is fixed at 1 for every new
                    // row.
                    row2["Qty"] = dt2.Rows[i]["QTY"].ToString();
                    row2["CantRe"] = 0;
                    row2["Descrip"] = dt2.Rows[i]["ITEM_DESCRIPTION"].ToString();
                    if (!Convert.IsDBNull(dt2.Rows[i]["UNIDADDEMEDIDA"]))
                        row2["Unidad"] = dt2.Rows[i]["UNIDADDEMEDIDA"].ToString();
                    else
                        row2["Unidad"] = "UN";
                    row2["Unidades"] = 1;
                    if (dt2.Rows[i]["TIPO_LINEA"].ToString() == "MD")
                        row2["Subtotal"] = "MD";
                    else
                        row2["Subtotal"] = Convert.ToDecimal(dt2.Rows[i]["SUB_TOTAL"]).ToString("#,#0.00");

                    row2["TipoIva"] = dt2.Rows[i]["TIPOIVA"].ToString();
                    row2["Price"] = Convert.ToDecimal(dt2.Rows[i]["PRICE"]).ToString("#,#0.00");
                    row2["PrecioU"] = dt2.Rows[i]["PRICE"].ToString();
                    row2["Enoferta"] = dt2.Rows[i]["ENOFERTA"].ToString();
                    row2["Tipoferta"] = dt2.Rows[i]["TIPOPROMOCION"].ToString();
                    row2["NoTax"] = Convert.ToBoolean(dt2.Rows[i]["NO_TAX"]);

                    row2["Respon"] = dt2.Rows[i]["RESPON"].ToString(); row2["NameRespon"] = "";
                    row2["subopof"] = Convert.ToInt16(dt2.Rows[i]["SUBOP_OF"]);
                    row2["Qtymul"] = Convert.ToDecimal(dt2.Rows[i]["INV_MULTIPLIER"]);
                    row2["HasRespon"] = 0;

                    // Discount amount = quantity × price × DISC_VALUE / 100. For example, 2 × 5.00
                    // × 10 / 100 gives "1.00".
                    _qty = Convert.ToDecimal(dt2.Rows[i]["QTY"]) * Convert.ToDecimal(dt2.Rows[i]["PRICE"])
                        * (Convert.ToDecimal(dt2.Rows[i]["DISC_VALUE"]) / 100);
                    row2["disc"] = _qty.ToString("#,#0.00");
                    row2["disreason"] = dt2.Rows[i]["DISC_REASON"].ToString();
                    row2["dispercent"] = dt2.Rows[i]["DISC_VALUE"].ToString();
                    if (!Convert.IsDBNull(dt2.Rows[i]["ES_COMBO"]))
                        row2["escombo"] = dt2.Rows[i]["ES_COMBO"].ToString();
                    else
                        row2["escombo"] = "0";

                    row2["articuloscombo"] = dt2.Rows[i]["COMBOITEMS"].ToString();

                    row2["Elim"] = Convert.ToInt16(dt2.Rows[i]["ELIM"]);

                    row2["grupocombo"] = Convert.ToInt16(dt2.Rows[i]["GRUPOCOMBO"]);
                    // A nonzero GRUPOCOMBO marks the line as part of a menu ("SI"). The move
                    // buttons then carry every row with that group number together.
                    if (Convert.ToInt16(dt2.Rows[i]["GRUPOCOMBO"]) != 0)
                        row2["esmenu"] = "SI";
                    else
                        row2["esmenu"] = "NO";
                    row2["tipolinea"] = dt2.Rows[i]["TIPO_LINEA"].ToString();
                    row2["oferta"] = dt2.Rows[i]["COD_OFERTA"].ToString();
                    row2["RecFrio"] = Convert.ToInt16(dt2.Rows[i]["RECARGO_FRIO"]);
                    row2["envprep"] = dt2.Rows[i]["ENV_PREP"].ToString();
                    
                    tblDetail.Rows.Add(row2);
                }
                
                CalTotal();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowOrder();
        }

        /// <summary>
        /// Moves the selected rows from the remaining lines into the partial payment. Selecting any
        /// line of a menu moves the whole menu group.
        /// </summary>
        private void btnllevar_Click(object sender, RoutedEventArgs e)
        {
           

            if (grdDetail.SelectedItems.Count == 0) return;
            int j, k;
            try
            {
                // k is re-read from the selection count on each pass, not decremented. Deleting a
                // row drops it from the view and from the selection, so the loop ends when the
                // selection is empty.
                for (k = grdDetail.SelectedItems.Count - 1; k >= 0; k = grdDetail.SelectedItems.Count - 1)
                {
                    object objProd;
                    objProd = grdDetail.SelectedItems[k];
                    DataRowView objDataRow = objProd as DataRowView;
                    DataRow[] row2; 
                    var grupcombo = Convert.ToInt16(objDataRow.Row["grupocombo"]);
                    var esmenu = objDataRow.Row["esmenu"].ToString();
                    if ((grupcombo != 0) && (esmenu == "SI"))
                    {
                        // Every row of the same menu group moves, including rows that were not
                        // selected. Once deleted, those rows also leave the selection.
                        row2 = tblDetail.Select("grupocombo='" + grupcombo.ToString() + "'");
                        for (j = 0; j <= row2.Length - 1; j++)
                        {
                            DataRow row3 = tblDetParcial.NewRow();
                            row3.ItemArray = row2[j].ItemArray;
                            tblDetParcial.Rows.Add(row3);
                            row2[j].Delete();
                        }
                    }
                    else
                    {
                        DataRow row3 = tblDetParcial.NewRow();
                        row3.ItemArray = objDataRow.Row.ItemArray;
                        tblDetParcial.Rows.Add(row3);
                        objDataRow.Delete();
                    }
                }
                grdDetail.SelectedItems.Clear();
                
                // AcceptChanges commits the deletions and additions, so each table keeps only its
                // live rows before the totals are recomputed.
                tblDetParcial.AcceptChanges();
                tblDetail.AcceptChanges();
                CalTotalParcial();
                CalTotal();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message);
            }

        }

        /// <summary>
        /// Does the reverse of btnllevar: moves the selected partial-payment rows, and whole menu
        /// groups, back to the remaining lines. Errors are rethrown instead of being shown.
        /// </summary>
        private void btntraer_Click(object sender, RoutedEventArgs e)
        {
            if (grdDetParcial.SelectedItems.Count == 0) return;
            int j, k;
            try
            {
                for (k = grdDetParcial.SelectedItems.Count - 1; k >= 0; k = grdDetParcial.SelectedItems.Count - 1)
                {
                    object objProd;
                    objProd = grdDetParcial.SelectedItems[k];
                    DataRowView objDataRow = objProd as DataRowView;
                    DataRow[] row2;
                    
                    var grupcombo = Convert.ToInt16(objDataRow.Row["grupocombo"]);
                    var esmenu = objDataRow.Row["esmenu"].ToString();
                    if ((grupcombo != 0) && (esmenu == "SI"))
                    {
                        row2 = tblDetParcial.Select("grupocombo=" + grupcombo.ToString());
                        for (j = 0; j <= row2.Length - 1; j++)
                        {
                            DataRow row3 = tblDetail.NewRow();
                            row3.ItemArray = row2[j].ItemArray;
                            tblDetail.Rows.Add(row3);
                            row2[j].Delete();
                        }
                    }
                    else
                    {
                        DataRow row3 = tblDetail.NewRow();
                        row3.ItemArray = objDataRow.Row.ItemArray;
                        tblDetail.Rows.Add(row3);
                        objDataRow.Delete();
                    }
                }
                grdDetParcial.SelectedItems.Clear();
                
                tblDetParcial.AcceptChanges();
                tblDetail.AcceptChanges();
                CalTotalParcial();
                CalTotal();
            }
            catch (Exception)
            {

                throw;
            }
        }

        private void btnPagar_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Finishes a partial payment whose id is idpago. It marks every row of tblDetParcial as
        /// paid in one batch, empties that table, and then loads, seals and prints the payment
        /// receipt. The window closes once no unpaid lines remain.
        /// </summary>
        private void ActualizarDet(int idpago)
        {
            var _strsql = string.Empty; 

            var path = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); 

            // Each statement ends with ";\r" and finds its line by order and NUMBEROFITEM (the
            // row's "nroitem"). All the statements are sent together in one call.
            for (int i = 0; i <= tblDetParcial.Rows.Count - 1; i++)
            {

                _strsql = _strsql + "update VENTA_DETALLE SET PAID=1 , ID_PAGO_PAR=" + idpago.ToString() + " where " +
                                   " CAB_ID=" + IDOrden.ToString() + " and NUMBEROFITEM=" + tblDetParcial.Rows[i]["nroitem"].ToString() + ";\r";
            }
            
            // This runs before the try block, so an error here reaches the caller, and the partial
            // table is left untouched.
            sqlacc.ExeSqltran(_strsql);
            tblDetParcial.Rows.Clear();
            // Run on the now empty table, so the partial total goes back to 0.00€.
            CalTotalParcial();
            try 
            {
                DataTable dt = new DataTable();
                // Reads the payment together with the detail lines just linked to it by
                // ID_PAGO_PAR, plus the table and customer names, as the receipt data.
                _strsql = " select p.*,d.*,c.NOMBRE,tb.DESCRIPCION TABLE_NAME " +
                       " from VENTA_PAGOS p  inner join VENTA_DETALLE d on d.CAB_ID = p.IDVENTA and p.ID=d.ID_PAGO_PAR " +
                       " left  join MESAS tb on p.IDMESA = tb.ID  left  join CLIENTESC c  on c.CODIGODECLIENTE = p.IDCLI " +
                       " where p.ID =" + idpago.ToString() + "  ORDER BY  d.NUMBEROFITEM";
                dt = sqlacc.LoadTable(_strsql);

                int lenname = 0; int alto = 0;

                // lenname becomes the total length of all descriptions divided by 32, and it is
                // passed as a height hint when the report is laid out. For example, 70 characters
                // gives 2.
                for (int i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    lenname = lenname + dt.Rows[i]["ITEM_DESCRIPTION"].ToString().Length;
                }
                alto = lenname % 15;
                lenname = lenname / 32;

                string repst;
                repst = "RepPagoParcial.frx"; 
                // Create report instance
                Report1 = new FastReport.Report();
                Report1.Load(path + "\\Reportes\\" + repst);
                FastReport.PictureObject _logimg = Report1.FindObject("imglogo") as FastReport.PictureObject;
                // Uses the configured logo from the img folder when the file exists; otherwise it
                // falls back to logo01.fw.png in the application folder.
                if (File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
                    _logimg.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo);
                else
                    _logimg.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/logo01.fw.png");
                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                Report1.SetParameterValue("OrderType", "PARA LA MESA");

                Report1.RegisterData(dt, "Table");

                Report1.PrintSettings.Copies = 1;
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
         
                // With the dialog off, Print sends the receipt straight to the configured receipt
                // printer.
                Report1.PrintSettings.ShowDialog = false;

                // The payment must be sealed before the receipt prints. If sealing fails, the
                // cashier notice is still shown and the window may still close, but nothing is
                // printed.
                if (!VerifactuTPV.SellarPagoParcialAntesDeImprimir(sqlacc, idpago, ParametersClass.Company))
                {
                    AvisarDelSelladoParcial();
                    if (grdDetail.Items.Count == 0) this.Close();
                    return;
                }

                DorriTix.ImpresionTicket.PintarYFijarAlto(Report1, lenname, true);
                Report1.Print();

                AvisarDelSelladoParcial();
                // Closes the window once every line of the order has been paid.
                if (grdDetail.Items.Count == 0) this.Close();


            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Source + "  Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Shows the cashier notice, if there is one, in a dialog with only an OK button; an empty
        /// notice shows nothing.
        /// </summary>
        private void AvisarDelSelladoParcial()
        {
            var aviso = VerifactuTPV.AvisoParaElCajero();
            if (string.IsNullOrEmpty(aviso)) return;

            CursorOcupado.SinEspera(() =>
            {
                var dlg = new Wdialogmessage();
                dlg.btncancel.Visibility = Visibility.Collapsed;
                dlg.lblcancel.Visibility = Visibility.Collapsed;
                dlg.lblok.Text = "OK";
                dlg.lblmessage.Text = aviso;
                dlg.ShowDialog();
            });
        }

        /// <summary>
        /// Pays the chosen lines. It copies the order header into Wpay, sets the amount due and the
        /// amount paid to the partial total, and marks the lines paid only when the payment is not
        /// cancelled.
        /// </summary>
        private void btnpagar_Click_1(object sender, RoutedEventArgs e)
        {
            // Does nothing while no lines have been moved into the partial payment.
            if (grdDetParcial.Items.Count == 0) return;
           
            var wpay = new Wpay();
            wpay.swpagoparcial = true;
            DataTable dt1;
            // Assumes the order header exists; Rows[0] fails if the query returns no rows.
            dt1 = sqlacc.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + IDOrden.ToString());
            wpay.Typeorder = Convert.ToInt32(dt1.Rows[0]["ORDER_TYPE"]);
            wpay.OrderID = Convert.ToInt32(dt1.Rows[0]["ORDER_NO"]);
            wpay.CUSTID = Convert.ToInt32(dt1.Rows[0]["CUSTOMER_ID"]);
            wpay.CustName = dt1.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
            wpay.tableID = Convert.ToInt16(dt1.Rows[0]["TABLE_ID"]);
            wpay.Discount = Convert.ToDecimal(dt1.Rows[0]["DISC_VALUE"]);
            wpay.ResponID = dt1.Rows[0]["RESPONSIBLE"].ToString();
            wpay.tip = Convert.ToDecimal(dt1.Rows[0]["TOTAL_TIP"]);
            wpay.CardNumber = "";

            wpay.txttotal.Text = totalParcial.ToString("#,#0.00");
            wpay.txtpaid.Text = wpay.txttotal.Text;

            wpay.ShowDialog();
            if (!wpay.cancelar)
            {
                swPagosHechos = true;
                swcancel = false;
                using (new CursorOcupado())
                {
                    // The busy cursor stays on through the database update, the sealing and the
                    // printing.
                    ActualizarDet(wpay.IdPago);
                }
            }
        }

        /// <summary>
        /// swcancel ends up false only when at least one payment was made and no unpaid lines
        /// remain. With no payments, or with lines still unpaid after a payment, it is true.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (grdDetail.Items.Count != 0 && swPagosHechos)
            {
                swcancel = true;
            }
            else if (swPagosHechos)
                swcancel = false;
            else
                swcancel = true;
        }
    }
    /// <summary>
    /// Turns a bound DataRowView into a new table holding its child rows, using the relation named
    /// by the converter parameter. It returns null when the value is not a row view or the row has
    /// no children.
    /// </summary>
    public class MyDetailItemsSourceConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DataRowView)) return null;

            DataRowView mainRow = value as DataRowView;
            DataTable mainTable = mainRow.DataView.Table;
            // The relation is looked up by name on the row's own table, so the parameter must
            // match the name of a relation defined on that table.
            DataRow[] subRows = mainRow.Row.GetChildRows(mainTable.ChildRelations[parameter.ToString()]);
            if (subRows.Length > 0)
                return subRows.CopyToDataTable();
            else
                return null;
        }

        /// <summary>
        /// Binding works one way only; conversion back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    
}
