/*
 * Declares nine named values, from Valida (0) to Ilegible (8), in declaration order.
 */
namespace DorriTix
{
    public enum EstadoLicencia
    {
        Valida,
        EnGracia,
        Caducada,
        AunNoVigente,
        MacDistinta,
        EmpresaDistinta,
        AppDistinta,
        VersionDistinta,
        Ilegible
    }
}
