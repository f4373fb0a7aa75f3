/*
 * A WPF dialog that creates or edits one ARTICULO_OPCION row, a sub-option linked to an article,
 * along with an optional PNG picture kept in the imgprod folder under ParametersClass.pathapp. The
 * caller sets op (1 = new, 2 = edit), plus codart for new rows or id for edits, before showing it.
 * Window_Loaded labels the mode and, when editing, calls mostrar to fill the controls and remember
 * the picture's file name in nomimagen. btncargar_Click only puts a chosen picture into the
 * imgprod control. btnok_Click validates, asks for confirmation, runs the SQL, re-encodes the
 * shown picture as PNG under the row's file name, and then closes.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DorriTix {
  public partial class Wsubopcion : Window {
    private SQLClassFB cnnfb;
    /// <summary>
    /// 1 inserts a new row and 2 updates row id; any other value gets no title, no loading, and an
    /// OK that only closes.
    /// </summary>
    public int op;
    /// <summary>
    /// Article code written into CODIGO_ART; only the insert uses it.
    /// </summary>
    public int codart;
    public int id;
    /// <summary>
    /// Read by the caller after closing; set true only when an insert or update runs to its end.
    /// </summary>
    public bool swgrab;
    /// <summary>
    /// File name inside imgprod, such as "i57.png"; filled by mostrar when editing and by the
    /// insert path when creating.
    /// </summary>
    private string nomimagen;

    public Wsubopcion() {
      InitializeComponent();
      cnnfb = new SQLClassFB();
      id = 0;
      nomimagen = string.Empty;
      swgrab = false;
    }

    /// <summary>
    /// Checks fields in order and stops at the first problem, focusing that control and warning: an
    /// empty description, then a price of 0; the position is not checked.
    /// </summary>
    private bool validarCampos() {
      DataTable dt;
      string m = string.Empty;

      if (txtdescrip.Text == "") {
        txtdescrip.Focus();
        MessageBox.Show("Ingrese la descripcion !!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
      }
      if (spnPrecio.Value == 0) {
        spnPrecio.Focus();
        MessageBox.Show("Ingrese el Precio!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
      }
      return true;
    }

    private void btnok_Click(object sender, RoutedEventArgs e) {
      string m = string.Empty;
      // act becomes ACTIVA; mostrar reads "1" back as checked.
      DataTable dt; int act = 1, resp = 0;
      if (chkactivo.IsChecked == false)
        act = 0;
      // Ensures the folder exists before any picture is written into it.
      if (!Directory.Exists(ParametersClass.pathapp + @"\imgprod"))
        Directory.CreateDirectory(ParametersClass.pathapp + @"\imgprod");
      // On failure the window stays open so the user can correct the field.
      if (!validarCampos()) return;
      try {
        switch (op) {
          case 1: //Nueva
            // Single quotes in the description are doubled so they stay inside the SQL literal;
            // price and position go in as the spinners' text.
            m = "Insert into  ARTICULO_OPCION( CODIGO_ART,DESCRIPCION,PRECIO,ACTIVA, POSICION) values(" + codart.ToString() + ",'" + txtdescrip.Text.Replace("'", "''") + "'," + spnPrecio.Text + "," + act.ToString() + "," + spnposi.Text + ");\r";
            // Answering No returns without closing, leaving the form as it was.
            if (MessageBox.Show("Esta Seguro de grabar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
              cnnfb.ExeSqlAvisando(m);
            else
              return;

            //leer ultimo codigo
            dt = cnnfb.LoadTable("Select CODIGO, IMAGEN FROM ARTICULO_OPCION ORDER BY CODIGO DESC");
            // The new row is taken to be the one with the highest CODIGO; for code 57 the name is
            // "i57.png", stored in IMAGEN even when no picture was loaded.
            nomimagen = "i" + dt.Rows[0]["CODIGO"].ToString() + ".png";
            cnnfb.ExeSqlAvisando("Update ARTICULO_OPCION SET IMAGEN='" + nomimagen + "' where CODIGO=" + dt.Rows[0]["CODIGO"].ToString());
            // FileMode.Create overwrites any file already holding that name.
            if (imgprod.Source != null) {
              PngBitmapEncoder encoder = (new PngBitmapEncoder()); encoder.Frames.Add(BitmapFrame.Create((BitmapSource)imgprod.Source));
              using (FileStream fileStream = new FileStream(ParametersClass.pathapp + @"\imgprod\" + (nomimagen), FileMode.Create)) {
                encoder.Save(fileStream);
              }
            }
            swgrab = true;
            break;
          case 2: //Modificar
            // Rows without a stored name get one from id, e.g. id 12 gives "12.png", and the next
            // step makes it "i12.png"; a stored "foto.png" likewise becomes "ifoto.png".
            if (nomimagen == string.Empty)
              nomimagen = id.ToString() + ".png";
            if (nomimagen[0] != 'i')
              nomimagen = "i" + nomimagen;
            m = "UPDATE ARTICULO_OPCION set DESCRIPCION='" + txtdescrip.Text.Replace("'", "''") + "',PRECIO=" + spnPrecio.Text + ",ACTIVA=" + act.ToString() + ",POSICION=" + spnposi.Text + ",IMAGEN='" + nomimagen + "' WHERE CODIGO =" + id.ToString() + "\r";
            if (MessageBox.Show("Esta Seguro de modificar los Datos?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
              cnnfb.ExeSqlAvisando(m);
            else
              return;
            // The old file is removed first, so with no picture shown the row keeps its IMAGEN
            // name but no file remains.
            if (File.Exists(ParametersClass.pathapp + @"\imgprod\" + nomimagen))
              File.Delete(ParametersClass.pathapp + @"\imgprod\" + nomimagen);

            if (imgprod.Source != null) {
              PngBitmapEncoder encoder2 = (new PngBitmapEncoder()); encoder2.Frames.Add(BitmapFrame.Create((BitmapSource)imgprod.Source));
              using (FileStream fileStream = new FileStream(ParametersClass.pathapp + @"\imgprod\" + (nomimagen), FileMode.Create, FileAccess.Write)) {
                encoder2.Save(fileStream);
              }
            }
            swgrab = true;
            break;
        }

      } catch (Exception er) {
        // Errors are only reported; execution falls through to closing, with swgrab still false if
        // the failure came before it was set.
        MessageBox.Show("Error :" + er.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
      }
      btnCancel_Click(sender, e);
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e) {
      Close();
    }

    private void mostrar() {
      // The join builds a "code - description" label of the parent article; if no row matches,
      // Rows[0] throws inside the try and the message is shown.
      DataTable dt = cnnfb.LoadTable("Select o.*, (a.CODIGO || ' - ' || a.DESCRIPCION) ARTICULO from  ARTICULO_OPCION o Inner join ARTICULOS a on a.CODIGO=o.CODIGO_ART " +
       " WHERE o.codigo=" + id.ToString());
      try {
        txtcodigo.Text = dt.Rows[0]["CODIGO"].ToString();
        txtdescrip.Text = dt.Rows[0]["DESCRIPCION"].ToString();
        spnPrecio.Text = dt.Rows[0]["PRECIO"].ToString();
        spnposi.Text = dt.Rows[0]["POSICION"].ToString();
        chkactivo.IsChecked = dt.Rows[0]["ACTIVA"].ToString() == "1";
        lbldescrip.Text = dt.Rows[0]["ARTICULO"].ToString();

        nomimagen = dt.Rows[0]["IMAGEN"].ToString();
        // Cleared first so a missing file leaves the image empty rather than showing a previous
        // picture.
        imgprod.Source = null;
        string img = ParametersClass.pathapp + @"\imgprod\" + nomimagen;
        if (File.Exists(img)) {
          BitmapImage image = new BitmapImage();
          image.BeginInit();
          image.UriSource = new Uri(img);
          // OnLoad reads the whole file at EndInit and releases it, which lets btnok_Click delete
          // or overwrite that same file.
          image.CacheOption = BitmapCacheOption.OnLoad;
          image.EndInit();
          imgprod.Source = image;
        }
      } catch (Exception er) {
        MessageBox.Show("Error :" + er.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Stop);
      }
    }

    /// <summary>
    /// The chosen file is not copied; its pixels stay in the control until btnok_Click encodes them
    /// as PNG, so JPG choices are saved as PNG.
    /// </summary>
    private void btncargar_Click(object sender, RoutedEventArgs e) {
      Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.Multiselect = false;
      dlg.Filter = "Png (*.png)|*.png|Jpg (*.jpg)|*.jpg|Jpeg (*.jpeg)|*.jpeg";
      dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      if (dlg.ShowDialog() == true) {
        string img = dlg.FileName;
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(img);

        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        imgprod.Source = image;
      }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      switch (op) {
        case 1:
          lblestado.Text = "NUEVA - SUBOPCION"; break;
        case 2:
          lblestado.Text = "EDITAR/VER - SUBOPCION";
          mostrar(); break;
      }
    }
  }
}
