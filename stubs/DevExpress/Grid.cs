// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// The data grid: GridControl holds its columns and a TableView; the TableView shows the rows in a
// WPF DataGrid. Exports hand on to MiniExcel (xlsx) and PDFsharp (pdf).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Data;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode { None, AddNew }

    public delegate void SelectedItemChangedEventHandler(object sender, SelectedItemChangedEventArgs e);

    public class SelectedItemChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class FocusedRowChangedEventArgs : RoutedEventArgs
    {
    }

    /// <summary>Columna: un campo del origen de datos con su cabecera, ancho, plantilla y formato.</summary>
    public class GridColumn : DependencyObject
    {
        private string fieldName;
        private object header;
        private double width = double.NaN;
        private bool visible = true;
        private DataTemplate cellTemplate;
        private BaseEditSettings editSettings;
        internal DataGridColumn Columna;
        internal GridControl Grid;

        public string FieldName { get { return fieldName; } set { fieldName = value; Rehacer(); } }
        public object Header { get { return header; } set { header = value; Rehacer(); } }
        public double Width { get { return width; } set { width = value; Rehacer(); } }
        public bool Visible { get { return visible; } set { visible = value; Rehacer(); } }
        /// <summary>
        /// UnboundType is only stored, and this stub has no unbound-data event. An unbound column
        /// shows only what its binding to the row or its template finds, whereas DevExpress fills
        /// such cells through CustomUnboundColumnData or an UnboundExpression.
        /// </summary>
        public UnboundColumnType UnboundType { get; set; }
        public DataTemplate CellTemplate { get { return cellTemplate; } set { cellTemplate = value; Rehacer(); } }
        public BaseEditSettings EditSettings { get { return editSettings; } set { editSettings = value; Rehacer(); } }

        private void Rehacer()
        {
            Grid?.RehacerColumnas();
        }

        internal string Formato()
        {
            return editSettings?.FormatoDeTexto();
        }

        internal DataGridColumn Crear()
        {
            DataGridColumn col;
            if (cellTemplate != null)
            {
                col = new DataGridTemplateColumn { CellTemplate = cellTemplate };
            }
            else
            {
                var binding = new Binding("[" + fieldName + "]");
                string fmt = Formato();
                if (fmt != null) binding.StringFormat = fmt;
                var texto = new DataGridTextColumn { Binding = binding };
                if (editSettings is TextEditSettings t && t.HorizontalContentAlignment == EditSettingsHorizontalAlignment.Right)
                {
                    var estilo = new Style(typeof(TextBlock));
                    estilo.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    texto.ElementStyle = estilo;
                }
                col = texto;
            }
            col.Header = header ?? fieldName;
            col.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!double.IsNaN(width)) col.Width = width;
            else if (Grid?.View is TableView tv && tv.AutoWidth) col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            Columna = col;
            return col;
        }
    }

    /// <summary>Columnas de la rejilla, también por nombre de campo.</summary>
    public class GridColumnCollection : ObservableCollection<GridColumn>
    {
        public GridColumn this[string fieldName]
        {
            get { return this.FirstOrDefault(c => c.FieldName == fieldName); }
        }
    }

    /// <summary>Resumen al pie de una columna (suma, cuenta…).</summary>
    public class GridSummaryItem
    {
        public string FieldName { get; set; }
        public SummaryItemType SummaryType { get; set; }
        public string DisplayFormat { get; set; }
        public string ShowInColumn { get; set; }

        internal string Texto(IEnumerable<DataRowView> filas)
        {
            var valores = filas.Select(f => f.Row.Table.Columns.Contains(FieldName ?? "") ? f[FieldName] : null)
                .Where(v => v != null && v != DBNull.Value).ToList();
            object r;
            switch (SummaryType)
            {
                case SummaryItemType.Count: r = filas.Count(); break;
                case SummaryItemType.Sum: r = valores.Sum(v => Convert.ToDecimal(v)); break;
                // Only Count and Sum are worked out here. Any other type, such as Average, Min or
                // Max, which DevExpress computes, gives empty text in this stub.
                default: return "";
            }
            string fmt = string.IsNullOrEmpty(DisplayFormat) ? "{0}" : DisplayFormat.Contains("{0") ? DisplayFormat : "{0:" + DisplayFormat + "}";
            // All totals share one footer line below the grid, each labelled with ShowInColumn or
            // FieldName. DevExpress places each total under the column it names.
            return (ShowInColumn ?? FieldName) + ": " + string.Format(fmt, r);
        }
    }

    /// <summary>Rejilla de datos: columnas, origen de datos y la vista que los muestra.</summary>
    [ContentProperty("Columns")]
    public class GridControl : ContentControl
    {
        private object itemsSource;
        private GridViewBase view;

        public event SelectedItemChangedEventHandler SelectedItemChanged;

        public GridControl()
        {
            Columns = new GridColumnCollection();
            Columns.CollectionChanged += (s, e) =>
            {
                foreach (GridColumn c in Columns) c.Grid = this;
                RehacerColumnas();
            };
            TotalSummary = new ObservableCollection<GridSummaryItem>();
            TotalSummary.CollectionChanged += (s, e) => view?.RehacerResumen();
            View = new TableView();
        }

        public GridColumnCollection Columns { get; }
        public ObservableCollection<GridSummaryItem> TotalSummary { get; }
        public AutoGenerateColumnsMode AutoGenerateColumns { get; set; }

        public GridViewBase View
        {
            get { return view; }
            set
            {
                view = value;
                view.Grid = this;
                Content = view;
                view.Tabla.ItemsSource = Vista;
                RehacerColumnas();
            }
        }

        public object ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                DataView vista = Vista;
                // In this stub, columns are generated and totals computed only for a DataTable or
                // DataView. DevExpress also does both for lists of objects.
                if (AutoGenerateColumns == AutoGenerateColumnsMode.AddNew && vista != null)
                {
                    foreach (DataColumn dc in vista.Table.Columns)
                        if (Columns[dc.ColumnName] == null) Columns.Add(new GridColumn { FieldName = dc.ColumnName });
                }
                view.Tabla.ItemsSource = (IEnumerable)vista ?? value as IEnumerable;
                view.RehacerResumen();
            }
        }

        internal DataView Vista
        {
            get
            {
                if (itemsSource is DataTable t) return t.DefaultView;
                return itemsSource as DataView;
            }
        }

        public object SelectedItem
        {
            get { return view.Tabla.SelectedItem; }
            set { view.Tabla.SelectedItem = value; }
        }

        public object CurrentItem
        {
            get { return view.Tabla.SelectedItem; }
        }

        public int VisibleRowCount
        {
            get { return view.Tabla.Items.Count; }
        }

        public object GetFocusedRowCellValue(string fieldName)
        {
            return Valor(view.Tabla.SelectedItem, fieldName);
        }

        public object GetCellValue(int rowHandle, GridColumn column)
        {
            return GetCellValue(rowHandle, column.FieldName);
        }

        public object GetCellValue(int rowHandle, string fieldName)
        {
            if (rowHandle < 0 || rowHandle >= view.Tabla.Items.Count) return null;
            return Valor(view.Tabla.Items[rowHandle], fieldName);
        }

        private static object Valor(object fila, string campo)
        {
            if (fila is DataRowView drv && drv.Row.Table.Columns.Contains(campo)) return drv[campo];
            return fila?.GetType().GetProperty(campo)?.GetValue(fila);
        }

        internal void RehacerColumnas()
        {
            if (view == null) return;
            view.Tabla.Columns.Clear();
            foreach (GridColumn c in Columns) view.Tabla.Columns.Add(c.Crear());
        }

        internal void AvisarSeleccion()
        {
            SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs());
        }
    }

    /// <summary>Base de las vistas de la rejilla.</summary>
    public abstract class GridViewBase : ContentControl
    {
        internal readonly DataGrid Tabla;
        private readonly TextBlock pie;
        private bool showTotalSummary;

        public event FocusedRowChangedEventHandler FocusedRowChanged;

        protected GridViewBase()
        {
            Tabla = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = false,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            // Los clics sobre las celdas también llegan a quien escucha la vista.
            Tabla.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) => e.Handled = false), true);
            Tabla.SelectionChanged += (s, e) =>
            {
                FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs());
                Grid?.AvisarSeleccion();
            };
            pie = new TextBlock { Margin = new Thickness(4), FontWeight = FontWeights.Bold, Visibility = Visibility.Collapsed };
            var panel = new DockPanel();
            DockPanel.SetDock(pie, Dock.Bottom);
            panel.Children.Add(pie);
            panel.Children.Add(Tabla);
            Content = panel;
        }

        public GridControl Grid { get; internal set; }

        public bool AllowEditing
        {
            get { return !Tabla.IsReadOnly; }
            set { Tabla.IsReadOnly = !value; }
        }

        /// <summary>
        /// This setting is only stored, since this stub has no grouping and no group panel.
        /// DevExpress shows the group panel by default.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        public bool ShowTotalSummary
        {
            get { return showTotalSummary; }
            set { showTotalSummary = value; RehacerResumen(); }
        }

        public int FocusedRowHandle
        {
            get { return Tabla.SelectedIndex; }
            set { Tabla.SelectedIndex = value; }
        }

        public object FocusedRow
        {
            get { return Tabla.SelectedItem; }
        }

        internal void RehacerResumen()
        {
            DataView vista = Grid?.Vista;
            bool ver = showTotalSummary && vista != null && Grid.TotalSummary.Count > 0;
            pie.Visibility = ver ? Visibility.Visible : Visibility.Collapsed;
            if (ver) pie.Text = string.Join("   ", Grid.TotalSummary.Select(s => s.Texto(vista.Cast<DataRowView>())));
        }

        /// <summary>Las columnas visibles con sus valores ya formateados, para exportar.</summary>
        internal DataTable TablaVisible()
        {
            var t = new DataTable();
            var cols = Grid.Columns.Where(c => c.Visible && c.CellTemplate == null).ToList();
            foreach (GridColumn c in cols) t.Columns.Add((c.Header ?? c.FieldName).ToString());
            foreach (object fila in Tabla.Items)
            {
                DataRow r = t.NewRow();
                for (int i = 0; i < cols.Count; i++)
                {
                    object v = fila is DataRowView drv && drv.Row.Table.Columns.Contains(cols[i].FieldName) ? drv[cols[i].FieldName] : null;
                    string fmt = cols[i].Formato();
                    r[i] = v == null || v == DBNull.Value ? "" : fmt != null ? string.Format(fmt.Contains("{0") ? fmt : "{0:" + fmt + "}", v) : v.ToString();
                }
                t.Rows.Add(r);
            }
            return t;
        }

        public void ExportToXlsx(string ruta)
        {
            MiniExcelLibs.MiniExcel.SaveAs(ruta, TablaVisible(), overwriteFile: true);
        }

        public void ExportToPdf(string ruta)
        {
            // The PDF holds one plain text line per row, with values joined by separators. It is
            // not the drawn table that DevExpress prints for the grid.
            ExportacionPdf.Guardar(ruta, TablaVisible());
        }
    }

    /// <summary>Punto de la rejilla bajo el ratón.</summary>
    public class TableViewHitInfo
    {
        public bool InRowCell { get; internal set; }
        public int RowHandle { get; internal set; } = -1;
        public GridColumn Column { get; internal set; }
    }

    /// <summary>Vista en tabla: filas y columnas.</summary>
    public class TableView : GridViewBase
    {
        private bool autoWidth;

        public bool AutoWidth
        {
            get { return autoWidth; }
            set { autoWidth = value; Grid?.RehacerColumnas(); }
        }

        public void BestFitColumns()
        {
            foreach (DataGridColumn c in Tabla.Columns) c.Width = DataGridLength.Auto;
        }

        public TableViewHitInfo CalcHitInfo(DependencyObject origen)
        {
            var info = new TableViewHitInfo();
            DataGridCell celda = null;
            for (DependencyObject d = origen; d != null; d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is DataGridCell c && celda == null) celda = c;
                if (d is DataGridRow fila)
                {
                    info.RowHandle = Tabla.ItemContainerGenerator.IndexFromContainer(fila);
                    break;
                }
            }
            if (celda != null && info.RowHandle >= 0)
            {
                info.InRowCell = true;
                info.Column = Grid.Columns.FirstOrDefault(g => g.Columna == celda.Column);
            }
            return info;
        }
    }

    /// <summary>Árbol: nodos con contenido, etiqueta e hijos, sobre un TreeView de WPF.</summary>
    public class TreeViewControl : ContentControl
    {
        private readonly TreeView arbol;

        public event SelectedItemChangedEventHandler SelectedItemChanged;
        public event NodeDoubleClickEventHandler NodeDoubleClick;

        public TreeViewControl()
        {
            Nodes = new ObservableCollection<TreeListNode>();
            var plantilla = new HierarchicalDataTemplate { ItemsSource = new Binding("Nodes") };
            var texto = new FrameworkElementFactory(typeof(TextBlock));
            texto.SetBinding(TextBlock.TextProperty, new Binding("Content"));
            plantilla.VisualTree = texto;
            var estilo = new Style(typeof(TreeViewItem));
            estilo.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
            arbol = new TreeView { ItemsSource = Nodes, ItemTemplate = plantilla, ItemContainerStyle = estilo };
            arbol.SelectedItemChanged += (s, e) =>
                SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs());
            arbol.MouseDoubleClick += (s, e) =>
            {
                if (arbol.SelectedItem is TreeListNode) NodeDoubleClick?.Invoke(this, new NodeDoubleClickEventArgs());
            };
            Content = arbol;
        }

        public ObservableCollection<TreeListNode> Nodes { get; private set; }

        /// <summary>El contenido del nodo seleccionado.</summary>
        public object SelectedItem
        {
            get { return (arbol.SelectedItem as TreeListNode)?.Content; }
        }

        /// <summary>
        /// This stub returns at most one node. DevExpress can return several nodes when multiple
        /// selection is turned on.
        /// </summary>
        public IList SelectedItems
        {
            get { return arbol.SelectedItem == null ? new List<object>() : new List<object> { SelectedItem }; }
        }

        public void ExpandAllNodes()
        {
            foreach (TreeListNode n in Todos(Nodes)) n.IsExpanded = true;
        }

        public TreeListNode GetNodeByContent(object contenido)
        {
            if (arbol.SelectedItem is TreeListNode sel && Equals(sel.Content, contenido)) return sel;
            return Todos(Nodes).FirstOrDefault(n => Equals(n.Content, contenido));
        }

        public void DeleteNode(TreeListNode nodo, bool conHijos)
        {
            if (Nodes.Remove(nodo)) return;
            foreach (TreeListNode n in Todos(Nodes))
                if (n.Nodes.Remove(nodo)) return;
        }

        private static IEnumerable<TreeListNode> Todos(IEnumerable<TreeListNode> nodos)
        {
            foreach (TreeListNode n in nodos)
            {
                yield return n;
                foreach (TreeListNode h in Todos(n.Nodes)) yield return h;
            }
        }
    }

    public class TreeListNode : System.ComponentModel.INotifyPropertyChanged
    {
        private bool isExpanded;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public TreeListNode()
        {
            Nodes.CollectionChanged += (s, e) =>
            {
                foreach (TreeListNode n in Nodes) n.ParentNode = this;
            };
        }

        public object Content { get; set; }
        public object Tag { get; set; }
        public TreeListNode ParentNode { get; private set; }
        public ObservableCollection<TreeListNode> Nodes { get; } = new ObservableCollection<TreeListNode>();

        /// <summary>Profundidad del nodo: 0 en la raíz del árbol.</summary>
        public int Level
        {
            get { return ParentNode == null ? 0 : ParentNode.Level + 1; }
        }

        public bool HasChildren
        {
            get { return Nodes.Count > 0; }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                isExpanded = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsExpanded"));
            }
        }
    }

    public delegate void NodeDoubleClickEventHandler(object sender, NodeDoubleClickEventArgs e);

    public class NodeDoubleClickEventArgs : RoutedEventArgs
    {
    }
}
