/*
 * Code-behind for a page that only initializes its XAML components and declares no handlers or
 * state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Drawing.Printing;
using DorriTix.Properties;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PConfigRegional.xaml
    /// </summary>
    public partial class PConfigRegional : Page
    {
        public PConfigRegional()
        {
            InitializeComponent();
        }
    }
}
