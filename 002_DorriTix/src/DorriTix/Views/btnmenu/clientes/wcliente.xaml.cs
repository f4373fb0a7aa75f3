/*
 * Creates or edits one row of CLIENTESC, depending on op: 1 means a new client, and 2 means
 * editing the client whose code is id. Window_Loaded sets the title and, in edit mode, fills the
 * boxes through mostrar. btnok_Click runs validarCampos, builds an INSERT or UPDATE from the box
 * contents, asks for confirmation and runs the command. swgrabado records whether a confirmed
 * write went through, and the window closes after every save attempt, whether it was confirmed,
 * refused or failed.
 */
using System;
using System.Data;
using System.Windows;


namespace DorriTix
{ 
    public partial class Wcliente : Window
    {
        private SQLClassFB cnnfb;
        /// <summary>
        /// op and id must be set before the window loads; Window_Loaded and btnok_Click act only on
        /// op 1 and 2, so any other value shows a blank form and writes nothing.
        /// </summary>
        public int op, id;
        /// <summary>
        /// Becomes true only after the user answers Yes and ExeSqlAvisando returns without
        /// throwing; Window_Loaded resets it to false.
        /// </summary>
        public bool swgrabado;

        public Wcliente()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s.
        /// </summary>
        private static string SqlTexto(string valor)
        {
            return valor.Replace("'", "''");
        }

        private void mostrar()
        {
            string a = string.Empty;
            // Rows[0] is read without a count check, so id must match an existing CODIGODECLIENTE.
            DataTable tbl = cnnfb.LoadTable("select * from CLIENTESC where CODIGODECLIENTE=" + id.ToString());
            txtnombre.Text = tbl.Rows[0]["NOMBRE"].ToString();
            txtrazonsocial.Text = tbl.Rows[0]["RAZONSOCIAL"].ToString();
            txtdireccion.Text = tbl.Rows[0]["DOMICILIO"].ToString();
            txtemail.Text = tbl.Rows[0]["EMAIL1"].ToString();
            txtfono.Text = tbl.Rows[0]["TELEFONO1"].ToString();
            txtmovil.Text = tbl.Rows[0]["TELEFONO2"].ToString();
            txtCIF.Text = tbl.Rows[0]["CIF"].ToString();
            // The box is ticked only when BLOQUEADO reads exactly "1"; btnok_Click writes 1 when
            // ticked and 0 otherwise.
            a= tbl.Rows[0]["BLOQUEADO"].ToString();
            if (a == "1")
                chkactivo.IsChecked = true;
            else chkactivo.IsChecked = false;

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops at the first failing check in a fixed order, focusing that box and warning. The
        /// duplicate query runs only after name and business name are non-empty, so an empty
        /// business name never reaches it.
        /// </summary>
        private bool validarCampos()
        {

            DataTable tbl;
            string a = string.Empty ;
            if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el Nombre del Cliente !!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            else 
            if (txtrazonsocial.Text == "")
            {
                txtrazonsocial.Focus();
                MessageBox.Show("Ingrese la Razon Social del Cliente !!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            else 
            if (op == 1)
            {
                a = "Select * from CLIENTESC WHERE RAZONSOCIAL='" + SqlTexto(txtrazonsocial.Text) + "'";
            }
            else if(op == 2)
            {
                // The edited client's own row is excluded, so saving without changing the business
                // name is not a duplicate.
                a = "Select * from CLIENTESC WHERE RAZONSOCIAL='" + SqlTexto(txtrazonsocial.Text) +"' and CODIGODECLIENTE<>" +id.ToString()  ;

            }
            tbl = cnnfb.LoadTable(a);
            // A null table skips the duplicate check instead of failing validation.
            if (tbl != null)
                if (tbl.Rows.Count != 0)

                {
                    txtrazonsocial.Focus();
                    MessageBox.Show("Existe un Cliente con la misma Razon Social!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

            if (txtdireccion.Text == "")
            {
                txtdireccion.Focus();
                MessageBox.Show("Ingrese la Direccion !!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            else if (txtmovil.Text == "")
            {
                txtmovil.Focus();
                MessageBox.Show("Ingrese el Numero de Movil!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            else return true;

        }


        private void btnok_Click(object sender, RoutedEventArgs e)
        {

            string sqlcmd = string.Empty;
            int a = 1;
            if (!(bool)chkactivo.IsChecked)
                a = 0;
            if (!validarCampos())
                return;
            try
            {
                switch (op)
                {
                    case 1:
                        // The insert stamps FECHAALTA with the current time in the
                        // ParametersClass.StrFormatDate format; the update stamps
                        // FECHAULTIMAMODIFICACION instead and leaves FECHAALTA as it was.
                        sqlcmd = "Insert into  CLIENTESC(NOMBRE,RAZONSOCIAL,DOMICILIO,CIF,TELEFONO1, TELEFONO2,EMAIL1,FECHAALTA,BLOQUEADO) "
                            + " values('"
                            + SqlTexto(txtnombre.Text) + "','"
                            + SqlTexto(txtrazonsocial.Text) + "','"
                            + SqlTexto(txtdireccion.Text) + "','"
                            + SqlTexto(txtCIF.Text) + "','"
                            + SqlTexto(txtfono.Text) + "','"
                            + SqlTexto(txtmovil.Text) + "','"
                            + SqlTexto(txtemail.Text) + "','"
                            + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "',"
                            + a.ToString() + ")";
                        // Answering No skips the write but still reaches the close at the end,
                        // leaving swgrabado false.
                        if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando(sqlcmd);
                            swgrabado = true;
                        }
                        break;
                    case 2:
                        sqlcmd = "update  CLIENTESC set " +
                           "   NOMBRE='" + SqlTexto(txtnombre.Text) + "'," +
                           "RAZONSOCIAL='" + SqlTexto(txtrazonsocial.Text) + "'," +
                           "DOMICILIO='" + SqlTexto(txtdireccion.Text) + "'," +
                           "CIF='" + SqlTexto(txtCIF.Text) + "'," +
                           "TELEFONO1='" + SqlTexto(txtfono.Text) + "'," +
                           "TELEFONO2='" + SqlTexto(txtmovil.Text) + "'," +
                           "EMAIL1='" + SqlTexto(txtemail.Text) + "'," +
                           "FECHAULTIMAMODIFICACION='" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," +
                           "BLOQUEADO=" + a.ToString() +
                           " where CODIGODECLIENTE=" + id.ToString();
                        if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            cnnfb.ExeSqlAvisando(sqlcmd);
                            swgrabado = true;
                        }
                        break;

                }

            }
            catch (Exception ex)
            {
                // After an error the window still closes, and swgrabado stays false because it is
                // set only after ExeSqlAvisando returns.
                MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            // Reached after success, refusal and error alike; only a failed validation returns
            // earlier and keeps the window open.
            btnCancel_Click(sender, e);
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            swgrabado = false;
            switch (op)
            {
                case 1:
                    Title = "Cliente-[Nuevo]";
                    break;
                case 2:
                    Title = "Cliente-[Editar]";
                   mostrar();
                    break;


            }
        }
    }
}
