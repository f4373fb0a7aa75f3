using System.Windows;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOS.xaml
    /// </summary>
    public partial class WinPOS : Window
    {
        public delegate void CloseDelagate();

        /// <summary>
        /// Private, so only code inside WinPOS can use this signature.
        /// </summary>
        private delegate void UpdateUiTextDelegate(string strpeso);
    }
}
