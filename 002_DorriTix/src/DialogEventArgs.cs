using System;

namespace DorriTix
{
    /// <summary>
    /// Argumentos de <see cref="DialogEventHandler"/>: el texto que devuelve el diálogo
    /// (p. ej. "codigo,nombre" del empleado elegido).
    /// </summary>
    public class DialogEventArgs : EventArgs
    {
        public string Text { get; set; }
    }
}
