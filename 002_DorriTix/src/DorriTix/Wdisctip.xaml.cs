/*
 * Numeric keypad window whose digit, point and delete buttons build the text in currentAmount and
 * echo it to lblPorcen. The caller must set opqty before showing it: 1 takes a value of at most
 * 100 into Amount, 2 keeps the raw digit string in AuthNB, and 3 takes an unlimited Amount with
 * the title and amount labels hidden. After the window closes the caller reads Ok, which is false
 * only after Cancel, and Amount.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for Wdisctip.xaml
    /// </summary>
    public partial class Wdisctip : Window
    {
        /// <summary>
        /// Only Cancel clears this, so closing the window any other way still reports success.
        /// </summary>
        public bool Ok = true;
        public decimal Amount = 0;
        string AuthNB = "";
        string currentAmount = "";
        public int opqty = 0;
        public Wdisctip()
        {
            InitializeComponent();


        }

        /// <summary>
        /// Each digit button carries its digit in Tag; for example, pressing 1, 2, point, 5 builds
        /// "12.5", which modes 1 and 3 show as "12.50".
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            currentAmount += button.Tag.ToString();

            switch (opqty)
            {
                case 1:
                    lblPorcen.Text = Convert.ToDecimal(currentAmount).ToString("#,#0.00");
                    break;
                case 2:
                    lblPorcen.Text = currentAmount;
                    break;
                case 3:
                    lblPorcen.Text = Convert.ToDecimal(currentAmount).ToString("#,#0.00");
                    break;
            }
        }

        private void btnpoint_Click(object sender, RoutedEventArgs e)
        {
            // Only one point is allowed; a second press returns without any change.
            if (currentAmount.IndexOf(".") < 0)
            {
                currentAmount += ".";
            }
            else return; 
            // A lone point cannot be converted, so the exception path shows 0 until a digit
            // follows it.
            try
            {
                switch (opqty)
                {
                    case 1:
                        lblPorcen.Text = Convert.ToDecimal(currentAmount).ToString("#,#0.00");
                        break;
                    case 2:
                        lblPorcen.Text = currentAmount;
                        break;
                    case 3:
                        lblPorcen.Text = Convert.ToDecimal(currentAmount).ToString("#,#0.00");
                        break;
                }
            }
            catch (Exception)
            {
                lblPorcen.Text = "0";
            }
        }

        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            if (lblPorcen.Text.Trim() == "") return;
            if (currentAmount.Trim() == "") return;
            try
            {
                // Drops the last typed character; if nothing is left, the method returns and the
                // label keeps its previous text.
                var s = currentAmount.Remove(currentAmount.Length - 1, 1);
                currentAmount = s;
                if (currentAmount.Trim() == "") return;
                switch (opqty)
                {
                    case 1:
                        lblPorcen.Text = Convert.ToDecimal(s).ToString("#,#0.00");
                        break;
                    case 2:
                        // Mode 2 redisplays through decimal formatting, so deleting from "1234"
                        // shows "123".
                        lblPorcen.Text = Convert.ToDecimal(s).ToString("#");
                        break;
                    case 3:
                        lblPorcen.Text = Convert.ToDecimal(s).ToString("#,#0.00");
                        break;
                }
            }
            catch (Exception)
            {
                // Reached when what remains, such as a lone point, cannot be converted.
                lblPorcen.Text = "0.00";
            }
            
        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            Ok = false;
            Amount= 0;
            this.Close();
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            // An empty or point-only entry confirms zero and still closes the window.
            if (currentAmount.Trim() == "" || currentAmount.Trim() == ".")
            {
                Amount = 0;
                AuthNB = "";
            }
            else
            {
                
                switch (opqty)
                {
                    case 1:
                        Amount = Convert.ToDecimal(currentAmount);
                        // Percentages above 100 reset the entry to "0" and keep the window open,
                        // while Amount still holds the rejected value until the next OK.
                        if (Amount > 100)
                        {
                            currentAmount = "0";
                            lblPorcen.Text = Convert.ToDecimal(currentAmount).ToString("#,#0.00");
                            return;

                        }
                        break;
                    case 2:
                        // Mode 2 leaves Amount unchanged.
                        AuthNB  = currentAmount;
                        break;
                    case 3:
                        Amount = Convert.ToDecimal(currentAmount);
                        break;
                }
            }
            
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on load, so an opqty set before Show decides whether the labels are hidden.
            switch (opqty)
            {
                case 3:
                    lbltitle.Visibility = Visibility.Hidden;
                    lblamount.Visibility = Visibility.Hidden;
                    break;

            }
        }
    }
}
