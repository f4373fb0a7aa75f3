/*
 * Modal confirmation window: the caller sets lblmessage, shows it, then reads resDialog, which the
 * Yes button sets to Yes and the Cancel button sets to No.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for Wdialogmessage.xaml
    /// </summary>
    public partial class Wdialogmessage : Window
    {
        /// <summary>
        /// Stays at the default None if the window is closed without pressing either button.
        /// </summary>
        public MessageBoxResult resDialog;
        public Wdialogmessage()
        {
            InitializeComponent();
       
        }
        private void btnyes_Click(object sender, RoutedEventArgs e)
        {
            resDialog = MessageBoxResult.Yes;
            this.Close();
        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            resDialog = MessageBoxResult.No;
            this.Close();
        }
    }
}
