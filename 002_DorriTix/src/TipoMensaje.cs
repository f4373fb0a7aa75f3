/*
 * Declares five named values, Info (0) through Pregunta (4), in declaration order.
 */
namespace DorriTix
{
    public enum TipoMensaje
    {
        Info,
        Exito,
        Advertencia,
        Error,
        Pregunta
    }
}
