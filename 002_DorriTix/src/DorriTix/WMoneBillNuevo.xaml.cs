/*
 * Counts cash by denomination and reports the result through the public tblBillMone table and the
 * Aceptado flag. Window_Loaded creates the table and one card per banknote and coin. Every change
 * in a card's quantity box runs Caltotal, which rebuilds the table, writes the total into txttotal
 * and compares it with Esperado. Typing an amount straight into txttotal instead empties all the
 * boxes and stores that amount as a single row. The _escribiendo and _limpiando flags keep these
 * two paths from triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriTix
{
    public partial class WMoneBillNuevo : Window
    {
        /// <summary>
        /// Result read by the caller after closing. It holds one row per counted denomination, with
        /// Cant as the count and Monto as the unit value, or a single row with Cant 1 when the
        /// total was typed by hand. It is emptied on cancel.
        /// </summary>
        public DataTable tblBillMone;
        /// <summary>
        /// Amount the count is compared against; zero or a negative value hides the difference
        /// line.
        /// </summary>
        public decimal Esperado;
        /// <summary>
        /// True only when the window was closed with the OK button.
        /// </summary>
        public bool Aceptado;

        // piezas colocadas en pantalla (en el orden en que se muestran)
        private readonly List<Pieza> _piezas = new List<Pieza>();
        // evita bucles al sincronizar el grande y las cajas
        private bool _escribiendo;
        /// <summary>
        /// Set while txttotal_TextChanged empties the boxes, so Cantidad_TextChanged does not run
        /// Caltotal and overwrite the typed total.
        /// </summary>
        private bool _limpiando;

        /// <summary>
        /// Pairs of unit value and image file name, largest first; this order is the order of the
        /// cards and of the rows in tblBillMone.
        /// </summary>
        private static readonly object[][] BILLETES = {
            new object[] { 500m, "500.fw.png" }, new object[] { 200m, "200.fw.png" }, new object[] { 100m, "100.fw.png" },
            new object[] { 50m, "50.fw.png" }, new object[] { 20m, "20.fw.png" }, new object[] { 10m, "10.fw.png" }, new object[] { 5m, "5.fw.png" } };
        private static readonly object[][] MONEDAS = {
            new object[] { 2m, "mone2.fw.png" }, new object[] { 1m, "mone1.fw.png" }, new object[] { 0.5m, "mone50cen.fw.png" },
            new object[] { 0.2m, "mone20cen.fw.png" }, new object[] { 0.1m, "mone10cen.fw.png" }, new object[] { 0.05m, "mone5cen.fw.png" },
            new object[] { 0.02m, "mone2cen.fw.png" }, new object[] { 0.01m, "mone1cen.fw.png" } };

        /// <summary>
        /// State of one card: its unit value, the box holding its quantity and the text showing
        /// quantity times value.
        /// </summary>
        private class Pieza
        {
            public decimal Valor;
            public TextBox Caja;
            public TextBlock Subtotal;
        }

        public WMoneBillNuevo()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The table is created here rather than in the constructor, so txttotal_TextChanged
            // checks for null to ignore text changes raised before loading.
            tblBillMone = new DataTable();
            tblBillMone.Columns.Add("Cant", typeof(Int16));
            tblBillMone.Columns.Add("Monto", typeof(decimal));

            foreach (object[] b in BILLETES)
                pnlbilletes.Children.Add(CrearPieza((decimal)b[0], (string)b[1], true));
            foreach (object[] m in MONEDAS)
                pnlmonedas.Children.Add(CrearPieza((decimal)m[0], (string)m[1], false));

            // Runs once with every box empty, so the total starts at zero and the difference line
            // is set.
            Caltotal();
        }

        // Crea la tarjeta de una pieza: imagen + valor + cantidad + subtotal.
        // Pulsar la tarjeta (fuera de la caja) suma una unidad; escribir pone la cantidad exacta.
        private UIElement CrearPieza(decimal valor, string fichero, bool esBillete)
        {
            Pieza pieza = new Pieza { Valor = valor };
            // Pieces are added in creation order, which Caltotal follows when it writes rows.
            _piezas.Add(pieza);

            Border tarjeta = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brushes.White,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom("#E0D8C6"),
                BorderThickness = new Thickness(1, 1, 1, 2),
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(10, 8, 10, 8),
                Width = 219,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            Image img = new Image
            {
                Width = esBillete ? 92 : 46,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            try
            {
                // Images come from the Fmoneda folder beside the executable; if loading fails, the
                // empty catch leaves the card without a picture.
                Uri src = new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/" + fichero, UriKind.Absolute);
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = src;
                // The image is decoded at twice its displayed width (220 for 92, 110 for 46).
                // OnLoad reads the whole file during EndInit instead of keeping it open.
                bmp.DecodePixelWidth = esBillete ? 220 : 110;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                img.Source = bmp;
            }
            catch (Exception) { }

            TextBlock etiqueta = new TextBlock
            {
                Text = FormatearValor(valor),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)new BrushConverter().ConvertFrom("#5C6B70")
            };

            // Tag points back to the Pieza, so the box can be traced to its card.
            pieza.Caja = new TextBox
            {
                Text = string.Empty,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                Width = 62,
                Height = 38,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom("#E0D8C6"),
                Background = (Brush)new BrushConverter().ConvertFrom("#FBF9F4"),
                Tag = pieza
            };
            pieza.Caja.TextChanged += Cantidad_TextChanged;
            // Selecting all text on focus lets a typed number replace the old quantity instead of
            // being appended to it.
            pieza.Caja.GotFocus += delegate (object s, RoutedEventArgs ev) { ((TextBox)s).SelectAll(); };

            pieza.Subtotal = new TextBlock
            {
                Text = string.Empty,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                Foreground = (Brush)new BrushConverter().ConvertFrom("#B0741E"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            DockPanel fila = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(pieza.Caja, Dock.Left);
            fila.Children.Add(pieza.Caja);
            fila.Children.Add(pieza.Subtotal);
            StackPanel columna = new StackPanel();
            columna.Children.Add(etiqueta);
            columna.Children.Add(fila);

            DockPanel cuerpo = new DockPanel();
            DockPanel.SetDock(img, Dock.Left);
            cuerpo.Children.Add(img);
            cuerpo.Children.Add(columna);

            tarjeta.Child = cuerpo;
            tarjeta.MouseLeftButtonUp += delegate (object s, System.Windows.Input.MouseButtonEventArgs ev)
            {
                // Clicks whose original source is a TextBox are left to the box. Any other click
                // on the card adds one, and setting Text goes through Cantidad_TextChanged and
                // Caltotal just as typing does; for example, a box showing "3" becomes "4".
                if (ev.OriginalSource is TextBox) return;
                pieza.Caja.Text = (LeerCantidad(pieza.Caja) + 1).ToString();
            };

            return tarjeta;
        }

        private static string FormatearValor(decimal valor)
        {
            // Whole euros show as "2 €"; fractions show in cents, so 0.05 becomes "5 cént.".
            return valor >= 1 ? valor.ToString("0") + " €" : (valor * 100).ToString("0") + " cént.";
        }

        private static int LeerCantidad(TextBox caja)
        {
            int c;
            // Empty, non-numeric or negative text counts as zero.
            return int.TryParse(caja.Text, out c) && c > 0 ? c : 0;
        }

        private void Cantidad_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_limpiando) return;
            TextBox caja = (TextBox)sender;
            // Invalid or negative text is wiped. Wiping it raises TextChanged again with empty
            // text, and both calls end in Caltotal.
            if (caja.Text != string.Empty)
            {
                int v;
                if (!int.TryParse(caja.Text, out v) || v < 0)
                {
                    caja.Text = string.Empty;
                    caja.CaretIndex = 0;
                }
            }
            Caltotal();
        }

        // El total grande se puede escribir a mano; entonces se vacían las cantidades de las piezas
        private void txttotal_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores changes written by Caltotal itself and any raised before Window_Loaded
            // created the table.
            if (_escribiendo || tblBillMone == null) return;

            decimal total;
            // When the text does not parse, total stays 0, no row is added and the difference is
            // shown against zero.
            bool valido = LeerImporte(txttotal.Text, out total);

            _limpiando = true;
            foreach (Pieza p in _piezas)
            {
                p.Caja.Text = string.Empty;
                p.Subtotal.Text = string.Empty;
            }
            _limpiando = false;

            // Clears any rows left from the per-denomination count, so the table never mixes a
            // typed total with piece counts.
            tblBillMone.Rows.Clear();
            // sin desglose de un importe libre se contabiliza como una sola pieza
            if (valido)
            {
                DataRow toAdd = tblBillMone.NewRow();
                toAdd["Cant"] = (short)1;
                toAdd["Monto"] = total;
                tblBillMone.Rows.Add(toAdd);
            }
            tblBillMone.AcceptChanges();

            MostrarDiferencia(total);
        }

        private static bool LeerImporte(string texto, out decimal valor)
        {
            valor = 0;
            if (texto == null) return false;
            texto = texto.Trim().Replace(" ", "");
            if (texto.Length == 0) return false;
            // admite coma o punto decimal; si hay varios, manda el último
            texto = texto.Replace(".", ",");
            int ultima = texto.LastIndexOf(',');
            if (ultima >= 0) texto = texto.Substring(0, ultima).Replace(",", "") + "." + texto.Substring(ultima + 1);
            return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }

        private void Caltotal()
        {
            decimal total = 0;
            // Rows are rebuilt from scratch on each call, so the table always matches the boxes as
            // they are now.
            tblBillMone.Rows.Clear();
            foreach (Pieza p in _piezas)
            {
                int cant = LeerCantidad(p.Caja);
                if (cant == 0)
                {
                    p.Subtotal.Text = string.Empty;
                    continue;
                }
                // Example: 3 in the 0.2 box gives a sub of 0.60 and a row with Cant 3 and Monto
                // 0.2.
                decimal sub = cant * p.Valor;
                total += sub;
                p.Subtotal.Text = sub.ToString("#,#0.00") + " €";

                DataRow toAdd = tblBillMone.NewRow();
                // The cast matches the Int16 type of the Cant column.
                toAdd["Cant"] = (short)cant;
                toAdd["Monto"] = p.Valor;
                tblBillMone.Rows.Add(toAdd);
            }
            tblBillMone.AcceptChanges();

            // The flag makes txttotal_TextChanged ignore this write, which would otherwise empty
            // every box.
            _escribiendo = true;
            txttotal.Text = total.ToString("#,#0.00");
            _escribiendo = false;

            MostrarDiferencia(total);
        }

        private void MostrarDiferencia(decimal contado)
        {
            if (Esperado <= 0)
            {
                lbldiferencia.Text = string.Empty;
                return;
            }
            // A positive difference means more was counted than expected. Counting 48.50 against
            // 50 gives -1.50 and the "Faltan" text with 1.50; zero gives the matching message in
            // green.
            decimal diferencia = contado - Esperado;
            if (diferencia == 0)
            {
                lbldiferencia.Text = "Cuadra con los " + Esperado.ToString("#,#0.00") + " € esperados";
                lbldiferencia.Foreground = (Brush)new BrushConverter().ConvertFrom("#7FD1A6");
            }
            else
            {
                lbldiferencia.Text = (diferencia > 0 ? "Sobran " : "Faltan ") + Math.Abs(diferencia).ToString("#,#0.00") + " € sobre " + Esperado.ToString("#,#0.00") + " €";
                lbldiferencia.Foreground = (Brush)new BrushConverter().ConvertFrom(diferencia > 0 ? "#E8C572" : "#F0A08F");
            }
        }

        private void btnlimpiar_Click(object sender, RoutedEventArgs e)
        {
            // Each emptied box already triggers Caltotal; the final call covers the case where no
            // box held text.
            foreach (Pieza p in _piezas) p.Caja.Text = string.Empty;
            Caltotal();
        }

        // Escape cierra la ventana sin aceptar (como el botón CERRAR)
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                btnclose_Click(sender, e);
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Aceptado = false;
            // Emptying the rows means a caller that reads the table after cancelling finds nothing
            // counted.
            if (tblBillMone != null) tblBillMone.Rows.Clear();
            Close();
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            Aceptado = true;
            Close();
        }
    }
}
