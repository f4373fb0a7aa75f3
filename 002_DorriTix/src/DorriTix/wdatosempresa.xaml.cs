/*
 * Edits the single company record in the EMPRESA table together with the four printer choices kept
 * in user settings. On load the window reads the country, town and province lookup tables, then
 * `mostrar` fills the printer lists and the fields from the first EMPRESA row and shows the stored
 * logo. On OK, `ValCampos` checks the required fields. The printers are saved to Settings and
 * copied to ParametersClass, and EMPRESA is rewritten in one block that deletes every row and
 * inserts one. Parameters are then reloaded and the logo is re-encoded to the img folder. Choosing
 * a country filters the town list, and choosing a town fills the postal code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorriTix.Properties;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DorriTix
{
    public partial class WDatosEmpresa : Window
    {
        /// <summary>
        /// Set to true only at the end of a save that threw nothing, so a caller can read it after
        /// the window closes to know whether the data was stored.
        /// </summary>
        public bool swconfigurado { get; set; }
        SQLClassFB cnnfb;
        DataTable tblpobla;
        DataTable tblprov;
        string nomLogoAnte;
        /// <summary>
        /// Name of the logo file under the img folder. It is loaded from LOGO_NOM, switches to
        /// "logo.png" once a new image is picked, and is written back to LOGO_NOM on save.
        /// </summary>
        string nomLogo;
        public WDatosEmpresa()
        {
            InitializeComponent();
            cnnfb = new SQLClassFB();
            this.swconfigurado = false;
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. A null comes back as null, which string concatenation then treats as
        /// empty.
        /// </summary>
        private static string EscSql(string valor)
        {
            return valor == null ? valor : valor.Replace("'", "''");
        }

        private void mostrar()
        {
            foreach (String printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                cmbimpreTPV.Items.Add(printer.ToString());
                cmbimpreDOC.Items.Add(printer.ToString());
                cmbimpreBAR.Items.Add(printer.ToString());
                cmbimpreCOC.Items.Add(printer.ToString());
            }
            // The saved printer names are applied after the lists are filled, so each combo shows
            // the stored choice.
            cmbimpreTPV.Text = Settings.Default.ImpresoraTPV;
            cmbimpreDOC.Text = Settings.Default.ImpresoraDOC;
            cmbimpreBAR.Text = Settings.Default.ImpresoraBAR;
            cmbimpreCOC.Text = Settings.Default.ImpresoraCocina;
            DataTable tbl = cnnfb.LoadTable("Select * from EMPRESA");
            // Only the first row is used. If the table is null or has no rows, the fields stay
            // blank and the logo is not loaded either, because the method returns before that
            // step.
            if (tbl == null)
                return;
            if (tbl.Rows.Count == 0)
                return;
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
            // Unlike the other switches, ARQUEO_HAB falls back to checked when the column is
            // missing or holds NULL.
            chkarqueo.IsChecked = tbl.Columns.Contains("ARQUEO_HAB") && !Convert.IsDBNull(tbl.Rows[0]["ARQUEO_HAB"])
                ? Convert.ToBoolean(tbl.Rows[0]["ARQUEO_HAB"])
                : true;

            imglogo.Source = null;

            string strImage = "";

            // Uses the stored logo if its file exists, otherwise the default logo01.fw.png. If
            // neither file exists, the image stays empty.
            if (System.IO.File.Exists(ParametersClass.pathapp + @"\img\" + nomLogo))
                strImage = ParametersClass.pathapp + @"\img\" + nomLogo;
            else
            {
                strImage = ParametersClass.pathapp + @"\img\logo01.fw.png";
            }
            if (System.IO.File.Exists(strImage))
            {
                System.Windows.Media.Imaging.BitmapImage bmi = new System.Windows.Media.Imaging.BitmapImage();
                bmi.BeginInit();
                bmi.UriSource = new Uri(strImage);
                // OnLoad reads the whole file into memory at EndInit and lets go of it, so
                // btnok_Click can later delete and rewrite the same path.
                bmi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmi.EndInit();
                imglogo.Source = bmi;
            }
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first one that is exactly empty,
        /// focusing it. Text made only of spaces passes.
        /// </summary>
        private bool ValCampos()
        {
            if (txtnombre.Text == "")
            {
                txtnombre.Focus();
                MessageBox.Show("Ingrese el nombre de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (txtCIF.Text == "")
            {
                txtCIF.Focus();
                MessageBox.Show("Ingrese el CIF/NIF de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (txtDireccion.Text == "")
            {
                txtDireccion.Focus();
                MessageBox.Show("Ingrese la Direccion de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (txtfono1.Text == "")
            {
                txtfono1.Focus();
                MessageBox.Show("Ingrese el telefono/mobil de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (txtemail.Text == "")
            {
                txtemail.Focus();
                MessageBox.Show("Ingrese el Email de la Empresa!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string strSQL = string.Empty;

            if (!ValCampos())
                return;
            try
            {
                // Printer settings are saved and published to ParametersClass before the database
                // write, so they persist even if the SQL below throws.
                Settings.Default.ImpresoraTPV = cmbimpreTPV.Text;
                Settings.Default.ImpresoraDOC = cmbimpreDOC.Text;
                Settings.Default.ImpresoraBAR = cmbimpreBAR.Text;
                Settings.Default.ImpresoraCocina = cmbimpreCOC.Text;
                Settings.Default.Save();
                ParametersClass.prnReceipt = Settings.Default.ImpresoraTPV;
                ParametersClass.prnNormal = Settings.Default.ImpresoraDOC;
                ParametersClass.prnBarra = Settings.Default.ImpresoraBAR;
                ParametersClass.prnCocina = Settings.Default.ImpresoraCocina;


                // Lo que esta ventana no edita se lee antes de borrar la fila y se vuelve a grabar.
                DataTable ante = cnnfb.LoadTable("select coalesce(FONDO_FIJO,0) F, coalesce(TOLERANCIA_DESC,0) T, coalesce(RETIRO_AUTORIZA,0) R from EMPRESA");
                // Turns the three kept values into SQL number literals with the invariant culture,
                // so decimals use a dot and never add extra commas. For example, 150, 2.5 and 0
                // become "150,2.5,0". With no existing row, the values are "0,0,0".
                string controlCaja = ante.Rows.Count == 0 ? "0,0,0" : string.Join(",", ante.Rows[0].ItemArray.Select(v => Convert.ToDecimal(v).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // Delete and insert are sent as a single EXECUTE BLOCK, so the table is always
                // left with one company row.
                strSQL = "EXECUTE BLOCK AS BEGIN delete from EMPRESA;";

                strSQL += " INSERT INTO EMPRESA ( NOMBRE,CIF,DIRECCION,POBLACION,PROVINCIA,PAIS,TEL1,TEL2,EMAIL,WEB,CODIGO_POSTAL,LOGO_NOM,LOGIN_PIN,COCINA_HAB,BARRA_HAB,ARQUEO_HAB,FONDO_FIJO,TOLERANCIA_DESC,RETIRO_AUTORIZA) " +
                                "VALUES(" +
                                "'" + EscSql(txtnombre.Text) + "'" +
                                ",'" + EscSql(txtCIF.Text) + "'" +
                                ",'" + EscSql(txtDireccion.Text) + "'" +
                                ",'" + EscSql(cmbpoblacion.Text) + "'" +
                                ",'" + EscSql(cmbprovincia.Text) + "'" +
                                ",'" + EscSql(cmbpais.Text) + "'" +
                                ",'" + EscSql(txtfono1.Text) + "'" +
                                ",'" + EscSql(txtfono2.Text) + "'" +
                                ",'" + EscSql(txtemail.Text) + "'" +
                                ",'" + EscSql(txtweb.Text) + "'" +
                                ",'" + EscSql(txtcodigopostal.Text) + "'" +
                                ",'" + EscSql(nomLogo) + "'" +
                                "," + Convert.ToInt16(chkpin.IsChecked).ToString() + "" +
                                "," + Convert.ToInt16(chkcocina.IsChecked).ToString() + "" +
                                "," + Convert.ToInt16(chkbarra.IsChecked).ToString() + "" +
                                "," + Convert.ToInt16(chkarqueo.IsChecked).ToString() + "" +
                                "," + controlCaja + "); END";
                cnnfb.ExeSqlAvisando(strSQL);
								
								// Reached only if the SQL call returned without throwing.
								cnnfb.LeerParametros();

                // Todo OK -> Guarda imagen seleccionada
                if (imglogo.Source is BitmapSource && !string.IsNullOrEmpty(nomLogo))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create((BitmapSource)imglogo.Source));
                    if (System.IO.File.Exists(ParametersClass.pathapp + @"\img\" + nomLogo))
                        System.IO.File.Delete(ParametersClass.pathapp + @"\img\" + nomLogo);
                    using (var fileStream = new System.IO.FileStream(ParametersClass.pathapp + @"\img\" + nomLogo, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                }
                MessageBox.Show("Los Datos  de la Empresa fueron grabados Satisfactoriamente!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reached only when nothing above threw. Any exception instead shows its message
                // and keeps the window open with swconfigurado still false.
                this.swconfigurado = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }

        /// <summary>
        /// Picking a file only previews it and sets the target name to logo.png. Nothing is written
        /// to disk until OK.
        /// </summary>
        private void btncargar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.Filter = "Png (*.png)|*.png|Jpg (*.jpg)|*.jpg|Jpeg (*.jpeg)|*.jpeg";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                string path = dialog.FileName;
                nomLogo = "logo.png";
                System.Windows.Media.Imaging.BitmapImage bmi = new System.Windows.Media.Imaging.BitmapImage();
                bmi.BeginInit();
                bmi.UriSource = new Uri(path);
                bmi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmi.EndInit();
                imglogo.Source = bmi;
            }
        }

        private void cmbpais_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
            cmbpoblacion.ItemsSource = null; 
            // Filters the town table by the selected country code. The lookup table must already
            // be loaded, which Window_Loaded does.
            DataRow[] filas = tblpobla.Select("PAIS='" + cmbpais.EditValue?.ToString() + "'");
            // CopyToDataTable throws on an empty array, so an unknown country just leaves the town
            // list empty.
            if (filas.Length == 0)
                return;
            DataTable dt = filas.CopyToDataTable();
            cmbpoblacion.ItemsSource = dt.DefaultView;
        }

        private void cmbpoblacion_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
            DataRowView selectedRow = cmbpoblacion.SelectedItem as DataRowView;
            if (selectedRow == null)
                return;

            // Copies the postal code from the selected town's row, replacing whatever was typed.
            txtcodigopostal.Text = selectedRow.Row["CODIGOPOSTAL"].ToString();
        }

        private void cmbprovincia_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cmbpais.ItemsSource = cnnfb.LoadTable("Select PAIS,NOMBREPAIS from PAISES ORDER BY NOMBREPAIS").DefaultView;

            // The lookup tables are filled before `mostrar` sets the country, so the country
            // handler has its town table to read.
            tblpobla = cnnfb.LoadTable("Select PAIS,CODIGOPOSTAL, NOMBREDELAPOBLACION from poblaciones");
            tblprov = cnnfb.LoadTable("Select CODIGODEPROVINCIA, NOMBREDEPROVINCIA from PROVINCIAS");
            cmbprovincia.ItemsSource = tblprov.DefaultView;

            mostrar();
        }
    }
}
