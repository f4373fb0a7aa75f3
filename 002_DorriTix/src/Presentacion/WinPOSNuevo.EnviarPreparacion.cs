/*
 * Sends the not-yet-sent lines of a saved sale order to the kitchen and bar printers and marks
 * them as sent. For each station enabled in ParametersClass, it queries the VENTA_DETALLE lines
 * still flagged ENV_PREP='NO' whose article, or whose SUBOP_OF parent article, is assigned to that
 * station. It then marks the matching rows of the on-screen tblDetail table and prints a
 * FastReport ticket to that station's printer. Finally it updates the same lines in the database
 * so later calls skip them. The kitchen pass runs before the bar pass, and both share one error
 * handler.
 */
using System;
using System.Data;
using System.IO;

namespace DorriTix
{
    public partial class WinPOSNuevo
    {
        /// <summary>
        /// Needs a saved order with no pending edits; otherwise it shows a warning and returns
        /// without querying or printing anything.
        /// </summary>
        private void EnviarPrepa(int IDVenta, bool swEnviarTodos)
        {
            DataRow[] selectrow;
            string sql = "";

            // An IDVenta of 0 means there is no saved order to query.
            if (IDVenta == 0)
            {
                WdialogmessageNuevo.Aviso("Debe grabar la orden para enviarla a preparación.", null, TipoMensaje.Advertencia, this, "Entendido", false);
                return;
            }

            // While swGuardar is set the same warning is shown, because the queries below read the
            // order from the database rather than from the grid.
            if (swGuardar)
            {
                WdialogmessageNuevo.Aviso("Debe grabar la orden para enviarla a preparación.", null, TipoMensaje.Advertencia, this, "Entendido", false);
                return;
            }

            try
            {
                string sfilter;
                // Both ticket templates are loaded from the Reportes folder next to the running
                // executable.
                string exePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                // Kitchen pass, skipped entirely when ImpriCocina is off.
                if (ParametersClass.ImpriCocina)
                {
                    // The first half of the union takes lines whose own article is marked COCINA.
                    // The second half takes lines whose SUBOP_OF parent is marked COCINA, so
                    // sub-options print with their parent dish. UNION also drops duplicate rows.
                    // The left join keeps orders without a table, leaving TABLE_NAME null. "Order
                    // by 27" sorts by the 27th result column, a position that shifts if
                    // VENTA_DETALLE gains or loses columns.
                    sql = " select oh.ORDER_NO, oh.ORDER_ID, oh.ORDER_DATE, " +
                          " oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
                          " OH.DELIVERY_CHARGE,d.*,tb.DESCRIPCION TABLE_NAME " +
                          " from VENTA_CABECERA oh " +
                          "  inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO " +
                          "  inner  join ARTICULOS a on a.codigo = d.ITEM_ID " +
                          "  left   join MESAS tb on oh.TABLE_ID = tb.ID " +
                          "  where oh.ORDER_NO =" + IDVenta.ToString() + " and d.ENV_PREP='NO' and " +
                          "  a.ENVIAR_PREP = 'COCINA' " +
                          "   union " +
                          " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE, " +
                          " oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
                          " OH.DELIVERY_CHARGE, d.*, tb.DESCRIPCION TABLE_NAME  " +
                          "  from VENTA_CABECERA oh " +
                          "  inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO " +
                          "  inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
                          "  left  join MESAS tb on oh.TABLE_ID = tb.ID " +
                          "  where oh.ORDER_NO =" + IDVenta.ToString() + " and d.ENV_PREP='NO' and " +
                          "  a.ENVIAR_PREP = 'COCINA'  " +
                          "  Order by 27";

                    // dt is both the list of rows to mark in the grid and the data source of the
                    // printed ticket.
                    DataTable dt = sqlaccfb.LoadTable(sql);

                    // With no pending kitchen lines nothing is marked, printed or updated.
                    // Otherwise, after printing, VENTA_DETALLE is updated with the same
                    // article/SUBOP_OF rule, setting ENV_PREP and copying QTY and ITEM_DESCRIPTION
                    // into the sent columns. That update matches rows only by order and item id,
                    // so every unsent line of that item in the order is flagged.
                    if (dt.Rows.Count != 0)
                    {
                        for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                        {
                            // Builds a DataTable.Select filter pairing the grid's ID with ITEM_ID
                            // and nroitem with NUMBEROFITEM. For example, ID 15 and nroitem 3 give
                            // "ITEM_ID=15 AND NUMBEROFITEM=3", so two lines of the same item are
                            // told apart by their item number.
                            sfilter = "ITEM_ID=" + tblDetail.Rows[i]["ID"].ToString() +
                                             " AND NUMBEROFITEM=" + tblDetail.Rows[i]["nroitem"].ToString();

                            selectrow = dt.Select(sfilter);

                            if (selectrow.Length != 0)
                            {
                                // Mirrors in the grid what the database update writes: the station
                                // label, the sent quantity and the sent description. CantRe is
                                // reset to 0.
                                tblDetail.Rows[i]["envprep"] = "A COCINA";
                                tblDetail.Rows[i]["CantRe"] = 0;
                                tblDetail.Rows[i]["qtyenviada"] = tblDetail.Rows[i]["Qty"];
                                tblDetail.Rows[i]["descenviada"] = tblDetail.Rows[i]["Descrip"];
                            }
                        }
                        // AcceptChanges returns the marked rows to the Unchanged state, so these
                        // flag edits are not reported as pending row changes.
                        tblDetail.AcceptChanges();
                        string aux = "";
                        // Turns the numeric order type into the label printed on the ticket. Any
                        // code not listed, such as 8, leaves the label empty. The spaces inside
                        // some labels are printed as they stand.
                        switch (ordertype.ToString())
                        {
                            case "1": aux = "BAR"; break;
                            case "2": aux = " PARA LA MESA"; break;
                            case "3": aux = "DELIVERY"; break;
                            case "4": aux = "COUNTER"; break;
                            case "5": aux = "DRIVE-THRU"; break;
                            case "6": aux = " PARA RECOGER"; break;
                            case "7": aux = "RETAIL"; break;
                            case "9": aux = " PARA LLEVAR "; break;
                        }

                        if (dt.Rows.Count != 0)
                        {
                            // A new report object is built for each ticket. The template must read
                            // its rows from a data source named "Table", the name given by
                            // RegisterData below.
                            Report1 = new FastReport.Report();
                            Report1.Load(exePath + "\\Reportes\\RepOrderCocina.frx");
                            Report1.SetParameterValue("Company", ParametersClass.Company);
                            Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                            Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                            Report1.SetParameterValue("OrderType", aux);
                            Report1.RegisterData(dt, "Table");
                            ImpresionTicket.FijarAlto(Report1);
                            // The printer name comes from the user setting ImpresoraCocina.
                            Report1.PrintSettings.Printer = Properties.Settings.Default.ImpresoraCocina; 
                            // Printing runs before the database update. If printing throws,
                            // control jumps to the catch, so the lines stay 'NO' in the database
                            // and will be picked up again, even though the grid rows were already
                            // marked.
                            Report1.Print();
                        }

                        // Actualiza informacion
                        sqlaccfb.ExeSqltran("update VENTA_DETALLE d1 " +
                                                " set d1.ENV_PREP = 'A COCINA', " +
                                                "     d1.QTY_ENVIADA = d1.QTY, " +
                                                "     d1.DESC_ENVIADA = d1.ITEM_DESCRIPTION " +
                                                " where d1.CAB_ID = " + IDVenta.ToString() + " and d1.ENV_PREP = 'NO'" +
                                                " and EXISTS " +
                                                "   ( " +
                                                "   select d.ITEM_ID, d.ENV_PREP " +
                                                "   from VENTA_DETALLE d " +
                                                "      inner join ARTICULOS a on a.codigo = d.ITEM_ID " +
                                                "    where d.CAB_ID = " + IDVenta.ToString() + " and " +
                                                "        a.ENVIAR_PREP = 'COCINA' and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID " +
                                                "    union " +
                                                "   select d.ITEM_ID,d.ENV_PREP  " +
                                                "    from VENTA_DETALLE d " +
                                                "    inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
                                                "   where d.CAB_ID =" + IDVenta.ToString() + " and " +
                                                "        a.ENVIAR_PREP = 'COCINA' " +
                                                "   and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID);");
                    }
                }

                // Bar pass, with the same steps as the kitchen pass but filtered on BARRA. It runs
                // after the kitchen pass whenever ImpriBarra is on, whatever the kitchen pass did.
                if (ParametersClass.ImpriBarra)
                {
                    // Same two-part union as the kitchen query, selecting lines whose article or
                    // SUBOP_OF parent is marked BARRA. The same column-position ordering applies.
                    sql = " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE, " +
                          " oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
                          " OH.DELIVERY_CHARGE, d.*,tb.DESCRIPCION TABLE_NAME " +
                          " from VENTA_CABECERA oh " +
                          "  inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO " +
                          "  inner  join ARTICULOS a on a.codigo = d.ITEM_ID " +
                          "  left   join MESAS tb on oh.TABLE_ID = tb.ID " +
                          "  where oh.ORDER_NO =" + IDVenta.ToString() + " and d.ENV_PREP='NO' and " +
                          "  a.ENVIAR_PREP = 'BARRA' " +
                          "   union " +
                          " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE, " +
                          " oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
                          " OH.DELIVERY_CHARGE, d.*, tb.DESCRIPCION TABLE_NAME  " +
                          "  from VENTA_CABECERA oh " +
                          "  inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO " +
                          "  inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
                          "  left  join MESAS tb on oh.TABLE_ID = tb.ID " +
                          "  where oh.ORDER_NO =" + IDVenta.ToString() + " and d.ENV_PREP='NO' and " +
                          "  a.ENVIAR_PREP = 'BARRA'  " +
                          "  Order by 27";

                    DataTable dt = sqlaccfb.LoadTable(sql);

                    // With no pending bar lines the bar pass ends here without printing or
                    // updating.
                    if (dt.Rows.Count != 0)
                    {
                        for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                        {
                            sfilter = "ITEM_ID=" + tblDetail.Rows[i]["ID"].ToString() +
                                                 " AND NUMBEROFITEM=" + tblDetail.Rows[i]["nroitem"].ToString();

                            selectrow = dt.Select(sfilter);

                            if (selectrow.Length != 0)
                            {
                                // Bar lines are labelled "A BARRA" in the grid, matching the value
                                // the update writes to ENV_PREP.
                                tblDetail.Rows[i]["envprep"] = "A BARRA";
                                tblDetail.Rows[i]["CantRe"] = 0;
                                tblDetail.Rows[i]["qtyenviada"] = tblDetail.Rows[i]["Qty"];
                                tblDetail.Rows[i]["descenviada"] = tblDetail.Rows[i]["Descrip"];
                            }
                        }
                        tblDetail.AcceptChanges();
                        string aux = "";
                        switch (ordertype.ToString())
                        {
                            case "1": aux = "BAR"; break;
                            case "2": aux = " PARA LA MESA"; break;
                            case "3": aux = "DELIVERY"; break;
                            case "4": aux = "COUNTER"; break;
                            case "5": aux = "DRIVE-THRU"; break;
                            case "6": aux = " PARA RECOGER"; break;
                            case "7": aux = "RETAIL"; break;
                            case "9": aux = " PARA LLEVAR "; break;
                        }

                        if (dt.Rows.Count != 0)
                        {
                            Report1 = new FastReport.Report();
                            // Uses the bar template and, two lines below, the ImpresoraBAR printer
                            // setting.
                            Report1.Load(exePath + "\\Reportes\\RepOrderBarra.frx");
                            Report1.SetParameterValue("Company", ParametersClass.Company);
                            Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                            Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                            Report1.SetParameterValue("OrderType", aux);
                            Report1.RegisterData(dt, "Table");
                            ImpresionTicket.FijarAlto(Report1);
                            Report1.PrintSettings.Printer = Properties.Settings.Default.ImpresoraBAR;
                            Report1.Print();
                        }

                        // Actualiza informacion
                        sqlaccfb.ExeSqltran("update VENTA_DETALLE d1 " +
                                                " set d1.ENV_PREP = 'A BARRA', " +
                                                "     d1.QTY_ENVIADA = d1.QTY, " +
                                                "     d1.DESC_ENVIADA = d1.ITEM_DESCRIPTION " +
                                                " where d1.CAB_ID = " + IDVenta.ToString() + " and d1.ENV_PREP = 'NO'" +
                                                " and EXISTS" +
                                                "   (" +
                                                "   select d.ITEM_ID, d.ENV_PREP" +
                                                "   from VENTA_DETALLE d " +
                                                "      inner join ARTICULOS a on a.codigo = d.ITEM_ID " +
                                                "    where d.CAB_ID = " + IDVenta.ToString() + " and " +
                                                "        a.ENVIAR_PREP = 'BARRA' and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID " +
                                                "    union " +
                                                "   select d.ITEM_ID,d.ENV_PREP  " +
                                                "    from VENTA_DETALLE d " +
                                                "    inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
                                                "   where d.CAB_ID =" + IDVenta.ToString() + " and " +
                                                "        a.ENVIAR_PREP = 'BARRA' " +
                                                "   and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID);");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from either pass lands here and ends the method. Work already
                // finished by the kitchen pass, including its database update, stays in place when
                // the bar pass fails.
                WdialogmessageNuevo.Aviso("Error: " + ex.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
            }
        }
     }
}
