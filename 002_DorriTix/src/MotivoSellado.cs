/*
 * Declares eleven named values numbered 0 to 10; NoIntentado, the first, is what an unset field of
 * this type holds.
 */
namespace DorriTix
{
    public enum MotivoSellado
    {
        NoIntentado,
        Sellado,
        NoActivo,
        AnteriorAlArranque,
        SinNumeroDeDocumento,
        SinSerie,
        SinDesglose,
        RepartoAMedias,
        NoRegistrado,
        ModuloMudo,
        NuncaEstuvoSellada
    }
}
