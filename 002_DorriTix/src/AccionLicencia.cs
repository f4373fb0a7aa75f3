/*
 * Declares four named values, Cerrar, Renovar, Demo and Continuar, numbered 0 to 3.
 */
namespace DorriTix
{
    public enum AccionLicencia
    {
        Cerrar,
        Renovar,
        Demo,
        Continuar
    }
}
