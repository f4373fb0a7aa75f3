/*
 * The same payment-choice flow as WtipoCobro, using WpayNuevo and WDivCobroNuevo instead. It adds
 * two things: Escape closes the window, and _resuelto makes any close that did not go through a
 * payment button report swcancel = true. Callers set IDOrden, IDMesa and swcobrodiv, and read
 * swcancel and tipopago afterwards.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Input;

namespace DorriTix {
  public partial class WtipoCobroNuevo : Window {
    private SQLClassFB sqlaccfb;
    public int IDOrden { get; set; }
    public int IDMesa { get; set; }
    public bool swcancel { get; set; }
    public int tipopago { get; set; }
    public bool swcobrodiv { get; set; }

    /// <summary>
    /// Set at the start of each payment path, before its child dialog opens, so Window_Closing does
    /// not overwrite the swcancel those paths set.
    /// </summary>
    private bool _resuelto;

    public WtipoCobroNuevo() {
      InitializeComponent();
      sqlaccfb = new SQLClassFB();
      swcancel = false;
      swcobrodiv = false;

      // PreviewKeyDown reaches the window before any focused control; marking the key handled
      // stops it going further. The close counts as a cancel through Window_Closing.
      PreviewKeyDown += (s, e) => {
        if (e.Key == Key.Escape) {
          e.Handled = true;
          Close();
        }
      };
    }

    /// <summary>
    /// Same effect as Escape: without _resuelto set, closing reports a cancel.
    /// </summary>
    private void btnCerrar_Click(object sender, RoutedEventArgs e) {
      Close();
    }

    private void btnNormal_Click(object sender, RoutedEventArgs e) {

      _resuelto = true;
      WpayNuevo w = new WpayNuevo();
      decimal pendiente;
      // An order number with no header row throws at Rows[0].
      DataTable dt = sqlaccfb.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + IDOrden.ToString());
      w.Typeorder = Convert.ToInt32(dt.Rows[0]["ORDER_TYPE"]);
      w.OrderID = Convert.ToInt32(dt.Rows[0]["ORDER_NO"]);
      w.CUSTID = Convert.ToInt32(dt.Rows[0]["CUSTOMER_ID"]);
      w.CustName = dt.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
      w.tableID = Convert.ToInt16(dt.Rows[0]["TABLE_ID"]);
      w.Discount = Convert.ToDecimal(dt.Rows[0]["DISC_VALUE"]);
      w.ResponID = dt.Rows[0]["RESPONSIBLE"].ToString();
      w.tip = Convert.ToDecimal(dt.Rows[0]["TOTAL_TIP"]);
      w.CardNumber = dt.Rows[0]["CCARD_ID"].ToString();
      // The offered amount is the balance still owed, and the paid box starts equal to it.
      pendiente = SaldoComanda.PendienteDe(sqlaccfb, dt.Rows[0]["ORDER_NO"], Convert.ToDecimal(dt.Rows[0]["TOTAL"]));
      w.txttotal.Text = pendiente.ToString("#,#0.00");
      w.txtpaid.Text = w.txttotal.Text;
      w.ShowDialog();
      if (!w.cancelar) {
        swcancel = false;
        tipopago = 1;
        Close();
      } else {
        swcancel = true;
        Close();
      }
    }

    /// <summary>
    /// After a split payment, finishes the order, resets cash and customer fields, sets TIPO_PAGO
    /// 'PARCIAL' for this workstation, and frees table IDMesa in one batch. Failures are only
    /// shown.
    /// </summary>
    private void CerrarOrden() {
      try {
        sqlaccfb.Finish_Order(IDOrden, 0, "0", 0, "", 4, "", "");
        sqlaccfb.ExeSqltran("Update VENTA_CABECERA set MONEY_TAKEN=0,CHANGE_BACK=0 ,TOTAL_CASH=0,CUSTOMER_ID=0,CUSTOMER_NAME='',TIPO_PAGO='PARCIAL'  Where ORDER_NO=" + IDOrden.ToString() + " and WS_ID=" + ParametersClass.WorkSTID.ToString() + "; update mesas set ocupada=0  where ID=" + IDMesa.ToString() + ";");
      } catch (Exception er) {
        MessageBox.Show("Error :" + er.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
      }
    }

    private void btnDividir_Click(object sender, RoutedEventArgs e) {
      _resuelto = true;
      WDivCobroNuevo w = new WDivCobroNuevo();
      w.IDOrden = IDOrden;
      w.ShowDialog();
      // On success the order is closed here before tipopago is set to 2.
      if (!w.swcancel) {
        CerrarOrden();
        tipopago = 2;
        Close();
      } else {
        swcancel = true;
        Close();
      }
    }

    private void Window_Closing(object sender, CancelEventArgs e) {
      // Covers Escape, btnCerrar and the title-bar close alike.
      if (!_resuelto) swcancel = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      // A split collection in progress cannot switch to a normal payment.
      if (swcobrodiv)
        btnNormal.IsEnabled = false;
    }
  }
}
