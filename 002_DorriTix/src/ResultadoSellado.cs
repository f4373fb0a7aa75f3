namespace DorriTix
{
    /// <summary>
    /// Lo que la caja puede hacer con una venta respecto a Verifactu.
    /// </summary>
    public sealed class ResultadoSellado
    {
        /// <summary>¿Se puede imprimir el ticket?</summary>
        public bool SePuedeImprimir { get; set; }

        /// <summary>¿Quedo registrada la venta en el modulo?</summary>
        public bool Registrado { get; set; }

        public MotivoSellado Motivo { get; set; }
        public string Descripcion { get; set; }

        /// <summary>
        /// El ticket sale, pero la factura queda sin registrar en Verifactu.
        /// </summary>
        public bool ImpresoSinRegistrar
        {
            get
            {
                // Only these five motives count as printed without registering. Any other motive
                // gives false, whatever SePuedeImprimir says.
                return Motivo == MotivoSellado.SinNumeroDeDocumento
                    || Motivo == MotivoSellado.SinSerie
                    || Motivo == MotivoSellado.SinDesglose
                    || Motivo == MotivoSellado.RepartoAMedias
                    || Motivo == MotivoSellado.ModuloMudo;
            }
        }
    }
}
