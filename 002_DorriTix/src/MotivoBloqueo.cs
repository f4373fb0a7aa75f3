/*
 * Declares four named values, Ninguno (0) through SinLicencia (3); Ninguno is the default.
 */
namespace DorriTix
{
    public enum MotivoBloqueo
    {
        Ninguno,
        DemoCaducada,
        FullCaducada,
        SinLicencia
    }
}
