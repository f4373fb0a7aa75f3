using System;
using System.Windows;
using System.Windows.Input;

namespace DorriTix
{
    /// <summary>
    /// Pone el cursor en espera en todo el TPV mientras dura una operacion y lo devuelve a su sitio al acabar.
    /// </summary>
    public sealed class CursorOcupado : IDisposable
    {
        private readonly Cursor _anterior;
        private bool _restaurado;

        public CursorOcupado()
        {
            // The previous override is kept, so a nested use puts back the outer cursor instead of
            // clearing it.
            _anterior = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            // Only the first Dispose restores. A second call cannot overwrite a cursor set after
            // it.
            if (_restaurado) return;

            _restaurado = true;
            Mouse.OverrideCursor = _anterior;
        }

        /// <summary>
        /// Devuelve el cursor normal mientras corre <paramref name="accion"/> (por ejemplo un dialogo), para que no parezca que la operacion esta atascada.
        /// Al salir se vuelve a poner el cursor que habia.
        /// </summary>
        public static void SinEspera(Action accion)
        {
            Cursor anterior = Mouse.OverrideCursor;
            // Setting null removes the override, so the normal cursor shows while accion runs.
            Mouse.OverrideCursor = null;
            try
            {
                accion.Invoke();
            }
            finally
            {
                // This runs even if accion throws.
                Mouse.OverrideCursor = anterior;
            }
        }
    }
}
