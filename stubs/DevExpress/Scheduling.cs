// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// The scheduler: the appointments of its data source listed by resource and start time, each in a
// box whose background the page may set; a double click asks for the appointment window.
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevExpress.Xpf.Scheduling
{
    /// <summary>
    /// The scheduler is redrawn only when DataSource is assigned. View, GroupType, Start and
    /// ShowOnlyResourceAppointments are stored but play no part in this stub's drawing, whereas the
    /// DevExpress scheduler lays out its timeline from them.
    /// </summary>
    public enum SchedulerGroupType { None, Date, Resource }

    public class AppointmentMappings
    {
        public string Id { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public string Subject { get; set; }
        public string ResourceId { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
    }

    public class ResourceMappings
    {
        public string Id { get; set; }
        public string Caption { get; set; }
    }

    public class DataSource
    {
        public AppointmentMappings AppointmentMappings { get; set; }
        public ResourceMappings ResourceMappings { get; set; }
        public object AppointmentsSource { get; set; }
        public object ResourcesSource { get; set; }
    }

    public class AppointmentItem
    {
        public DateTime Start { get; internal set; }
        public DateTime End { get; internal set; }
        public string Subject { get; internal set; }
    }

    public class CustomAppointmentBackgroundEventArgs : EventArgs
    {
        public AppointmentItem AppointmentItem { get; internal set; }
        public object SourceObject { get; internal set; }
        public Brush Background { get; set; }
    }

    public class AppointmentWindowShowingEventArgs : EventArgs
    {
        public AppointmentItem Appointment { get; internal set; }
        public bool Cancel { get; set; }
    }

    public abstract class TimeScale
    {
        public double MinWidth { get; set; }
    }

    public class TimeScaleDay : TimeScale
    {
    }

    public class TimeScaleHour : TimeScale
    {
    }

    public class TimelineView : FrameworkElement
    {
        public ObservableCollection<TimeScale> TimeScales { get; } = new ObservableCollection<TimeScale>();
        public int IntervalCount { get; set; }
        public DateTime ViewportStart { get; set; }
    }

    [ContentProperty("View")]
    public class SchedulerControl : ContentControl
    {
        private DataSource dataSource;

        public event EventHandler<CustomAppointmentBackgroundEventArgs> CustomAppointmentBackground;
        public event EventHandler<AppointmentWindowShowingEventArgs> AppointmentWindowShowing;

        public TimelineView View { get; set; }
        public SchedulerGroupType GroupType { get; set; }
        public DateTime Start { get; set; }
        public bool ShowOnlyResourceAppointments { get; set; }

        public DataSource DataSource
        {
            get { return dataSource; }
            set { dataSource = value; Dibujar(); }
        }

        private void Dibujar()
        {
            var panel = new StackPanel();
            var m = dataSource?.AppointmentMappings;
            DataView citas = dataSource?.AppointmentsSource is DataTable t ? t.DefaultView : dataSource?.AppointmentsSource as DataView;
            DataView recursos = dataSource?.ResourcesSource is DataTable r ? r.DefaultView : dataSource?.ResourcesSource as DataView;
            if (m != null && citas != null)
            {
                var grupos = citas.Cast<DataRowView>().OrderBy(f => f[m.Start]).GroupBy(f => m.ResourceId == null ? null : f[m.ResourceId]);
                foreach (var grupo in grupos)
                {
                    var rm = dataSource.ResourceMappings;
                    DataRowView recurso = recursos == null || rm == null ? null
                        : recursos.Cast<DataRowView>().FirstOrDefault(f => Equals(f[rm.Id], grupo.Key));
                    panel.Children.Add(new TextBlock { Text = Convert.ToString(recurso != null ? recurso[rm.Caption] : grupo.Key), FontWeight = FontWeights.Bold, Margin = new Thickness(4, 8, 4, 2) });
                    foreach (DataRowView fila in grupo) panel.Children.Add(Cita(m, fila));
                }
            }
            Content = new ScrollViewer { Content = panel };
        }

        private Border Cita(AppointmentMappings m, DataRowView fila)
        {
            var cita = new AppointmentItem
            {
                Start = Convert.ToDateTime(fila[m.Start]),
                End = Convert.ToDateTime(fila[m.End]),
                Subject = Convert.ToString(fila[m.Subject])
            };
            var fondo = new CustomAppointmentBackgroundEventArgs { AppointmentItem = cita, SourceObject = fila, Background = Brushes.LightSteelBlue };
            CustomAppointmentBackground?.Invoke(this, fondo);
            string texto = cita.Start.ToString("HH:mm") + "-" + cita.End.ToString("HH:mm") + "  " + cita.Subject;
            if (m.Location != null) texto += "  (" + Convert.ToString(fila[m.Location]) + ")";
            var caja = new Border { Background = fondo.Background, Margin = new Thickness(4, 1, 4, 1), Padding = new Thickness(6, 2, 6, 2), Child = new TextBlock { Text = texto } };
            caja.MouseLeftButtonDown += (s, e) =>
            {
                // After the handlers run, the stub opens no window and never reads Cancel; in
                // DevExpress the appointment window opens unless a handler sets Cancel.
                if (e.ClickCount == 2) AppointmentWindowShowing?.Invoke(this, new AppointmentWindowShowingEventArgs { Appointment = cita });
            };
            return caja;
        }
    }
}
