/*
 * Lists every installed printer in four combo boxes (receipt, document, bar and kitchen),
 * preselects the saved names, and on confirmation saves the choices to settings and copies them
 * into ParametersClass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Drawing.Printing;
using DorriTix.Properties;
namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PConfigImpresoras.xaml
    /// </summary>
    public partial class PConfigImpresoras : Page
    {
        public PConfigImpresoras()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Each installed printer name is added to all four lists, so every role chooses from
            // the same set.
            foreach (object printersA5 in PrinterSettings.InstalledPrinters)
            {
                cmbimpreTPV.Items.Add(printersA5.ToString());
                cmbimpreDOC.Items.Add(printersA5.ToString());
                cmbimpreBAR.Items.Add(printersA5.ToString());
                cmbimpreCOC.Items.Add(printersA5.ToString());
            }
            // The saved names are applied only after the lists are filled.
            cmbimpreTPV.Text = Settings.Default.ImpresoraTPV;
            cmbimpreDOC.Text = Settings.Default.ImpresoraDOC;
            cmbimpreBAR.Text = Settings.Default.ImpresoraBAR;
            cmbimpreCOC.Text = Settings.Default.ImpresoraCocina;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Esta Seguro de Guardar la Configuracion de las impresoras?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Runs only when the user answers Yes. The settings are saved first and then
                // copied into ParametersClass, so those fields match what was just stored.
                Settings.Default.ImpresoraTPV = cmbimpreTPV.Text;
                Settings.Default.ImpresoraDOC = cmbimpreDOC.Text;
                Settings.Default.ImpresoraBAR = cmbimpreBAR.Text;
                Settings.Default.ImpresoraCocina = cmbimpreCOC.Text;
                Settings.Default.Save();
                ParametersClass.prnReceipt = Settings.Default.ImpresoraTPV;
                ParametersClass.prnNormal = Settings.Default.ImpresoraDOC;
                ParametersClass.prnBarra = Settings.Default.ImpresoraBAR;
                ParametersClass.prnCocina = Settings.Default.ImpresoraCocina;
            }
        }
    }
}
