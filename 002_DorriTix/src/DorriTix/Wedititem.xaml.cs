/*
 * Item edit window with description, quantity and price boxes. The caller sets op before the
 * window loads, and values 2 and 3 lock the quantity box. OK checks the description, then the
 * quantity, then the price. It shows the first problem in a Wdialogmessage with its cancel button
 * hidden, focuses that box, and closes only when all checks pass, leaving iscanceled false. Cancel
 * sets iscanceled and closes. The TextChanged handlers keep the quantity and price boxes either
 * empty or convertible to decimal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySql.Data.MySqlClient;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for Wedititem.xaml
    /// </summary>
    public partial class Wedititem : Window
    {
        /// <summary>
        /// The caller checks this after the window closes to tell Cancel apart from a validated OK.
        /// </summary>
        public bool iscanceled = false;
        private  SQLClassMysql sqlacc;
        public int op;
        public Wedititem()
        {
            InitializeComponent();
            sqlacc = new SQLClassMysql();
            // The switch runs in Loaded rather than in the constructor because op is assigned
            // after construction.
            Loaded += (s, e) =>
            {
                switch (op)
                {
                    case 2:
                        txtqty.IsEnabled  = false;
                        break;
                    case 3:
                        txtqty.IsEnabled  = false;
                        break;
                }
            };
        }

        private void txtdes_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void txtprice_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void txtqty_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            iscanceled = true;
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Wdialogmessage wm2 = new Wdialogmessage();
                // Every message here only informs the user, so only the confirm button is offered.
                wm2.btncancel.Visibility = Visibility.Hidden;

                if (txtdes.Text == string.Empty)
                {
                    txtdes.Focus();
                    wm2.lblmessage.Text = "Ingrese  la descripción!!!";
                    wm2.ShowDialog();

                    return;
                }
                if (txtqty.Text == string.Empty)
                {
                    txtqty.Focus();
                    wm2.lblmessage.Text = "Ingrese la Cantidad!!!";
                    wm2.ShowDialog();
                   
                    return;
                }
                // Zero is rejected as well as empty, and text that cannot be converted throws and
                // is reported through the catch block.
                if (Convert.ToDecimal(txtqty.Text) == 0)
                {
                    txtqty.Focus();
                    wm2.lblmessage.Text = "Ingrese la Cantidad!!!";
                    wm2.ShowDialog();
                   
                    return;
                }
                if (txtprice.Text == string.Empty)
                {
                    txtprice.Focus();
                    wm2.lblmessage.Text = "Ingrese el precio!!!";
                    wm2.ShowDialog();
                   
                    return;
                }
                if (Convert.ToDecimal(txtprice.Text) == 0)
                {
                    txtprice.Focus();
                    wm2.lblmessage.Text = "Ingrese el precio!!!";
                    wm2.ShowDialog();
                  
                    return;
                }

            }
            catch (Exception Ex)
            {
                // Any conversion error is shown with its exception message, and the window stays
                // open.
                Wdialogmessage wm2 = new Wdialogmessage();
                wm2.btncancel.Visibility = Visibility.Hidden;
                wm2.lblmessage.Text = Ex.Message;
                wm2.ShowDialog();
                return;
            }

            this.Close();
        }

        private void txtqty_GotFocus_1(object sender, RoutedEventArgs e)
        {
        }

        private void txtprice_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void txtprice_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the box below fires TextChanged again, and this check ends that second
            // call.
            if (txtprice.Text==string.Empty)
            {
                return;
            }
            try
            {
                var a = Convert.ToDecimal(txtprice.Text);
            }
            catch (Exception)
            {
                // The whole entry is discarded, not just the last character: typing "12a" leaves
                // the box empty.
                txtprice.Text = string.Empty;
            }
        }

        private void txtqty_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same rule as the price box: empty text passes, and text that does not convert is
            // cleared.
            if (txtqty.Text == string.Empty)
                {
                    return;
                }
            
            try
            {
                var a = Convert.ToDecimal(txtqty.Text);
            }
            catch (Exception)
            {
                txtqty.Text = string.Empty;
            }
        }

        
    
    }
}
