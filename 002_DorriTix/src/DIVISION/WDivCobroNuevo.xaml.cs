/*
 * Lets the cashier split an open order into a partial payment, take that payment and print a
 * ticket for it. ShowOrder loads the order's unpaid lines into tblDetail when the window opens.
 * btnllevar_Click and btntraer_Click move rows between tblDetail and tblDetParcial, keeping menu
 * groups together, and CalTotal and CalTotalParcial refresh both totals after each move.
 * btnpagar_Click_1 opens the payment window with totalParcial as the amount. When that payment is
 * not cancelled, ActualizarDet marks the moved lines as paid, runs the VerifactuTPV step and
 * prints the ticket. Window_Closing turns swPagosHechos and the rows still left into the swcancel
 * result.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Ink;
using FastReport.Export.Pdf;
using FastReport.Export;
using System.Runtime.CompilerServices;

namespace DorriTix
{
	public partial class WDivCobroNuevo : Window
	{
		/// <summary>
		/// Database helper used for every query and update in this window.
		/// </summary>
		private SQLClassFB sqlacc;
		/// <summary>
		/// Lines of the order still waiting to be paid, shown in grdDetail.
		/// </summary>
		private DataTable tblDetail;
		/// <summary>
		/// Lines picked for the current partial payment, shown in grdDetParcial; it has the same
		/// columns as tblDetail, so rows move between the two by copying ItemArray.
		/// </summary>
		private DataTable tblDetParcial;
		/// <summary>
		/// Partial total computed by CalTotalParcial; btnpagar_Click_1 sends it to the payment
		/// window as the amount to pay.
		/// </summary>
		private double totalParcial;
		/// <summary>
		/// Set once a partial payment has been completed; Window_Closing uses it to decide
		/// swcancel.
		/// </summary>
		private bool swPagosHechos;
		private FastReport.Report Report1;
		/// <summary>
		/// Order number; it must be set before the window loads, because every query here filters
		/// on it.
		/// </summary>
		public int IDOrden { get; set; }
		/// <summary>
		/// Result flag for the caller: false when payments were taken and no lines remain unpaid,
		/// true otherwise (see Window_Closing).
		/// </summary>
		public bool swcancel { get; set; }

		public WDivCobroNuevo()
		{
			this.InitializeComponent();
			this.sqlacc = new SQLClassFB();
			this.swcancel = false;
			this.Report1 = new FastReport.Report();
			this.tblDetParcial = new DataTable();
			this.tblDetail = new DataTable();
			this.tblDetail.Columns.Clear();
			this.tblDetail.Columns.Add("ID");
			this.tblDetail.Columns.Add("Qty", typeof(decimal));
			this.tblDetail.Columns.Add("CantRe", typeof(decimal));
			this.tblDetail.Columns.Add("Unidades", typeof(int));
			this.tblDetail.Columns.Add("Unidad");
			this.tblDetail.Columns.Add("nroitem", typeof(int));
			this.tblDetail.Columns.Add("Descrip");
			this.tblDetail.Columns.Add("Subtotal");
			this.tblDetail.Columns.Add("TipoIva");
			this.tblDetail.Columns.Add("Price", typeof(decimal));
			this.tblDetail.Columns.Add("PrecioU", typeof(decimal));
			this.tblDetail.Columns.Add("Enoferta");
			this.tblDetail.Columns.Add("Tipoferta");
			this.tblDetail.Columns.Add("Respon");
			this.tblDetail.Columns.Add("NameRespon");
			this.tblDetail.Columns.Add("HasRespon", Type.GetType("System.Boolean"));
			this.tblDetail.Columns.Add("Qtymul");
			this.tblDetail.Columns.Add("subopof");
			this.tblDetail.Columns.Add("disc");
			this.tblDetail.Columns.Add("disreason");
			this.tblDetail.Columns.Add("dispercent");
			this.tblDetail.Columns.Add("NoTax", Type.GetType("System.Boolean"));
			this.tblDetail.Columns.Add("RecFrio", typeof(int));
			this.tblDetail.Columns.Add("escombo");
			this.tblDetail.Columns.Add("esmenu");
			this.tblDetail.Columns.Add("tipolinea");
			this.tblDetail.Columns.Add("articuloscombo");
			this.tblDetail.Columns.Add("Elim");
			this.tblDetail.Columns.Add("grupocombo");
			this.tblDetail.Columns.Add("grupomenu");
			this.tblDetail.Columns.Add("oferta");
			this.tblDetail.Columns.Add("envprep");
			// Copy is taken while tblDetail has no rows, so tblDetParcial starts with the same
			// columns and no data.
			this.tblDetParcial = this.tblDetail.Copy();
			// Both grids are bound to DefaultView, so rows marked deleted drop out of the grids at
			// once, before AcceptChanges removes them.
			this.grdDetail.ItemsSource = this.tblDetail.DefaultView;
			this.grdDetParcial.ItemsSource = this.tblDetParcial.DefaultView;
			this.swPagosHechos = false;
		}

		private void btnvolver_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void grdDetail_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
		}

		private void grdDetail_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

		private void grdDetail_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

		private void grdDetail_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Sums the partial-payment lines into totalParcial and lbltotalPar. It works the same way
		/// as CalTotal but reads tblDetParcial, and it also stores the result in totalParcial for
		/// the payment window.
		/// </summary>
		private void CalTotalParcial()
		{
			int i = 0;
			double onetot = 0.0;
			double ivaTot = 0.0;
			double dsctot = 0.0;
			double tot = 0.0;
			double total = 0.0;
			double disc = 0.0;
			double iva = 0.0;
			double linesubtotItm = 0.0;
			for (i = 0; i <= this.tblDetParcial.Rows.Count - 1; i++)
			{
				// Rows whose Subtotal text does not parse, such as lines whose Subtotal is "MD",
				// are left out of every sum.
				if (!double.TryParse(this.tblDetParcial.Rows[i]["Subtotal"].ToString(), out linesubtotItm))
				{
				}
				else
				{
					string text = this.tblDetParcial.Rows[i]["TipoIva"].ToString();
					string text2 = text;
					if (text2 != null)
					{
						// Subtotals include tax, so the tax share is removed by the rate code: "3"
						// is 21%, "2" is 10% and "1" is 4%. For example, 12.10 at code "3" gives
						// 12.10*0.21/1.21 = 2.10. Any other code adds no tax.
						if (text2 == "3")
						{
							iva = Convert.ToDouble(this.tblDetParcial.Rows[i]["Subtotal"]) * 0.21 / 1.21;
							ivaTot += iva;
						}
						else if (!(text2 == "1"))
						{
							if (text2 == "2")
							{
								iva = Convert.ToDouble(this.tblDetParcial.Rows[i]["Subtotal"]) * 0.10 / 1.10;
								ivaTot += iva;
							}
						}
						else
						{
							iva = Convert.ToDouble(this.tblDetParcial.Rows[i]["Subtotal"]) * 0.04 / 1.04;
							ivaTot += iva;
						}
					}
					onetot += Convert.ToDouble(this.tblDetParcial.Rows[i]["price"]) * Convert.ToDouble(this.tblDetParcial.Rows[i]["Qty"]);
					tot += Convert.ToDouble(this.tblDetParcial.Rows[i]["Subtotal"]);
					dsctot += Convert.ToDouble(this.tblDetParcial.Rows[i]["disc"]);
				}
			}
			// dsctot is added and then subtracted, and disc stays 0, so the total is the plain sum
			// of the parsed Subtotals.
			total = tot + dsctot - dsctot - disc;
			this.totalParcial = total;
			this.lbltotalPar.Text = Math.Round(total, 2).ToString("#0.00€");
		}

		/// <summary>
		/// Recomputes lbltotal from tblDetail. For example, Subtotals "12.10", "5.00" and "MD" give
		/// 17.10, shown as "17.10€".
		/// </summary>
		private void CalTotal()
		{
			int i = 0;
			double onetot = 0.0;
			double ivaTot = 0.0;
			double dsctot = 0.0;
			double tot = 0.0;
			double total = 0.0;
			double disc = 0.0;
			double iva = 0.0;
			double linesubtotItm = 0.0;
			for (i = 0; i <= this.tblDetail.Rows.Count - 1; i++)
			{
				if (!double.TryParse(this.tblDetail.Rows[i]["Subtotal"].ToString(), out linesubtotItm))
				{
				}
				else
				{
					string text = this.tblDetail.Rows[i]["TipoIva"].ToString();
					string text2 = text;
					if (text2 != null)
					{
						if (text2 == "3")
						{
							iva = Convert.ToDouble(this.tblDetail.Rows[i]["Subtotal"]) * 0.21 / 1.21;
							ivaTot += iva;
						}
						else if (!(text2 == "1"))
						{
							if (text2 == "2")
							{
								iva = Convert.ToDouble(this.tblDetail.Rows[i]["Subtotal"]) * 0.10 / 1.10;
								ivaTot += iva;
							}
						}
						else
						{
							iva = Convert.ToDouble(this.tblDetail.Rows[i]["Subtotal"]) * 0.04 / 1.04;
							ivaTot += iva;
						}
					}
					onetot += Convert.ToDouble(this.tblDetail.Rows[i]["price"]) * Convert.ToDouble(this.tblDetail.Rows[i]["Qty"]);
					tot += Convert.ToDouble(this.tblDetail.Rows[i]["Subtotal"]);
					dsctot += Convert.ToDouble(this.tblDetail.Rows[i]["disc"]);
				}
			}
			total = tot + dsctot - dsctot - disc;
			this.lbltotal.Text = Math.Round(total, 2).ToString("#0.00€");
		}

		/// <summary>
		/// Merges the order's unpaid lines (PAID=0) from the database into tblDetail, then
		/// refreshes the main total. If an item is already in tblDetail, its quantity is added to
		/// the first row with that ID and no new row is made. Every other line becomes a new row.
		/// Any error is shown in a message box and the rows added so far stay in place.
		/// </summary>
		private void ShowOrder()
		{
			decimal disc = default(decimal);
			DataTable datos = new DataTable();
			string qryd = string.Empty;
			DataRow[] result;
			decimal num = default(decimal);
			string sqlt = "Select Oh.*,cus.ADDRESS,l.DESCRIP,l.L_VALUE,l.RESET_POINTS_ON , m.DESCRIPCION MESA ,z.AREA_NAME ZONA  from VENTA_CABECERA Oh " +
				" LEFT Join CLIENTES cus on Oh.CUSTOMER_ID=cus.CUSTOMER_ID " +
				"LEFT Join LOYALTY_TYPES l on l.ID=cus.LOYALTY_TYPE " +
				"LEFT Join mesas m on m.ID=oh.TABLE_ID  LEFT Join AREA_MESAS z on z.ID =m.AREA_ID  " +
				" WHERE oh.ORDER_NO=" + this.IDOrden.ToString();
			try
			{
				datos = this.sqlacc.LoadTable("Select od.*,a.TIPOIVA,a.ENOFERTA " +
					",A.TIPOPROMOCION,a.ES_COMBO,a.UNIDADDEMEDIDA,0 filtrar from VENTA_DETALLE od  " +
					"left join ARTICULOS a on a.CODIGO=od.ITEM_ID  WHERE PAID=0 and  CAB_ID=" + this.IDOrden.ToString() + " order by od.NUMBEROFITEM asc ");
				// First pass: flag each incoming line whose ITEM_ID already has a row in
				// tblDetail, so it can be merged instead of added.
				for (int i = 0; i <= datos.Rows.Count - 1; i++)
				{
					result = this.tblDetail.Select("ID='" + datos.Rows[i]["ITEM_ID"].ToString() + "'");
					if (result.Length != 0)
					{
						datos.Rows[i]["filtrar"] = 1;
					}
				}
				datos.AcceptChanges();
				// Second pass: add the quantity of the first matching incoming line to each
				// existing row.
				for (int i = 0; i <= this.tblDetail.Rows.Count - 1; i++)
				{
					result = datos.Select("ITEM_ID='" + this.tblDetail.Rows[i]["ID"].ToString() + "'");
					if (result.Length != 0)
					{
						num = Convert.ToDecimal(this.tblDetail.Rows[i]["Qty"]);
						this.tblDetail.Rows[i]["Qty"] = num + Convert.ToDecimal(result[0]["Qty"]);
					}
				}
				this.tblDetail.AcceptChanges();
				// Flagged lines have been merged, so they are removed from datos before the
				// remaining lines are added as new rows.
				result = datos.Select("filtrar=1");
				foreach (DataRow bkr in result)
				{
					bkr.Delete();
				}
				datos.AcceptChanges();
				for (int i = 0; i <= datos.Rows.Count - 1; i++)
				{
					DataRow row = this.tblDetail.NewRow();
					row["ID"] = datos.Rows[i]["ITEM_ID"].ToString();
					row["nroitem"] = datos.Rows[i]["NUMBEROFITEM"].ToString();
					row["Qty"] = datos.Rows[i]["QTY"].ToString();
					row["CantRe"] = 0;
					row["Descrip"] = datos.Rows[i]["ITEM_DESCRIPTION"].ToString();
					if (!Convert.IsDBNull(datos.Rows[i]["UNIDADDEMEDIDA"]))
						row["Unidad"] = datos.Rows[i]["UNIDADDEMEDIDA"].ToString();
					else
						row["Unidad"] = "UN";
					row["Unidades"] = 1;
					// Lines with type "MD" get the text "MD" as Subtotal; because it does not
					// parse as a number, both total methods skip them.
					if (datos.Rows[i]["TIPO_LINEA"].ToString() == "MD")
						row["Subtotal"] = "MD";
					else
						row["Subtotal"] = Convert.ToDecimal(datos.Rows[i]["SUB_TOTAL"]).ToString("#,#0.00");
					row["TipoIva"] = datos.Rows[i]["TIPOIVA"].ToString();
					row["Price"] = Convert.ToDecimal(datos.Rows[i]["PRICE"]).ToString("#,#0.00");
					row["PrecioU"] = datos.Rows[i]["PRICE"].ToString();
					row["Enoferta"] = datos.Rows[i]["ENOFERTA"].ToString();
					row["Tipoferta"] = datos.Rows[i]["TIPOPROMOCION"].ToString();
					row["NoTax"] = Convert.ToBoolean(datos.Rows[i]["NO_TAX"]);
					row["Respon"] = datos.Rows[i]["RESPON"].ToString();
					row["NameRespon"] = string.Empty;
					row["subopof"] = Convert.ToInt16(datos.Rows[i]["SUBOP_OF"]);
					row["Qtymul"] = Convert.ToDecimal(datos.Rows[i]["INV_MULTIPLIER"]);
					row["HasRespon"] = 0;
					// Discount amount = quantity × price × percent / 100. For example, 2 × 5.00 ×
					// 10 / 100 gives 1.00.
					disc = Convert.ToDecimal(datos.Rows[i]["QTY"]) * Convert.ToDecimal(datos.Rows[i]["PRICE"]) * (Convert.ToDecimal(datos.Rows[i]["DISC_VALUE"]) / 100m);
					row["disc"] = disc.ToString("#,#0.00");
					row["disreason"] = datos.Rows[i]["DISC_REASON"].ToString();
					row["dispercent"] = datos.Rows[i]["DISC_VALUE"].ToString();
					if (!Convert.IsDBNull(datos.Rows[i]["ES_COMBO"]))
						row["escombo"] = datos.Rows[i]["ES_COMBO"].ToString();
					else
						row["escombo"] = "0";
					row["articuloscombo"] = datos.Rows[i]["COMBOITEMS"].ToString();
					row["Elim"] = Convert.ToInt16(datos.Rows[i]["ELIM"]);
					row["grupocombo"] = Convert.ToInt16(datos.Rows[i]["GRUPOCOMBO"]);
					// A non-zero GRUPOCOMBO marks the line as part of a menu ("SI"); the move
					// buttons use this to move the whole group together.
					if (Convert.ToInt16(datos.Rows[i]["GRUPOCOMBO"]) != 0)
						row["esmenu"] = "SI";
					else
						row["esmenu"] = "NO";
					row["tipolinea"] = datos.Rows[i]["TIPO_LINEA"].ToString();
					row["oferta"] = datos.Rows[i]["COD_OFERTA"].ToString();
					row["RecFrio"] = Convert.ToInt16(datos.Rows[i]["RECARGO_FRIO"]);
					row["envprep"] = datos.Rows[i]["ENV_PREP"].ToString();
					this.tblDetail.Rows.Add(row);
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
		/// Moves the selected rows from the pending grid into the partial-payment grid and then
		/// refreshes both totals. When a selected row belongs to a menu, every row with the same
		/// grupocombo moves with it.
		/// </summary>
		private void btnllevar_Click(object sender, RoutedEventArgs e)
		{
			if (this.grdDetail.SelectedItems.Count == 0)
			{
				return;
			}
			try
			{
				int last = this.grdDetail.SelectedItems.Count - 1;
				// Deleting a row takes it out of the view and out of SelectedItems, so the count
				// is read again after each move. The loop ends when nothing is left selected.
				while (last >= 0)
				{
					DataRowView selected = this.grdDetail.SelectedItems[last] as DataRowView;
					int grupo = Convert.ToInt16(selected.Row["grupocombo"]);
					string esmenu = selected.Row["esmenu"].ToString();
					if (grupo != 0 && esmenu == "SI")
					{
						DataRow[] comboRows = this.tblDetail.Select("grupocombo='" + grupo.ToString() + "'");
						for (int i = 0; i <= comboRows.Length - 1; i++)
						{
							DataRow comboRow = this.tblDetParcial.NewRow();
							comboRow.ItemArray = comboRows[i].ItemArray;
							this.tblDetParcial.Rows.Add(comboRow);
							// Deleted rows stay in the table marked as deleted until AcceptChanges
							// removes them below.
							comboRows[i].Delete();
						}
					}
					else
					{
						DataRow row = this.tblDetParcial.NewRow();
						row.ItemArray = selected.Row.ItemArray;
						this.tblDetParcial.Rows.Add(row);
						selected.Delete();
					}
					last = this.grdDetail.SelectedItems.Count - 1;
				}
				this.grdDetail.SelectedItems.Clear();
				this.tblDetParcial.AcceptChanges();
				this.tblDetail.AcceptChanges();
				this.CalTotalParcial();
				this.CalTotal();
			}
			catch (Exception ex2)
			{
				MessageBox.Show("Error :" + ex2.Message);
			}
		}

		/// <summary>
		/// Works like btnllevar_Click in the other direction: selected partial rows, with their
		/// whole menu group, go back to the pending grid. Exceptions are not handled here and are
		/// rethrown.
		/// </summary>
		private void btntraer_Click(object sender, RoutedEventArgs e)
		{
			if (this.grdDetParcial.SelectedItems.Count == 0)
			{
				return;
			}
			try
			{
				int last = this.grdDetParcial.SelectedItems.Count - 1;
				while (last >= 0)
				{
					DataRowView selected = this.grdDetParcial.SelectedItems[last] as DataRowView;
					int grupo = Convert.ToInt16(selected.Row["grupocombo"]);
					string esmenu = selected.Row["esmenu"].ToString();
					if (grupo != 0 && esmenu == "SI")
					{
						DataRow[] comboRows = this.tblDetParcial.Select("grupocombo=" + grupo.ToString());
						for (int i = 0; i <= comboRows.Length - 1; i++)
						{
							DataRow comboRow = this.tblDetail.NewRow();
							comboRow.ItemArray = comboRows[i].ItemArray;
							this.tblDetail.Rows.Add(comboRow);
							comboRows[i].Delete();
						}
					}
					else
					{
						DataRow row = this.tblDetail.NewRow();
						row.ItemArray = selected.Row.ItemArray;
						this.tblDetail.Rows.Add(row);
						selected.Delete();
					}
					last = this.grdDetParcial.SelectedItems.Count - 1;
				}
				this.grdDetParcial.SelectedItems.Clear();
				this.tblDetParcial.AcceptChanges();
				this.tblDetail.AcceptChanges();
				this.CalTotalParcial();
				this.CalTotal();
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
		/// Finishes a completed partial payment. Each line in tblDetParcial is marked paid and
		/// linked to idpago, the partial grid is cleared, and the payment's lines are read back to
		/// print the ticket. The window closes when no pending lines are left.
		/// </summary>
		private void ActualizarDet(int idpago)
		{
			string qry = string.Empty;
			// Directory of the running executable; the report file is loaded from its Reportes
			// subfolder.
			string rutaejec = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			// Builds one UPDATE per line, keyed by order and NUMBEROFITEM, and sends them all
			// together in one ExeSqltran call.
			for (int i = 0; i <= this.tblDetParcial.Rows.Count - 1; i++)
			{
				qry += "update VENTA_DETALLE SET PAID=1 , ID_PAGO_PAR=" + 
					idpago.ToString() + " where  CAB_ID=" + 
					this.IDOrden.ToString() + " and NUMBEROFITEM=" + this.tblDetParcial.Rows[i]["nroitem"].ToString() + ";\r";
			}
			this.sqlacc.ExeSqltran(qry);
			this.tblDetParcial.Rows.Clear();
			// Runs after the Clear, so the partial total goes back to 0.00€.
			this.CalTotalParcial();
			try
			{
				DataTable datos = new DataTable();
				// Reads the payment together with the detail lines now linked to it, plus the
				// table name and customer name, to feed the ticket.
				qry = " select p.*,d.*,c.NOMBRE,tb.DESCRIPCION TABLE_NAME " +
					" from VENTA_PAGOS p " +
					" inner join VENTA_DETALLE d on d.CAB_ID = p.IDVENTA and p.ID=d.ID_PAGO_PAR " +
					" left  join MESAS tb on p.IDMESA = tb.ID " +
					" left  join CLIENTESC c  on c.CODIGODECLIENTE = p.IDCLI " +
					" where p.ID =" + idpago.ToString() + "  ORDER BY  d.NUMBEROFITEM";

				datos = this.sqlacc.LoadTable(qry);

				int a = 0;
				int nletras2 = 0;
				for (int i = 0; i <= datos.Rows.Count - 1; i++)
				{
					a += datos.Rows[i]["ITEM_DESCRIPTION"].ToString().Length;
				}
				nletras2 = a % 15;
				// a is the total length of all item descriptions divided by 32. For example, 70
				// characters give 2. It is passed to PintarYFijarAlto together with the report.
				a /= 32;

				string urlrep = "RepPagoParcial.frx";
				this.Report1 = new FastReport.Report();
				this.Report1.Load(rutaejec + "\\Reportes\\" + urlrep);
				FastReport.PictureObject picl = this.Report1.FindObject("imglogo") as FastReport.PictureObject;
				// Uses the configured logo from the img folder when that file exists; otherwise it
				// uses logo01.fw.png in the application path.
				if (File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
				{
					picl.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo);
				}
				else
				{
					picl.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/logo01.fw.png");
				}
				this.Report1.SetParameterValue("Company", ParametersClass.Company);
				this.Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
				this.Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
				this.Report1.SetParameterValue("OrderType", "PARA LA MESA");

				this.Report1.RegisterData(datos, "Table");

				this.Report1.PrintSettings.Copies = 1;
				this.Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
				this.Report1.PrintSettings.ShowDialog = false;

				// If SellarPagoParcialAntesDeImprimir returns false, the ticket is not printed.
				// The cashier notice is still shown, and the window still closes when nothing is
				// left to pay.
				if (!VerifactuTPV.SellarPagoParcialAntesDeImprimir(this.sqlacc, idpago, ParametersClass.Company))
				{
					this.AvisarDelSelladoParcial();
					if (this.grdDetail.Items.Count == 0) this.Close();
					return;
				}

				ImpresionTicket.PintarYFijarAlto(this.Report1, a, true);
				this.Report1.Print();
				this.AvisarDelSelladoParcial();
				if (this.grdDetail.Items.Count == 0) this.Close();

			}
			catch (Exception ex2)
			{
				MessageBox.Show(ex2.Source + "  Error :" + ex2.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}


		/// <summary>
		/// Shows VerifactuTPV's message to the cashier as a warning dialog inside
		/// CursorOcupado.SinEspera. Nothing is shown when the message is null or empty.
		/// </summary>
		private void AvisarDelSelladoParcial()
		{
			string aviso = VerifactuTPV.AvisoParaElCajero();
			if (string.IsNullOrEmpty(aviso)) return;
			CursorOcupado.SinEspera(delegate()
			{
				WdialogmessageNuevo.Avisar(aviso, null, this, TipoMensaje.Advertencia, "Entendido");
			});
		}

		/// <summary>
		/// Starts payment of the lines in the partial grid; nothing happens when that grid is
		/// empty. The order header must exist, because Rows[0] is read with no check. The payment
		/// window is set up from the header, with totalParcial as both the total and the amount
		/// paid, and is shown modally.
		/// </summary>
		private void btnpagar_Click_1(object sender, RoutedEventArgs e)
		{
			if (this.grdDetParcial.Items.Count == 0)
			{
				return;
			}
			WpayNuevo payWindow = new WpayNuevo();
			payWindow.swpagoparcial = true;
			DataTable ordentype = this.sqlacc.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + this.IDOrden.ToString());
			payWindow.Typeorder = Convert.ToInt32(ordentype.Rows[0]["ORDER_TYPE"]);
			payWindow.OrderID = Convert.ToInt32(ordentype.Rows[0]["ORDER_NO"]);
			payWindow.CUSTID = Convert.ToInt32(ordentype.Rows[0]["CUSTOMER_ID"]);
			payWindow.CustName = ordentype.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
			payWindow.tableID = Convert.ToInt16(ordentype.Rows[0]["TABLE_ID"]);
			payWindow.Discount = Convert.ToDecimal(ordentype.Rows[0]["DISC_VALUE"]);
			payWindow.ResponID = ordentype.Rows[0]["RESPONSIBLE"].ToString();
			payWindow.tip = Convert.ToDecimal(ordentype.Rows[0]["TOTAL_TIP"]);
			payWindow.CardNumber = "";
			payWindow.txttotal.Text = this.totalParcial.ToString("#,#0.00");
			payWindow.txtpaid.Text = payWindow.txttotal.Text;
			payWindow.ShowDialog();
			// Only a confirmed payment is recorded. ActualizarDet runs under CursorOcupado with
			// the payment ID returned by the payment window.
			if (!payWindow.cancelar)
			{
				this.swPagosHechos = true;
				this.swcancel = false;
				using (new CursorOcupado())
				{
					ActualizarDet(payWindow.IdPago);
				}
			}
		}

		/// <summary>
		/// Sets swcancel from how the split ended: true if payments were taken but lines remain
		/// unpaid, false if payments were taken and every line was paid, and true if no payment was
		/// made. The close is never cancelled here.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			
			if (this.grdDetail.Items.Count != 0 && this.swPagosHechos)
			{
				this.swcancel = true;
				return;
			}
			if (this.swPagosHechos)
			{
				this.swcancel = false;
				return;
			}
			this.swcancel = true;
		}
	}
}
