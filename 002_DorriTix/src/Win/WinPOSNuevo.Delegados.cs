/*
 * Declares two delegate types for WinPOSNuevo: one with no parameters for closing and one taking a
 * single string.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOSNuevo.xaml
    /// </summary>
    public partial class WinPOSNuevo : Window
    {
        public delegate void CloseDelagate();
        delegate void UpdateUiTextDelegate(String strpeso);
    }
}
