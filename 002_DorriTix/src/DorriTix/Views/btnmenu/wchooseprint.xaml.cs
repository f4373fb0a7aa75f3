/*
 * Records the chosen print option in op (1 signed, 2 per article, 0 cancel) and closes.
 */
using System.Windows;

namespace DorriTix
{    
    public partial class Wchooseprintop : Window
    {
        /// <summary>
        /// Stays 0 if the window closes without a button press.
        /// </summary>
        public int op;
        public Wchooseprintop()
        {
            InitializeComponent();
        }

        private void btnsigned_Click(object sender, RoutedEventArgs e)
        {
            //Opcion firmada
            op = 1;
            Close();
        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            op = 0;
            Close();
        }

        private void btnitem_Click(object sender, RoutedEventArgs e)
        {
            //pedido por articulo
            op = 2;
            Close();
        }
    }
}
