using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;


namespace DorriTix
{
    /// <summary>
    /// Sustituto del MessageBox de Windows en la terminal táctil.
    ///
    /// Diálogo propio en WPF con el estilo de la app: calmado, en castellano y con
    /// los botones grandes para trabajar con un dedo. Se usa igual que el MessageBox, con los mismos
    /// métodos compartidos (WdialogmessageNuevo.Aviso / Avisar / Confirmar) y el mismo criterio en los
    /// distintos tipos de mensaje:
    ///
    ///   Aviso(texto)                  un aviso informativo; espera a que se acepte.
    ///   Avisar(texto [, owner]        un aviso que exige una respuesta: advertencia por defecto.
    ///           , tipo, textoBoton)
    ///   Confirmar(texto [, owner]     una pregunta con dos salidas: devuelve true si se confirma.
    ///             , tipo, si, no)
    ///
    /// Quien llama puede pasar el dueño (parámetro owner) para que salga centrado sobre esa
    /// ventana; si no se indica, sale sobre la actual. Al abrirse se escoge solo la paleta y
    /// los textos según el tipo indicado.
    /// </summary>
    public partial class WdialogmessageNuevo : Window
    {
        /// <summary>
        /// This stays None unless a button or Escape sets it. Closing the window any other way
        /// leaves it None, and Confirmar then returns false.
        /// </summary>
        public MessageBoxResult resDialog = MessageBoxResult.None;
        /// <summary>
        /// Path markup with coordinates between 3 and 21, parsed with Geometry.Parse in
        /// AplicarTipo. It must remain valid path syntax or Parse throws.
        /// </summary>
        private static readonly string _icoInfo = "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M12,7.6 L12,7.8 M12,11 L12,16.4";
        private static readonly string _icoExito = "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M7.8,12 L10.8,15 L16.2,9";
        private static readonly string _icoAdver = "M12,3.8 L21,19.2 A0.6,0.6 0 0 1 20.5,20 L3.5,20 A0.6,0.6 0 0 1 3,19.2 Z M12,9.5 L12,14 M12,16.6 L12,16.8";
        private static readonly string _icoError = "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M9,9 L15,15 M15,9 L9,15";
        private static readonly string _icoPreg = "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M9.3,9.2 A2.7,2.7 0 1 1 12.4,11.7 L12,13.8 M12,16.6 L12,16.8";

        public WdialogmessageNuevo()
        {
            InitializeComponent();
            // Applied so a dialog shown without Preparar still has an icon and texts.
            AplicarTipo(TipoMensaje.Info);             // por defecto: mensaje informativo
            this.PreviewKeyDown += WdialogmessageNuevo_PreviewKeyDown;
        }

        public void AplicarTipo(TipoMensaje tipo)
        {
            string fondo, color, eyebrow, titulo, icono;
            switch (tipo)
            {
                case TipoMensaje.Exito: fondo = "#E3F1E8"; color = "#1E7D50"; eyebrow = "HECHO"; titulo = "Listo"; icono = _icoExito; break;
                case TipoMensaje.Advertencia: fondo = "#F8EFDC"; color = "#9C6A17"; eyebrow = "ATENCIÓN"; titulo = "Atención"; icono = _icoAdver; break;
                case TipoMensaje.Error: fondo = "#F8E6E2"; color = "#B23A2E"; eyebrow = "ERROR"; titulo = "Error"; icono = _icoError; break;
                case TipoMensaje.Pregunta: fondo = "#EAF1F3"; color = "#155A70"; eyebrow = "CONFIRMACIÓN"; titulo = "Confirmación"; icono = _icoPreg; break;
                // Info and any other value fall here.
                default: fondo = "#E9F1F3"; color = "#127081"; eyebrow = "INFORMACIÓN"; titulo = "Aviso"; icono = _icoInfo; break;
            }
            iconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fondo));
            iconPath.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            iconPath.Data = System.Windows.Media.Geometry.Parse(icono);
            lbleyebrow.Text = eyebrow;
            lbltitle.Text = titulo;
        }

        // Botón principal: "Sí" en una pregunta, "Entendido" / "Aceptar" el resto de casos.
        private void btnyes_Click(object sender, RoutedEventArgs e)
        {
            resDialog = MessageBoxResult.Yes;
            Close();
        }

        // Botón secundario: "No" en una pregunta, oculto en los avisos de una sola respuesta.
        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            resDialog = MessageBoxResult.No;
            Close();
        }

        // Escape equivale a "No" o a "Entendido" según el diálogo en curso.
        private void WdialogmessageNuevo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (btncancel.Visibility == Visibility.Visible) btncancel_Click(sender, e);
                else btnyes_Click(sender, e);
                // Marked handled so Escape does not reach other handlers after the dialog has
                // closed.
                e.Handled = true;
            }
        }

        private void Cabecera_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        // Ventana desde la que se lanza el diálogo, o la ventana activa si no se indica ninguna.
        private static Window ResolverOwner(Window owner)
        {
            if (owner != null) return owner;
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null) return null;

                // Without an active window, MainWindow is used. That may be null, in which case
                // the dialog gets no owner.
                return app.Windows.Cast<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
            }
            catch { return null; }
        }

        // Pinta la ventana con el tipo, el mensaje y la ventana dueña pedidos.
        private void Preparar(string mensaje, string titulo, TipoMensaje tipo, Window owner)
        {
            // AplicarTipo writes the default title, so it must run before the custom title is
            // applied.
            AplicarTipo(tipo);
            lblmessage.Text = mensaje ?? "";
            if (!string.IsNullOrEmpty(titulo)) lbltitle.Text = titulo;

            Window duenyo = ResolverOwner(owner);
            // A window cannot be its own owner, and WPF throws when Owner is set to a window that
            // has not been shown. The catch covers that case.
            if (duenyo != null && duenyo != this)
            {
                try
                {
                    Owner = duenyo;                                       // para que sea modal respecto a ella
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;  // se centra sobre ella
                }
                catch { /* si el dueño no es asignable, se queda donde esté */ }
            }
        }

        // Ejecuta el código en el hilo de la interfaz y devuelve su resultado
        // (para poder abrir el diálogo desde otros hilos).
        private static T EnUI<T>(Func<T> f)
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            // Invoke blocks the calling thread until the dialog closes. Without an Application, f
            // runs directly on the calling thread.
            if (disp != null && !disp.CheckAccess())
                return disp.Invoke(f);
            return f();
        }

        // Pone la ventana por encima de las demás apps, centrada en la pantalla, y la activa
        // al cargarse.
        private void TraerAlFrente()
        {
            Topmost = true;
            // This is called after Preparar, so CenterScreen replaces the CenterOwner set there,
            // even when an owner was given.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Activation waits for Loaded because the window is not on screen yet. Failures are
            // ignored.
            Loaded += (s, e) => { try { Activate(); } catch { } };
        }

        /// <summary>
        /// Aviso sin botón Sí/No: solo se acepta.
        /// Con alFrente sale encima de las demás apps, centrado en la pantalla. Pasando una
        /// ventana dueño, sale centrado sobre ella.
        /// </summary>
        public static void Aviso(string mensaje, string titulo = null, TipoMensaje tipo = TipoMensaje.Info,
                                 Window owner = null, string textoBoton = "Entendido", bool alFrente = false)
        {
            EnUI(() =>
            {
                var v = new WdialogmessageNuevo();
                v.Preparar(mensaje, titulo, tipo, owner);
                if (alFrente) v.TraerAlFrente();         // por si queda detrás de otra aplicación
                v.btncancel.Visibility = Visibility.Collapsed;   // solo "Entendido"
                v.lblok.Text = textoBoton;
                v.ShowDialog();
                // The return value exists only because EnUI needs a result.
                return true;
            });
        }

        /// <summary>
        /// Misma UI que <see cref="Aviso"/> pero NO bloqueante: se muestra y devuelve la
        /// instancia para que el llamador la cierre por código cuando ya no proceda (p. ej.
        /// el aviso de "documento en firma" del VeriFactu). Modality None a propósito.
        /// </summary>
        public static WdialogmessageNuevo AvisoNoModal(string mensaje, string titulo = null, TipoMensaje tipo = TipoMensaje.Info,
                                                       string textoBoton = "Entendido")
        {
            return EnUI(() =>
            {
                var v = new WdialogmessageNuevo();
                // Passing null still lets ResolverOwner attach the active window as owner.
                v.Preparar(mensaje, titulo, tipo, null);
                v.btncancel.Visibility = Visibility.Collapsed;
                v.lblok.Text = textoBoton;
                v.TraerAlFrente();
                // Show does not block. The caller must close the returned instance, on the UI
                // thread.
                v.Show();
                return v;
            });
        }

        // Alias del aviso de una sola respuesta con el criterio de tipo "advertencia".
        public static void Avisar(string mensaje, string titulo = null, Window owner = null,
                                  TipoMensaje tipo = TipoMensaje.Advertencia, string textoBoton = "Entendido")
        {
            EnUI(() =>
            {
                var v = new WdialogmessageNuevo();
                v.Preparar(mensaje, titulo, tipo, owner);
                v.btncancel.Visibility = Visibility.Collapsed;
                v.lblok.Text = textoBoton;
                v.ShowDialog();
                return true;
            });
        }

        // Confirmación con Sí y No; devuelve true si se elige Sí.
        public static bool Confirmar(string mensaje, string titulo = null, Window owner = null,
                                     TipoMensaje tipo = TipoMensaje.Pregunta,
                                     string textoSi = "Sí", string textoNo = "No", bool alFrente = false)
        {
            return EnUI(() =>
            {
                var v = new WdialogmessageNuevo();
                v.Preparar(mensaje, titulo, tipo, owner);
                if (alFrente) v.TraerAlFrente();
                // Set explicitly because the Escape handler treats a visible cancel button as
                // meaning "No".
                v.btncancel.Visibility = Visibility.Visible;
                v.lblok.Text = textoSi;
                v.lblcancel.Text = textoNo;
                v.ShowDialog();
                // Only Yes counts as confirmation. "No", Escape and closing the window all return
                // false.
                return v.resDialog == MessageBoxResult.Yes;
            });
        }
    }
}
