/*
 * Lets the user count cash by denomination: a grid of pictures, each paired with a text box for
 * the number of pieces, plus a running total and a table of the counted denominations. On load the
 * window creates the table with Cant and Monto columns, then fills the grid with picture and box
 * pairs whose Tag holds the face value. Each text change in a count box is checked as an integer
 * and triggers a full recompute. The recompute clears the table, walks the grid's children and
 * adds one row per non-zero count while summing count times face value into txttotal. The OK
 * button closes with the rows kept in the public table; the close button empties the table first.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace DorriTix
{
    public partial class WMoneBill : Window
    {
        /// <summary>
        /// Holds one row per denomination with a non-zero count: Cant is the number of pieces
        /// (Int16) and Monto the face value (decimal). It is null until Window_Loaded runs, is
        /// rebuilt from scratch by every Caltotal call, and is public so its rows can be read from
        /// the window object after it closes.
        /// </summary>
        public System.Data.DataTable tblBillMone;
        public WMoneBill()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empties the counted rows before closing, so after this button the table reads as nothing
        /// counted, unlike btnok_Click which keeps them. It relies on Window_Loaded having already
        /// created the table, since the field is null before that.
        /// </summary>
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            tblBillMone.Rows.Clear();
            this.Close();
        }

        /// <summary>
        /// Lays out the denomination pairs: at grid column indexes 0, 2, 4 and 6 and row indexes 0
        /// to 3, it puts a picture in the column and a count box in the next column of the same
        /// row. Pictures therefore sit in even columns and boxes in odd ones, which Caltotal
        /// depends on. Fifteen pairs are made, from 500 at column 0 row 0 down to 0.01 at column 6
        /// row 2; odd columns and column 6 row 3 get nothing.
        /// </summary>
        private void Cargarfotos()
        {
            try
            {
                // Removing existing children first keeps a repeated call from stacking a second
                // set of pairs on the same cells, which Caltotal would then count twice.
                grdmonedas.Children.Clear();

                // c walks the columns and colum walks the rows despite its name; an Image and a
                // TextBox are created on every pass but are only added when the switch below has a
                // case for that cell.
                for (int c = 0; c <= grdmonedas.ColumnDefinitions.Count - 1; c++)
                {
                    for (int colum = 0; colum <= grdmonedas.RowDefinitions.Count - 1; colum++)
                    {
                        Image img = new Image();
                        TextBox txttop = new TextBox();

                        // A denomination case is reached only when its column and row indexes fall
                        // within the grid's defined column and row counts.
                        switch (c)
                        {
                            case 0:

                                switch (colum)
                                {
                                    case 0:
                                        // Pictures are loaded from the Fmoneda folder under the
                                        // application's base directory. If building any cell
                                        // throws, control jumps to the catch at the end and every
                                        // later cell is left unbuilt.
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/500.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        // The Tag carries the face value that Caltotal multiplies
                                        // by the count; whole values are stored as int, which
                                        // Convert.ToDecimal takes directly.
                                        txttop.Tag = 500;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;

                                        // Picture and box share the row; the box takes column c+1,
                                        // the odd column that Caltotal treats as holding a count
                                        // box.
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 1:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/200.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 200;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 2:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/100.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 100;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                    case 3:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/50.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 50;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                }

                                break;
                            // Column 2 holds 20, 10, 5 and 2, all as int tags.
                            case 2:

                                switch (colum)
                                {
                                    case 0:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/20.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 20;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 1:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/10.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 10;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                    case 2:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/5.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 5;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 3:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone2.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 2;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;

                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;

                                }

                                break;
                            // Column 4 holds 1 and then the fractional values 0.5, 0.2 and 0.1.
                            case 4:
                                switch (colum)
                                {
                                    case 0:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone1.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = 1;
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 1:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone50cen.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        // Fractional face values are stored as strings with a dot.
                                        // Caltotal parses them with the invariant culture, so the
                                        // dot is read as the decimal point even when the current
                                        // culture uses a comma: Tag "0.5" becomes 0.5, not 5.
                                        txttop.Tag = "0.5";
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                    case 2:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone20cen.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = "0.2";
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 3:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone10cen.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = "0.1";
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                }

                                break;
                            case 6:
                                // Column 6 has cases only for rows 0 to 2 (0.05, 0.02, 0.01), so
                                // its fourth row stays empty.
                                switch (colum)
                                {
                                    case 0:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone5cen.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = "0.05";
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);

                                        break;
                                    case 1:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone2cen.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = "0.02";
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                    case 2:
                                        img.Source = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "/Fmoneda/mone1cen.fw.png"));
                                        img.Margin = new Thickness(2, 4, 0, 4);
                                        txttop.FontSize = 20;
                                        txttop.Width = 50;
                                        txttop.Tag = "0.01";
                                        txttop.TextAlignment = TextAlignment.Center;
                                        txttop.VerticalAlignment = VerticalAlignment.Center;
                                        txttop.TextChanged += Txtcant_TextChanged;
                                        Grid.SetColumn(img, c);
                                        Grid.SetRow(img, colum);
                                        Grid.SetColumn(txttop, c + 1);
                                        Grid.SetRow(txttop, colum);

                                        grdmonedas.Children.Add(img);
                                        grdmonedas.Children.Add(txttop);
                                        break;
                                }

                                break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Any exception aborts the rest of the layout and is shown to the user; pairs
                // added before the failure stay in the grid.
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Recomputes everything from the current box texts rather than adjusting for the edited
        /// box, so the result never depends on the order of edits. Children in odd columns are
        /// taken as count boxes; a count that is empty, zero, or fails to convert is left out of
        /// both the total and the table.
        /// </summary>
        private void Caltotal()
        {
            decimal total;
            decimal subtotal;
            total = 0;
            subtotal = 0;
            int row = 0;
            int colum = 0;

            // Clearing first makes the table mirror the boxes as they are now; without it each
            // keystroke would append duplicate rows.
            tblBillMone.Rows.Clear();

            for (int c = 0; c <= grdmonedas.Children.Count -1; c++)
            {
                try
                {
                    // Column parity separates the two kinds of child: pictures are in even
                    // columns, count boxes in odd ones. If a child in an odd column is not a
                    // TextBox, the cast throws and the catch skips that child.
                    colum = Grid.GetColumn(grdmonedas.Children[c]);

                    if (colum % 2 != 0)
                    {
                        TextBox txtItem = (TextBox)grdmonedas.Children[c];

                        // An empty box means no count for that denomination; it is also the state
                        // Txtcant_TextChanged leaves after rejecting input.
                        if (txtItem.Text != "")
                        {
                            // A count of zero adds nothing and gets no row. The Int16 conversion
                            // also caps counts at 32767: a larger number passes the Int32 check in
                            // Txtcant_TextChanged but throws here, so that denomination drops out
                            // of the total and the table.
                            if(Convert.ToInt16(txtItem.Text) == 0)
                            {
                                continue;
                            }

                            // The count is parsed with the current culture and the face value with
                            // the invariant culture. Example: text "3" with Tag "0.5" gives 1.5,
                            // text "2" with Tag 500 gives 1000, and the total becomes 1001.5.
                            subtotal = Convert.ToDecimal(txtItem.Text) * Convert.ToDecimal(txtItem.Tag, CultureInfo.InvariantCulture);
                            total = total + subtotal;

                            // One row per counted denomination, in grid child order, which runs
                            // from 500 down to 0.01 because of the order Cargarfotos added them.
                            var row2 = tblBillMone.NewRow();
                            row2["Cant"] = Convert.ToInt16(txtItem.Text);
                            row2["Monto"] = Convert.ToDecimal(txtItem.Tag, CultureInfo.InvariantCulture);
                            tblBillMone.Rows.Add(row2);
                        }

                    }

                }
                catch (Exception)
                {
                    // A failing child is skipped so one bad entry does not stop the other boxes
                    // from being counted.
                    continue;
                }
            }

            // Marks all rows as Unchanged, so the table carries no pending added-row states for
            // whoever reads it.
            tblBillMone.AcceptChanges();
            // The format keeps two decimals and uses the current culture's separators: 1001.5
            // shows as 1,001.50 under a dot-decimal culture, and a total of 0 shows as 0.00.
            txttotal.Text = total.ToString("#,#0.00");
        }
        /// <summary>
        /// Attached to every count box by Cargarfotos. Text that Convert.ToInt32 rejects, such as
        /// letters or an empty box after deleting, is wiped, and the total is recomputed either
        /// way.
        /// </summary>
        private void Txtcant_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txtcant = (TextBox)sender;


            try
            {
                // Only checks that the text parses as an integer in the current culture; the value
                // itself is discarded.
                Convert.ToInt32(txtcant.Text);

            }
            catch (Exception)
            {

                // When the text was not already empty, wiping it raises TextChanged again, so this
                // handler re-enters with an empty box. Caltotal skips empty boxes, so these extra
                // runs give the same total and rows.
                txtcant.Text = string.Empty;
                Caltotal();
            }

            // Runs for valid input and again after the catch; since Caltotal rebuilds the table
            // and total from scratch, repeating it gives the same result.
            Caltotal();
        }

        /// <summary>
        /// Creates the table before Cargarfotos, so it exists before any count box can fire
        /// TextChanged into Caltotal, which clears and fills it. Column types match what Caltotal
        /// writes: Int16 counts and decimal face values.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tblBillMone = new System.Data.DataTable();
            tblBillMone.Columns.Add("Cant", typeof(Int16));
            tblBillMone.Columns.Add("Monto", typeof(decimal));

            Cargarfotos();
        }



        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Closes without touching the table, so the rows from the last Caltotal stay available in
        /// tblBillMone.
        /// </summary>
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
