/*
 * Lets an administrator set which permissions each role has. Loading the page fills the role list
 * and selects the first role, and every selection reloads the permission catalog with checkboxes
 * marked from that role's rows in ROL_PERMISOS. Role 3 is always shown with every box marked,
 * locked and not savable. rolActual and items are shared state: CargarPermisos rebuilds them, and
 * btnguardar_Click rewrites the role's rows from them, so a role must be selected before saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorriTix
{
    /// <summary>
    /// Permisos por rol. El administrador reparte lo que cada rol puede hacer y
    /// lo que no. El rol administrador se muestra con todo marcado y bloqueado:
    /// recortarlo dejaría a nadie capaz de volver a repartir.
    /// </summary>
    public partial class PConfigPermisos : Page
    {
        private readonly SQLClassFB cnnfb = new SQLClassFB();

        private List<ItemPermiso> items = new List<ItemPermiso>();
        private int rolActual;

        public PConfigPermisos()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var tbl = cnnfb.LoadTable(@"SELECT ROL_ID, NOMBRE FROM ROLES ORDER BY ROL_ID");
                if (tbl == null || tbl.Rows.Count == 0)
                {
                    lblaviso.Text = "No hay roles definidos todavía.";
                    return;
                }

                lstRoles.ItemsSource = tbl.DefaultView;
                // Setting the index raises lstRoles_SelectionChanged, which loads the first role's
                // permissions.
                lstRoles.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso(ex.Message, @"No se pudieron cargar los roles",
                                          TipoMensaje.Error, Window.GetWindow(this), "Entendido", false);
            }
        }

        private void lstRoles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rol = lstRoles.SelectedItem as DataRowView;
            if (rol == null) return;

            // rolActual must be set before CargarPermisos, because both queries there and the
            // admin check read it.
            rolActual = Convert.ToInt32(rol["ROL_ID"]);
            lblrol.Text = "PERMISOS DE " + rol["NOMBRE"].ToString().Trim().ToUpper();
            CargarPermisos();
        }

        private void CargarPermisos()
        {
            try
            {
                var catalogo = cnnfb.LoadTable(@"SELECT CODIGO, SECCION, DESCRIPCION FROM PERMISOS ORDER BY ORDEN");
                var marcados = cnnfb.LoadTable("SELECT CODIGO FROM ROL_PERMISOS WHERE ROL_ID=" + rolActual);

                if (catalogo == null) return;

                // Lo que este rol tiene concedido en la base de datos.
                var tiene = new HashSet<string>();
                // Codes are trimmed and uppercased here and compared with codigo.ToUpper() below,
                // so a stored "caja_x " still marks catalog code "CAJA_X".
                if (marcados != null)
                    foreach (DataRow r in marcados.Rows)
                        tiene.Add(r["CODIGO"].ToString().Trim().ToUpper());

                // El administrador, en vez de fiarse de lo que haya en la
                // tabla, se define aquí que lo tiene todo.
                bool esAdmin = rolActual == 3;

                // A fresh list each load, bound to the checkboxes through the view, so toggles
                // land in these objects' Marcado and saving writes only the role on screen.
                items = new List<ItemPermiso>();
                foreach (DataRow r in catalogo.Rows)
                {
                    string codigo = r["CODIGO"].ToString().Trim();
                    items.Add(new ItemPermiso
                    {
                        Codigo = codigo,
                        Seccion = r["SECCION"].ToString().Trim(),
                        Descripcion = r["DESCRIPCION"].ToString().Trim(),
                        Marcado = esAdmin || tiene.Contains(codigo.ToUpper()),
                        Editable = !esAdmin
                    });
                }

                // Las casillas se agrupan por sección.
                var vista = new ListCollectionView(items);
                // The string must match the ItemPermiso property name for grouping to work.
                vista.GroupDescriptions.Add(new PropertyGroupDescription("Seccion"));
                pnlPermisos.ItemsSource = vista;

                lblaviso.Text = esAdmin
                    ? "El rol Administrador tiene todos los permisos y no se puede recortar: " +
                      "si no, nadie podría volver a repartirlos."
                    : "";
                // Disabling the button is backed up by the rolActual == 3 check in
                // btnguardar_Click.
                btnguardar.IsEnabled = !esAdmin;
            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso(ex.Message, @"No se pudieron cargar los permisos",
                                          TipoMensaje.Error, Window.GetWindow(this), "Entendido", false);
            }
        }

        /// <summary>
        /// Undo rereads the database and replaces items, discarding any unsaved toggles.
        /// </summary>
        private void btndeshacer_Click(object sender, RoutedEventArgs e)
        {
            CargarPermisos();
        }

        private void btnguardar_Click(object sender, RoutedEventArgs e)
        {
            // Role 3 is never written, even if the click arrives with the button enabled.
            if (rolActual == 3) return;

            try
            {
                // Se vuelven a escribir todos de una vez: así desmarcar queda
                // guardado igual que marcar.
                string sql = "DELETE FROM ROL_PERMISOS WHERE ROL_ID=" + rolActual + "; \r";

                // Only marked items add an INSERT. If none are marked, the script is just the
                // DELETE and the role is left with no permissions. For role 5 with codes A and B
                // marked, the script is the DELETE followed by two INSERT lines. Single quotes in
                // a code are doubled.
                foreach (ItemPermiso item in items)
                    if (item.Marcado)
                        sql += "INSERT INTO ROL_PERMISOS (ROL_ID, CODIGO) VALUES (" +
                               rolActual + ",'" + (item.Codigo ?? "").Replace("'", "''") + "'); \r";

                // The DELETE runs ahead of the INSERTs in the same script. If the order were
                // reversed, the deletion would wipe the fresh rows.
                cnnfb.ExeSqltran(sql);

                // Si se ha cambiado el rol del usuario que está dentro, se le
                // aplica ya: no tiene por qué esperar a salir y entrar.
                if (rolActual == ParametersClass.RolId)
                    cnnfb.CargarRolUsuario(ParametersClass.UserID);

                WdialogmessageNuevo.Aviso(
                    "Permisos guardados. Los usuarios de ese rol los tendrán al volver a entrar.",
                    "Guardado", TipoMensaje.Exito, Window.GetWindow(this), "Entendido", false);
            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso(ex.Message, @"No se pudieron guardar los permisos",
                                          TipoMensaje.Error, Window.GetWindow(this), "Entendido", false);
            }
        }

        /// <summary>
        /// One catalog permission for the bound checkbox list. Only Marcado raises PropertyChanged,
        /// because it is the one value that changes after the item is built.
        /// </summary>
        public class ItemPermiso : INotifyPropertyChanged
        {
            private bool _marcado;

            public string Codigo { get; set; }
            public string Seccion { get; set; }
            public string Descripcion { get; set; }
            public bool Editable { get; set; }

            public bool Marcado { get { return _marcado; } set { _marcado = value; Avisar("Marcado"); } }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Avisar(string p) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(p)); }
        }
    }
}
