/*
 * Builds, edits and totals the sale lines of a point-of-sale window, all kept in the shared
 * tblDetail table that grdDetail shows row for row, so a grid index is used directly as a table
 * row index. Category and option popups raise events whose text is split on commas into fields
 * that choose the action. A menu opens a menu chooser and cargar_menu then writes a header line
 * plus component lines. An article is read from Firebird and priced by customer, article or coupon
 * promotion, and the other modes change the selected line's text, discount or responsible person.
 * CalTotal sums the lines into the gross, discount and total labels and then refreshes the kitchen
 * badge, while swGuardar marks the sale as changed and swPesoLeido holds back new articles while a
 * weighed line waits for its weight.
 */
using System;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using DevExpress.Xpf.Core;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;

namespace DorriTix
{
    public partial class WinPOSNuevo : Window
    {
        /// <summary>
        /// Writes a menu into tblDetail as one header line of type CME that carries the whole
        /// price, followed by one MD line at price zero for each row of tbldet, all sharing the
        /// group key gmenu in grupocombo. With fila -1 the lines are appended. Otherwise the group
        /// whose grupocombo equals grupomenu is removed and the new one is inserted at index fila,
        /// each component taking its envprep from a line with the same ID in tblMenuAntes. Any
        /// exception is shown in an error dialog instead of being raised.
        /// </summary>
        void cargar_menu(DataTable tbldet, Int32 idmenu, string descrip, decimal precio, int fila, string grupomenu, Object ivaDeLaLineaVendida = null)
        {
            string articulos = "";
            int nroite;
            string gmenu = "";
            // Todas las lineas del menu toman el tipo de IVA de la linea que se
            // sustituye (ivaDeLaLineaVendida) o, si no viene, el del menu.
            decimal tiposIvaMenu = IvaMenu.DeLaLineaODelMenu(sqlaccfb, idmenu, ivaDeLaLineaVendida);



            try
            {
                // fila -1 means a new menu. Any other value is the index at which an existing menu
                // is rebuilt, and grupomenu then names the group to replace.
                if (fila == -1)
                {

                    nroite = tblDetail.Rows.Count + 1;
                    // The group key joins the menu id and the next item number as text rather than
                    // adding them: idmenu 12 with 4 existing rows gives "125".
                    gmenu = idmenu + nroite.ToString();

                    DataRow dr = tblDetail.NewRow();
                    dr["ID"] = idmenu;
                    dr["nroitem"] = tblDetail.Rows.Count + 1;
                    dr["Unidad"] = "UN";
                    dr["Qty"] = 1;
                    dr["CantRe"] = 0;
                    dr["qtyenviada"] = 0;
                    dr["descenviada"] = "";
                    dr["Unidades"] = 0;
                    dr["PrecioU"] = precio;
                    dr["Descrip"] = descrip;
                    dr["articuloscombo"] = articulos;
                    dr["escombo"] = "0";
                    dr["esmenu"] = "SI";
                    dr["TipoIva"] = IvaMenu.ParaLaRejilla(tiposIvaMenu);
                    dr["Enoferta"] = "0";
                    dr["Price"] = precio.ToString("#,#0.00");
                    // The header holds the full menu price in Subtotal, so it is the only line of
                    // the group that CalTotal adds to the total and tax.
                    dr["Subtotal"] = precio.ToString("#,#0.00");
                    dr["Tipoferta"] = "";
                    dr["Respon"] = 0;
                    dr["HasRespon"] = false;
                    dr["NoTax"] = false;
                    dr["Elim"] = 0;
                    dr["grupocombo"] = gmenu;
                    dr["grupomenu"] = "";
                    dr["tipolinea"] = "CME";
                    dr["Qtymul"] = 1;
                    dr["subopof"] = 0;
                    dr["disc"] = 0;
                    dr["disreason"] = "";
                    dr["dispercent"] = 0;
                    dr["RecFrio"] = 0;
                    dr["envprep"] = "NO";

                    tblDetail.Rows.Add(dr);
                    tblDetail.AcceptChanges();

                    foreach (DataRow row in tbldet.Rows)
                    {
                        DataRow dritem = tblDetail.NewRow();
                        dritem["ID"] = row["iditem"];
                        // Components continue the numbering after the header: with the header as
                        // item 5, three components become items 6, 7 and 8.
                        dritem["nroitem"] = tblDetail.Rows.Count + 1;
                        dritem["Unidad"] = "UN";
                        dritem["Qty"] = 1;
                        dritem["CantRe"] = 0;
                        dritem["qtyenviada"] = 0;
                        dritem["descenviada"] = "";
                        dritem["Unidades"] = 0;
                        dritem["PrecioU"] = 0.00;
                        dritem["Descrip"] = row["Descrip"];
                        dritem["articuloscombo"] = "";
                        dritem["escombo"] = "0";
                        dritem["esmenu"] = "SI";
                        dritem["TipoIva"] = IvaMenu.ParaLaRejilla(tiposIvaMenu);
                        dritem["Enoferta"] = "0";
                        dritem["Price"] = "0.00";
                        // The text "MD" in Subtotal fails the numeric parse in CalTotal, so
                        // components never add to the total or the tax.
                        dritem["Subtotal"] = "MD";
                        dritem["Tipoferta"] = "";
                        dritem["Respon"] = 0;
                        dritem["HasRespon"] = false;
                        dritem["NoTax"] = false;
                        dritem["Elim"] = 0;
                        dritem["grupocombo"] = gmenu;
                        // grupomenu takes the component's idgrupo from the chosen menu items, and
                        // subopof takes its subopde value.
                        dritem["grupomenu"] = row["idgrupo"];
                        dritem["tipolinea"] = "MD";
                        dritem["Qtymul"] = 1;
                        dritem["subopof"] = row["subopde"];

                        dritem["disc"] = 0;
                        dritem["disreason"] = "";
                        dritem["dispercent"] = 0;
                        dritem["RecFrio"] = 0;
                        dritem["envprep"] = "NO";

                        tblDetail.Rows.Add(dritem);

                    }
                    // The grid's last item is the last component just added; it is selected and
                    // scrolled into view so the whole menu is visible.
                    object item = this.grdDetail.Items[tblDetail.Rows.Count - 1];
                    grdDetail.SelectedItem = item;
                    grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                    grdDetail.Focus();
                    // Marks the sale as changed and refreshes the totals, which now include the
                    // header price.
                    swGuardar = true;
                    CalTotal();
                }
                else
                {
                    // Walks from the end so that a row Delete removes at once, one still in the
                    // Added state, doesn't shift rows not yet checked. Rows already accepted are
                    // only marked, and the AcceptChanges that follows removes them.
                    for (int x = tblDetail.Rows.Count - 1; x >= 0; x--)
                    {
                        DataRow dr = tblDetail.Rows[x];
                        if (dr["grupocombo"].ToString() == grupomenu) dr.Delete();
                    }
                    tblDetail.AcceptChanges();
                    nroite = fila;
                    // The rebuilt key comes from fila, the insert index: idmenu 12 with fila 3
                    // gives "123".
                    gmenu = idmenu + nroite.ToString();

                    DataRow dr2 = tblDetail.NewRow();
                    dr2["ID"] = idmenu;
                    dr2["nroitem"] = fila;
                    dr2["Unidad"] = "UN";
                    dr2["Qty"] = 1;
                    dr2["CantRe"] = 0;
                    dr2["qtyenviada"] = 0;
                    dr2["descenviada"] = "";
                    dr2["Unidades"] = 0;
                    dr2["PrecioU"] = precio;
                    dr2["Descrip"] = descrip;
                    dr2["articuloscombo"] = articulos;
                    dr2["escombo"] = "0";
                    dr2["esmenu"] = "SI";
                    dr2["TipoIva"] = IvaMenu.ParaLaRejilla(tiposIvaMenu);
                    dr2["Enoferta"] = "0";
                    dr2["Price"] = precio.ToString("#,#0.00");
                    dr2["Subtotal"] = precio.ToString("#,#0.00");
                    dr2["Tipoferta"] = "";
                    dr2["Respon"] = 0;
                    dr2["HasRespon"] = false;
                    dr2["NoTax"] = false;
                    dr2["Elim"] = 0;
                    dr2["grupocombo"] = gmenu;
                    dr2["grupomenu"] = gmenu;
                    dr2["tipolinea"] = "CME";
                    dr2["Qtymul"] = 1;
                    dr2["subopof"] = 0;
                    dr2["disc"] = 0;
                    dr2["disreason"] = "";
                    dr2["dispercent"] = 0;
                    dr2["RecFrio"] = 0;
                    dr2["envprep"] = "NO";

                    // The header goes to index fila, and the components are placed after it.
                    tblDetail.Rows.InsertAt(dr2, fila);
                    tblDetail.AcceptChanges();

                    foreach (DataRow row in tbldet.Rows)
                    {
                        // fila is raised before each insert, so components land right after the
                        // header: header at 3, components at 4, 5 and so on. After the loop fila
                        // holds the index of the last component.
                        fila ++;
                        DataRow[] foundRows;

                        // The filter string is built by concatenating iditem, so it needs that
                        // value to be numeric to form a valid expression.
                        foundRows = tblMenuAntes.Select("ID=" + row["iditem"]);


                        DataRow dritem = tblDetail.NewRow();
                        dritem["ID"] = row["iditem"];
                        dritem["nroitem"] = fila;
                        dritem["Unidad"] = "UN";
                        dritem["Qty"] = 1;
                        dritem["CantRe"] = 0;
                        dritem["qtyenviada"] = 0;
                        dritem["descenviada"] = "";
                        dritem["Unidades"] = 0;
                        dritem["PrecioU"] = 0.00;
                        dritem["Descrip"] = row["Descrip"];
                        dritem["articuloscombo"] = "";
                        dritem["escombo"] = "0";
                        dritem["esmenu"] = "SI";
                        dritem["TipoIva"] = IvaMenu.ParaLaRejilla(tiposIvaMenu);
                        dritem["Enoferta"] = "0";
                        dritem["Price"] = "0.00";
                        dritem["Subtotal"] = "MD";
                        dritem["Tipoferta"] = "";
                        dritem["Respon"] = 0;
                        dritem["HasRespon"] = false;
                        dritem["NoTax"] = false;
                        dritem["Elim"] = 0;
                        dritem["grupocombo"] = gmenu;
                        dritem["grupomenu"] = row["idgrupo"];
                        dritem["tipolinea"] = "MD";
                        dritem["Qtymul"] = 1;
                        dritem["subopof"] = row["subopde"];
                        dritem["disc"] = 0;
                        dritem["disreason"] = "";
                        dritem["dispercent"] = 0;
                        dritem["RecFrio"] = 0;

                        // A component found in tblMenuAntes keeps its envprep value. Otherwise it
                        // starts as NO, which the kitchen badge counts as pending.
                        if (foundRows.Length != 0) dritem["envprep"] = foundRows[0]["envprep"];
                        else dritem["envprep"] = "NO";

                        tblDetail.Rows.InsertAt(dritem, fila);
                    }
                    tblDetail.AcceptChanges();
                    // Renumbers every line from 1 to n after the insertions, because the inserted
                    // rows took numbers from fila while the rows after them kept their old
                    // numbers.
                    for (int x = 0; x <= tblDetail.Rows.Count - 1; x++)
                    {
                        tblDetail.Rows[x]["nroitem"] = x + 1;
                    }

                    tblDetail.AcceptChanges();
                    // Clamps fila to the last grid index before selecting it. With an empty grid
                    // it becomes -1 and nothing is selected.
                    if (fila > grdDetail.Items.Count - 1) fila = grdDetail.Items.Count - 1;

                    if (fila >= 0)
                    {
                        object item2 = this.grdDetail.Items[fila];
                        grdDetail.SelectedItem = item2;
                        grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                        grdDetail.Focus();
                    }
                    swGuardar = true;
                    CalTotal();
                }

            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso("Error: " + ex.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
            }

        }
        /// <summary>
        /// Handles a pick from the category popup, doing nothing while btnFinish is disabled.
        /// args.Text is split on commas. Field 0 is a code and field 1 a description. Field 2 is
        /// "0" for a plain article and something else when field 0 names an article option. Field 3
        /// is a price, and field 4 is the kind: MEN starts the menu flow, and any other kind is
        /// handled by the current opselitem mode.
        /// </summary>
        private void pcategory_SelectItem(object sender, DialogEventArgs args)
        {
           

            if (!btnFinish.IsEnabled) return;
            string[] words = args.Text.Split(',');
            int idmenu;
            string descmenu;
            decimal price;
            string p;
            string mensamod = "";
            decimal items;
            items = 0;
            string DiscProm = "";
            switch (words[4])
            {
                case "MEN":
                    {
                        idmenu = Convert.ToInt32(words[0]);
                        descmenu = words[1];
                        price = Convert.ToDecimal(words[3]);

                        // The menu chooser is modal. After it closes, swok tells whether it was
                        // confirmed, tblitemsMenu holds the chosen components and tcostos is added
                        // to the menu price.
                        WSelecMenuNuevo wmenus = new WSelecMenuNuevo();
                        wmenus.IdMenu = idmenu;
                        wmenus.nombre = descmenu;
                        wmenus.precio = price;
                        wmenus.ShowDialog();

                        if (wmenus.swok)
                        {
                            if (wmenus.tblitemsMenu.Rows.Count != 0)
                            {
                                // fila -1 makes cargar_menu append the menu. The price passed is
                                // the list price plus tcostos, so 12.00 with 1.50 gives a header
                                // of 13.50.
                                cargar_menu(wmenus.tblitemsMenu, Convert.ToInt32(words[0]), words[1], Convert.ToDecimal(words[3]) + wmenus.tcostos, -1, "", null);
                                
                                
                            }
                        }

                        // Returns before the swGuardar at the end; cargar_menu sets it itself when
                        // it adds lines.
                        return;
                    }
                default:
                {
                        if (words[2] == "0")
                        {
                            p = words[0];
                        }
                        else
                        {
                            p = words[2];
                        }

                        int qtyitem = 1;

                        // While swPesoLeido is false every pick other than a menu is ignored. Case
                        // 1 clears it after adding a line whose unit isn't UN.
                        if (!swPesoLeido) return;

                        // opselitem sets what a pick means: 1 adds an article, 2 appends text to
                        // the selected line, 3 applies a percentage discount, 4 assigns a
                        // responsible person and 5 appends a preparation instruction.
                        switch (opselitem)
                        {


                            case 1:
                                string mensa;
                                string q;
                                decimal suboferta;
                                decimal tcostos;
                                DataTable tbloferta;
                                

                                tcostos = 0;
                                suboferta = 0;

                                // With the cold surcharge on, ParametersClass.RecFrio is added to
                                // PrecioU, Price and Subtotal of the new line, and RecFrio on the
                                // line becomes 1.
                                if (swrecargoFrio) tcostos = ParametersClass.RecFrio;

                                // A plain article is read by its own CODIGO. An option reads its
                                // price from ARTICULO_OPCION, its description as article and
                                // option joined by " - ", and its parent article code as subopart.
                                // Both queries return the same column names, so the code below
                                // reads either result the same way.
                                if (words[2] == "0")
                                {
                                    // The code is converted to Int64 before it is concatenated, so
                                    // a non-numeric field throws here instead of reaching the SQL
                                    // text.
                                    q = @"Select a.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.UNIDADDEMEDIDA, 0 subopart, a.TIPOPROMOCION,a.ES_COMBO,a.CAN_PROD_COMB From ARTICULOS a  Where a.CODIGO=" + Convert.ToInt64(words[0]);
                                }
                                else
                                {
                                    q = @"Select o.PRECIO SALE_PRICE, (a.DESCRIPCION || ' - ' || o.DESCRIPCION) LABEL_VALUE, a.TIPOIVA,a.ENOFERTA,a.UNIDADDEMEDIDA,a.TIPOPROMOCION,a.ES_COMBO,a.CAN_PROD_COMB,a.CODIGO subopart  From ARTICULOS a  INNER join ARTICULO_OPCION o on o.CODIGO_ART = a.CODIGO  Where o.CODIGO = " + Convert.ToInt64(words[0]);
                                }
                                // Only the first row returned by the query is read below.
                                tbloferta = sqlaccfb.LoadTable(q);
                                DataRow dr = tblDetail.NewRow();
                                dr["ID"] = words[0];
                                dr["nroitem"] = tblDetail.Rows.Count + 1;
                                dr["Unidad"] = tbloferta.Rows[0]["UNIDADDEMEDIDA"];
                                dr["Qty"] = qtyitem;
                                dr["CantRe"] = 0;
                                dr["qtyenviada"] = 0;
                                dr["descenviada"] = "";
                                dr["Unidades"] = qtyitem;

                                mensa = "";
                                decimal precioitem = Convert.ToDecimal(tbloferta.Rows[0]["SALE_PRICE"]);
                                // The sale price is rounded to two decimals before any surcharge:
                                // 3.456 becomes 3.46, and with a surcharge of 0.50 PrecioU is
                                // 3.96.
                                precioitem = Math.Round(precioitem, 2);

                                dr["PrecioU"] = precioitem + tcostos;

                                // A combo opens WArticulosCombo, which builds its own component
                                // rows. When it returns rows, those rows are imported in place of
                                // dr and the method returns.
                                if (Convert.ToInt16(tbloferta.Rows[0]["ES_COMBO"]) == 1)
                                {
                                    WArticulosCombo wart = new WArticulosCombo();
                                    wart.SelArticulo += new DialogEventHandler(wartcombo_SelArticulo);
                                    wart.CantArt = Convert.ToInt16(tbloferta.Rows[0]["CAN_PROD_COMB"]);
                                    wart.descripcombo = tbloferta.Rows[0]["LABEL_VALUE"].ToString();
                                    wart.PrecioCombo = precioitem;
                                    wart.idcombo = words[0];
                                    wart.ShowDialog();

                                    if (!wart.cancelado)
                                    {
                                        if (wart.tbldetalle != null)
                                        {
                                            // nrogrupo gives each combo a new group number,
                                            // written into grupocombo of every imported row so the
                                            // combo's rows stay linked.
                                            nrogrupo++;
                                            foreach (DataRow dr2 in wart.tbldetalle.Rows)
                                            {
                                                dr2["grupocombo"] = nrogrupo;
                                                // ImportRow appends a copy at the end, so the last
                                                // row of tblDetail is the one just imported, and its
                                                // nroitem becomes the new row count.
                                                tblDetail.ImportRow(dr2);
                                                DataRow drc = tblDetail.Rows[tblDetail.Rows.Count - 1];
                                                drc["nroitem"] = tblDetail.Rows.Count;
                                                drc["qtyenviada"] = 0;
                                                drc["descenviada"] = "";
                                                drc["esmenu"] = "NO";
                                                drc["grupomenu"] = "";
                                                drc["RecFrio"] = 0;
                                                drc["envprep"] = "NO";

                                            }
                                            tblDetail.AcceptChanges();
                                            CalTotal();
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // A cancelled combo leaves the sale untouched and skips
                                        // the swGuardar at the end.
                                        return;
                                    }
                                }
                                else
                                {


                                    // mensamod is empty here, so the description is the label from
                                    // the query.
                                    dr["Descrip"] = tbloferta.Rows[0]["LABEL_VALUE"].ToString() + mensamod;
                                }

                                dr["articuloscombo"] = mensa;
                                dr["escombo"] = tbloferta.Rows[0]["ES_COMBO"].ToString();
                                dr["esmenu"] = "NO";
                                dr["TipoIva"] = tbloferta.Rows[0]["TIPOIVA"].ToString();

                                dr["Enoferta"] = tbloferta.Rows[0]["ENOFERTA"].ToString();

                                // Without a coupon promotion, the price comes from a customer
                                // offer when AplicarOfertaCli sets promCli. Failing that it comes
                                // from the article's own offer when ENOFERTA is "1", and otherwise
                                // from the list price. Under a coupon the list price is used, and
                                // the coupon acts on the total in CalTotal.
                                if (!PromCupon)
                                {

                                    suboferta = precioitem;
                                    // suboferta starts at the list price and is passed by
                                    // reference so AplicarOfertaCli can replace it. DiscProm is
                                    // passed the same way.
                                    AplicarOfertaCli(words[0], ref suboferta, ref DiscProm);
                                    if (promCli)
                                    {
                                        // Under a customer offer, Price and Subtotal use the offer
                                        // price plus surcharge. With Qty still 1, both show the
                                        // same amount.
                                        dr["Price"] = (suboferta + items + tcostos).ToString("#,#0.00");
                                        dr["Subtotal"] = (Convert.ToDecimal(dr["Qty"]) * (suboferta + items + tcostos)).ToString("#,#0.00");
                                    }
                                    if (!promCli)
                                        if (tbloferta.Rows[0]["ENOFERTA"].ToString() == "1")
                                        {
                                            // A zero result from precioOferta is treated as no
                                            // offer: the list price is kept and oferta is cleared.
                                            // A non-zero price is rounded to two decimals, and
                                            // codoferta is stored in oferta.
                                            suboferta = precioOferta(words[0], tbloferta.Rows[0]["TIPOPROMOCION"].ToString(), 1);
                                            suboferta = Math.Round(suboferta, 2);

                                            if (suboferta != 0)
                                            {
                                                dr["Price"] = (suboferta + items + tcostos).ToString("#0.00");
                                                dr["Subtotal"] = suboferta + items + tcostos;
                                                dr["oferta"] = codoferta;
                                            }
                                            else
                                            {
                                                dr["Price"] = (precioitem + items + tcostos).ToString("#,#0.00");
                                                dr["Subtotal"] = (precioitem + items + tcostos).ToString("#,#0.00");
                                                dr["oferta"] = "";


                                            }
                                        }
                                        else
                                        {

                                            dr["Price"] = (precioitem + items + tcostos).ToString("#,#0.00");                                            
                                            // Subtotal is Qty times the unit price with surcharge;
                                            // Qty is still 1 here, so it equals Price.
                                            dr["Subtotal"] = (Convert.ToDecimal(dr["Qty"]) * (precioitem + items + tcostos)).ToString("#,#0.00");
                                        }
                                }
                                else
                                {
                                    dr["Price"] = (precioitem + tcostos).ToString("#,#0.00");                                    
                                    dr["Subtotal"] = (Convert.ToDecimal(dr["Qty"]) * (precioitem + tcostos) + items).ToString("#,#0.00");

                                }
                                dr["Tipoferta"] = tbloferta.Rows[0]["TIPOPROMOCION"].ToString();
                                dr["Respon"] = 0;
                                dr["HasRespon"] = false;
                                dr["NoTax"] = false;
                                dr["Elim"] = 0;
                                dr["grupocombo"] = 0;
                                dr["Qtymul"] = 1;
                                dr["subopof"] = tbloferta.Rows[0]["subopart"];
                                dr["disc"] = 0;
                                dr["disreason"] = "";
                                dr["dispercent"] = 0;
                                // Convert.ToInt16 of the boolean stores 1 when the cold surcharge
                                // applied and 0 otherwise.
                                dr["RecFrio"] = Convert.ToInt16(swrecargoFrio);
                                dr["envprep"] = "NO";


                                tblDetail.Rows.Add(dr);

                                tblDetail.AcceptChanges();

                                // A unit other than UN marks an article sold by weight. The line
                                // is kept at quantity and subtotal zero and remembered in
                                // filaPeso, and swPesoLeido is cleared so further picks wait until
                                // the weight is set.
                                if (tbloferta.Rows[0]["UNIDADDEMEDIDA"].ToString() != "UN")
                                {
                                    filaPeso = tblDetail.Rows.Count - 1;
                                    tblDetail.Rows[filaPeso]["Qty"] = 0.000;
                                    tblDetail.Rows[filaPeso]["Subtotal"] = 0.000;

                                    tblDetail.AcceptChanges();
                                    swPesoLeido = false;
                                }

                                // Selects the new last line, then leaves focus in txtbarcode so
                                // the next scan goes to the barcode box.
                                object item = this.grdDetail.Items[tblDetail.Rows.Count - 1];
                                grdDetail.SelectedItem = item;
                                grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                                grdDetail.Focus();
                                this.Focus();
                                txtbarcode.Focus();
                                CalTotal();
                                break;

                            case 2:
                                // Text is only appended to a selected line with a non-zero
                                // quantity. The selected grid index is used directly as the
                                // tblDetail row index.
                                if (tblDetail.Rows.Count == 0)
                                {
                                    return;
                                }
                                if (grdDetail.SelectedIndex < 0)
                                {
                                    return;
                                }

                                // Convert.ToInt16 rounds the quantity, so a weighed 0.4 also
                                // counts as zero and is refused.
                                if (Convert.ToInt16(tblDetail.Rows[grdDetail.SelectedIndex]["Qty"]) == 0)
                                {
                                    return;
                                }
                                p = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                                // The new text goes on its own line after a carriage return.
                                p = p + "\r" + words[1];
                                tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = p;

                                break;
                            case 3:
                                if (tblDetail.Rows.Count == 0)
                                {
                                    return;
                                }
                                if (grdDetail.SelectedIndex < 0)
                                {
                                    return;
                                }

                                // opqty 2 is set before the discount dialog opens. On confirmation
                                // lblPorcen holds the percentage, and an empty label means no
                                // discount.
                                Wdisctip wdisctip = new Wdisctip();
                                decimal suma;
                                suma = 0;
                                DiscReason = "";



                                wdisctip.opqty = 2;

                                wdisctip.ShowDialog();

                                if (!wdisctip.Ok)
                                {
                                    return;
                                }
                                else
                                {
                                 
                                        if (wdisctip.lblPorcen.Text.Trim() == "")
                                        {
                                            suma = 0;
                                            DiscReason = "";
                                        }
                                        else
                                        {
                                            suma = Convert.ToDecimal(wdisctip.lblPorcen.Text);
                                        }
                                        // The pick's description becomes the reason, but it is
                                        // stored on the line only when the percentage isn't zero.
                                        DiscReason = words[1];
                                  
                                }

                                // The discount is recomputed from Price times Qty, so a new
                                // percentage replaces an earlier one instead of stacking. Price
                                // 4.00, Qty 3 and 10% give disc 1.20 and Subtotal 10.80, and a
                                // later 0% brings Subtotal back to 12.00.
                                decimal Price = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["Price"]);
                                decimal qty = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["Qty"]);
                                decimal gross;

                                gross = qty * Price;

                                if (suma != 0)
                                {
                                    tblDetail.Rows[grdDetail.SelectedIndex]["disreason"] = DiscReason;
                                }
                                else
                                {
                                    tblDetail.Rows[grdDetail.SelectedIndex]["disreason"] = "";
                                }
                                tblDetail.Rows[grdDetail.SelectedIndex]["dispercent"] = suma.ToString("#,#0.00");

                                decimal descuentoMonto = gross * suma / 100;
                                decimal netoConDescuento = gross - descuentoMonto;
                                tblDetail.Rows[grdDetail.SelectedIndex]["disc"] = descuentoMonto.ToString("#,#0.00");
                                tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = netoConDescuento.ToString("#,#0.00");

                                CalTotal();
                                btnFavorites_Click(sender, null);

                                break;
                            case 4:
                                // A responsible person can only be assigned to a selected line;
                                // without one a message is shown and nothing changes.
                                if (grdDetail.SelectedIndex < 0)
                                {
                                    WdialogmessageNuevo wmsg = new WdialogmessageNuevo();
                                    wmsg.lblmessage.Text = "Please select the item to apply responsible!!!";
                                    wmsg.btncancel.Visibility = Visibility.Hidden;
                                    wmsg.ShowDialog();
                                    return;
                                }
                                // ResponID keeps the last assigned id. The line stores it in
                                // Respon, sets HasRespon and shows field 1 in NameRespon.
                                ResponID = words[0];
                                tblDetail.Rows[grdDetail.SelectedIndex]["Respon"] = ResponID;
                                tblDetail.Rows[grdDetail.SelectedIndex]["HasRespon"] = true;
                                
                                tblDetail.Rows[grdDetail.SelectedIndex]["NameRespon"] = words[1];
                                
                                break;
                            case 5:
                                if (grdDetail.SelectedIndex < 0)
                                {
                                    WdialogmessageNuevo wmsg = new WdialogmessageNuevo();
                                    wmsg.lblmessage.Text = "Seleccione el Item para aplicar las instrucciones!!!";
                                    wmsg.btncancel.Visibility = Visibility.Hidden;
                                    wmsg.ShowDialog();
                                    return;
                                }

                                // Menu lines take no instructions: the pick is ignored for any
                                // line whose esmenu is SI.
                                if (tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "SI") return;

                                p = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                                // Each instruction is appended on a new line, prefixed by two
                                // spaces and a dash.
                                p = p + "\n  -" + words[1];
                                tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = p;

                                // A line with a kitchen status other than NO or empty is set back
                                // to RE, which the kitchen badge counts as pending again.
                                if (tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "NO" && tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "" )
                                {
                                    tblDetail.Rows[grdDetail.SelectedIndex]["envprep"] = "RE";
                                }

                                tblDetail.AcceptChanges();

                                break;
                        }
                        break;
                    }

            }
            // Reached after each handled mode, but not after the early returns above.
            swGuardar = true;
        }

        private void wartcombo_SelArticulo(object sender, DialogEventArgs args)
        {

        }
        /// <summary>
        /// Recomputes the order totals from all lines of tblDetail and writes them to the labels.
        /// lblsubt shows the gross of Price times Qty, lbldesc shows the line discounts plus the
        /// loyalty discount, and lbltotal shows the total after loyalty and coupon. Tax is taken
        /// out of each subtotal rather than added to it.
        /// </summary>
        private void CalTotal()
        {
            int i;
            double ResultTotal = 0;
            double ResultTax = 0;
            double ResultDto = 0;
            double ResultBruto = 0;
            double op1;
            double desc;
            double LoyDtoAmount;
            double superoffer = 0, superofferdtp;

            ResultTotal = 0;
            ResultTax = 0;
            ResultDto = 0;
            double op;

            i = 0;

            while (i <= tblDetail.Rows.Count - 1)
            {
                // Lines whose Subtotal doesn't parse as a number, such as menu components holding
                // "MD", are skipped and add nothing to any sum.
                if (!Double.TryParse(tblDetail.Rows[i]["Subtotal"].ToString(), out op))
                {
                    i = i + 1;
                    continue;
                }

                // IVA incluido en el Subtotal de la linea (ya con el descuento aplicado).
                switch (tblDetail.Rows[i]["TipoIva"].ToString())
                {
                    // A subtotal of 12.10 at 21% holds 12.10 × 0.21 / 1.21 = 2.10 of tax. Any
                    // TipoIva other than 1, 2 or 3 adds no tax, but the line still counts in the
                    // totals.
                    case "3":  // 21%
                        op1 = (Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]) * 0.21) / 1.21;
                        ResultTax += op1;
                        break;
                    case "1":  // 4%
                        op1 = (Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]) * 0.04) / 1.04;
                        ResultTax += op1;
                        break;
                    case "2":  // 10%
                        op1 = (Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]) * 0.10) / 1.10;
                        ResultTax += op1;
                        break;
                }

                // The gross uses Price times Qty before line discounts, while ResultTotal adds the
                // already discounted Subtotal.
                ResultBruto += Convert.ToDouble(tblDetail.Rows[i]["Price"]) * Convert.ToDouble(tblDetail.Rows[i]["Qty"]);
                ResultDto += Convert.ToDouble(tblDetail.Rows[i]["disc"]);
                ResultTotal += Convert.ToDouble(tblDetail.Rows[i]["Subtotal"]);
                i = i + 1;
            }

            // DiscLoyalty is a percentage, and the tax is cut by the same share: with 5% and 4.00
            // of tax, 0.20 is removed.
            LoyDtoAmount = ((ResultTax * Convert.ToDouble(DiscLoyalty)) / 100);
            ResultTax = ResultTax - LoyDtoAmount;


            if (ordertype == 1)
            {
                superoffer = (ResultTotal + Convert.ToDouble(ParametersClass.Tax)/100.00 * ResultTax)  * Convert.ToDouble(ParametersClass.SurchargeCCBar)/100;
            }

            lblsubt.Text = Math.Round(ResultBruto, 2).ToString("#,#0.00");

            // The loyalty discount applies only from a total of 20 upwards: 50.00 with DiscLoyalty
            // 5 gives 2.50 off, while 19.99 gives none.
            desc = ResultTotal < 20 ? 0 : Convert.ToDouble(DiscLoyalty / 100) * ResultTotal;
            lbldesc.Text = Math.Round(desc + ResultDto, 2).ToString("#,#0.00");
            superofferdtp = ResultTotal - desc;

            if (PromCupon)
            {
                // A coupon applies only when the total after loyalty reaches MontoTicket. With
                // porValor, ValorCupon comes off as an amount; otherwise it comes off as a
                // percentage, so 40.00 with 10 becomes 36.00.
                if (superofferdtp >= (double)MontoTicket)
                {
                    if (porValor)
                        superofferdtp -= (double)ValorCupon;
                    else
                        superofferdtp = superofferdtp - (superofferdtp * (double)ValorCupon / 100);
                }
            }

            lbltotal.Text = Math.Round(superofferdtp, 2).ToString("#,#0.00");

            // El importe a cobrar muestra lo pendiente, descontando lo ya cobrado.
            decimal _totalItem = Math.Round(Convert.ToDecimal(superofferdtp), 2);
            decimal _pend = SaldoComanda.Pendiente(_totalItem, _yaCobrado);
            // The null checks let CalTotal run while these controls are null.
            if (lbltotalcobrar != null)
                lbltotalcobrar.Text = _pend.ToString("#,#0.00") + " €";

            // Si ya hubo un cobro parcial se muestra el bloque de
            // reparto: Ya pagado / Pendiente.
            if (pnlReparto != null)
            {
                if (_yaCobrado > 0m)
                {
                    lblPagado.Text = _yaCobrado.ToString("#,#0.00");
                    lblPendiente.Text = _pend.ToString("#,#0.00");
                    pnlReparto.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    pnlReparto.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            // Refrescar badge de items pendientes de enviar a cocina.
            ActualizarBadgeCocina();
        }

        /// <summary>
        /// Counts the lines still pending for the kitchen, those whose envprep is NO or RE, leaving
        /// out MD components so a menu counts once through its header. The badge is hidden when the
        /// count is zero.
        /// </summary>
        private void ActualizarBadgeCocina()
        {
            try
            {
                if (badgeCocina == null) return;
                int pend = 0;
                for (int i = 0; i < tblDetail.Rows.Count; i++)
                {
                    // Values are trimmed before comparing, so surrounding spaces don't change the
                    // count.
                    string env = tblDetail.Rows[i]["envprep"].ToString().Trim();
                    string tipo = tblDetail.Rows[i]["tipolinea"].ToString().Trim();
                    if ((env == "NO" || env == "RE") && tipo != "MD") pend++;
                }
                lblBadgeCocina.Text = pend.ToString();
                badgeCocina.Visibility = pend > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            catch { /* badge es eye-candy, no debe romper nada */ }
        }

        /// <summary>
        /// Opens the option page for an item. Field 0 of the event text is the item id, read as
        /// Int16 so ids above 32767 throw, and field 1 is its name. The page's SelectOption event
        /// is wired to pOptions_SelectOption before _mainFrame navigates to it.
        /// </summary>
        private void pcategory_ShowOptions(object sender, DialogEventArgs args)
        {
            PItemOptions popitems = new PItemOptions();
            popitems.SelectOption += new DialogEventHandler(pOptions_SelectOption);
            string[] words = args.Text.Split(',');
            popitems.iditem = Convert.ToInt16(words[0]);
            popitems.nameitem = words[1];
            _mainFrame.NavigationService.Navigate(popitems);
        }

        /// <summary>
        /// Adds the chosen article option as a new line. Field 0 is the option code, looked up in
        /// ARTICULO_OPCION with its article. Field 2 goes to subopof, and field 3 is the name
        /// placed before the option description. Totals are then recomputed and the frame returns
        /// from the option page.
        /// </summary>
        private void pOptions_SelectOption(object sender, DialogEventArgs args)
        {
            decimal classPrice, classCumulativePrice = 0;
            string[] words = args.Text.Split(',');
            // The option code is converted to Int64 before being concatenated into the query, so a
            // non-numeric code throws before the query runs.
            DataTable dtprice = this.sqlaccfb.LoadTable("Select  o.DESCRIPCION LABEL_VALUE,o.PRECIO SALE_OP_PRICE,o.INVEN_MULTIPLIER,P.TIPOIVA NO_TAX , P.TIPOIVA, P.UNIDADDEMEDIDA From ARTICULO_OPCION O  " +
                                                        " INNER JOIN ARTICULOS P on P.CODIGO=O.CODIGO_ART   Where o.CODIGO=" + Convert.ToInt64(words[0]));

            string mensa = "";
            string mensamod = "";


            DataRow dr = tblDetail.NewRow();
            dr["ID"] = words[0];
            dr["Qty"] = 1;
            dr["CantRe"] = 0;
            dr["qtyenviada"] = 0;
            dr["descenviada"] = "";
            dr["Unidades"] = 1;
            dr["nroitem"] = tblDetail.Rows.Count + 1;
            dr["Descrip"] = words[3] + " - " + dtprice.Rows[0]["LABEL_VALUE"].ToString() + mensamod;

            classPrice = Convert.ToDecimal(dtprice.Rows[0]["SALE_OP_PRICE"]);

            // Subtotal, Price and PrecioU all take the option price; for an option at 2.50 each
            // holds 2.50.
            dr["Subtotal"] = (classPrice + classCumulativePrice).ToString("#,#0.00");
            dr["Price"] = (classPrice + classCumulativePrice).ToString("#0.00");
            dr["PrecioU"] = (classPrice + classCumulativePrice).ToString("#0.00");


            dr["Enoferta"] = false;
            dr["Respon"] = "0";
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Elim"] = 0;
            dr["Unidad"] = dtprice.Rows[0]["UNIDADDEMEDIDA"].ToString();
            dr["grupocombo"] = 0;
            dr["escombo"] = 0;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["esmenu"] = "NO";
            dr["disc"] = 0;
            dr["disreason"] = "";
            dr["dispercent"] = 0;
            dr["RecFrio"] = Convert.ToInt16(swrecargoFrio);
            dr["TipoIva"] = dtprice.Rows[0]["TIPOIVA"].ToString();
            // NoTax is written twice in this row, and this later true is the value the line keeps.
            dr["NoTax"] = true;
            dr["envprep"] = "NO";

            // A null INVEN_MULTIPLIER falls back to a multiplier of 1; otherwise the stored value
            // is copied as text.
            if (Convert.IsDBNull(dtprice.Rows[0]["INVEN_MULTIPLIER"]))
            {
                dr["Qtymul"] = 1;
            }
            else
            {
                dr["Qtymul"] = dtprice.Rows[0]["INVEN_MULTIPLIER"].ToString();
            }

            dr["subopof"] = words[2];
            dr["disc"] = 0;
            dr["disreason"] = string.Empty;
            dr["dispercent"] = 0;

            tblDetail.Rows.Add(dr);
            CalTotal();
            // GoBack leaves the option page that pcategory_ShowOptions navigated to.
            _mainFrame.NavigationService.GoBack();
            swGuardar = true;
        }
    }
}
