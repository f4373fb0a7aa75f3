using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;

namespace DorriTix
{
    /// <summary>
    /// Importe con que arranca la caja. Quien abre la ventana puede cambiarle
    /// los textos.
    /// 
    /// Devuelve el importe y su desglose en billetes y monedas, que aquí es una
    /// sola fila con el total: tecleando el importe o pulsando un acceso rápido
    /// queda contado.
    /// </summary>
    public partial class WFondoCajaNuevo : Window
    {
        /// <summary>Billetes y monedas del arqueo.</summary>
        public DataTable tblBillMone;

        /// <summary>Queda a true cuando se acepta.</summary>
        public bool Aceptado;

        /// <summary>Importe tecleado.</summary>
        public decimal Importe;

        /// <summary>
        /// Callers may change these texts before showing the window. They are read only once, on
        /// load.
        /// </summary>
        public string Antetitulo = "APERTURA DE CAJA";
        public string Titulo = "Fondo de caja";
        public string Ayuda = "¿Con cuánto efectivo arranca la caja? Cuente el cambio del cajón.";
        public string Concepto = "FONDO INICIAL";
        public string TextoAceptar = "Abrir caja";

        private string _tecleado = "";

        /// <summary>Importes que suelen tener los fondos: así se cuentan de una pulsación.</summary>
        private static readonly decimal[] RAPIDOS = { 50m, 100m, 150m, 200m };

        public WFondoCajaNuevo()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Estructura de billetes y monedas que lee el llamador.
            tblBillMone = new DataTable();
            // The caller reads these two columns: Cant as short and Monto as decimal.
            tblBillMone.Columns.Add("Cant", typeof(short));
            tblBillMone.Columns.Add("Monto", typeof(decimal));

            lblante.Text = Antetitulo;
            lbltitulo.Text = Titulo;
            lblayuda.Text = Ayuda;
            lblconcepto.Text = Concepto;
            lblok.Text = TextoAceptar;

            foreach (decimal importe in RAPIDOS)
                pnlrapidos.Children.Add(CrearRapido(importe));

            // Si el negocio tiene fijado un fondo y el cajón no ha cambiado, basta con confirmarlo.
            if (ParametersClass.FondoFijo > 0)
            {
                // The fixed fund is preloaded with a comma as decimal mark. For example, 150.5
                // gives "150,5" and 200.00 gives "200".
                _tecleado = ParametersClass.FondoFijo.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ",");
                lblayuda.Text = "El fondo fijo es de " + ParametersClass.FondoFijo.ToString("#,#0.00") +
                                " €. Corrija el importe si el cajón no lo tiene.";
            }

            Mostrar();
        }

        private UIElement CrearRapido(decimal valor)
        {
            var boton = new Button
            {
                Style = (Style)FindResource("Tecla"),
                Height = 52,
                Tag = valor,
                Cursor = Cursors.Hand
            };

            boton.Content = new TextBlock
            {
                Text = valor.ToString("0") + " €",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                Foreground = (Brush)new BrushConverter().ConvertFrom("#134E5C")
            };

            boton.Click += (s, e) =>
            {
                // A quick amount replaces whatever was typed. Pressing 150 € leaves "150".
                _tecleado = ((decimal)((Button)s).Tag).ToString("0", CultureInfo.InvariantCulture);
                Mostrar();
            };

            return boton;
        }

        private void Digito_Click(object sender, RoutedEventArgs e)
        {
            string tecla = ((Button)sender).Tag.ToString();

            if (tecla == ",")
            {
                if (_tecleado.Contains(",")) return;                 // Solo una coma.
                if (_tecleado.Length == 0) _tecleado = "0";
                _tecleado += ",";
            }
            else
            {
                int coma = _tecleado.IndexOf(',');
                // For example, "12,34" has its comma at 2 and length 5, and 5 - 2 = 3 > 2, so a
                // third decimal is refused.
                if (coma >= 0 && _tecleado.Length - coma > 2) return;  // Hasta dos decimales.
                // "0" then "5" gives "5", while "0," keeps its zero.
                if (_tecleado == "0") _tecleado = "";                  // Sin ceros delante.
                // The cap counts the comma too, so at most nine characters are ever typed.
                if (_tecleado.Length >= 9) return;
                _tecleado += tecla;
            }

            Mostrar();
        }

        private void Borrar_Click(object sender, RoutedEventArgs e)
        {
            _tecleado = "";
            Mostrar();
        }

        private void Mostrar()
        {
            // Importe is recomputed on every change, so it always matches what is displayed.
            Importe = LeerImporte(_tecleado);
            lblimporte.Text = _tecleado.Length == 0 ? "0,00" : _tecleado;
        }

        /// <summary>Acepta coma y punto, y no explota si no hay nada.</summary>
        private static decimal LeerImporte(string texto)
        {
            if (texto == null) return 0m;

            texto = texto.Trim().Replace(".", ",");
            if (texto.Length == 0) return 0m;
            // A trailing comma is dropped, so "12," reads as 12 and "12,5" reads as 12.5. Anything
            // unparseable gives 0.
            if (texto.EndsWith(",")) texto = texto.Substring(0, texto.Length - 1);

            decimal valor;
            return decimal.TryParse(texto.Replace(",", "."), NumberStyles.Any,
                                    CultureInfo.InvariantCulture, out valor) ? valor : 0m;
        }

        #region Aceptar y Cancelar

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                btnclose_Click(sender, e);
        }

        /// <summary>Salir sin abrir la caja.</summary>
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Aceptado = false;

            // On cancel the table is left with no rows, so the caller finds no breakdown.
            if (tblBillMone != null)
                tblBillMone.Rows.Clear();

            Close();
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            // An empty entry is refused, but a typed "0" is accepted and opens the till with
            // nothing.
            if (_tecleado.Length == 0)
            {
                WdialogmessageNuevo.Aviso("Indique con cuánto efectivo arranca la caja. Si arranca sin nada, escriba 0.",
                                          "Falta el importe", TipoMensaje.Advertencia, this, "Entendido", false);
                return;
            }

            // El desglose se devuelve como una sola fila con el total.
            tblBillMone.Rows.Clear();
            // For example, an entry of 150,50 returns the single row (1, 150.50). AcceptChanges
            // leaves that row marked as unchanged.
            var fila = tblBillMone.NewRow();
            fila["Cant"] = (short)1;
            fila["Monto"] = Importe;
            tblBillMone.Rows.Add(fila);
            tblBillMone.AcceptChanges();

            Aceptado = true;
            Close();
        }

        #endregion
    }
}
