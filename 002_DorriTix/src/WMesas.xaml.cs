/*
 * Shows the restaurant tables from the database as clickable buttons and returns the one the user
 * picks. Each enabled area becomes a tab holding a 6×6 grid of tables. Each table shows an image,
 * its description and a free or occupied status. Clicking a free table can call Tomar_Mesa on the
 * shared SQLClassFB connection when opsel is 1. The chosen table's ID is stored in IDMesa before
 * the window closes, so the caller reads IDMesa once the window has shut.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WMesas.xaml
    /// </summary>
    public partial class WMesas : Window
    {
        /// <summary>
        /// Connection shared by mostrarZonas, for loading areas and tables, and by Btn_Click, for
        /// Tomar_Mesa.
        /// </summary>
        SQLClassFB cnnfb;
        /// <summary>
        /// Stays 0 unless a table is picked, so a caller that finds 0 after the window closes knows
        /// no table was chosen.
        /// </summary>
        public int IDMesa ;
       
        /// <summary>
        /// Only the value 1 makes Btn_Click call Tomar_Mesa before accepting a table; any other
        /// value returns a free table without that call.
        /// </summary>
        public int opsel ;//1. tomar mesa desde la WinPOS
        public WMesas()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            IDMesa = 0;
            opsel = 1;
           
            
           
        }




        /// <summary>
        /// For each enabled area, sorted by AREA_NAME, adds a tab with a 6×6 grid, then queries
        /// that area's tables and adds one button per table to the grid.
        /// </summary>
        private void mostrarZonas()
        {

            DataTable dtmesas = null;
            string appPath;

            // Folder of the running executable, used to build an absolute path to the table image.
            appPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            DataTable dtzonas = cnnfb.LoadTable("Select * from area_mesas  where ENABLED=1 order by AREA_NAME ");


            for (int k = 0; k <= dtzonas.Rows.Count - 1; k++)
            {
                TabItem newitem = new TabItem();
                newitem.Header = dtzonas.Rows[k]["AREA_NAME"].ToString();
               
                Grid gridarea = new Grid();
                gridarea.Margin = new Thickness(5, 10, 5, 10);

                ColumnDefinition column = null;
                RowDefinition row = new RowDefinition();

                // Six 15* columns and six 18* rows each split the space equally, so every cell
                // gets one sixth of the width and of the height.
                for (int j = 1; j <= 6; j++)
                {
                    column = new ColumnDefinition();
                    column.Width = new GridLength(15, GridUnitType.Star);
                    gridarea.ColumnDefinitions.Add(column);

                }
                for (int j = 1; j <= 6; j++)
                {                    
                    row = new RowDefinition();
                    row.Height = new GridLength(18, GridUnitType.Star);
                    gridarea.RowDefinitions.Add(row);
                }
                newitem.Content = gridarea;
                tbZonas.Items.Add(newitem);

                // 1-based position of the next button; one is subtracted when it is placed in the
                // grid.
                int col = 1;
                int ro = 1;

                // The area ID is converted to a long before it is joined into the query, so the
                // query text holds a number.
                dtmesas = cnnfb.LoadTable("Select * from mesas where AREA_ID=" + System.Convert.ToInt64(dtzonas.Rows[k]["ID"]).ToString());
                for (int i = 0; i <= dtmesas.Rows.Count - 1; i++)
                {

                    // Button layout: two equal columns and rows sized 30/40/30, with the image at
                    // top-left, the description in the middle and the status below.
                    Grid gridnuevo = new Grid();

                    column = new ColumnDefinition();
                    column.Width = new GridLength(50, GridUnitType.Star);
                    gridnuevo.ColumnDefinitions.Add(column);

                    column = new ColumnDefinition();
                    column.Width = new GridLength(50, GridUnitType.Star);
                    gridnuevo.ColumnDefinitions.Add(column);


                    row = new RowDefinition();
                    row.Height = new GridLength(30, GridUnitType.Star);
                    gridnuevo.RowDefinitions.Add(row);
                    row = new RowDefinition();
                    row.Height = new GridLength(40, GridUnitType.Star);
                    gridnuevo.RowDefinitions.Add(row);
                    row = new RowDefinition();
                    row.Height = new GridLength(30, GridUnitType.Star);
                    gridnuevo.RowDefinitions.Add(row);

                    
                    Button boton = new System.Windows.Controls.Button();
                    // Packs "ID;DESCRIPCION;OCUPADA" so that Btn_Click can split on ';' and read
                    // the ID from position 0 and the occupied flag from position 2.
                    boton.Tag = dtmesas.Rows[i]["ID"].ToString() + ";" + dtmesas.Rows[i]["DESCRIPCION"].ToString() + ";" + dtmesas.Rows[i]["OCUPADA"].ToString();
                    boton.MinWidth = 80;
                    boton.Background = Brushes.Black;
                    boton.Margin = new Thickness(2, 2, 2, 2);
                    boton.Cursor = System.Windows.Input.Cursors.Hand;
                    boton.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
                    boton.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    boton.Click += Btn_Click;


                    System.Windows.Controls.Image Ucimage = new System.Windows.Controls.Image();
                    // Read from the img folder next to the executable.
                    Ucimage.Source = new BitmapImage(new Uri(appPath + "\\img\\table4.png"));
                    Ucimage.Width = 48;                    
                    Ucimage.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    Ucimage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    Grid.SetColumn(Ucimage, 0);
                    Grid.SetRow(Ucimage, 0);



                    System.Windows.Controls.TextBlock mydesc = new TextBlock();

                    mydesc.Foreground = Brushes.White;

                    mydesc.FontFamily = new FontFamily("Century Gothic");
                    mydesc.FontSize = 14;
                    

                    mydesc.FontStretch = FontStretches.UltraExpanded;
                    mydesc.FontStyle = FontStyles.Italic;
                    mydesc.FontWeight = FontWeights.UltraBold;
                    mydesc.LineHeight = double.NaN;
                    mydesc.TextAlignment = System.Windows.TextAlignment.Center;
                    mydesc.TextWrapping = TextWrapping.Wrap;
                    
                    mydesc.Typography.NumeralStyle = FontNumeralStyle.OldStyle;
                    mydesc.Typography.SlashedZero = true;

                    mydesc.Text = "Mesa :" + dtmesas.Rows[i]["DESCRIPCION"].ToString();
                    mydesc.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    mydesc.VerticalAlignment = System.Windows.VerticalAlignment.Center;


                    System.Windows.Controls.TextBlock myestado = new System.Windows.Controls.TextBlock();
                    myestado.Foreground = Brushes.AliceBlue;
                    myestado.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                    myestado.FontSize = 14;

                    // Only the text "1" counts as occupied; any other value, including an empty
                    // one, shows "Libre".
                    if (dtmesas.Rows[i]["OCUPADA"].ToString() == "1")
                    {
                        myestado.Foreground = Brushes.DarkOrange;

                        myestado.Text = "Ocupada";

                    }
                    else
                    {
                        myestado.Foreground = Brushes.DeepSkyBlue;
                        myestado.Text = "Libre";
                    }


                    Grid.SetColumn(mydesc, 0);
                    Grid.SetRow(mydesc, 1);
                    Grid.SetColumnSpan(mydesc, 2);


                    Grid.SetColumn(myestado, 0);
                    // Row 3 is past the inner grid's three rows (0–2), so WPF clamps it and the
                    // status appears in the bottom row.
                    Grid.SetRow(myestado, 3);
                    Grid.SetColumnSpan(myestado, 2);


                

                    gridnuevo.Children.Add(Ucimage);
                    gridnuevo.Children.Add(mydesc);
                    gridnuevo.Children.Add(myestado);
                   








                    boton.Content = gridnuevo;

                    Grid.SetColumn(boton, col - 1);
                    Grid.SetRow(boton, ro - 1);
                    gridarea.Children.Add(boton);


                    // Fills left to right, then top to bottom. For example, the 7th table wraps to
                    // column 1, row 2. After column 6 of row 6, ro returns to 1, so the 37th table
                    // takes cell (0,0) on top of the first.
                    if (col < 6) col += 1;
                    else
                    {
                        col = 1;
                        if (ro < 6) ro += 1;
                        else ro = 1;

                    }

                }
            }


        }


        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            // Only the table buttons built in mostrarZonas are wired to this handler, so each
            // sender carries the packed Tag.
            var button = sender as Button;
            string[] sdatareceived = button.Tag.ToString().Split(';');


            // The occupied flag is the one read when the buttons were built. Clicking an occupied
            // table does nothing and the window stays open.
            if (sdatareceived[2] == "1") return;
            // Convert.ToInt16 accepts only -32768 to 32767; a larger ID throws OverflowException.
            int id_mesa = System.Convert.ToInt16(sdatareceived[0]);


            if (opsel == 1)
            {//Si estoy seleccionando mesas para asignar a un pedido
                // A true result shows the message and returns, leaving the window open so the user
                // can pick another table.
                if (cnnfb.Tomar_Mesa(id_mesa))
                {
                    Wdialogmessage damessage = new Wdialogmessage();
                    damessage.lblmessage.Text = "Esa mesa acaba de ocuparse. Elija otra.";
                    damessage.btncancel.Visibility = Visibility.Collapsed;
                    damessage.ShowDialog();                    
                    return;
                }
                

            }


            // Set before Close so the value is ready when the caller resumes.
            IDMesa = id_mesa;

            this.Close();




        }



        /// <summary>
        /// Clears the tab control first, so the only tabs shown are those built from the database.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tbZonas.Items.Clear();
            mostrarZonas();
        }
    }
}
