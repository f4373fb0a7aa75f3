/*
 * Builds sales statistics for a chosen date range in a DevExpress grid, optionally limited to the
 * article families selected in the list. On load, both date pickers are set to the current date
 * and the family list is filled from the database. The generate button runs the top-products
 * ranking: it queries sales lines through the shared database helper, keeps the first N rows, and
 * computes each row's share and running share of their combined amount. A second routine builds a
 * per-item margin report by combining sales totals with the margin percentage stored on each
 * article. Both routines rebind the grid and rebuild its footer summaries, and the export buttons
 * write the grid view's contents to an xlsx or pdf file.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DevExpress.Xpf.NavBar;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using Microsoft.Win32;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PEstadisticas.xaml
    /// </summary>
    public partial class PEstadisticas : Page
    {
        /// <summary>
        /// Database helper created once in the constructor; every query on this page goes through
        /// its LoadTable method.
        /// </summary>
        SQLClassFB cnnfb;
        public PEstadisticas()
        {
            InitializeComponent();
            // Must exist before Page_Loaded fires, because CargarFamilias queries through it at
            // that point.
            cnnfb = new SQLClassFB();
        }
        /// <summary>
        /// Per-item margin report: it aggregates sales lines in a three-part query, loads all
        /// articles once, and then fills the cost, margin and percentage columns row by row in
        /// memory. Any exception is caught, shown in a message box, and the cursor is reset.
        /// </summary>
        private void generarMargenes()
        {
            var diadesde = fdesde.SelectedDate ?? DateTime.Today;
            var diahasta = fhasta.SelectedDate ?? DateTime.Today;
            // The range runs from 00:00:00 of the first day to 23:59:59 of the last day, and an
            // empty picker falls back to today. With both pickers empty, only today's completed
            // orders are counted.
            var Fdesde = new DateTime(diadesde.Year, diadesde.Month, diadesde.Day, 0, 0, 0);
            var Fhasta = new DateTime(diahasta.Year, diahasta.Month, diahasta.Day, 23, 59, 59);
            string strSQL = "";

            DataTable dt,dt2;
            DataRow[] row;
            int i = 0;

            string where = "";
            double Descuento = 0;
            double PrecioVenta = 0;
            double cantidad = 0;
            double ventas = 0, compras = 0, margen = 0;
            double MargenValor = 0;

            this.Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                i = 0;
                // Turns the Tag codes of the selected families into a clause with single quotes
                // doubled; for example, tags 01 and 07 give " and a.familia  in ('01','07') ".
                for (int k = 0; k <= lstfamilias.SelectedItems.Count - 1; k++)
                {
                    ListBoxEditItem itm = lstfamilias.SelectedItems[k] as ListBoxEditItem;
                    string[] cat = itm.Tag.ToString().Split(',');
                    i = i + 1;
                    if (i == 1)
                        where = where + " and a.familia  in ('" + itm.Tag.ToString().Replace("'", "''");
                    else
                        where = where + "','" + itm.Tag.ToString().Replace("'", "''");
                }
                // Closes the quoted list only when at least one family was added; an empty clause
                // means no family restriction.
                if (where != "")
                    where = where + "') ";

                // Selecting every listed family is treated like selecting none, so the clause is
                // dropped and no family restriction is sent.
                if (i == lstfamilias.Items.Count)
                    where = "";

                strSQL = "";
                // Three grouped SELECTs are joined by UNION: ordinary article lines by item_id,
                // lines whose article is found through SUBOP_OF, and 'CME' lines joined to menu.
                // PrecioVenta, PrecioCosto, Compras, Margen and PorCen come back as 0.0
                // placeholders that the loop below overwrites. Ventas divides the price by 1.10
                // when TipoIva is '10', and the menu branch always does. HAVING drops groups whose
                // net quantity is not positive, and ORDER BY 3 sorts by quantity.
                strSQL = strSQL + "SELECT " +
                                  "d.item_id Codigo, " +
                                  "d.item_description Descripcion, " +
                                  "SUM(d.qty) cantidad , " +
                                  "ROUND(SUM(d.disc_value / 100 * d.qty * d.price), 3) descuento,  " +
                                  "0.0 PrecioVenta,  " +
                                  "0.0 PrecioCosto,  " +
                                  "ROUND(SUM((CASE " +
                                  "WHEN a.TipoIva = '10' THEN d.price / 1.10 " +
                                  "ELSE d.price   " +
                                  "END) * d.qty),3) Ventas,  " +
                                  "0.0 Compras, " +
                                  "0.0 Margen , " +
                                  "0.0 PorCen,  " +
                                  "avg(d.price) precio  " +
                                  "from " +
                                  "venta_detalle d  " +
                                  "INNER JOIN venta_cabecera c on c.order_no = d.cab_id and c.ws_id = d.ws_id   " +
                                  "and c.nrocaja = d.nrocaja AND c.serie = d.serie   " +
                                  "inner JOIN articulos a on a.Codigo = d.item_id " +
                                  "WHERE " +
                                  "c.order_canceled=0 and c.order_completed=1 and  "+
                                  "c.ws_id <> 0 and d.tipo_linea='GEN' " + where +
                                  " and  c.order_date >= '" + Fdesde.ToString(ParametersClass.StrFormatDate2) +
                                  "' and c.order_date <= '" + Fhasta.ToString(ParametersClass.StrFormatDate) + "' " +
                                  "GROUP BY d.item_id,d.item_description " +
                                  "HAVING SUM(d.qty)>0 " +
                                  "union "+
                                  "SELECT " +
                                  "d.SUBOP_OF Codigo, " +
                                  "d.item_description Descripcion, " +
                                  "SUM(d.qty) cantidad , " +
                                  "ROUND(SUM(d.disc_value / 100 * d.qty * d.price), 3) descuento,  " +
                                  "0.0 PrecioVenta,  " +
                                  "0.0 PrecioCosto,  " +
                                  "ROUND(SUM((CASE " +
                                  "WHEN a.TipoIva = '10' THEN d.price / 1.10 " +
                                  "ELSE d.price   " +
                                  "END) * d.qty),3) Ventas,  " +
                                  "0.0 Compras, " +
                                  "0.0 Margen , " +
                                  "0.0 PorCen,  " +
                                  "avg(d.price) precio  " +
                                  "from " +
                                  "venta_detalle d  " +
                                  "INNER JOIN venta_cabecera c on c.order_no = d.cab_id and c.ws_id = d.ws_id   " +
                                  "and c.nrocaja = d.nrocaja AND c.serie = d.serie "+
                                  "inner join articulos a on a.Codigo = d.SUBOP_OF " +
                                  "WHERE " +
                                  "c.order_canceled=0 and c.order_completed=1 and  " +
                                  "c.ws_id <> 0 and d.tipo_linea='GEN' " + where +
                                   " and  c.order_date >= '" + Fdesde.ToString(ParametersClass.StrFormatDate2) +
                                  "' and c.order_date <= '" + Fhasta.ToString(ParametersClass.StrFormatDate) + "' " +
                                  "GROUP BY 1,d.item_description " +
                                  "HAVING SUM(d.qty)>0 " +
                                  "union " +
                                  "SELECT " +
                                  "d.item_id Codigo, " +
                                  "d.item_description Descripcion, " +
                                  "SUM(d.qty) cantidad , " +
                                  "ROUND(SUM(d.disc_value / 100 * d.qty * d.price), 3) descuento,  "+
                                  "0.0 PrecioVenta,  " +
                                  "0.0 PrecioCosto,  " +
                                  "SUM((d.price / 1.10)*d.qty) Ventas,  " +
                                  "0.0 Compras, " +
                                  "0.0 Margen , " +
                                  "0.0 PorCen,  " +
                                  "avg(d.price) precio  " +
                                  "from " +
                                  "venta_detalle d  " +
                                  "INNER JOIN venta_cabecera c on c.order_no = d.cab_id and c.ws_id = d.ws_id   " +
                                  "and c.nrocaja = d.nrocaja AND c.serie = d.serie "+
                                  "inner join menu a on a.id = d.item_id " +
                                  "WHERE " +
                                  "c.order_canceled=0 and c.order_completed=1 and  " +
                                  "c.ws_id <> 0 and d.tipo_linea='CME' " + where +
                                   " and  c.order_date >= '" + Fdesde.ToString(ParametersClass.StrFormatDate2) +
                                  "' and c.order_date <= '" + Fhasta.ToString(ParametersClass.StrFormatDate) + "' " +
                                  "GROUP BY d.item_id,d.item_description " +
                                  "HAVING SUM(d.qty)>0 " +
                                  "ORDER BY 3 desc " +
                                  "  ";
                // One row per code and description, carrying quantity, discount amount, net sales
                // and average unit price (precio).
                dt = cnnfb.LoadTable(strSQL);

                strSQL = "";
                // Loads every article once, so each report row can look up its margin in memory
                // rather than run a query per row.
                strSQL = strSQL + "select a.Codigo, ROUND(a.PrecioCosteReal,4) precioc, ROUND(a.Precio,3) preciov,a.TipoIva,a.margen from articulos a " +
                                            " ORDER BY a.Codigo ";
                  dt2 = cnnfb.LoadTable(strSQL);

                for (int j = 0; j <= dt.Rows.Count - 1; j++)
                {
                    Descuento = 0;
                    if (!Convert.IsDBNull(dt.Rows[j]["descuento"]))
                        Descuento = Convert.ToDouble(dt.Rows[j]["descuento"]);
 
                    // Finds the article for this row by code. When none matches, MargenValor stays
                    // 0, the cost equals the average price, and the margin reflects only tax
                    // removal and discounts.
                    row = dt2.Select("CODIGO=" + dt.Rows[j]["CODIGO"].ToString());

                    MargenValor = 0;
                    if (row.Length > 0)
                    {
                        MargenValor = Convert.ToDouble(row[0]["MARGEN"]);
                    }

                    PrecioVenta = 0;
                    // The article margin is read as a markup on cost, so the margin part of a
                    // price is price·m/(100+m). For example, an average price of 12 with margin 20
                    // gives 12·20/120 = 2, and the cost becomes 10, which is stored as
                    // PrecioCosto.
                    margen = Convert.ToDouble(dt.Rows[j]["Precio"]) * MargenValor / (100 + MargenValor);
                    compras = (Convert.ToDouble(dt.Rows[j]["Precio"]) - margen);
                    dt.Rows[j]["PrecioCosto"] = compras;

                    cantidad = Convert.ToDouble(dt.Rows[j]["Cantidad"]);
                    // The unit sale price is the rounded net sales divided by quantity; for
                    // example, Ventas 120.5 over 10 units gives 12.05. Quantity is already
                    // positive because of HAVING, so the zero check only guards the division.
                    if (cantidad != 0)
                        PrecioVenta = Math.Round(Convert.ToDouble(dt.Rows[j]["Ventas"] ), 3)/cantidad;
                    dt.Rows[j]["PrecioVenta"] = PrecioVenta;
                    // The discount is subtracted after PrecioVenta has been set, so PrecioVenta is
                    // the pre-discount net price while Ventas becomes net of discounts; for
                    // example, 120.5 − 5.25 gives 115.25.
                    if (Descuento != 0)
                        dt.Rows[j]["Ventas"] = Math.Round(Convert.ToDouble(dt.Rows[j]["Ventas"]) - Descuento, 3);

                  
                    // Purchase total is the unit cost rounded to two decimals times quantity
                    // (10.004 → 10.00 × 10 = 100). Margen is then net sales minus that purchase
                    // total.
                    dt.Rows[j]["Compras"] = Math.Round(compras, 2) * Convert.ToDouble(dt.Rows[j]["Cantidad"]);
                    dt.Rows[j]["Margen"] = Convert.ToDouble(dt.Rows[j]["Ventas"]) - Convert.ToDouble(dt.Rows[j]["Compras"]);
                    // margen is reused here to hold this row's total margin, replacing the unit
                    // margin computed above.
                    if (Convert.IsDBNull(dt.Rows[j]["Margen"]))
                        margen = 0;
                    else
                        margen = Convert.ToDouble(dt.Rows[j]["Margen"]);

               
                    // PorCen is the margin as a percentage of net sales, and rows with zero sales
                    // get 0 instead of a division. For example, margin 15.25 on sales 115.25 gives
                    // about 13.23.
                    if (!Convert.IsDBNull(dt.Rows[j]["Ventas"]))
                    {
                        ventas = Convert.ToDouble(dt.Rows[j]["Ventas"]);
                        if (ventas == 0)
                            dt.Rows[j]["PorCen"] = 0;
                        else
                            dt.Rows[j]["PorCen"] = ((margen )/ (ventas )) * 100;

                    }
                }

                    // Marks the computed values as unchanged, so the table reaches the grid with
                    // no pending edits.
                    dt.AcceptChanges();

              

                // Clears the footer before rebinding; otherwise summaries from an earlier report
                // would pile up next to the new ones.
                gridResumen.TotalSummary.Clear();
                gridResumen.ItemsSource = dt;
                SpinEditSettings editsetting2 = new SpinEditSettings();
                editsetting2.DisplayFormat = "#0.00";

                SpinEditSettings editsetting3 = new SpinEditSettings();
                editsetting3.DisplayFormat = "#0.00";

                DateEditSettings editSettingDoc = new DateEditSettings();
                editSettingDoc.DisplayFormat = "dd-MMM-yyyy";

                // One two-decimal spin setting is shared by every numeric column of this report.
                gridResumen.Columns["PRECIOVENTA"].EditSettings = editsetting2;
                gridResumen.Columns["PRECIOCOSTO"].EditSettings = editsetting2;
                gridResumen.Columns["VENTAS"].EditSettings = editsetting2;
                gridResumen.Columns["DESCUENTO"].EditSettings = editsetting2;
                gridResumen.Columns["CANTIDAD"].EditSettings = editsetting2;
                gridResumen.Columns["COMPRAS"].EditSettings = editsetting2;
                gridResumen.Columns["PORCEN"].EditSettings = editsetting2;
                gridResumen.Columns["MARGEN"].EditSettings = editsetting2;




                // Footer shows the item count under CODIGO and sums of Ventas, Compras, Margen and
                // PorCen. The PorCen figure adds up per-row percentages and is not the overall
                // margin ratio.
                GridSummaryItem tot = new GridSummaryItem();
                tot.FieldName = "CODIGO";
                tot.SummaryType = DevExpress.Data.SummaryItemType.Count;
                tot.DisplayFormat = "#0";
                tot.ShowInColumn = "CODIGO";
                gridResumen.TotalSummary.Add(tot);

                GridSummaryItem tot2 = new GridSummaryItem();
                tot2.FieldName = "VENTAS";
                tot2.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                tot2.DisplayFormat = "#0.00";
                tot2.ShowInColumn = "VENTAS";
                gridResumen.TotalSummary.Add(tot2);

                GridSummaryItem tot4 = new GridSummaryItem();
                tot4.FieldName = "COMPRAS";
                tot4.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                tot4.DisplayFormat = "#0.00";
                tot4.ShowInColumn = "COMPRAS";
                gridResumen.TotalSummary.Add(tot4);

                GridSummaryItem tot5 = new GridSummaryItem();
                tot5.FieldName = "MARGEN";
                tot5.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                tot5.DisplayFormat = "#0.00";
                tot5.ShowInColumn = "MARGEN";
                gridResumen.TotalSummary.Add(tot5);

                GridSummaryItem tot6 = new GridSummaryItem();
                tot6.FieldName = "PORCEN";
                tot6.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                tot6.DisplayFormat = "#0.00";
                tot6.ShowInColumn = "PORCEN";
                gridResumen.TotalSummary.Add(tot6);
              
                // The cursor is reset on the success path and again in the catch, because there is
                // no finally block.
                this.Cursor = null;
            }
            catch (Exception ex)
            {
                // Shows the failure message from the query or the computation; the cursor reset
                // below covers the case where the success path's reset was skipped.
                MessageBox.Show(ex.Message);
                this.Cursor = null;
            }
        }
        /// <summary>
        /// Top-products ranking: it sums quantity and sales amount per item for the range and
        /// families, keeps the first N by quantity, and fills a rank, a share of the amount and a
        /// cumulative share. It has no try/catch, so an exception from the query propagates to the
        /// click handler.
        /// </summary>
        private void mostrarTopProductos()
        {
            var diadesde = fdesde.SelectedDate ?? DateTime.Today;
            var diahasta = fhasta.SelectedDate ?? DateTime.Today;
            var Fdesde = new DateTime(diadesde.Year, diadesde.Month, diadesde.Day, 0, 0, 0);
            var Fhasta = new DateTime(diahasta.Year, diahasta.Month, diahasta.Day, 23, 59, 59);
            string strSQL = "";
            string where = "";
            string where2 = "";
            string wherefam1 = "";
            string wherefam2 = "";
            string wherefam3 = "";
            string wherefam4 = "";
            string wheredesc1 = "";
            string wheredesc2 = "";
            string wheredesc3 = "";
            double total = 0;
            double porcen = 0;
            double porcenAcum = 0;

            DataTable dt = null;
            DataTable dtPor = null;
            DataTable dtX=null;

            dtPor = new DataTable();
            dtPor.Columns.Add("CODIGO");
            dtPor.Columns.Add("DESCRIPCION");
            dtPor.Columns.Add("CANTIDAD",typeof(int));
            dtPor.Columns.Add("TOTAL",typeof(double));
            dtPor.Columns.Add("PORCEN",typeof(double));
            dtPor.Columns.Add("PORCENACUM", typeof(double));


           this.Cursor = System.Windows.Input.Cursors.Wait;

            wheredesc1 = "";
            wheredesc2 = "";
            wheredesc3 = "";

   

            wherefam1 = "";
            wherefam2 = "";
            wherefam3 = "";
            wherefam4 = "";


            int d = 0;

            int existe = 0;

            d = 0;
            // Builds the same family clause as the margin report, with single quotes doubled in
            // each Tag code.
            for (int i = 0; i <= ((ListBoxEdit)lstfamilias).SelectedItems.Count - 1; i++)
            {
                ListBoxEditItem itm = ((ListBoxEditItem)((ListBoxEdit)lstfamilias).SelectedItems[i]);
                string[] cat = ((ListBoxEditItem)itm).Tag.ToString().Split(',');
                d = d + 1;
                if (d == 1)
                    wherefam1 = wherefam1 + " and a.familia  in ('" + ((ListBoxEditItem)itm).Tag.ToString().Replace("'", "''");
                else
                    wherefam1 = wherefam1 + "','" + ((ListBoxEditItem)itm).Tag.ToString().Replace("'", "''");
            }
            if (wherefam1 != "")
                wherefam1 = wherefam1 + "') ";
            else
                wherefam1 = "";


            // All families selected means no family restriction, matching the margin report.
            if (d == lstfamilias.Items.Count)
            {
                wherefam1 = "";
            }


            // This ranking sums sub_total per item, whereas the margin report computes its amounts
            // from price and quantity.
            string strImporte = " SUM(d.sub_total) ";


            // Three UNIONed branches cover ordinary articles (with the article's description),
            // lines linked through SUBOP_OF (labelled with SECOND_DESC), and 'CME' menu lines
            // labelled with the menu name. Each row carries a Nro of 0 and placeholder percentages
            // filled below, plus Existe 1. ORDER BY 4 sorts by quantity, so the top N is ranked by
            // units sold rather than by amount.
            strSQL = " select 0 Nro, d.item_id Codigo,a.Descripcion , sum(d.qty)Cantidad," + strImporte + "  Total,0.0 Porcen,0.0 PorcenAcum,avg(d.price)  AvgPrecio ,1 Existe " +
                            "  from venta_cabecera c " +
                           "  inner join venta_detalle d on d.cab_id = c.order_no and c.ws_id = d.ws_id AND  d.nrocaja = c.nrocaja and d.serie=c.serie " +
                         "  inner join articulos a on a.Codigo = d.item_id " +
                         "  where  c.Order_canceled=0 AND c.ORDER_COMPLETED = 1  and  d.TIPO_LINEA='GEN' and"+
                         "    c.order_date >= '" + Fdesde.ToString(ParametersClass.StrFormatDate2) + "' and c.order_date <= '" + Fhasta.ToString(ParametersClass.StrFormatDate) + "'" +
                         wherefam1 +  wherefam3 + wherefam4 + wheredesc3 +
                         "  group by d.item_id ,a.Descripcion " +
                         "union " +
                         " select 0 Nro, d.item_id Codigo,  "+
                         "  d.SECOND_DESC Descripcion, sum(d.qty)Cantidad," + strImporte + "  Total,0.0 Porcen,0.0 PorcenAcum,avg(d.price)  AvgPrecio ,1 Existe " +
                          "  from venta_cabecera c " +
                         "  inner join venta_detalle d on d.cab_id = c.order_no and c.ws_id = d.ws_id AND  d.nrocaja = c.nrocaja and d.serie=c.serie " +
                         "  inner join articulos a on a.Codigo = d.SUBOP_OF " +
                         "  where  c.Order_canceled=0 AND c.ORDER_COMPLETED = 1  and  d.TIPO_LINEA='GEN' and" +
                         "    c.order_date >= '" + Fdesde.ToString(ParametersClass.StrFormatDate2) + "' and c.order_date <= '" + Fhasta.ToString(ParametersClass.StrFormatDate) + "'" +
                         wherefam1 +  wherefam3 + wherefam4 + wheredesc3 +
                         "  group by d.item_id ,  d.SECOND_DESC " +
                         "  union " +
                         "  select 0 Nro,        d.item_id Codigo,        a.NOMBRE Descripcion,        sum(d.qty) Cantidad,        SUM(d.sub_total) Total,        0.0 Porcen,        0.0 PorcenAcum,         avg(d.price) AvgPrecio,        1 Existe  from venta_cabecera c       inner join venta_detalle d on d.cab_id = c.order_no and " +
                        "  c.ws_id = d.ws_id AND d.nrocaja = c.nrocaja and d.serie = c.serie       inner join MENU a on a.ID = d.ITEM_ID  where c.Order_canceled = 0 AND c.ORDER_COMPLETED = 1 and d.TIPO_LINEA = 'CME' and" +
                        "    c.order_date >= '" + Fdesde.ToString(ParametersClass.StrFormatDate2) + "' and c.order_date <= '" + Fhasta.ToString(ParametersClass.StrFormatDate) + "'" +
                        wherefam1 + wherefam3 + wherefam4 + wheredesc3  + " group by d.item_id,a.NOMBRE " +
                        "  ORDER BY 4 DESC  ";

            dt = cnnfb.LoadTable(strSQL);
            // Deletes rows flagged Existe=0, and AcceptChanges below makes those deletions final
            // before rows are counted and trimmed.
            DataRow[] rowx = dt.Select("Existe=0");
            foreach (DataRow rw in rowx)
                rw.Delete();

            dt.AcceptChanges();
            // Keeps the first `top` rows by removing from the end backwards, so removals never
            // shift rows still to be visited. For example, 50 rows with top 10 removes indices 49
            // down to 10, and a top of 0 empties the table.
            int top = Convert.ToInt32(spntopnro.Value);
            for (int i = dt.Rows.Count - 1; i >= top; i--)
                dt.Rows.RemoveAt(i);
            // The grid is unbound before the empty check, so an empty result leaves the grid blank
            // instead of showing the previous report.
            gridResumen.ItemsSource = null;
            if (dt.Rows.Count == 0)
            {
                this.Cursor = null;
                return;
            }

            object sumObject;
            // The total is taken after trimming, so the shares are relative to the shown top-N
            // rows and add up to 100 across them. A zero total makes the double division yield
            // infinity or NaN.
            sumObject = dt.Compute("Sum(Total)", "");

            total = 0;
            porcenAcum = 0;

            for (int i = 0; i <= dt.Rows.Count-1;i++)
          
            {
                // Example: totals of 60, 30 and 10 give shares of 60, 30 and 10, with cumulative
                // values of 60, 90 and 100.
                total = Convert.ToDouble(dt.Rows[i]["Total"]);
                total = total*100/Convert.ToDouble(sumObject);
                porcenAcum = porcenAcum + total;

                dt.Rows[i]["Porcen"] = total;
                dt.Rows[i]["PorcenAcum"] = porcenAcum;
                // Nro becomes the 1-based rank in quantity order.
                dt.Rows[i]["Nro"] = i + 1;
                
            }
            dt.AcceptChanges();

             // Clears the footer summaries before binding the new table, so they do not add to
             // those of a previous report.
             gridResumen.TotalSummary.Clear();
            gridResumen.ItemsSource = dt;
            SpinEditSettings editsetting2 = new SpinEditSettings();
            editsetting2.DisplayFormat = "#0.00";

            SpinEditSettings editsetting3 = new SpinEditSettings();
            editsetting3.DisplayFormat = "#0.00";

            DateEditSettings editSettingDoc = new DateEditSettings();
            editSettingDoc.DisplayFormat = "dd-MMM-yyyy";


            // Narrows the rank column and hides the code, since the description identifies each
            // row.
            gridResumen.Columns["NRO"].Width = 55;

            gridResumen.Columns["CODIGO"].Visible = false;

            
            gridResumen.Columns["TOTAL"].EditSettings = editsetting2;
            GridSummaryItem grt = new GridSummaryItem();
            grt.FieldName = "TOTAL";
            grt.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            grt.DisplayFormat = "#0.00";
            grt.ShowInColumn = "TOTAL";
            gridResumen.TotalSummary.Add(grt);

            // The quantity column is summed in the footer and displayed with two decimals, like
            // the amounts.
            gridResumen.Columns["CANTIDAD"].EditSettings = editsetting2;
            GridSummaryItem grt2 = new GridSummaryItem();
            grt2.FieldName = "CANTIDAD";
            grt2.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            grt2.DisplayFormat = "#0.00";
            grt2.ShowInColumn = "CANTIDAD";
            gridResumen.TotalSummary.Add(grt2);
    
            gridResumen.Columns["PORCEN"].EditSettings = editsetting3;
            gridResumen.Columns["PORCENACUM"].EditSettings = editsetting3;
            // Existe is a query flag rather than report data, so it is hidden.
            gridResumen.Columns["EXISTE"].Visible = false;
            gridResumen.Columns["AVGPRECIO"].EditSettings = editsetting2;
       

            this.Cursor = null;


        }
        /// <summary>
        /// Fills the family list with families whose ocultarenventas is 0, sorted by description.
        /// The description is shown, and the code is stored in Tag, which both reports place into
        /// their familia filter.
        /// </summary>
        private void CargarFamilias()
        {
            DataTable familias = cnnfb.LoadTable("select  codigo, descripcion from familiasdearticulos where ocultarenventas=0 order by descripcion");

            lstfamilias.Items.Clear();
            for (int i = 0; i <= familias.Rows.Count - 1; i++)
            {
                string producto = familias.Rows[i]["DESCRIPCION"].ToString();
                ListBoxEditItem lstItem = new ListBoxEditItem();
                lstItem.Content = producto;
                lstItem.Tag = familias.Rows[i]["CODIGO"].ToString();
                lstfamilias.Items.Add(lstItem);

            }
        }
        /// <summary>
        /// Sets both pickers to the current moment; the report routines keep only the date part and
        /// expand it to whole days.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            fdesde.SelectedDate = DateTime.Now;
            fhasta.SelectedDate = DateTime.Now;

            CargarFamilias();
        }
        #region generar topes
        /// <summary>
        /// The generate button runs only the top-products ranking.
        /// </summary>
        private void btngenerar_Click(object sender, RoutedEventArgs e)
        {
            mostrarTopProductos();
        }
        #endregion generar topes

        #region exportar a excel
        /// <summary>
        /// Returns before showing the dialog when the grid has no visible rows, and otherwise
        /// exports the element named view to the chosen xlsx path.
        /// </summary>
        private void btnexportxls_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog save = new Microsoft.Win32.SaveFileDialog();

            if (gridResumen.VisibleRowCount == 0)
                return;

            save.Filter = "Excel files (*.xlsx)|*.xlsx";
            save.RestoreDirectory = true;

            // ShowDialog returns a nullable bool; only true continues, so cancelling or closing
            // the dialog writes nothing.
            if (save.ShowDialog() == true)
            {

                view.ExportToXlsx(save.FileName);


            }
        }
        #endregion exportar a excel

        #region exportar a pdf
        /// <summary>
        /// Same flow as the Excel export, but it writes a pdf file through the element named view.
        /// </summary>
        private void btexport_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog save = new Microsoft.Win32.SaveFileDialog();

            if (gridResumen.VisibleRowCount == 0)
                return;

            save.Filter = "PDF files (*.pdf)|*.pdf";
            save.RestoreDirectory = true;

            if (save.ShowDialog() == true)
            {

                view.ExportToPdf(save.FileName);


            }
        }
        #endregion exportar a pdf
    }
}
