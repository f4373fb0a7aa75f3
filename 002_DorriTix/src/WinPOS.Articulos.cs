/*
 * Builds and edits the order lines of the point-of-sale window and recomputes its totals.
 * Selections from the category panel arrive as comma-separated text. Depending on opselitem, they
 * add an article, append text or instructions to the selected line, apply a line discount or set a
 * responsible; option pages add their own lines through pOptions_SelectOption. ShowOrder reloads a
 * stored order's header and detail from the database into the shared tblDetail table, merging with
 * lines already on screen when swTicket is set. Most paths that change amounts end by calling
 * CalTotal, which rebuilds the subtotal, discount and total labels from tblDetail.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Data.Odbc;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using FastReport.Preview;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WinPOS.xaml
    /// </summary>
    public partial class WinPOS : Window
    {
        /// <summary>
        /// Handles a selection from the category panel. args.Text is split on commas: sel[0] is a
        /// code, sel[1] a name, sel[2] is "0" for a plain article code, sel[3] a price and sel[4]
        /// is "MEN" for a menu. Menus are handled first and return; everything else is routed by
        /// opselitem: 1 adds an article, 2 appends text, 3 applies a discount, 4 sets a responsible
        /// and 5 adds instructions.
        /// </summary>
        private void pcategory_SelectItem(object sender, DialogEventArgs args)
        {
            // ShowOrder disables btnFinish for completed orders, so selections are ignored while
            // such an order is shown.
            if (btnFinish.IsEnabled == false) return;
            string[] sel = args.Text.Split(',');
            string agregadosD = "";
            decimal AgregadosP = 0;
            string sqlwhere;

            WSelecMenu wmenu;
            switch (sel[4])
            {
                case "MEN":
                    wmenu = new WSelecMenu();
                    wmenu.IdMenu = Convert.ToInt32(sel[0]);
                    wmenu.nombre = sel[1];
                    wmenu.precio = Convert.ToDecimal(sel[3]);
                    wmenu.ShowDialog();
                    // swok false means the menu dialog was not confirmed, and nothing is added.
                    if (wmenu.swok == false) return;
                    if (wmenu.tblitemsMenu.Rows.Count > 0)
                    {
                        decimal montomenu = 0;
                        // The menu line price is the listed price plus the extra cost collected by
                        // the dialog, e.g. 12.50 + tcostos 2.00 gives 14.50 passed to cargar_menu.
                        montomenu = Convert.ToDecimal(sel[3]) + wmenu.tcostos;
                        cargar_menu(wmenu.tblitemsMenu, Convert.ToInt32(sel[0]), sel[1], montomenu, -1, "", null);
                    }
                    // Menus return here whether or not items were chosen, so they never reach the
                    // weight check or the opselitem switch below.
                    return;
                default:
                    sqlwhere = "";
                    if (sel[2] == "0") { sqlwhere = sel[0]; }
                    else { sqlwhere = sel[2]; };
                    break;
            }

            string sql = string.Empty;
            decimal precioDescuento = 0;
            decimal recargo = 0;
            int cantidad = 1;
            string listoferta = string.Empty;
            string instrucciones = string.Empty;
            // After a weighed article is added, swPesoLeido stays false and every non-menu
            // selection stops here until it is set true again.
            if (swPesoLeido == false) return;

            switch (opselitem)
            {
                case 1:
                    recargo = 0;
                    // When the cold surcharge is active, it is added per unit to PrecioU and to
                    // the displayed Price and Subtotal.
                    if (swrecargoFrio) recargo = ParametersClass.RecFrio;
                    // A "0" in sel[2] means sel[0] is an article code. Otherwise sel[0] is an
                    // ARTICULO_OPCION code: the label joins the article and option descriptions,
                    // and subopart carries the parent article code.
                    if (sel[2] == "0")
                    {
                        sql = "Select a.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.UNIDADDEMEDIDA, 0 subopart, a.TIPOPROMOCION,a.ES_COMBO,a.CAN_PROD_COMB From ARTICULOS a  Where a.CODIGO=" + Convert.ToInt64(sel[0]);
                    }
                    else
                    {
                        sql = "Select o.PRECIO SALE_PRICE, (a.DESCRIPCION || ' - ' || o.DESCRIPCION) LABEL_VALUE, a.TIPOIVA,a.ENOFERTA,a.UNIDADDEMEDIDA,a.TIPOPROMOCION,a.ES_COMBO,a.CAN_PROD_COMB,a.CODIGO subopart  From ARTICULOS a  INNER join ARTICULO_OPCION o on o.CODIGO_ART = a.CODIGO  Where o.CODIGO = " + Convert.ToInt64(sel[0]);
                    }
                    // If the query finds no row for the code, the Rows[0] reads below throw.
                    DataTable tblArticulos = sqlaccfb.LoadTable(sql);

                    DataRow dr = tblDetail.NewRow();
                    dr["ID"] = sel[0];
                    // nroitem is a 1-based position taken from the current row count.
                    dr["nroitem"] = tblDetail.Rows.Count + 1;
                    dr["Unidad"] = tblArticulos.Rows[0]["UNIDADDEMEDIDA"];
                    dr["Qty"] = cantidad;
                    dr["CantRe"] = 0;
                    dr["Unidades"] = cantidad;
                    string articulos = "";
                    decimal precio = Convert.ToDecimal(tblArticulos.Rows[0]["SALE_PRICE"]);
                    // The list price is rounded to two decimals before the surcharge and any offer
                    // are applied.
                    precio = Math.Round(precio, 2);
                    dr["PrecioU"] = precio + recargo;

                    // Combos open a picker. Its confirmed rows are imported into tblDetail under a
                    // new group number, and the combo row itself is not added.
                    if (Convert.ToInt16(tblArticulos.Rows[0]["ES_COMBO"]) == 1)
                    {
                        WArticulosCombo wartcombo = new WArticulosCombo();
                        wartcombo.SelArticulo += wartcombo_SelArticulo;
                        wartcombo.CantArt = Convert.ToInt16(tblArticulos.Rows[0]["CAN_PROD_COMB"]);
                        wartcombo.descripcombo = tblArticulos.Rows[0]["LABEL_VALUE"].ToString();
                        wartcombo.PrecioCombo = precio;
                        wartcombo.idcombo = sel[0];
                        wartcombo.ShowDialog();
                        if (wartcombo.cancelado == false)
                        {
                            if (wartcombo.tbldetalle != null)
                            {
                                // nrogrupo is shared with ShowOrder, which sets it to the highest
                                // stored group. Each new combo therefore gets the next number, and
                                // its component rows share one grupocombo value.
                                nrogrupo += 1;
                                foreach (DataRow rc in wartcombo.tbldetalle.Rows)
                                {
                                    rc["grupocombo"] = nrogrupo;
                                    tblDetail.ImportRow(rc);
                                }
                                // Returning here skips the swGuardar flag set at the end of the
                                // method.
                                tblDetail.AcceptChanges();
                                CalTotal();
                                return;
                            }
                        }
                        else
                        {
                            // A cancelled combo picker adds nothing.
                            return;
                        }

                    }
                    else
                    {
                        dr["Descrip"] = tblArticulos.Rows[0]["LABEL_VALUE"].ToString() + agregadosD;
                    }

                    dr["articuloscombo"] = articulos;
                    dr["escombo"] = tblArticulos.Rows[0]["ES_COMBO"].ToString();
                    dr["esmenu"] = "NO";
                    dr["TipoIva"] = tblArticulos.Rows[0]["TIPOIVA"].ToString();
                    dr["Enoferta"] = tblArticulos.Rows[0]["ENOFERTA"].ToString();

                    // With a coupon promotion active, line prices stay at list price plus
                    // surcharge, and the coupon is applied to the whole ticket in CalTotal
                    // instead.
                    if (PromCupon == false)
                    {
                        precioDescuento = precio;
                        // AplicarOfertaCli receives the rounded list price by reference. promCli
                        // is read right after the call to decide whether the price left in
                        // precioDescuento is used for the line.
                        AplicarOfertaCli(sel[0], ref precioDescuento, ref listoferta);
                        if (promCli)
                        {
                            dr["Price"] = (precioDescuento + recargo + AgregadosP).ToString("#,#0.00");
                            dr["Subtotal"] = (Convert.ToDecimal(dr["Qty"]) * (precioDescuento + recargo + AgregadosP)).ToString("#,#0.00");
                        }
                        if (promCli == false)
                        {
                            if (tblArticulos.Rows[0]["ENOFERTA"].ToString() == "1")
                            {
                                // precioOferta is asked for the price of one unit. A result of 0
                                // means no offer price was found, so the list price is used and
                                // the offer code is left empty.
                                precioDescuento = precioOferta(sel[0], tblArticulos.Rows[0]["TIPOPROMOCION"].ToString(), 1m);
                                precioDescuento = Math.Round(precioDescuento, 2);
                                if (precioDescuento != 0)
                                {
                                    dr["Price"] = (precioDescuento + recargo + AgregadosP).ToString("#0.00");
                                    // Subtotal equals one unit's price here because a new line
                                    // always starts with Qty 1.
                                    dr["Subtotal"] = precioDescuento + recargo + AgregadosP;
                                    // codoferta is read after precioOferta returns and is stored
                                    // as the line's offer code.
                                    dr["oferta"] = codoferta;
                                }
                                else
                                {
                                    dr["Price"] = (precio + recargo + AgregadosP).ToString("#,#0.00");
                                    dr["Subtotal"] = (precio + recargo + AgregadosP).ToString("#,#0.00");
                                    dr["oferta"] = "";
                                }
                            }
                            else
                            {
                                dr["Price"] = (precio + recargo + AgregadosP).ToString("#,#0.00");
                                dr["Subtotal"] = (Convert.ToDecimal(dr["Qty"]) * (precio + recargo + AgregadosP)).ToString("#,#0.00");
                            }
                        }
                    }
                    else
                    {
                        dr["Price"] = (precio + recargo).ToString("#,#0.00");
                        // In coupon mode AgregadosP is added once to the subtotal rather than once
                        // per unit.
                        dr["Subtotal"] = (Convert.ToDecimal(dr["Qty"]) * (precio + recargo) + AgregadosP).ToString("#,#0.00");
                    }
                    dr["Tipoferta"] = tblArticulos.Rows[0]["TIPOPROMOCION"].ToString();
                    dr["Respon"] = 0;
                    dr["HasRespon"] = false;
                    dr["NoTax"] = false;
                    dr["Elim"] = 0;
                    dr["grupocombo"] = 0;
                    dr["Qtymul"] = 1;
                    dr["subopof"] = tblArticulos.Rows[0]["subopart"];
                    dr["disc"] = 0;
                    dr["disreason"] = "";
                    dr["dispercent"] = 0;
                    // RecFrio records whether the cold surcharge was applied, as 1 or 0.
                    dr["RecFrio"] = Convert.ToInt16(swrecargoFrio);
                    dr["envprep"] = "NO";
                    tblDetail.Rows.Add(dr);
                    tblDetail.AcceptChanges();
                    // Any unit other than "UN" is treated as weighed. The line is kept with Qty
                    // and Subtotal 0, filaPeso remembers its index, and swPesoLeido is cleared so
                    // later selections are blocked at the check above.
                    if (tblArticulos.Rows[0]["UNIDADDEMEDIDA"].ToString() != "UN")
                    {
                        filaPeso = tblDetail.Rows.Count - 1;
                        tblDetail.Rows[filaPeso]["Qty"] = 0;
                        tblDetail.Rows[filaPeso]["Subtotal"] = 0;
                        tblDetail.AcceptChanges();
                        swPesoLeido = false;
                    }
                    // Selects and scrolls to the newly added last row, then hands focus back to
                    // the barcode box.
                    object d = grdDetail.Items[tblDetail.Rows.Count - 1];
                    grdDetail.SelectedItem = d;
                    grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                    grdDetail.Focus();
                    this.Focus();
                    txtbarcode.Focus();
                    CalTotal();
                    break;
                // Appends sel[1] on a new line of the selected row's description. Rows with Qty 0,
                // such as a weighed line whose quantity is still 0, are left alone.
                case 2:
                    if (tblDetail.Rows.Count == 0) return;
                    if (grdDetail.SelectedIndex < 0) return;
                    if (Convert.ToInt16(tblDetail.Rows[grdDetail.SelectedIndex]["Qty"]) == 0) return;
                    string descripcion = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                    descripcion = descripcion + "\r" + sel[1];
                    tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = descripcion;
                    break;
                case 3:
                    if (tblDetail.Rows.Count == 0) return;
                    if (grdDetail.SelectedIndex < 0) return;
                    // Applies a percentage discount to the selected line. The discount is computed
                    // on Price times Qty; for example, Price 10.00, Qty 2 and 15 % give disc 3.00
                    // and Subtotal 17.00.
                    Wdisctip wdisc = new Wdisctip();
                    decimal porcentaje = 0;
                    DiscReason = "";
                    wdisc.opqty = 2;
                    wdisc.ShowDialog();
                    if (wdisc.Ok == false) return;
                    // Blank dialog text means 0 %, which also leaves the line's reason empty
                    // below.
                    if (wdisc.lblPorcen.Text.Trim() == "")
                    {
                        porcentaje = 0;
                        DiscReason = "";
                    }
                    else
                    {
                        porcentaje = Convert.ToDecimal(wdisc.lblPorcen.Text);
                    }
                    // sel[1] is the chosen reason text. It is stored on the line only when the
                    // percentage is not 0.
                    DiscReason = sel[1];
                    decimal precioItem = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["Price"]);
                    decimal cantItem = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["Qty"]);
                    // The discount uses Price, which already includes any offer or surcharge, and
                    // replaces Subtotal. Applying a discount again therefore starts from the
                    // undiscounted amount rather than stacking.
                    decimal subtotalItem = cantItem * precioItem;
                    tblDetail.Rows[grdDetail.SelectedIndex]["dispercent"] = porcentaje.ToString("#,#0.00");
                    tblDetail.Rows[grdDetail.SelectedIndex]["disc"] = (subtotalItem * porcentaje / 100).ToString("#,#0.00");
                    subtotalItem -= subtotalItem * porcentaje / 100;
                    tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = subtotalItem.ToString("#,#0.00");
                    if (porcentaje != 0)
                    {
                        tblDetail.Rows[grdDetail.SelectedIndex]["disreason"] = DiscReason;
                    }
                    else
                    {
                        tblDetail.Rows[grdDetail.SelectedIndex]["disreason"] = "";
                    }
                    CalTotal();
                    btnFavorites_Click(sender, null);
                    break;
                case 4:
                    if (grdDetail.SelectedIndex < 0)
                    {
                        Wdialogmessage wmsgRespon = new Wdialogmessage();
                        wmsgRespon.lblmessage.Text = "Please select the item to apply responsible!!!";
                        wmsgRespon.btncancel.Visibility = Visibility.Collapsed;
                        wmsgRespon.ShowDialog();
                        return;
                    }
                    // Sets the responsible on the selected line; ResponID also keeps the last
                    // chosen value for the window.
                    ResponID = sel[0];
                    tblDetail.Rows[grdDetail.SelectedIndex]["Respon"] = ResponID;
                    tblDetail.Rows[grdDetail.SelectedIndex]["HasRespon"] = true;
                    tblDetail.Rows[grdDetail.SelectedIndex]["NameRespon"] = sel[1];
                    break;
                case 5:
                    if (grdDetail.SelectedIndex < 0)
                    {
                        Wdialogmessage wmsgInstruc = new Wdialogmessage();
                        wmsgInstruc.lblmessage.Text = "Seleccione el Item para aplicar las instrucciones!!!";
                        wmsgInstruc.btncancel.Visibility = Visibility.Collapsed;
                        wmsgInstruc.ShowDialog();
                        return;
                    }
                    // Rows marked as menu components ("SI") do not take instructions.
                    if (tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "SI") return;
                    instrucciones = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                    // Each instruction goes on its own indented line, prefixed with "-", inside
                    // the description.
                    instrucciones = instrucciones + "\n  -" + sel[1];
                    tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = instrucciones;
                    // An envprep value other than "NO" or empty is changed to "RE" after editing.
                    // New lines start as "NO" and keep that value.
                    if (tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "NO" && tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "")
                    {
                        tblDetail.Rows[grdDetail.SelectedIndex]["envprep"] = "RE";
                    }
                    tblDetail.AcceptChanges();
                    break;
            }
            // Marks the order as modified. The early returns above, including the combo import,
            // leave this flag unchanged.
            swGuardar = true;

        }

        private void wartcombo_SelArticulo(object sender, DialogEventArgs args)
        {
        }
        /// <summary>
        /// Recomputes the totals from every tblDetail row. The gross subtotal is Price times Qty;
        /// the net subtotal sums the already discounted Subtotal values. The loyalty percentage and
        /// any coupon are then applied, and the results are shown in lblsubt, lbldesc and lbltotal.
        /// </summary>
        private void CalTotal()
        {
            int i = 0;
            double Subtotal1 = 0;
            double taxAmount = 0;
            double DiscAmount = 0;
            double SubtotalBruto = 0;
            double SurcharAmount = 0;
            for (i = 0; i <= tblDetail.Rows.Count - 1; i++)
            {
                // mira si es todo número o si es vacio                
                if (double.TryParse(tblDetail.Rows[i]["Subtotal"].ToString(), out _) == false) { continue; }

                // Prices include VAT, so the tax portion is amount × r / (1 + r). For example, a
                // Subtotal of 121.00 with TipoIva "3" contributes 121 × 0.21 / 1.21 = 21.00; other
                // TipoIva values add no tax.
                switch (tblDetail.Rows[i]["TipoIva"].ToString())
                {
                    case "3": //tax in
                        taxAmount += Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]) * 0.21 / 1.21;
                        break;

                    case "1": //tax IN Alimentacio
                        taxAmount += Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]) * 0.04 / 1.04;
                        break;

                    case "2": //tax IN General
                        taxAmount += Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]) * 0.1 / 1.1;
                        break;
                }
                // "price" resolves to the Price column because DataTable column lookups ignore
                // case when the name is unambiguous.
                SubtotalBruto += Convert.ToDouble(tblDetail.Rows[i]["price"]) * Convert.ToDouble(tblDetail.Rows[i]["Qty"]);
                Subtotal1 += Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]);
                DiscAmount += Convert.ToDouble(tblDetail.Rows[i]["disc"]);
            }
            // The VAT portion is reduced by the same loyalty percentage that is applied to the
            // total.
            taxAmount -= taxAmount * (double)DiscLoyalty / 100;
            decimal discLoyalty = DiscLoyalty;

            if (ordertype == 1)
            {
                SurcharAmount = (Subtotal1 + ((double)ParametersClass.Tax / 100) * taxAmount) * (double)ParametersClass.SurchargeCCBar / 100;
            }
            if (Subtotal1 < 20)//  20Es el monto minimo de consumo mínimo para fidelizació
            {
                // Below the minimum only the local discLoyalty is zeroed; the DiscLoyalty field
                // keeps its value for later recalculations.
                discLoyalty = 0;
            }

            lblsubt.Text = Math.Round(SubtotalBruto, 2).ToString("#,#0.00");

            // Example: Subtotal1 50.00 with DiscLoyalty 10 gives partDisc 5.00. lbldesc then shows
            // 5.00 plus the sum of the line discounts.
            double partDisc = (double)((discLoyalty) / 100) * Subtotal1;
            lbldesc.Text = (Math.Round(partDisc + DiscAmount, 2)).ToString("#,#0.00");

            // The DiscAmount terms cancel because Subtotal already has line discounts taken off,
            // so Total1 is Subtotal1 minus the loyalty part.
            double Total1 = Subtotal1 + DiscAmount - DiscAmount - partDisc;
            if (PromCupon)
            {
                // The coupon applies only when the total reaches MontoTicket. porValor selects a
                // fixed amount; otherwise ValorCupon is a percentage, e.g. 45.00 with 10 % becomes
                // 40.50.
                if (Total1 >= (double)MontoTicket)
                    if (porValor) Total1 -= (double)ValorCupon;
                    else Total1 -= Total1 * (double)ValorCupon / 100;
            }

            lbltotal.Text = Math.Round(Total1, 2).ToString("#,#0.00");
        }
        /// <summary>
        /// Opens the options page for the chosen article inside _mainFrame; sel[0] must fit Int16
        /// because of Convert.ToInt16. pOptions_SelectOption adds the chosen option and navigates
        /// back.
        /// </summary>
        private void pcategory_ShowOptions(object sender, DialogEventArgs args)
        {
            PItemOptions subOpc = new PItemOptions();
            subOpc.SelectOption += pOptions_SelectOption;
            string[] sel = args.Text.Split(',');
            subOpc.iditem = Convert.ToInt16(sel[0]);
            subOpc.nameitem = sel[1];
            _mainFrame.NavigationService.Navigate(subOpc);
        }

        /// <summary>
        /// Adds one unit of the selected option as a new line. op[0] is the option code looked up
        /// in ARTICULO_OPCION, op[2] is stored as subopof and op[3] prefixes the description. No
        /// offer, combo or weight handling is applied, and all price fields use the option price.
        /// </summary>
        void pOptions_SelectOption(object sender, DialogEventArgs args)
        {
            decimal m_opPrice = 0;
            string[] op = args.Text.Split(',');

            DataTable tPreus = sqlaccfb.LoadTable("Select  o.DESCRIPCION LABEL_VALUE,o.PRECIO SALE_OP_PRICE,o.INVEN_MULTIPLIER,P.TIPOIVA NO_TAX , P.TIPOIVA, P.UNIDADDEMEDIDA From ARTICULO_OPCION O  INNER JOIN ARTICULOS P on P.CODIGO=O.CODIGO_ART   Where o.CODIGO=" + Convert.ToInt64(op[0]));
            string agregadosD = "";
            string listoferta = "";
            DataRow dr = tblDetail.NewRow();
            dr["ID"] = op[0];
            dr["Qty"] = 1;
            dr["CantRe"] = 0;
            dr["Unidades"] = 1;
            dr["nroitem"] = tblDetail.Rows.Count + 1;
            dr["Descrip"] = op[3] + " - " + tPreus.Rows[0]["LABEL_VALUE"].ToString() + listoferta;
            m_opPrice = Convert.ToDecimal(tPreus.Rows[0]["SALE_OP_PRICE"]);
            dr["Subtotal"] = m_opPrice.ToString("#,#0.00");
            dr["Price"] = m_opPrice.ToString("#0.00");
            dr["PrecioU"] = m_opPrice.ToString("#0.00");
            dr["Enoferta"] = false;
            dr["Respon"] = "0";
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Elim"] = 0;
            dr["Unidad"] = tPreus.Rows[0]["UNIDADDEMEDIDA"].ToString();
            dr["grupocombo"] = 0;
            dr["escombo"] = 0;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["esmenu"] = "NO";
            dr["disc"] = 0;
            dr["disreason"] = "";
            dr["dispercent"] = 0;
            dr["RecFrio"] = Convert.ToInt16(swrecargoFrio);
            dr["TipoIva"] = tPreus.Rows[0]["TIPOIVA"].ToString();
            // NoTax ends up true for option lines, overwriting the false assigned above.
            dr["NoTax"] = true;
            // A null INVEN_MULTIPLIER keeps the multiplier at 1.
            if (Convert.IsDBNull(tPreus.Rows[0]["INVEN_MULTIPLIER"]))
            {
                dr["Qtymul"] = 1;
            }
            else
            {
                dr["Qtymul"] = tPreus.Rows[0]["INVEN_MULTIPLIER"].ToString();
            }
            dr["subopof"] = op[2];
            dr["disc"] = 0;
            dr["disreason"] = String.Empty;
            dr["dispercent"] = 0;
            dr["envprep"] = "NO";
            tblDetail.Rows.Add(dr);
            CalTotal();
            // Navigation returns to the page shown before the options page was opened.
            _mainFrame.NavigationService.GoBack();
            swGuardar = true;
        }
        /// <summary>
        /// Loads order ID. The header sets button state, customer, card, loyalty values and order
        /// type; the detail lines are then copied into tblDetail. Any exception, including a
        /// missing header row, is shown in a message box, and the remaining steps are skipped.
        /// </summary>
        private void ShowOrder()
        {
            decimal d = 0;
            DataTable tblOrder = new DataTable();
            string Track2;
            DataRow[] dchk;
            string sql = "Select Oh.*,cus.ADDRESS,l.DESCRIP,l.L_VALUE,l.RESET_POINTS_ON , m.DESCRIPCION MESA ,z.AREA_NAME ZONA  from VENTA_CABECERA Oh "
           + " LEFT Join CLIENTES cus on Oh.CUSTOMER_ID=cus.CUSTOMER_ID "
           + "LEFT Join LOYALTY_TYPES l on l.ID=cus.LOYALTY_TYPE "
           + "LEFT Join mesas m on m.ID=oh.TABLE_ID "
           + " LEFT Join AREA_MESAS z on z.ID =m.AREA_ID "
           + " WHERE oh.ORDER_NO=" + ID;
            try
            {
                tblOrder = sqlaccfb.LoadTable(sql);
                // A completed order has its editing buttons disabled and hidden.
                // pcategory_SelectItem also checks btnFinish and ignores selections for such an
                // order.
                if (Convert.ToBoolean(tblOrder.Rows[0]["ORDER_COMPLETED"]) == true)
                {
                    btnFinish.IsEnabled = false;
                    btnselMesa.IsEnabled = false;
                    btninstruc.IsEnabled = false;
                    btndiscount.IsEnabled = false;
                    btnCliente.IsEnabled = false;
                    btnGrabar.IsEnabled = false;
                    btnFinish.Visibility = Visibility.Collapsed;
                    btnselMesa.Visibility = Visibility.Collapsed;
                    btninstruc.Visibility = Visibility.Collapsed;
                    btndiscount.Visibility = Visibility.Collapsed;
                    btnCliente.Visibility = Visibility.Collapsed;
                    btnGrabar.Visibility = Visibility.Collapsed;
                }
                else
                {
                    btnFinish.IsEnabled = true;
                }
                if (tblOrder.Rows[0]["CUSTOMER_NAME"].ToString().Trim() != string.Empty)
                {
                    lblcustomer.Text = "Cliente: " + tblOrder.Rows[0]["CUSTOMER_NAME"].ToString();
                    CustName = tblOrder.Rows[0]["CUSTOMER_NAME"].ToString();
                }
                Tip = Convert.ToDecimal(tblOrder.Rows[0]["TOTAL_TIP"]);
                // BeforeTotal keeps the stored total with the tip added back.
                BeforeTotal = Convert.ToDecimal(tblOrder.Rows[0]["TOTAL"]) + Tip;
                // The last four characters of the decrypted card field go to CCEpx, and the rest
                // go to CardNumber.
                Track2 = sqlaccfb.Decrypt(tblOrder.Rows[0]["CCARD_ID"].ToString(), "YOUR_CARD_DECRYPTION_KEY");
                if (Track2.Length > 1)
                {
                    CCEpx = Track2.Substring(Track2.Length - 4, 4);
                    CardNumber = Track2.Substring(0, Track2.Length - 4);
                }
                CUSTID = Convert.ToInt32(tblOrder.Rows[0]["CUSTOMER_ID"]);
                TABLEID = Convert.ToInt32(tblOrder.Rows[0]["TABLE_ID"]);
                ResponID = tblOrder.Rows[0]["RESPONSIBLE"].ToString();
                DiscLoyalty = Convert.ToDecimal(tblOrder.Rows[0]["DISC_VALUE"]);
                // A null loyalty reset value or gift value becomes 0.
                if (Convert.IsDBNull(tblOrder.Rows[0]["RESET_POINTS_ON"]))
                {
                    ParametersClass.ResetPointOn = 0;
                }
                else
                {
                    ParametersClass.ResetPointOn = Convert.ToDecimal(tblOrder.Rows[0]["RESET_POINTS_ON"]);
                }
                if (Convert.IsDBNull(tblOrder.Rows[0]["GIFT_VALUE"]))
                {
                    GiftAmount = 0;
                }
                else
                {
                    GiftAmount = Convert.ToDecimal(tblOrder.Rows[0]["GIFT_VALUE"]);
                }
                // The table and zone indicators are hidden first and shown again only for table
                // orders (type "2"). Types not listed leave lbltypeorder unchanged.
                imgmesa.Visibility = Visibility.Collapsed;
                lblMesa.Visibility = Visibility.Collapsed;
                imgzona.Visibility = Visibility.Collapsed;
                lblzona.Visibility = Visibility.Collapsed;
                switch (tblOrder.Rows[0]["ORDER_TYPE"].ToString().Trim())
                {
                    case "2":
                        lbltypeorder.Text = " PARA LA MESA ";
                        imgmesa.Visibility = Visibility.Visible;
                        lblMesa.Visibility = Visibility.Visible;
                        lblMesa.Text = tblOrder.Rows[0]["MESA"].ToString();
                        btnselMesa.Visibility = Visibility.Visible;
                        imgzona.Visibility = Visibility.Visible;
                        lblzona.Visibility = Visibility.Visible;
                        lblzona.Text = "Zona :" + tblOrder.Rows[0]["ZONA"].ToString();
                        btnselMesa.Visibility = Visibility.Visible;
                        break;
                    case "3":
                        lbltypeorder.Text = " DELIVERY ";
                        break;
                    case "6":
                        lbltypeorder.Text = " PARA RECOGER ";
                        break;
                    case "9":
                        lbltypeorder.Text = " PARA LLEVAR ";
                        break;
                }
                // ordertype is read by CalTotal, which computes a surcharge only for type 1.
                ordertype = Convert.ToInt16(tblOrder.Rows[0]["ORDER_TYPE"]);
                // filtrar is selected as 0 for every row; the merge below sets it to 1 on stored
                // lines that must be dropped.
                tblOrder = sqlaccfb.LoadTable("Select od.*,a.TIPOIVA,a.ENOFERTA ,A.TIPOPROMOCION,a.ES_COMBO,a.UNIDADDEMEDIDA,0 filtrar from VENTA_DETALLE od  left join ARTICULOS a on a.CODIGO=od.ITEM_ID  WHERE CAB_ID=" + ID + " order by od.NUMBEROFITEM asc ");

                DataRow[] foundRows;
                // Without swTicket, the screen is cleared and every stored line is appended. With
                // it, stored items already on screen are added into the existing row's Qty and
                // then removed from the stored set. For example, screen ID 15 Qty 2 and stored ID
                // 15 Qty 3 leave a single row with Qty 5.
                if (swTicket == false)
                {
                    tblDetail.Rows.Clear();
                }
                else
                {
                    for (int i = 0; i <= tblOrder.Rows.Count - 1; i++)
                    {
                        foundRows = tblDetail.Select("ID='" + tblOrder.Rows[i]["ITEM_ID"].ToString() + "'");
                        if (foundRows.Length > 0)
                        {
                            tblOrder.Rows[i]["filtrar"] = 1;
                        }
                    }
                    tblOrder.AcceptChanges();
                    for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                    {
                        // Only the first stored row with the same ITEM_ID is added to the screen
                        // quantity, even if several exist.
                        foundRows = tblOrder.Select("ITEM_ID='" + tblDetail.Rows[i]["ID"].ToString() + "'");
                        if (foundRows.Length > 0)
                        {
                            d = Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                            tblDetail.Rows[i]["Qty"] = d + Convert.ToDecimal(foundRows[0]["Qty"]);
                        }
                    }
                    tblDetail.AcceptChanges();
                }
                dchk = tblOrder.Select("filtrar=1");
                foreach (DataRow r in dchk)
                {
                    r.Delete();
                }
                tblOrder.AcceptChanges();

                colpagado.Visibility = Visibility.Collapsed;
                for (int i = 0; i <= tblOrder.Rows.Count - 1; i++)
                {
                    DataRow dr = tblDetail.NewRow();
                    dr["ID"] = tblOrder.Rows[i]["ITEM_ID"].ToString();
                    dr["nroitem"] = tblOrder.Rows[i]["NUMBEROFITEM"].ToString();
                    // A null partial-payment id becomes 0. Any paid line makes the paid column
                    // visible.
                    dr["idpagopar"] = (tblOrder.Rows[i]["ID_PAGO_PAR"] == DBNull.Value ? 0 : Convert.ToInt32(tblOrder.Rows[i]["ID_PAGO_PAR"]));
                    if (Convert.ToInt16(tblOrder.Rows[i]["PAID"]) == 1)
                    {
                        dr["pagado"] = "SI";
                        colpagado.Visibility = Visibility.Visible;
                    }
                    else dr["pagado"] = "NO";
                    dr["Qty"] = tblOrder.Rows[i]["QTY"].ToString();
                    dr["CantRe"] = 0;
                    dr["Descrip"] = tblOrder.Rows[i]["ITEM_DESCRIPTION"].ToString();
                    if (!Convert.IsDBNull(tblOrder.Rows[i]["UNIDADDEMEDIDA"]))
                        dr["Unidad"] = tblOrder.Rows[i]["UNIDADDEMEDIDA"].ToString();
                    else
                        dr["Unidad"] = "UN";
                    dr["Unidades"] = 1;
                    // "MD" lines keep the literal text "MD" as their Subtotal, which CalTotal
                    // skips because it is not numeric.
                    if (tblOrder.Rows[i]["TIPO_LINEA"].ToString() == "MD")
                        dr["Subtotal"] = "MD";
                    else
                        dr["Subtotal"] = Convert.ToDecimal(tblOrder.Rows[i]["SUB_TOTAL"]).ToString("#,#0.00");
                    dr["TipoIva"] = tblOrder.Rows[i]["TIPOIVA"].ToString();
                    dr["Price"] = Convert.ToDecimal(tblOrder.Rows[i]["PRICE"]).ToString("#,#0.00");
                    dr["PrecioU"] = tblOrder.Rows[i]["PRICE"].ToString();
                    dr["Enoferta"] = tblOrder.Rows[i]["ENOFERTA"].ToString();
                    dr["Tipoferta"] = tblOrder.Rows[i]["TIPOPROMOCION"].ToString();
                    dr["NoTax"] = Convert.ToBoolean(tblOrder.Rows[i]["NO_TAX"]);
                    dr["Respon"] = tblOrder.Rows[i]["RESPON"].ToString();
                    dr["NameRespon"] = string.Empty;
                    dr["subopof"] = Convert.ToInt16(tblOrder.Rows[i]["SUBOP_OF"]);
                    dr["Qtymul"] = Convert.ToDecimal(tblOrder.Rows[i]["INV_MULTIPLIER"]);
                    dr["HasRespon"] = 0;
                    // The line discount is rebuilt from the stored percentage: QTY 2, PRICE 10 and
                    // DISC_VALUE 15 give 3.00.
                    d = Convert.ToDecimal(tblOrder.Rows[i]["QTY"]) * Convert.ToDecimal(tblOrder.Rows[i]["PRICE"]) * (Convert.ToDecimal(tblOrder.Rows[i]["DISC_VALUE"]) / 100);
                    dr["disc"] = d.ToString("#,#0.00");
                    dr["disreason"] = tblOrder.Rows[i]["DISC_REASON"].ToString();
                    dr["dispercent"] = tblOrder.Rows[i]["DISC_VALUE"].ToString();
                    if (!Convert.IsDBNull(tblOrder.Rows[i]["ES_COMBO"]))
                        dr["escombo"] = tblOrder.Rows[i]["ES_COMBO"].ToString();
                    else
                        dr["escombo"] = "0";
                    dr["articuloscombo"] = tblOrder.Rows[i]["COMBOITEMS"].ToString();
                    dr["Elim"] = Convert.ToInt16(tblOrder.Rows[i]["ELIM"]);
                    dr["grupocombo"] = Convert.ToInt16(tblOrder.Rows[i]["GRUPOCOMBO"]);
                    // Any nonzero GRUPOCOMBO marks the reloaded line as a menu component ("SI"),
                    // which blocks instructions on it.
                    if (Convert.ToInt16(tblOrder.Rows[i]["GRUPOCOMBO"]) != 0)
                        dr["esmenu"] = "SI";
                    else
                        dr["esmenu"] = "NO";
                    dr["grupomenu"] = tblOrder.Rows[i]["GRUPOMENU"].ToString();
                    dr["tipolinea"] = tblOrder.Rows[i]["TIPO_LINEA"].ToString();
                    dr["oferta"] = tblOrder.Rows[i]["COD_OFERTA"].ToString();
                    dr["RecFrio"] = Convert.ToInt16(tblOrder.Rows[i]["RECARGO_FRIO"]);
                    dr["envprep"] = tblOrder.Rows[i]["ENV_PREP"].ToString();
                    tblDetail.Rows.Add(dr);
                }
                // nrogrupo continues from the highest group in tblDetail, so new combos do not
                // reuse a number. When there are no values, Compute returns DBNull and nrogrupo
                // becomes 0.
                object oLevel = tblDetail.Compute("max([GRUPOCOMBO])", string.Empty);
                nrogrupo = (oLevel != null && oLevel != DBNull.Value ? Convert.ToInt16(oLevel) : 0);
                CalTotal();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        private void Sincronizar()
        {
        }
    }
}
