/*
 * Edits the single company record in EMPRESA. The page loads the record into the form when it
 * opens, and on save it replaces the table's contents with one row built from the form, then
 * writes the logo image to disk. Country, province and town lookups come from PAISES, PROVINCIAS
 * and poblaciones; choosing a country filters the towns in memory, and choosing a town fills in
 * the postal code. The logo name moves from LOGO_NOM into nomLogo through mostrar, changes to
 * "logo.png" when btncargar_Click picks an image, and becomes the file name btnok_Click saves
 * under the img folder of ParametersClass.pathapp.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DorriTix
{
    public partial class PDatosEmpresa : Page
    {
        public event EventHandler CloseTab;

        SQLClassFB cnnfb;
        /// <summary>
        /// Every town is loaded once in Page_Loaded; cmbpais_EditValueChanged filters this table
        /// per country without running another query.
        /// </summary>
        DataTable tblpobla;
        DataTable tblprov;
        string nomLogoAnte;
        /// <summary>
        /// Logo file name relative to the img folder; it is stored in LOGO_NOM and used as the
        /// output file on save.
        /// </summary>
        string nomLogo;

        public PDatosEmpresa()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
        }

        private void mostrar()
        {
            DataTable tbl = cnnfb.LoadTable("Select * from EMPRESA");
            // With no company row the form stays blank and nomLogo stays null, so the save writes
            // no logo unless one is loaded first.
            if (tbl.Rows.Count == 0) return;
            txtnombre.Text = tbl.Rows[0]["NOMBRE"].ToString();
            txtCIF.Text = tbl.Rows[0]["CIF"].ToString();
            txtDireccion.Text = tbl.Rows[0]["DIRECCION"].ToString();
            cmbpoblacion.Text = tbl.Rows[0]["POBLACION"].ToString();
            cmbprovincia.Text = tbl.Rows[0]["PROVINCIA"].ToString();
            cmbpais.Text = tbl.Rows[0]["PAIS"].ToString();
            txtcodigopostal.Text = tbl.Rows[0]["CODIGO_POSTAL"].ToString();
            txtfono1.Text = tbl.Rows[0]["TEL1"].ToString();
            txtfono2.Text = tbl.Rows[0]["TEL2"].ToString();
            txtemail.Text = tbl.Rows[0]["EMAIL"].ToString();
            txtweb.Text = tbl.Rows[0]["WEB"].ToString();
            nomLogo = tbl.Rows[0]["LOGO_NOM"].ToString();
            nomLogoAnte = tbl.Rows[0]["LOGO_NOM"].ToString();
            chkpin.IsChecked = Convert.ToBoolean(tbl.Rows[0]["LOGIN_PIN"]);
            chkcocina.IsChecked = Convert.ToBoolean(tbl.Rows[0]["COCINA_HAB"]);
            chkbarra.IsChecked = Convert.ToBoolean(tbl.Rows[0]["BARRA_HAB"]);
            // Arqueo defaults to checked when the column is missing or null; only a stored false
            // value leaves it unchecked.
            chkarqueo.IsChecked = !tbl.Columns.Contains("ARQUEO_HAB") || tbl.Rows[0]["ARQUEO_HAB"] == DBNull.Value || Convert.ToBoolean(tbl.Rows[0]["ARQUEO_HAB"]);
            // Amounts are shown with a dot and two decimals, for example a stored 5 becomes 5.00.
            txtfondofijo.Text = LeerImporte(tbl, "FONDO_FIJO");
            txttolerancia.Text = LeerImporte(tbl, "TOLERANCIA_DESC");
            txtretiroautoriza.Text = LeerImporte(tbl, "RETIRO_AUTORIZA");

            imglogo.Source = null;
            string fichero = string.Empty;
            // The custom logo is used when its file exists; otherwise the page falls back to the
            // default image, and if neither exists no image is shown.
            if (File.Exists(ParametersClass.pathapp + "\\img\\" + nomLogo)) fichero = ParametersClass.pathapp + "\\img\\" + nomLogo;
            else
            {
                // Mantiene el logo por defecto si la empresa no tiene uno personalizado.
                fichero = ParametersClass.pathapp + "\\img\\logo01.fw.png";
            }
            if (File.Exists(fichero))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(fichero);
                // OnLoad reads the pixels at EndInit and releases the file, which lets btnok_Click
                // delete and overwrite the same logo file later.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                imglogo.Source = image;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            cmbpais.ItemsSource = cnnfb.LoadTable("Select PAIS,NOMBREPAIS from PAISES ORDER BY NOMBREPAIS").DefaultView;
            tblpobla = cnnfb.LoadTable("Select PAIS,CODIGOPOSTAL, NOMBREDELAPOBLACION from poblaciones");
            tblprov = cnnfb.LoadTable("Select CODIGODEPROVINCIA, NOMBREDEPROVINCIA from PROVINCIAS");
            cmbprovincia.ItemsSource = tblprov.DefaultView;
            // The lookup sources are filled before mostrar sets the combo texts.
            mostrar();
        }

        private bool ValCampos()
        {
            if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el nombre de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            else if (txtCIF.Text == "")
            {
                txtCIF.Focus();
                MessageBox.Show("Ingrese el CIF/NIF de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            else if (txtDireccion.Text == "")
            {
                txtDireccion.Focus();
                MessageBox.Show("Ingrese la Direccion de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        private static string LeerImporte(DataTable tbl, string columna)
        {
            // A missing column or a null value gives 0.00; any other value is formatted with
            // invariant culture so the separator is always a dot.
            if (!tbl.Columns.Contains(columna) || tbl.Rows[0][columna] == DBNull.Value) return "0.00";
            return Convert.ToDecimal(tbl.Rows[0][columna]).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static decimal Leer(string texto)
        {
            // Commas become dots so a user who types 12,5 gets 12.5; null counts as empty, and
            // text that cannot be parsed gives 0.
            texto = (texto ?? "").Trim().Replace(",", ".");
            return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valor) ? valor : 0m;
        }

        private static string Importe(string texto)
        {
            // Produces an unquoted numeric literal for the INSERT, for example "12,5" becomes
            // 12.50 and "abc" becomes 0.00.
            return Leer(texto).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Texto(string texto)
        {
            // Doubles single quotes for use inside a SQL string literal; null becomes an empty
            // string.
            return (texto ?? "").Replace("'", "''");
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string SQL = string.Empty;

            if (ValCampos() == false) return;
            try
            {
                // The delete and the insert go out as one EXECUTE BLOCK statement, leaving the
                // table holding only the new row.
                SQL = "EXECUTE BLOCK AS BEGIN delete from EMPRESA;";

                SQL += " INSERT INTO EMPRESA ( NOMBRE,CIF,DIRECCION,POBLACION,PROVINCIA,PAIS,TEL1,TEL2,EMAIL,WEB,CODIGO_POSTAL,LOGO_NOM,LOGIN_PIN,COCINA_HAB,BARRA_HAB,ARQUEO_HAB, " +
                      " FONDO_FIJO,TOLERANCIA_DESC,RETIRO_AUTORIZA) VALUES('" +
                    Texto(txtnombre.Text) + "','" + Texto(txtCIF.Text) + "','" + Texto(txtDireccion.Text) + "','" + Texto(cmbpoblacion.Text) + "','" + Texto(cmbprovincia.Text) + "','" + Texto(cmbpais.Text) + "','" +
                    Texto(txtfono1.Text) + "','" + Texto(txtfono2.Text) + "','" + Texto(txtemail.Text) + "','" + Texto(txtweb.Text) + "','" +
                    Texto(txtcodigopostal.Text) + "','" + Texto(nomLogo) + "'," + Convert.ToInt16(chkpin.IsChecked).ToString() + "," +
                    Convert.ToInt16(chkcocina.IsChecked).ToString() + "," + Convert.ToInt16(chkbarra.IsChecked).ToString() + "," + Convert.ToInt16(chkarqueo.IsChecked).ToString() + "," +
                    Importe(txtfondofijo.Text) + "," + Importe(txttolerancia.Text) + "," + Importe(txtretiroautoriza.Text) + "); END";
                cnnfb.ExeSqlAvisando(SQL);
                // Runs within the same try as the write, so a failure in either one skips the logo
                // save and the success message.
                cnnfb.LeerParametros();

                // The image on screen is re-encoded as PNG, so a chosen JPEG is also stored as PNG
                // under nomLogo; nothing is written when no image is shown or no name is set.
                if (imglogo.Source is BitmapSource && !string.IsNullOrEmpty(nomLogo))
                {
                    string carpeta = ParametersClass.pathapp + "\\img";
                    if (!Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);
                    string ruta = carpeta + "\\" + nomLogo;
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create((BitmapSource)imglogo.Source));
                    // The existing file is removed before it is written again.
                    if (File.Exists(ruta)) File.Delete(ruta);

                    using (FileStream stream = new FileStream(ruta, FileMode.Create))
                    {
                        encoder.Save(stream);
                    }
                }

                MessageBox.Show("Los Datos  de la Empresa fueron grabados Satisfactoriamente!!",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btncargar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.Filter = "Png (*.png)|*.png|Jpg (*.jpg)|*.jpg|Jpeg (*.jpeg)|*.jpeg";
            dlg.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (dlg.ShowDialog() == true)
            {
                string fichero = dlg.FileName;
                // Every picked image is stored under this fixed name; the file itself is written
                // only when the form is saved.
                nomLogo = "logo.png";
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(fichero);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                imglogo.Source = image;
            }
        }

        private void cmbprovincia_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
        }

        private void cmbpais_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
            cmbpoblacion.ItemsSource = null;
            // Town rows are matched on the country code held in EditValue; when none match, the
            // town combo stays empty because its source was cleared above.
            DataRow[] filas = tblpobla.Select("PAIS='" + cmbpais.EditValue?.ToString() + "'");
            if (filas.Length == 0) return;
            // CopyToDataTable throws on an empty array, which is why the length check comes first.
            DataTable tbl = filas.CopyToDataTable();
            cmbpoblacion.ItemsSource = tbl.DefaultView;
        }

        private void cmbpoblacion_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
            DataRowView row = cmbpoblacion.SelectedItem as DataRowView;
            if (row == null) return;
            // The postal code follows the selected town; text that matches no list item leaves the
            // code unchanged.
            txtcodigopostal.Text = row.Row["CODIGOPOSTAL"].ToString();
        }
    }
}
