// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// Charts: a ChartControl shows its diagram; each series draws one plain horizontal bar per row
// (argument, bar scaled to the largest value, value), in the series' brush or the row's colour.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DevExpress.Xpf.Charts
{
    [ContentProperty("Diagram")]
    public class ChartControl : ContentControl
    {
        private Diagram diagram;
        private object dataSource;

        public Legend Legend { get; set; }

        public Diagram Diagram
        {
            get { return diagram; }
            set { diagram = value; diagram.Chart = this; Content = diagram; diagram.Dibujar(); }
        }

        public object DataSource
        {
            get { return dataSource; }
            set { dataSource = value; diagram?.Dibujar(); }
        }
    }

    /// <summary>
    /// This stub Legend is empty and draws nothing, whereas the DevExpress legend lists the chart's
    /// series or points.
    /// </summary>
    public class Legend : Control
    {
    }

    [ContentProperty("Series")]
    public abstract class Diagram : ContentControl
    {
        internal ChartControl Chart;

        protected Diagram()
        {
            Series = new ObservableCollection<Series>();
            Series.CollectionChanged += (s, e) => Dibujar();
        }

        public ObservableCollection<Series> Series { get; private set; }

        internal void Dibujar()
        {
            var panel = new StackPanel();
            foreach (Series s in Series) panel.Children.Add(s.Dibujar(s.DataSource ?? Chart?.DataSource));
            Content = panel;
        }
    }

    public class SimpleDiagram2D : Diagram
    {
    }

    public class XYDiagram2D : Diagram
    {
        /// <summary>
        /// Stored but ignored here: bars are always drawn horizontally, whereas in DevExpress
        /// Rotated swaps the axes.
        /// </summary>
        public bool Rotated { get; set; }
        public Pane ActualDefaultPane { get; } = new Pane();
    }

    public class Pane : Control
    {
        public Brush DomainBrush { get; set; }
        public Brush DomainBorderBrush { get; set; }
    }

    public class SeriesBorder
    {
        public Brush Brush { get; set; }
    }

    public class SeriesLabel
    {
        public string TextPattern { get; set; }
    }

    public abstract class Series : DependencyObject
    {
        public object DataSource { get; set; }
        public string ArgumentDataMember { get; set; }
        public string ValueDataMember { get; set; }
        public string ColorDataMember { get; set; }
        public Brush Brush { get; set; }
        public SeriesBorder Border { get; set; }
        public SeriesLabel Label { get; set; }
        /// <summary>
        /// Label and LabelsVisibility have no effect in this stub, which always prints each value
        /// as N2 text beside its bar.
        /// </summary>
        public bool LabelsVisibility { get; set; }

        internal FrameworkElement Dibujar(object fuente)
        {
            var filas = new System.Windows.Controls.Grid();
            filas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            DataView vista = fuente is DataTable t ? t.DefaultView : fuente as DataView;
            if (vista == null || string.IsNullOrEmpty(ValueDataMember)) return filas;
            var datos = vista.Cast<DataRowView>().Select(r => new
            {
                Arg = Convert.ToString(r[ArgumentDataMember]),
                Val = r[ValueDataMember] == DBNull.Value ? 0.0 : Convert.ToDouble(r[ValueDataMember]),
                Color = ColorDataMember != null && r[ColorDataMember] is Color c && c.A > 0 ? new SolidColorBrush(c) : null
            }).ToList();
            double max = datos.Count == 0 ? 0 : datos.Max(d => Math.Abs(d.Val));
            for (int i = 0; i < datos.Count; i++)
            {
                filas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var barra = new Rectangle
                {
                    Height = 14,
                    Margin = new Thickness(4, 2, 4, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Fill = datos[i].Color ?? Brush ?? Brushes.SteelBlue,
                    Width = max > 0 ? 200 * Math.Abs(datos[i].Val) / max : 0
                };
                var arg = new TextBlock { Text = datos[i].Arg };
                var val = new TextBlock { Text = datos[i].Val.ToString("N2") };
                System.Windows.Controls.Grid.SetRow(arg, i); System.Windows.Controls.Grid.SetRow(barra, i); System.Windows.Controls.Grid.SetRow(val, i);
                System.Windows.Controls.Grid.SetColumn(barra, 1); System.Windows.Controls.Grid.SetColumn(val, 2);
                filas.Children.Add(arg); filas.Children.Add(barra); filas.Children.Add(val);
            }
            return filas;
        }
    }

    public class BarSideBySideSeries2D : Series
    {
    }

    public class AreaSeries2D : Series
    {
    }

    /// <summary>
    /// Like AreaSeries2D, this draws the same horizontal bars as every series in this stub, while
    /// DevExpress draws pie slices and filled areas.
    /// </summary>
    public class PieSeries2D : Series
    {
    }
}
