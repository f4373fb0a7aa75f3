using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace DorriTix
{
    /// <summary>
    /// Construye el registro Verifactu de una venta a partir de sus lineas.
    /// No toca BD ni imprime: recibe un DataTable y devuelve el registro.
    /// </summary>
    public static class VerifactuVenta
    {
        public const string DescripcionPorDefecto = "Consumicion en local";

        public static VerifactuRegistro Construir(DataTable lineas,
            decimal? totalCobrado, string serie, string numero,
            DateTime fecha, string razonEmisor,
            string descripcion = DescripcionPorDefecto,
            string colImporte = "SUB_TOTAL", string colTipo = "TIPOIVA",
            decimal descuentoImporte = 0m)
        {
            // Suma de los importes por tipo de IVA, en el orden de aparicion.
            var porTipo = new Dictionary<decimal, decimal>();
            // A null table leaves no groups, and the desglose is calculated from an empty list.
            if (lineas != null)
            {
                foreach (DataRow fila in lineas.Rows)
                {
                    // Rows without an importe are skipped. A missing tipo counts as 0 %.
                    if (fila[colImporte] == DBNull.Value) continue;
                    decimal importe = Convert.ToDecimal(fila[colImporte], CultureInfo.InvariantCulture);
                    decimal tipo = fila[colTipo] == DBNull.Value ? 0m : Convert.ToDecimal(fila[colTipo], CultureInfo.InvariantCulture);
                    if (!porTipo.ContainsKey(tipo)) porTipo[tipo] = 0m;
                    porTipo[tipo] += importe;
                }
            }

            // Subtotal de las lineas, antes del descuento.
            decimal subtotalVentas = 0m;
            foreach (var kv in porTipo) subtotalVentas += kv.Value;

            // Si el subtotal menos el descuento cuadra con lo cobrado (un centimo de
            // tolerancia por cada tipo de IVA), el desglose se reparte contra el cobro.
            // Si no cuadra, cada tipo se redondea por su cuenta.
            bool facturaDeVerdad = false;
            // Prorating needs a positive discount, a known total and a non-zero subtotal; the last
            // also guards the division below.
            if (descuentoImporte > 0m && totalCobrado.HasValue && subtotalVentas != 0m)
            {
                decimal base_ = Math.Round(subtotalVentas - descuentoImporte, 2, MidpointRounding.AwayFromZero);
                // One cent per tipo: with 3 tipos up to 0.03 of difference is accepted.
                decimal tolerancia = 0.01m * porTipo.Count;
                facturaDeVerdad = Math.Abs(base_ - totalCobrado.Value) <= tolerancia;
            }

            // Grupos por tipo, prorrateando el cobrado si hay descuento de por medio.
            var grupos = new List<DesgloseIva.LineaVenta>();
            foreach (var kv in porTipo)
            {
                // Example: 60 at 21 % and 40 at 10 % with a 10 discount and 90 charged give 90 ×
                // 60 / 100 = 54 and 90 × 40 / 100 = 36.
                decimal importeLinea = facturaDeVerdad
                    ? Math.Round(totalCobrado.Value * kv.Value / subtotalVentas, 2, MidpointRounding.AwayFromZero)
                    : Math.Round(kv.Value, 2, MidpointRounding.AwayFromZero);
                grupos.Add(new DesgloseIva.LineaVenta { Tipo = kv.Key, Importe = importeLinea });
            }

            if (facturaDeVerdad)
            {
                // Lo que queda para cuadrar con el cobrado se anyade al grupo de
                // mayor importe.
                decimal suma = 0m;
                foreach (var g in grupos) suma += g.Importe;
                // Rounding each group can leave a few cents over or short. Example: 10.00 over
                // three equal groups gives 3.33 each, and the 0.01 left goes to the first.
                decimal residuo = totalCobrado.Value - suma;
                if (residuo != 0m)
                {
                    // Never empty here, since a non-zero subtotal means at least one tipo. On a
                    // tie the first group keeps the residuo.
                    DesgloseIva.LineaVenta mayor = grupos[0];
                    foreach (var g in grupos) if (Math.Abs(g.Importe) > Math.Abs(mayor.Importe)) mayor = g;
                    mayor.Importe += residuo;
                }
            }

            DesgloseIva.Resultado desglose = DesgloseIva.Calcular(SinTramosVacios(grupos));
            // ImporteTotal is the charged total as given, possibly null. Without prorating, the
            // desglose is rounded per tipo and not forced to match it.
            return new VerifactuRegistro
            {
                Serie = serie,
                Numero = numero,
                Fecha = fecha,
                TipoFactura = "F2",            // simplificada
                NombreRazonEmisor = razonEmisor,
                Descripcion = string.IsNullOrEmpty(descripcion) ? DescripcionPorDefecto : descripcion,
                Desglose = desglose,
                ImporteTotal = totalCobrado
            };
        }

        // Un grupo a cero sobra. Si todos son ceros se deja el primero.
        private static List<DesgloseIva.LineaVenta> SinTramosVacios(List<DesgloseIva.LineaVenta> grupos)
        {
            var utiles = new List<DesgloseIva.LineaVenta>();
            foreach (var g in grupos) if (g.Importe != 0m) utiles.Add(g);
            if (utiles.Count > 0) return utiles;
            // An empty list stays empty.
            return grupos.Count > 0 ? new List<DesgloseIva.LineaVenta> { grupos[0] } : grupos;
        }
    }
}
