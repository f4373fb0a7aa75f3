using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorriTix
{
    /// <summary>
    /// Elegir una fecha y una hora (filtros Desde/Hasta del listado de ventas).
    /// El que llama fija CurrentDate antes de ShowDialog y, si iscancel es false, lee la elegida.
    /// </summary>
    public partial class windate : Window
    {
        public DateTime CurrentDate { get; set; }

        public bool iscancel;

        public windate()
        {
            InitializeComponent();
            iscancel = true;
            CurrentDate = DateTime.Now;
            for (int h = 0; h <= 23; h++)
                cmbhora.Items.Add(h.ToString("00"));
            for (int m = 0; m <= 59; m++)
                cmbminuto.Items.Add(m.ToString("00"));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            caldate.SelectedDate = CurrentDate.Date;
            caldate.DisplayDate = CurrentDate.Date;
            cmbhora.SelectedIndex = CurrentDate.Hour;
            cmbminuto.SelectedIndex = CurrentDate.Minute;
        }

        // El calendario se queda con el ratón tras elegir el día; se suelta para que
        // el siguiente toque llegue a los botones.
        private void caldate_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.Captured is CalendarItem)
                Mouse.Capture(null);
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            DateTime dia = caldate.SelectedDate ?? CurrentDate.Date;
            // Los segundos se conservan: "hasta" llega como 23:59:59.
            CurrentDate = new DateTime(dia.Year, dia.Month, dia.Day, cmbhora.SelectedIndex, cmbminuto.SelectedIndex, CurrentDate.Second);
            iscancel = false;
            Close();
        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            iscancel = true;
            Close();
        }
    }
}
