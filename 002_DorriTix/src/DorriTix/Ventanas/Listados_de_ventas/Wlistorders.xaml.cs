/*
 * Shows a window listing sale headers as cards between two dates, narrowed by till and by one of
 * several radio-button filters, and lets the user act on each sale from its card. Any change of
 * dates, till or filter calls showOrders, which rebuilds the whole card list from one query on
 * VENTA_CABECERA and recomputes the total and count labels. Each card's Tag and its buttons' Tags
 * carry the sale's ORDER_NO (the payment button also carries the type), and the click handlers
 * parse that value to open, reprint, void, change the payment type of, or collect the sale. The
 * handlers that change a sale rebuild the list afterwards. Clicking a card shows its button bar
 * and hides the bar of the card clicked before, through dpcurrentorder. btnImpri_Click prints
 * per-type, per-till totals for the same range and till filter.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorriTix
{
    /// <summary>
    /// Listado de ventas en tarjetas, filtrado por fechas, caja y tipo de venta.
    /// Desde cada tarjeta se puede ver, reimprimir, anular, cambiar el pago o terminar la cuenta.
    /// </summary>
    public partial class Wlistorders : Window
    {
        /// <summary>
        /// Start and end of the listed range. The constructor sets them to today from 00:00:00 to
        /// 23:59:59, the date labels and windate change them, and showOrders snaps them to whole
        /// minutes.
        /// </summary>
        private DateTime d1;
        private DateTime d2;
        /// <summary>
        /// Index of the selected till in tblwst. A value of -1 means "Todas", so no till filter is
        /// applied.
        /// </summary>
        private int PosWts = -1;
        /// <summary>
        /// Tills of the current shop, loaded once in the constructor. Their row order, sorted by
        /// name, is the order BtnWST_Click cycles through.
        /// </summary>
        private DataTable tblwst;
        private string strtipo = string.Empty;
        /// <summary>
        /// Read only in Window_Loaded. The constructor resets it to false, so a caller has to set
        /// it after constructing the window and before it loads.
        /// </summary>
        public bool swVerApar;

        // Acceso a la base de datos. Se crean al abrir la ventana.
        private readonly SQLClassFB sqlaccfb;
        private readonly SQLClassMysql sqlaccmy;

        /// <summary>
        /// Última tarjeta pulsada.
        /// </summary>
        private DockPanel dpcurrentorder;
        /// <summary>
        /// btnImpri_Click loads its layout into this instance, while btnprint_Click replaces it
        /// with a fresh Report each time.
        /// </summary>
        private FastReport.Report Report1;

        // Colores de las tarjetas.
        private static readonly Brush Papel = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        /// <summary>
        /// The "Anulado" brushes and Apagado are used only for cancelled rows in showOrders;
        /// Peligro is also used for the Anular button and the ANULADA badge.
        /// </summary>
        private static readonly Brush PapelAnulado = new SolidColorBrush(Color.FromRgb(250, 246, 241));
        private static readonly Brush Filo = new SolidColorBrush(Color.FromRgb(224, 216, 198));
        private static readonly Brush FiloAnulado = new SolidColorBrush(Color.FromRgb(217, 194, 194));
        private static readonly Brush Tinta = new SolidColorBrush(Color.FromRgb(19, 78, 92));
        private static readonly Brush Tinta2 = new SolidColorBrush(Color.FromRgb(92, 107, 112));
        private static readonly Brush Apagado = new SolidColorBrush(Color.FromRgb(138, 150, 153));
        private static readonly Brush Peligro = new SolidColorBrush(Color.FromRgb(139, 46, 46));

        /// <summary>
        /// The steps run in this order: InitializeComponent must come first because every later
        /// step reads or writes XAML controls, and showOrders then runs with whatever filters the
        /// XAML has checked.
        /// </summary>
        public Wlistorders()
        {
            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            sqlaccmy = new SQLClassMysql();
            // dpcurrentorder starts as an empty panel that is never shown, so the first card click
            // has nothing to hide.
            dpcurrentorder = new DockPanel();
            Report1 = new FastReport.Report();
            // Both bounds take the day from the local clock. d2 ends at 23:59:59, so the first
            // listing covers the whole of today.
            d1 = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            d2 = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);
            lblfromdate.Text = d1.ToString("dd-MMM-yyyy HH:mm");
            lbltodate.Text = d2.ToString("dd-MMM-yyyy HH:mm");
            // The till list comes from the sqlaccmy connection, while every sale query in this
            // window goes through sqlaccfb.
            tblwst = sqlaccmy.LoadTable("Select NumeroDeCaja,NombreCaja from Cajas WHERE NumeroDeTienda=" + ParametersClass.WorkSTID + "  ORDER BY NombreCaja ");
            // swVerApar is set back to false here, which overrides any value a caller set before
            // construction.
            swVerApar = false;
            showOrders();
        }

        // ---------- Construcción de las tarjetas ------------------------------------
        // Botón con un icono de los recursos de la ventana y la palabra debajo.
        //--------------------- 
        private Button BotonDeFila(string texto, string claveIcono, Brush tinta, string tag, RoutedEventHandler alPulsar)
        {
            // The icon geometry is looked up by key in this window's Resources, so each claveIcono
            // passed by showOrders must exist there.
            var dentro = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            dentro.Children.Add(new System.Windows.Shapes.Path
            {
                Data = (Geometry)Resources[claveIcono],
                Width = 18, Height = 18,
                Stretch = Stretch.Uniform,
                Stroke = tinta, StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            dentro.Children.Add(new TextBlock
            {
                Text = texto, FontSize = 10,
                Foreground = tinta,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            });

            // The Tag carries the sale number, or "number,type" for the payment button. Each
            // handler reads it back to know which sale was pressed.
            var boton = new Button
            {
                Content = dentro, Width = 78, Height = 52, Margin = new Thickness(6, 0, 0, 0),
                Cursor = Cursors.Hand,
                Tag = tag,
                Style = (Style)Application.Current.Resources["CfgBotonIcono"],
                ToolTip = texto
            };
            // Every card's buttons share the same window handlers, so a handler can only tell one
            // sale from another by the button's Tag.
            boton.Click += alPulsar;
            return boton;
        }

        //--------------------- 
        // Rellena el listado con una tarjeta por venta según los filtros elegidos.
        // La de cuenta anulada lleva fondo rosado, importe apagado y la marca ANULADA.
        private void showOrders()
        {
            // The wait cursor is cleared both in the catch block and at the end of the method, so
            // it is reset even when the query fails.
            this.Cursor = Cursors.Wait;
            string SQLF = string.Empty;
            string caja = string.Empty;

            // La lista se limpia y se rellena desde arriba.
            DockPanel todasLasTarjetas = new DockPanel();
            // Assigning a new panel as the scroll viewer's content drops every previous card on
            // each call; the list is never updated in place.
            DockPanel.SetDock(todasLasTarjetas, Dock.Top);
            scrorders.Content = todasLasTarjetas;

            int cant = 0;
            decimal total = 0;
            bool sinCerrar = false;

            // Las fechas se ajustan al minuto: desde el segundo 0 hasta el segundo 59.
            d1 = new DateTime(d1.Year, d1.Month, d1.Day, d1.Hour, d1.Minute, 0);
            d2 = new DateTime(d2.Year, d2.Month, d2.Day, d2.Hour, d2.Minute, 59);

            try
            {
                caja = string.Empty;
                // The "Todas" text is what switches the till filter off. Otherwise btnCaja.Tag
                // holds the till number that BtnWST_Click stored.
                if (lblcajas.Text.Trim() != "Todas")
                {
                    caja = " and OH.NROCAJA=" + btnCaja.Tag.ToString();
                }

                // Each checked option overwrites SQLF, so a later line wins over an earlier one.
                // If none is checked, SQLF stays empty and cancelled sales are listed too. rball
                // hides only cancelled sales, and rbalbaran keeps only unpaid delivery notes of
                // type 5.
                if (rball.IsChecked.Value) { SQLF = " and ORDER_CANCELED=0 "; }
                if (rbcash.IsChecked.Value) { SQLF = " and OH.TIPO_PAGO in ('CASH','MIXTO') and ORDER_COMPLETED=1 AND ORDER_CANCELED=0 "; }
                if (rbtab.IsChecked.Value) { SQLF = " and OH.TIPO_PAGO in ('TARJETA','MIXTO') and ORDER_COMPLETED=1 AND ORDER_CANCELED=0 "; }
                if (rbalbaran.IsChecked.Value) { SQLF = " and OH.ORDER_TYPE='5' and ORDER_COMPLETED=1 AND ORDER_CANCELED=0 and PAID=0 "; }
                // sinCerrar is set only for this filter. It is what makes the Terminar buttons
                // visible further down.
                if (rbtabiertas.IsChecked.Value) { SQLF = " and OH.ORDER_COMPLETED = 0  AND ORDER_CANCELED = 0 "; sinCerrar = true; }
                // Canceladas: solo las que están anuladas.
                if (rbcanceled.IsChecked.Value) { SQLF = " and ORDER_CANCELED=1 "; }

                // The dates are sent as MM/dd/yyyy HH:mm text, so seconds are dropped: d2 at
                // 23:59:59 goes out as 23:59. The client name comes from a LEFT JOIN on CLIENTESC,
                // so NOMBRE is null when no client row matches. The ORDER BY clause places the
                // cards from top to bottom by ascending sale number.
                string SQL = "SELECT OH.ORDER_NO, OH.ORDER_ID,OH.ORDER_DATE,OH.TOTAL, OH.CUSTOMER_NAME,CUS.TELEPHONE_NO,OH.CUSTOMER_ID,OH.PAID,OH.ORDER_TYPE,OH.COD_ALBARAN,OH.ORDER_CANCELED,OH.ORDER_COMPLETED,OH.SHIFT_NO,CL.NOMBRE,OH.TIPO_PAGO" +
                    "  FROM VENTA_CABECERA OH " +
                    "  LEFT JOIN CLIENTES CUS ON CUS.CUSTOMER_ID = OH.CUSTOMER_ID " +
                    "  LEFT JOIN CLIENTESC CL ON CL.CODIGODECLIENTE=OH.CUSTOMER_ID " +
                    "  WHERE ORDER_DATE>='" + d1.ToString("MM/dd/yyyy HH:mm") + "' And ORDER_DATE<='" + d2.ToString("MM/dd/yyyy HH:mm") + "'" + SQLF + caja +
                    " ORDER BY OH.ORDER_NO ";

                DataTable ds = sqlaccfb.LoadTable(SQL);

                for (int i = 0; i <= ds.Rows.Count - 1; i++)
                {
                    // Los albaranes pagados no se muestran.
                    if (ds.Rows[i]["ORDER_TYPE"].ToString().Trim() == "5" && ds.Rows[i]["PAID"].ToString().Trim() == "1") continue;

                    // Each flag is read as trimmed text compared with "1". Any other value,
                    // including DBNull (whose ToString is empty), counts as false.
                    bool cobrada = ds.Rows[i]["PAID"].ToString().Trim() == "1";
                    bool terminada = ds.Rows[i]["ORDER_COMPLETED"].ToString().Trim() == "1";
                    bool anulada = ds.Rows[i]["ORDER_CANCELED"].ToString().Trim() == "1";
                    // A null SHIFT_NO counts as another session. Otherwise the value has to equal
                    // ParametersClass.NbShift.
                    bool deEstaSesion = ds.Rows[i]["SHIFT_NO"] != DBNull.Value && Convert.ToInt32(ds.Rows[i]["SHIFT_NO"]) == ParametersClass.NbShift;
                    // The comparison ignores case, so "parcial" and "Parcial" both mark a partial
                    // payment.
                    bool parcial = ds.Rows[i]["TIPO_PAGO"].ToString().Trim().ToUpperInvariant() == "PARCIAL";
                    // This text is used as the Tag of the card and of every button on it.
                    string numero = ds.Rows[i]["ORDER_NO"].ToString();

                    // La tarjeta.
                    var tarjeta = new Border
                    {
                        CornerRadius = new CornerRadius(12),
                        Background = anulada ? PapelAnulado : Papel,
                        BorderBrush = anulada ? FiloAnulado : Filo,
                        BorderThickness = new Thickness(1, 1, 1, 2),
                        Padding = new Thickness(14, 10, 14, 10),
                        Margin = new Thickness(0, 0, 0, 8),
                        Tag = numero
                    };
                    // Clicking the card, not its buttons, is what makes its button bar the current
                    // one in dporder_MouseDown.
                    tarjeta.MouseDown += dporder_MouseDown;
                    // La tarjeta va anclada arriba de la lista.
                    DockPanel.SetDock(tarjeta, Dock.Top);

                    // Row 0 holds the header and row 1 holds the actions panel. dporder_MouseDown
                    // relies on that panel being the grid's last child.
                    var interior = new Grid();
                    interior.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    interior.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    // Número y datos del cliente.
                    var cabecera = new TextBlock { FontSize = 13, Foreground = Tinta2, TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetRow(cabecera, 0);
                    // Albarán con su código; el resto como venta, con la forma de pago según ORDER_TYPE (0 y 4 efectivo, 1 VISA).
                    string tituloVenta;
                    if (ds.Rows[i]["ORDER_TYPE"].ToString().Trim() == "5") tituloVenta = "ALBARÁN #" + ds.Rows[i]["COD_ALBARAN"].ToString();
                    else
                    {
                        // Types other than 0, 1 and 4 get no payment suffix. For example, a type 2
                        // sale numbered 123 is shown as "VENTA #123".
                        string formaDePago = ds.Rows[i]["ORDER_TYPE"].ToString().Trim();
                        tituloVenta = "VENTA #" + ds.Rows[i]["ORDER_NO"].ToString();
                        if (formaDePago == "0" || formaDePago == "4") tituloVenta += " · EFECTIVO";
                        else if (formaDePago == "1") tituloVenta += " · VISA";
                    }
                    // Only NOMBRE from CLIENTESC is shown; CUSTOMER_NAME from the header is not
                    // used here. A missing client name shows "Cliente: VARIOS".
                    cabecera.Text = tituloVenta + "   ·   " + (Convert.IsDBNull(ds.Rows[i]["NOMBRE"]) ? "Cliente: VARIOS" : "Cliente: " + ds.Rows[i]["NOMBRE"].ToString());
                    interior.Children.Add(cabecera);

                    // Botones e importe.
                    var acciones = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                    Grid.SetRow(acciones, 1);

                    // The "op" tag is the marker dporder_MouseDown looks for when it shows or
                    // hides this bar.
                    var botonera = new DockPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Tag = "op"
                    };
                    // The bar is docked right and the amount panel is added last, so the amount
                    // panel fills the space to the left, since a DockPanel fills with its last
                    // child by default.
                    DockPanel.SetDock(botonera, Dock.Right);
                    // Ver and Imprimir appear on every card whatever its state.
                    botonera.Children.Add(BotonDeFila("Ver", "IcoVer", Tinta, numero, btnrecall_Click));
                    botonera.Children.Add(BotonDeFila("Imprimir", "IcoImprimir", Tinta, numero, btnprint_Click));
                    // Anular sólo aparece en cuentas cobradas, terminadas, no anuladas, de la sesión
                    // actual y que no se hayan pagado de forma parcial.
                    if (cobrada && terminada && !anulada && deEstaSesion && !parcial)
                    {
                        // For example, a paid and completed sale from an earlier shift gets no
                        // Anular button.
                        botonera.Children.Add(BotonDeFila("Anular", "IcoAnular", Peligro, numero, btnanular_Click));
                    }
                    // El Tag lleva "número,tipo"; se separa en el clic.
                    Button bCambiarPago = BotonDeFila("Cambiar pago", "IcoPago", Tinta, numero + "," + ds.Rows[i]["ORDER_TYPE"].ToString(), btnCambiaTipopago_Click);
                    botonera.Children.Add(bCambiarPago);
                    // Terminar is created on every card and collapsed unless the open-sales filter
                    // (rbtabiertas) is selected.
                    Button bTerminar = BotonDeFila("Terminar", "IcoTerminar", Tinta, numero, btnfinish_Click);
                    // Terminar sólo se ve en la vista de cuentas sin cerrar.
                    if (!sinCerrar) bTerminar.Visibility = Visibility.Collapsed;
                    botonera.Children.Add(bTerminar);
                    acciones.Children.Add(botonera);

                    var importe = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    // The amount format follows the current culture. For example, 1234.5 shows as
                    // "1,234.50" under en-US and as "1.234,50" under es-ES.
                    importe.Children.Add(new TextBlock
                    {
                        Text = Convert.ToDecimal(ds.Rows[i]["TOTAL"]).ToString("#,#0.00"),
                        FontSize = 20, FontWeight = FontWeights.Bold,
                        Foreground = anulada ? Apagado : Tinta,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    // The date, unlike the amount, is always formatted with es-ES.
                    importe.Children.Add(new TextBlock
                    {
                        Text = Convert.ToDateTime(ds.Rows[i]["ORDER_DATE"]).ToString("dd-MM-yyyy HH:mm", CultureInfo.GetCultureInfo("es-ES")),
                        FontSize = 12, Foreground = Tinta2, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                    // Una cuenta anulada lleva además la marca ANULADA.
                    if (anulada)
                    {
                        // The badge comes after the amount and the date, so it sits at the right
                        // end of the amount line.
                        importe.Children.Add(new Border
                        {
                            CornerRadius = new CornerRadius(6), Background = Brushes.Transparent,
                            BorderBrush = Peligro, BorderThickness = new Thickness(1),
                            Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock { Text = "ANULADA", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Peligro }
                        });
                    }
                    acciones.Children.Add(importe);
                    interior.Children.Add(acciones);

                    tarjeta.Child = interior;
                    todasLasTarjetas.Children.Add(tarjeta);

                    // The total also counts cancelled rows whenever they are listed. Paid delivery
                    // notes were already skipped above, so they add nothing to the total or the
                    // count.
                    total += Convert.ToDecimal(ds.Rows[i]["TOTAL"]);
                    cant += 1;
                }

                // The total and count labels are only written when every row builds. If an
                // exception occurs, they keep their previous values, while the cards built before
                // the failure stay in the list.
                lbltotal.Text = total.ToString("#,#0.00");
                lblcant.Text = cant.ToString("#,#0");
            }
            catch (Exception ex)
            {
                // The message shows only the exception text.
                this.Cursor = null;
                MessageBox.Show(ex.Message);
            }
            this.Cursor = null;
        }

        //--------------------- 
        private void btnCambiaTipopago_Click(object sender, RoutedEventArgs e)
        {
            // Cambia la forma de pago entre VISA y efectivo.
            Button bmn = (Button)sender;
            // showOrders always writes "number,type" into this Tag, so dats[1] is present.
            string[] dats = bmn.Tag.ToString().Split(',');
            long numerocomanda;
            // A number that does not parse ends the click silently.
            if (!long.TryParse(dats[0].Trim(), out numerocomanda)) return;
            string formacobro = "";
            string nuevaforma = "";
            string nuevotipo = "";
            // Only types 1 and 4 are swapped with each other; for any other type nuevotipo stays
            // empty and the method returns below.
            switch (dats[1].Trim())
            {
                case "1": formacobro = "VISA"; nuevaforma = "EFECTIVO"; nuevotipo = "4"; break;
                case "4": formacobro = "EFECTIVO"; nuevaforma = "VISA"; nuevotipo = "1"; break;
            }
            if (nuevotipo == string.Empty) return;
            Wdialogmessage win = new Wdialogmessage();
            win.lblmessage.Text = "¿Esta seguro de Cambiar el tipo de Pago de " + formacobro + " a " + nuevaforma + "?";
            win.ShowDialog();
            // Only an explicit No cancels; any other dialog result goes on with the change.
            if (win.resDialog == MessageBoxResult.No) return;

            // The number is written with the invariant culture so no group separators end up in
            // the SQL.
            string numero = numerocomanda.ToString(CultureInfo.InvariantCulture);
            // The new type is written as text. The change is then recorded in ERROR_SYNC with code
            // 17 and the current time, after the update.
            sqlaccfb.ExeSql("UPDATE VENTA_CABECERA SET ORDER_TYPE='" + nuevotipo + "' where ORDER_NO=" + numero);
            sqlaccfb.ExeSql("insert into ERROR_SYNC(OP,NRODOC,FECHA) VALUES(17,'" + numero + "','" +
                DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "')");

            // The list is rebuilt so the card's title and its button Tag show the new type.
            showOrders();
        }

        // Terminar: abre el cobro de la cuenta con lo que le queda pendiente, tras comprobar
        // que la mesa se puede tomar.
        //--------------------- 
        private void btnfinish_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold a plain integer, because it is converted with Convert.ToInt32 to
            // request the table lease.
            Button b = (Button)sender;
            string com = b.Tag.ToString();

            // Antes de nada se mira el arriendo de la mesa.
            using (ArriendoMesa toldo = ArriendoMesa.PedirParaOrden(sqlaccfb, Convert.ToInt32(com.Trim())))
            {
                // The lease is held for the whole using block, so it spans the payment dialog and
                // is disposed when the block ends, including on the early return.
                if (!toldo.Conseguido)
                {
                    Wdialogmessage voz = new Wdialogmessage();
                    // The dialog shows only an OK button, and it states why the table could not be
                    // taken.
                    voz.lblmessage.Text = toldo.Candado.Explicacion(null) + " No se puede cobrar todavia.";
                    voz.btncancel.Visibility = Visibility.Collapsed;
                    voz.ShowDialog();
                    return;
                }

                DataTable lasventas = new DataTable();
                Wpay pago = new Wpay();
                // The sale has to exist: with no row, Rows[0] throws, and there is no handler in
                // this method.
                lasventas = sqlaccfb.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + com);
                // Sólo si no está pagada o no está terminada, y no está anulada.
                if ((!Convert.ToBoolean(lasventas.Rows[0]["PAID"]) || !Convert.ToBoolean(lasventas.Rows[0]["ORDER_COMPLETED"])) && !Convert.ToBoolean(lasventas.Rows[0]["ORDER_CANCELED"]))
                {
                    // The header fields are copied into the Wpay window before it is shown, and
                    // the window works from these values.
                    pago.Typeorder = Convert.ToInt32(lasventas.Rows[0]["ORDER_TYPE"]);
                    pago.OrderID = Convert.ToInt32(lasventas.Rows[0]["ORDER_NO"]);
                    pago.tableID = Convert.ToInt32(lasventas.Rows[0]["TABLE_ID"]);
                    pago.CUSTID = Convert.ToInt32(lasventas.Rows[0]["CUSTOMER_ID"]);
                    pago.CustName = lasventas.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
                    pago.Discount = Convert.ToDecimal(lasventas.Rows[0]["DISC_VALUE"]);
                    pago.ResponID = lasventas.Rows[0]["RESPONSIBLE"].ToString();
                    pago.tip = Convert.ToDecimal(lasventas.Rows[0]["TOTAL_TIP"]);
                    pago.CardNumber = lasventas.Rows[0]["CCARD_ID"].ToString();
                    // Lo que queda pendiente de la cuenta.
                    decimal pendiente = SaldoComanda.PendienteDe(sqlaccfb,
                        lasventas.Rows[0]["ORDER_NO"], Convert.ToDecimal(lasventas.Rows[0]["TOTAL"]));
                    // The amount shown is what SaldoComanda.PendienteDe returns for this sale and
                    // its TOTAL, not the full total.
                    pago.txttotal.Text = pendiente.ToString("#,#0.00");
                    // Con VISA se da por pagado el pendiente.
                    if (Convert.ToInt32(lasventas.Rows[0]["ORDER_TYPE"]) == 1) pago.txtpaid.Text = pendiente.ToString("#,#0.00");

                    // The list is rebuilt after the payment window closes, whatever the user did
                    // in it.
                    pago.ShowDialog();
                    showOrders();
                }
            }
        }

        // =================== "Anular" abre la ventana de anulación de ventas ===================
        //=================================================================
        private void btnanular_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            long eldoc;
            // The Tag is parsed as a long, and a non-numeric value ends the click without a
            // message.
            if (!long.TryParse(b.Tag.ToString(), out eldoc)) return;

            // Preparar decides whether the void is allowed. When it is not, only its Motivo is
            // shown and no window opens.
            ResumenAnulacion preparada = AnulacionVenta.Preparar(sqlaccfb, eldoc);
            if (!preparada.SePuede)
            {
                WdialogmessageNuevo.Avisar(preparada.Motivo, "No se puede anular",
                    this, TipoMensaje.Advertencia, "Entendido");
                return;
            }

            // The void itself happens in Wanularventa. The list is rebuilt only when that window
            // reports Anulada.
            Wanularventa anulacion = new Wanularventa(sqlaccfb, eldoc);
            anulacion.Owner = this;
            anulacion.ShowDialog();
            if (anulacion.Anulada) showOrders();
        }

        //---------------------
        // Reimprime el ticket de la cuenta. El número se comprueba antes de usarlo.
        //--------------------- 
        private void btnprint_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;

            int bn;
            // The number is parsed as an int here, while the void and payment-type handlers use a
            // long.
            if (!int.TryParse(b.Tag.ToString(), out bn)) return;

            try
            {
                // The INNER JOIN makes a header without detail lines return no rows, and the LEFT
                // JOIN leaves TABLE_NAME null when the sale has no table.
                DataTable tbl = sqlaccfb.LoadTable(" select oh.*,d.*,tb.DESCRIPCION TABLE_NAME from VENTA_CABECERA oh " +
                    " inner join VENTA_DETALLE d on d.CAB_ID=oh.ORDER_NO " +
                    " left join MESAS tb on oh.TABLE_ID=tb.ID where oh.ORDER_NO=" + bn.ToString(CultureInfo.InvariantCulture) + " ORDER BY  d.NUMBEROFITEM");

                // Si no hay líneas no se imprime nada.
                if (tbl == null || tbl.Rows.Count == 0)
                {
                    WdialogmessageNuevo.Avisar("No se encuentran las lineas de esta cuenta, asi que no hay nada que reimprimir.",
                        "Reimprimir", this, TipoMensaje.Advertencia, "Entendido");
                    return;
                }

                // Datos de Verifactu para la reimpresión.
                VerifactuTPV.Reimpresion cuentaVerifactu = VerifactuTPV.ParaReimprimir(sqlaccfb, bn);

                // The layout is read from the Reportes folder under the application directory,
                // into a fresh Report, so no state from an earlier print carries over.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                Report1 = new FastReport.Report();
                Report1.Load(dir + "\\Reportes\\RepOrderEatIn.frx");

                // The logo is set only if the layout has an imglogo object. It uses the configured
                // file when it exists and logo01.fw.png otherwise, and a missing fallback file
                // throws into the catch below.
                FastReport.PictureObject pictureObject1 = Report1.FindObject("imglogo") as FastReport.PictureObject;
                if(pictureObject1 != null)
                {
                    string firmado = ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo;
                    pictureObject1.Image = new System.Drawing.Bitmap(File.Exists(firmado) ? firmado : ParametersClass.pathapp + "\\logo01.fw.png");
                }
                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                // TipoDeOrden turns the sale's type into a label, or an empty string for types it
                // does not map.
                Report1.SetParameterValue("OrderType", TipoDeOrden(tbl.Rows[0]["ORDER_TYPE"]));
                Report1.RegisterData(tbl, "Table");
                
                // The description lengths are summed and divided by 32 with integer division. For
                // example, lines of 25, 30 and 15 characters give 70, and 70 / 32 = 2.
                int totalletras = 0;
                for (int i = 0; i < tbl.Rows.Count; i++)
                    totalletras += tbl.Rows[i]["ITEM_DESCRIPTION"].ToString().Length;
                ImpresionTicket.PintarYFijarAltoReimpresion(Report1, totalletras / 32, cuentaVerifactu);

                // One copy goes to the receipt printer with no print dialog.
                Report1.PrintSettings.Copies = 1;
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                Report1.Print();

                // Si Verifactu ha dejado un aviso, se muestra.
                if (cuentaVerifactu != null && cuentaVerifactu.Que != null
                    && !string.IsNullOrEmpty(cuentaVerifactu.Que.Aviso))
                {
                    WdialogmessageNuevo.Avisar(cuentaVerifactu.Que.Aviso, "Reimprimir",
                        this, TipoMensaje.Advertencia, "Entendido");
                }
            }
            catch (Exception ex)
            {
                // Si la reimpresión falla se apunta y se avisa.
                VerifactuLog.Excepcion("Reimprimiendo la orden " + bn.ToString(), ex);
                // The exception is logged through VerifactuLog before the user sees the message.
                WdialogmessageNuevo.Avisar("No se ha podido reimprimir esta cuenta: " + ex.Message, "Reimprimir",
                    this, TipoMensaje.Advertencia, "Entendido");
            }
        }

        private static string TipoDeOrden(object tipo)
        {
            int t;
            // A null, DBNull or non-numeric value returns an empty string.
            if (tipo == null || tipo == DBNull.Value || !int.TryParse(tipo.ToString(), out t)) return "";
            switch (t)
            {
                case 2: return "PARA LA MESA";
                case 3: return "DELIVERY";
                case 6: return "PARA RECOGER";
                case 9: return "PARA LLEVAR";
                // Types 0, 1, 4 and 5 and any other unmapped number also give an empty label.
                default: return "";
            }
        }

        // =================== Ver abre la cuenta en la pantalla de venta ===================
        //--------------------- 
        private void btnrecall_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            // Convert.ToInt32 throws on a non-numeric Tag here, unlike the TryParse used by the
            // print and void handlers.
            int com = Convert.ToInt32(b.Tag.ToString());

            // Antes de abrirla se comprueba que la mesa se puede tomar.
            using (ArriendoMesa toldo = ArriendoMesa.PedirParaOrden(sqlaccfb, com))
            {
                if (!toldo.Conseguido)
                {
                    Wdialogmessage voz = new Wdialogmessage();
                    // The message comes only from the lease's explanation, without the "cannot
                    // collect yet" text used by Terminar.
                    voz.lblmessage.Text = toldo.Candado.Explicacion(null);
                    voz.btncancel.Visibility = Visibility.Collapsed;
                    voz.ShowDialog();
                    return;
                }

                dynamic a;
                // The variable is dynamic because two window classes can be chosen. OpSave,
                // paneladm01, ID and ShowDialog are bound at run time, so a member missing on
                // either class fails only when that class is used.
                if (!ParametersClass.UsarWinPOSNuevo) a = new WinPOS(); else a = new WinPOSNuevo();
                a.OpSave = 2;
                a.paneladm01.Visibility = Visibility.Hidden;
                a.ID = com;
                a.ShowDialog();

                // The list is rebuilt after the sale window closes, and the lease is still held up
                // to this point.
                showOrders();
            }
        }

        // Recoge la botonera de la tarjeta anterior y muestra la de la pulsada.
        //--------------------- 
        private void dporder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The walk goes from the Border to its Grid and then to the last child, which is the
            // actions panel. Anything else makes the method return without changing the current
            // bar.
            DockPanel pulsado = (sender as Border)?.Child is Grid interior ? interior.Children[interior.Children.Count - 1] as DockPanel : null;
            if (pulsado == null) return;

            // Se muestran los botones de la fila pulsada y se recogen los de la anterior.
            if (dpcurrentorder.Children.Count != 0)
            {
                // Only DockPanel children tagged "op" are hidden, which is the button bar. The
                // amount StackPanel is skipped.
                for (int i = 0; i <= dpcurrentorder.Children.Count - 1; i++)
                {
                    if (dpcurrentorder.Children[i].GetType().Name == "DockPanel")
                    {
                        DockPanel btorder = (DockPanel)dpcurrentorder.Children[i];
                        if (btorder.Tag != null)
                        {
                            if (btorder.Tag.ToString() == "op")
                            {
                                btorder.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            }

            // From here on the clicked card's actions panel is the one the next click will hide.
            this.dpcurrentorder = pulsado;

            // Bars start visible when the cards are built, so this mainly shows again a bar that
            // an earlier click had hidden.
            for (int i = 0; i <= this.dpcurrentorder.Children.Count - 1; i++)
            {
                if (this.dpcurrentorder.Children[i].GetType().Name == "DockPanel")
                {
                    DockPanel btorder = (DockPanel)dpcurrentorder.Children[i];
                    if (btorder.Tag != null)
                    {
                        if (btorder.Tag.ToString() == "op")
                        {
                            btorder.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
        }

        // =================== Filtrado del listado ===================
        //--------------------- 
        private void lblfromdate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The picker opens on the current start date. Cancelling leaves d1 and the list
            // unchanged.
            windate wd = new windate();
            wd.CurrentDate = d1;
            wd.ShowDialog();
            if (wd.iscancel)
            {
            }
            else
            {
                // Nothing keeps d1 before d2; a reversed range gives an empty list with zero
                // totals.
                d1 = wd.CurrentDate;
                lblfromdate.Text = d1.ToString("dd-MMM-yyyy HH:mm");
                showOrders();
            }
        }

        //--------------------- 
        private void lbltodate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The end date works the same way: cancelling keeps d2, and accepting updates the
            // label and rebuilds the list.
            windate wd = new windate();
            wd.CurrentDate = d2;
            wd.ShowDialog();
            if (wd.iscancel)
            {
            }
            else
            {
                d2 = wd.CurrentDate;
                lbltodate.Text = d2.ToString("dd-MMM-yyyy HH:mm");
                showOrders();
            }
        }

        //--------------------- 
        private void BtnWST_Click(object sender, RoutedEventArgs e)
        {
            // Todas las cajas y luego, una a una, volviendo al final a "Todas".
            if (PosWts == tblwst.Rows.Count - 1)
            {
                // With two tills, PosWts goes -1, 0, 1 and then back to -1. With no tills, the
                // count minus one is -1, so each click stays on "Todas". The Tag of 0 is ignored
                // because showOrders checks the label text.
                PosWts = -1;
                lblcajas.Text = "Todas";
                btnCaja.Tag = 0;
            }
            else
            {
                PosWts++;
                lblcajas.Text = tblwst.Rows[PosWts]["NombreCaja"].ToString();
                // The till number is stored as text and read back by showOrders and
                // btnImpri_Click.
                btnCaja.Tag = tblwst.Rows[PosWts]["NumeroDeCaja"].ToString();
            }

            showOrders();
        }

        //--------------------- 
        private void rball_Click(object sender, RoutedEventArgs e)
        {
            // Changing the filter only rebuilds the list; showOrders reads the radio buttons
            // itself.
            showOrders();
        }

        //--------------------- 
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            // Closing needs no cleanup here.
            Close();
        }

        //--------------------- 
        private void rbalbaran_Click(object sender, RoutedEventArgs e)
        {  //Muestra ventas tipo Albaranes
            showOrders();
        }

        //---------------------
        // =================== Resumen de cajas del periodo ===================
        // Imprime los totales por tipo de venta y caja entre las dos fechas elegidas.
        //--------------------- 
        private void btnImpri_Click(object sender, RoutedEventArgs e)
        {
            string SQLImpri = string.Empty;
            string SQL = string.Empty;
            if (lblcajas.Text.Trim() != "Todas")
            {
                // The till filter is built the same way as in showOrders.
                SQLImpri = " and H.NROCAJA=" + btnCaja.Tag.ToString();
            }
            try
            {
                this.Cursor = Cursors.Wait;
                string desde = d1.ToString("MM/dd/yyyy HH:mm");
                string hasta = d2.ToString("MM/dd/yyyy HH:mm");
                // The first half keeps paid, completed, uncancelled sales with FAC_ALBARAN=0, and
                // the second keeps every uncancelled sale. Both halves are grouped by type, till
                // and PAID, and UNION drops rows that are identical in all five columns.
                SQL = " select Sum(h.TOTAL)tot, COUNT(*)NB, ORDER_TYPE,h.NROCAJA  CAJA, h.PAID from VENTA_CABECERA h " +
                    "  WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 1 AND FAC_ALBARAN=0 " +
                    "  and  h.ORDER_DATE >= '" + desde + "' And h.ORDER_DATE <= '" + hasta + "' " + SQLImpri +
                    " GROUP BY h.ORDER_TYPE,h.NROCAJA ,h.PAID " +
                    " union " +
                    " select Sum(h.TOTAL) tot,COUNT(*)NB, ORDER_TYPE,h.NROCAJA CAJA ,h.PAID from VENTA_CABECERA  h " +
                    " WHERE ORDER_CANCELED=0 " +
                    "  and  h.ORDER_DATE >= '" + desde + "' And h.ORDER_DATE <= '" + hasta + "' " + SQLImpri +
                    " GROUP BY h.ORDER_TYPE,h.NROCAJA ,h.PAID ";
                DataTable tbl = sqlaccfb.LoadTable(SQL);
                // An empty result prints nothing and shows no message.
                if (tbl.Rows.Count == 0)
                {
                    this.Cursor = null;
                    return;
                }
                // This layout comes from the Reports folder, not the Reportes folder used for
                // reprints, and it is loaded into the shared Report1.
                Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\RepCajas.frx");
                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                // The dates are passed as DateTime values, not as the text used in the query.
                Report1.SetParameterValue("desde", d1);
                Report1.SetParameterValue("hasta", d2);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                Report1.RegisterData(tbl, "Table");
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                // The report goes straight to the receipt printer without a dialog.
                Report1.Print();
                this.Cursor = null;
            }
            catch (Exception ex)
            {
                this.Cursor = null;
                // The error is shown only as the exception message.
                MessageBox.Show(ex.Message);
            }

        }

        //--------------------- 
        private void rbtabiertas_Click(object sender, RoutedEventArgs e)
        {
            // Selecting open sales rebuilds the list, which sets sinCerrar so the Terminar buttons
            // show.
            showOrders();
        }

        //--------------------- 
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Abierta sólo para ver las cuentas sin cerrar: el resto de filtros se bloquea.
            if (swVerApar)
            {
                // Four filters are disabled, while rbalbaran and rbtabiertas stay enabled.
                rbcash.IsEnabled = false;
                rball.IsEnabled = false;
                rbtab.IsEnabled = false;
                rbcanceled.IsEnabled = false;
                // The constructor already listed with the XAML defaults, so this second rebuild is
                // the one that shows the open sales and their Terminar buttons.
                rbtabiertas.IsChecked = true;
                showOrders();
            }
        }

        //--------------------- 
        private void Rbtabiertas_Checked(object sender, RoutedEventArgs e)
        {
        }

        //--------------------- 
        private void rbcash_Checked(object sender, RoutedEventArgs e)
        {
        }

        //--------------------- 
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape does the same as btnclose_Click.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
