/*
 * Builds two modal WPF windows in code, with no XAML. MostrarAviso shows a title, a message,
 * optional detail and a row of buttons, then returns the AccionLicencia the user picked.
 * ElegirPlanFull loads plans through api.GetPlanes, lists them and returns the id of the chosen
 * plan. Both block in ShowDialog until the window closes, and read back a local variable that the
 * button click handlers have set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorriTix
{
    /// <summary>
    /// Ventanas del flujo de licencia: aviso con las acciones posibles (renovar,
    /// activar demo, continuar o salir) y selección del plan de licencia.
    /// </summary>
    public static class LicenciaUI
    {
        /// <summary>
        /// Closing the window from the title bar, pressing Escape or pressing Salir all return
        /// AccionLicencia.Cerrar. Any other result comes only from a button made by the boton
        /// helper.
        /// </summary>
        public static AccionLicencia MostrarAviso(string titulo, string mensaje, string detalle,
            bool ofrecerRenovar, bool ofrecerDemo, string textoContinuar)
        {
            var win = new Window
            {
                Title = "Licencia",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(new TextBlock
            {
                Text = mensaje,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // The detail line is shown only when detalle has text, so null and "" both leave it
            // out.
            if (!string.IsNullOrEmpty(detalle))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = detalle,
                    FontSize = 12,
                    Opacity = 0.75,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            // Each click handler captures this local. It keeps Cerrar unless a button made by
            // boton changes it before ShowDialog returns.
            var accion = AccionLicencia.Cerrar;
            var botones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Each generated button stores its value and sets DialogResult to true, which closes
            // the modal window. When principal is true, the button is bold and IsDefault, so Enter
            // triggers it.
            Action<string, AccionLicencia, bool> boton = (texto, valor, principal) =>
            {
                var btn = new Button
                {
                    Content = texto,
                    MinWidth = 130,
                    Height = 34,
                    Margin = new Thickness(8, 0, 0, 0),
                    FontWeight = principal ? FontWeights.Bold : FontWeights.Normal,
                    IsDefault = principal
                };
                btn.Click += (s, e) => { accion = valor; win.DialogResult = true; };
                botones.Children.Add(btn);
            };
            // IsCancel ties Salir to Escape and lets it close the dialog without setting
            // DialogResult. Its handler resets accion to Cerrar.
            var salir = new Button { Content = "Salir", MinWidth = 90, Height = 34, IsCancel = true };
            salir.Click += (s, e) => { accion = AccionLicencia.Cerrar; };
            // Buttons appear in the order they are added, in a right-aligned row: Salir, then
            // Demo, Renovar and Continuar.
            botones.Children.Add(salir);
            if (ofrecerDemo) boton("Activar demo", AccionLicencia.Demo, false);
            // Renovar becomes the main button only when there is no continue text. For example,
            // with textoContinuar null, Renovar is bold and the default; with "Continuar" given,
            // that button takes the default role instead.
            if (ofrecerRenovar) boton("Renovar suscripción", AccionLicencia.Renovar,
                string.IsNullOrEmpty(textoContinuar));
            if (!string.IsNullOrEmpty(textoContinuar)) boton(textoContinuar, AccionLicencia.Continuar, true);

            panel.Children.Add(botones);
            win.Content = panel;
            // The method blocks here until the window closes, so accion already holds the final
            // choice when it is returned.
            win.ShowDialog();
            return accion;
        }

        /// <summary>
        /// Muestra los planes disponibles de la aplicación en una lista y devuelve
        /// el idplan elegido. 0 si no se elige nada (no hay planes o se cancela).
        /// </summary>
        public static int ElegirPlanFull(ClassLicenciaAPI api, int idApp)
        {
            // Each row is read by the columns id, descrip, precio, moneda and nro_dias.
            System.Data.DataTable planes = api.GetPlanes(idApp);
            // With no table or no rows, a warning is shown and 0 is returned without opening the
            // list.
            if (planes == null || planes.Rows.Count == 0)
            {
                MessageBox.Show("No hay planes disponibles para esta aplicación.\rContacte con el proveedor.",
                    "Planes", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 0;
            }

            var win = new Window
            {
                Title = "Elija su plan",
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 241, 241))
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Seleccione el plan de licencia:",
                Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.Bold, FontSize = 14,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 19, 73)) });
            var list = new ListBox { MaxHeight = 260, FontSize = 13 };
            foreach (System.Data.DataRow r in planes.Rows)
            {
                // A DBNull in precio shows as 0 and a DBNull in moneda shows as an empty currency.
                decimal precio = r["precio"] == DBNull.Value ? 0 : Convert.ToDecimal(r["precio"]);
                string moneda = r["moneda"] == DBNull.Value ? "" : r["moneda"].ToString();
                int dias = Convert.ToInt32(r["nro_dias"]);
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var tb1 = new TextBlock { Text = Convert.ToString(r["descrip"]),
                    FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                // N2 gives two decimals with the current culture's separators, so 1234.5 with
                // "EUR" shows 1,234.50 EUR under an English culture.
                var tb2 = new TextBlock { Text = string.Format("{0:N2} {1}", precio, moneda),
                    VerticalAlignment = VerticalAlignment.Center };
                var tb3 = new TextBlock { Text = dias + " días", Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(tb1, 0); Grid.SetColumn(tb2, 1); Grid.SetColumn(tb3, 2);
                grid.Children.Add(tb1); grid.Children.Add(tb2); grid.Children.Add(tb3);
                // The plan id is boxed in Tag and unboxed on Continuar to give the return value.
                list.Items.Add(new ListBoxItem { Content = grid, Tag = Convert.ToInt32(r["id"]),
                    Padding = new Thickness(6, 4, 6, 4) });
            }
            // The first plan is selected beforehand, so Continuar or Enter works without a click.
            list.SelectedIndex = 0;
            panel.Children.Add(list);

            // This stays 0 when the user cancels or closes the window.
            int elegido = 0;
            var botones = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            var aceptar = new Button { Content = "Continuar", Width = 120, Height = 34, Margin = new Thickness(0, 0, 10, 0), IsDefault = true };
            var cancelar = new Button { Content = "Cancelar", Width = 100, Height = 34, IsCancel = true };
            aceptar.Click += (s, e) => {
                // With no item selected, DialogResult is not set, so the window stays open.
                if (list.SelectedItem != null) {
                    elegido = (int)((ListBoxItem)list.SelectedItem).Tag;
                    win.DialogResult = true;
                }
            };
            botones.Children.Add(aceptar); botones.Children.Add(cancelar);
            panel.Children.Add(botones);
            win.Content = panel;
            win.ShowDialog();
            return elegido;
        }
    }
}
