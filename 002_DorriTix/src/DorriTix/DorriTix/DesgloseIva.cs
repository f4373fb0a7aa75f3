using System;
using System.Collections.Generic;

namespace DorriTix
{
    //================================================================
    // Desglose de IVA de un apunte del registro de facturacion.
    //
    // El apunte lleva la cuota desglosada por tipo impositivo: es el
    // bloque desglose del JSON que recibe la consola.
    //
    // Sale del importe y el tipo de cada LINEA, no del total: asi el
    // desglose es sumable contra lo cobrado de verdad, linea a linea,
    // y no salen dos centimos perdidos por redondear. Utilidad pura y
    // estatica: no abre la base de datos ni la consola.
    //================================================================
    public static class DesgloseIva
    {
        //--    el registro admite como mucho 12 detalles dentro de un desglose
        public const int MaximoDetalles = 12;

        /// <summary>Una linea de venta ya con su importe redondeado y su tipo resuelto.</summary>
        public sealed class LineaVenta
        {
            public decimal Importe;
            public decimal Tipo;
        }

        public sealed class Detalle
        {
            public decimal TipoImpositivo;
            public decimal BaseImponible;
            public decimal CuotaRepercutida;
        }

        public sealed class Resultado
        {
            public List<Detalle> Detalles = new List<Detalle>();
            public decimal CuotaTotal;
            public decimal ImporteTotal;
        }

        /// <summary>
        /// Reparte cada linea entre su tipo y deja la cuota sumada.
        /// Lanza ArgumentException si una linea no es un numero exacto de centimos: si entrara con medio centimo se sellaria una base que no es lo cobrado.
        /// Lanza InvalidOperationException si hay mas de 12 tipos distintos.
        /// </summary>
        public static Resultado Calcular(IEnumerable<LineaVenta> lineas)
        {
            var r = new Resultado();
            // A null list gives an empty result with both totals at zero.
            if (lineas == null) return r;

            var porTipo = new Dictionary<decimal, decimal>();
            foreach (LineaVenta linea in lineas)
            {
                // Math.Round is used here only as a test. 1.23 passes, while 1.235 differs from
                // its rounded value and throws.
                if (linea.Importe != Math.Round(linea.Importe, 2))
                {
                    throw new ArgumentException(
                        "El importe " + linea.Importe.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " no es un numero exacto de centimos. Redondee el importe de la linea antes de pedir el"
                        + " desglose: el desglose tiene que sumar exactamente lo cobrado.");
                }
                // Lines with the same Tipo are summed before any division, so each rate is rounded
                // once, not once per line.
                if (!porTipo.ContainsKey(linea.Tipo)) porTipo[linea.Tipo] = 0m;
                porTipo[linea.Tipo] += linea.Importe;
            }

            // The limit is checked after grouping. Many lines spread over a few rates pass.
            if (porTipo.Count > MaximoDetalles)
            {
                throw new InvalidOperationException(
                    "El desglose sale con " + porTipo.Count + " tipos de IVA distintos y el registro de facturacion"
                    + " no admite mas de " + MaximoDetalles + ". Revise TIPOIVA en las lineas de la venta"
                    + " antes de sellar.");
            }

            //--    el tipo mas alto primero
            var tipos = new List<decimal>(porTipo.Keys);
            // Ascending sort followed by Reverse gives descending order: 21, 10, 4.
            tipos.Sort();
            tipos.Reverse();

            foreach (decimal tipo in tipos)
            {
                decimal importe = porTipo[tipo];
                // Example: 11.00 at 10 gives 11.00 / 1.10 = 10.00 base and 1.00 cuota. 10.00 at 21
                // gives 8.2644..., rounded to 8.26, so the cuota is 1.74.
                decimal baseImponible = Math.Round(
                    importe / (1m + tipo / 100m), 2, MidpointRounding.AwayFromZero);
                decimal cuota = importe - baseImponible; //--    no re-multiplicar: la cuota se saca del importe
                r.Detalles.Add(new Detalle { TipoImpositivo = tipo, BaseImponible = baseImponible, CuotaRepercutida = cuota });
                r.CuotaTotal += cuota;
                // Because cuota is importe minus base, each detail adds back exactly its importe.
                // ImporteTotal therefore equals the sum of the line amounts.
                r.ImporteTotal += baseImponible + cuota;
            }

            return r;
        }
    }
}
