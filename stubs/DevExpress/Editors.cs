// Stand-in for the DevExpress WPF controls (DevExpress is commercial and not served here).
// The editors, each on the nearest WPF control: TextEdit/SpinEdit on TextBox, DateEdit on
// DatePicker, ComboBoxEdit and LookUpEdit on ComboBox, ListBoxEdit on ListBox; and the column
// edit settings the grid uses to format its cells.
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DevExpress.Xpf.Grid;

namespace DevExpress.Xpf.Editors
{
    public delegate void EditValueChangedEventHandler(object sender, EditValueChangedEventArgs e);

    /// <summary>
    /// This stub's arguments carry no data. The DevExpress event arguments also give the editor's
    /// OldValue and NewValue.
    /// </summary>
    public class EditValueChangedEventArgs : RoutedEventArgs
    {
    }

    /// <summary>Caja de texto; NullText se muestra como ayuda mientras está vacía.</summary>
    public class TextEdit : TextBox
    {
        /// <summary>
        /// Here the text only becomes the tooltip. DevExpress draws NullText inside the editor
        /// while it is empty.
        /// </summary>
        public string NullText
        {
            get { return ToolTip as string; }
            set { ToolTip = value; }
        }
    }

    /// <summary>Número: una caja de texto que guarda su valor decimal (con punto decimal en Text).</summary>
    public class SpinEdit : TextEdit
    {
        private decimal valor;
        private bool fijando;

        /// <summary>
        /// Only a lower bound applies, and this stub has no MaxValue. Mask and ShowEditorButtons
        /// are stored but change nothing, so no spin buttons appear, whereas DevExpress shows them
        /// by default.
        /// </summary>
        public decimal MinValue { get; set; } = decimal.MinValue;
        public bool IsFloatValue { get; set; } = true;
        public string Mask { get; set; }
        public bool MaskUseAsDisplayFormat { get; set; }
        public bool ShowEditorButtons { get; set; } = true;

        public SpinEdit()
        {
            Value = 0;
        }

        public decimal Value
        {
            get { return valor; }
            set
            {
                valor = Math.Max(MinValue, IsFloatValue ? value : Math.Round(value));
                fijando = true;
                Text = valor.ToString(CultureInfo.InvariantCulture);
                fijando = false;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (!fijando && decimal.TryParse(Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v))
                valor = v;
            base.OnTextChanged(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            Value = valor;
        }
    }

    /// <summary>Fecha: un DatePicker cuyo EditValue es la fecha elegida.</summary>
    public class DateEdit : DatePicker
    {
        public event EditValueChangedEventHandler EditValueChanged;

        public object EditValue
        {
            get { return SelectedDate; }
            set { SelectedDate = value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value); }
        }

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs());
        }
    }

    /// <summary>Lista desplegable: EditValue es el valor (ValueMember) del elemento elegido.</summary>
    public class ComboBoxEdit : ComboBox
    {
        public event EditValueChangedEventHandler EditValueChanged;

        public ComboBoxEdit()
        {
            IsEditable = true;
        }

        public string DisplayMember
        {
            get { return DisplayMemberPath; }
            set { DisplayMemberPath = Columna(value); }
        }

        public string ValueMember
        {
            get { return SelectedValuePath; }
            set { SelectedValuePath = Columna(value); }
        }

        public bool IsTextEditable
        {
            get { return IsEditable; }
            set { IsEditable = value; }
        }

        public new object ItemsSource
        {
            get { return base.ItemsSource; }
            set { base.ItemsSource = value is DataTable t ? t.DefaultView : value as IEnumerable; }
        }

        public object EditValue
        {
            get { return string.IsNullOrEmpty(SelectedValuePath) ? SelectedItem : SelectedValue; }
            set
            {
                if (string.IsNullOrEmpty(SelectedValuePath)) SelectedItem = value;
                else SelectedValue = value;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs());
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            DisplayMember = DisplayMemberPath;
            ValueMember = SelectedValuePath;
        }

        // Como en DevExpress, DisplayMember y ValueMember nombran la columna sin distinguir mayúsculas.
        private string Columna(string nombre)
        {
            DataColumnCollection columnas = (ItemsSource as DataView)?.Table?.Columns;
            return !string.IsNullOrEmpty(nombre) && columnas != null && columnas.Contains(nombre) ? columnas[nombre].ColumnName : nombre;
        }
    }

    /// <summary>Lista; con CheckedListBoxEditStyleSettings cada elemento lleva su casilla.</summary>
    public class ListBoxEdit : ListBox
    {
        private ListBoxEditStyleSettings styleSettings;

        public event EditValueChangedEventHandler EditValueChanged;

        public ListBoxEditStyleSettings StyleSettings
        {
            get { return styleSettings; }
            set
            {
                styleSettings = value;
                if (!(value is CheckedListBoxEditStyleSettings)) return;
                SelectionMode = SelectionMode.Multiple;
                var casilla = new FrameworkElementFactory(typeof(CheckBox));
                casilla.SetBinding(ToggleButton.IsCheckedProperty,
                    new Binding("IsSelected") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
                casilla.SetBinding(ContentControl.ContentProperty,
                    new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
                var estilo = new Style(typeof(ListBoxItem));
                estilo.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = casilla }));
                ItemContainerStyle = estilo;
            }
        }

        /// <summary>
        /// In this stub EditValue is read-only and each read builds a new list. In DevExpress,
        /// EditValue can also be assigned to select items.
        /// </summary>
        public object EditValue
        {
            get { return new System.Collections.Generic.List<object>(System.Linq.Enumerable.Cast<object>(SelectedItems)); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs());
        }
    }

    public class ListBoxEditItem : ListBoxItem
    {
    }

    public class ListBoxEditStyleSettings
    {
    }

    public class CheckedListBoxEditStyleSettings : ListBoxEditStyleSettings
    {
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    public enum EditSettingsHorizontalAlignment { Default, Left, Center, Right, Stretch }

    /// <summary>Formato de las celdas de una columna.</summary>
    public abstract class BaseEditSettings : DependencyObject
    {
        public string DisplayFormat { get; set; }

        internal virtual string FormatoDeTexto()
        {
            if (string.IsNullOrEmpty(DisplayFormat)) return null;
            return DisplayFormat.Contains("{0") ? DisplayFormat : "{0:" + DisplayFormat + "}";
        }
    }

    public class TextEditSettings : BaseEditSettings
    {
        public EditSettingsHorizontalAlignment HorizontalContentAlignment { get; set; }
    }

    public class SpinEditSettings : TextEditSettings
    {
        public string Mask { get; set; }
        public bool MaskUseAsDisplayFormat { get; set; }

        internal override string FormatoDeTexto()
        {
            if (MaskUseAsDisplayFormat && !string.IsNullOrEmpty(Mask)) return "{0:" + Mask + "}";
            return base.FormatoDeTexto();
        }
    }

    public class DateEditSettings : TextEditSettings
    {
    }
}

namespace DevExpress.Xpf.Grid.LookUp
{
    /// <summary>Lista desplegable de filas: ItemsSource con DisplayMember y ValueMember; EditValue es el valor.</summary>
    public class LookUpEdit : DevExpress.Xpf.Editors.ComboBoxEdit
    {
        private GridControl rejilla;

        public event RoutedEventHandler PopupOpened;

        public bool AutoPopulateColumns { get; set; }
        /// <summary>
        /// AutoPopulateColumns and PopupContentTemplate are only stored. The drop-down is the plain
        /// combo list, not a grid as in DevExpress.
        /// </summary>
        public ControlTemplate PopupContentTemplate { get; set; }

        /// <summary>La rejilla con las filas de la lista.</summary>
        public GridControl GetGridControl()
        {
            // This grid is built on first call and never shown in the drop-down. It only mirrors
            // ItemsSource, so columns or settings set on it do not change what the user sees.
            if (rejilla == null) rejilla = new GridControl { AutoGenerateColumns = AutoGenerateColumnsMode.AddNew };
            rejilla.ItemsSource = ItemsSource;
            return rejilla;
        }

        protected override void OnDropDownOpened(EventArgs e)
        {
            base.OnDropDownOpened(e);
            PopupOpened?.Invoke(this, new RoutedEventArgs());
        }
    }
}
