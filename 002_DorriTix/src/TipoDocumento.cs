/*
 * Declares two named values, Venta (0) and PagoParcial (1); Venta is the default.
 */
namespace DorriTix
{
    public enum TipoDocumento
    {
        Venta,
        PagoParcial
    }
}
