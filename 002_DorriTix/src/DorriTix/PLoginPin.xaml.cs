/*
 * Handles the PIN page's button clicks: each click shows a message box with the clicked button's
 * caption.
 */
using System.Windows;
using System.Windows.Controls;

#region using
using DevExpress;
using DevExpress.Data;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Charts;
using System.Data.SqlClient;
using System.Management;
using FirebirdSql.Data.FirebirdClient;
using System.Data.OleDb;
using System.Data.Odbc;


#endregion

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PLoginPin.xaml
    /// </summary>
    public partial class PLoginPin : Page
    {
        public PLoginPin()
        {
            InitializeComponent();


        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            
            Button clickedButton = sender as Button;

            // Obtener el TextBlock contenido en el botón
            TextBlock textBlock = clickedButton.Content as TextBlock;

            MessageBox.Show("Boton :" + textBlock.Text);

        }
    }
}
