using System;
using System.Data;

namespace DorriTix
{
    /// <summary>
    /// Aritmética del arqueo de caja del cierre de turno. No sabe nada de pantallas ni
    /// de SQL.
    /// </summary>
    public static class ArqueoCaja
    {
        /// <summary>Fondo de apertura: suma de cantidad × importe de cada fila del
        /// desglose. Las filas con algún valor nulo no cuentan.</summary>
        public static decimal FondoApertura(DataTable desglose, string colCantidad = "Cant", string colImporte = "Monto")
        {
            // A null table gives a fund of 0 instead of throwing, so a shift with no breakdown
            // opens at zero.
            if (desglose == null) return 0;
            decimal total = 0;
            foreach (DataRow f in desglose.Rows)
            {
                // A row with either value null is skipped entirely. A column name that is not in
                // the table throws from IsNull.
                if (f.IsNull(colCantidad) || f.IsNull(colImporte)) continue;
                // Example: rows 3 × 20 and 5 × 0,50 give 62,50. Convert.ToDecimal accepts whatever
                // numeric type the columns hold.
                total += Convert.ToDecimal(f[colCantidad]) * Convert.ToDecimal(f[colImporte]);
            }
            return total;
        }

        /// <summary>Lo que tiene que haber en el cajón.
        /// `MONTO_REAL = TOTAL_VENTAS + MONTO_INICIAL − RETIROS + INGRESOS` </summary>
        public static decimal Esperado(decimal efectivo, decimal fondoInicial, decimal ingresos, decimal retiros)
        {
            // Example: sales 100 + fund 50 − withdrawals 30 + deposits 10 = 130.
            return efectivo + fondoInicial - retiros + ingresos;
        }

        /// <summary>Lo que se acaba de contar menos lo que se espera.</summary>
        public static decimal Diferencia(decimal contado, decimal esperado)
        {
            // Positive means a surplus and negative a shortfall. Counted 125 against 130 expected
            // gives −5.
            return contado - esperado;
        }

        /// <summary>¿La diferencia supera la tolerancia? Estrictamente mayor: una
        /// diferencia exactamente igual a la tolerancia no avisa. Una tolerancia no
        /// positiva no avisa nunca. </summary>
        public static bool SuperaTolerancia(decimal diferencia, decimal tolerancia)
        {
            // Abs makes a surplus and a shortfall of the same size behave the same. With a
            // tolerance of 5, −5,01 warns and −5 does not.
            return tolerancia > 0 && Math.Abs(diferencia) > tolerancia;
        }

        /// <summary>Lo que se deja en caja al cerrar.
        /// `INITIAL_AMOUNT = MONTO_REAL - RETIRO de cierre` </summary>
        public static decimal FondoCierre(decimal contado, decimal retiradaCierre)
        {
            decimal q = contado - retiradaCierre;
            // Example: counted 80 and withdrawal 100 leave 0, not −20. After that clamp,
            // Contado(0, 100) gives 100, not the 80 that was counted.
            return q < 0 ? 0 : q; // "se pone a cero y no se deja nada"
        }

        /// <summary>Al revés: qué se cuenta si de lo que se deja se arranca esto.
        /// `MONTO_REAL = INITIAL_AMOUNT + MONTO_RETIRO_CIERRE` </summary>
        public static decimal Contado(decimal fondoCierre, decimal retiradaCierre)
        {
            return fondoCierre + retiradaCierre;
        }

        /// <summary>Despeje del arriba. `MONTO_INICIAL = MONTO_REAL − TOTAL_VENTAS
        /// + RETIROS − INGRESOS` (mismas partes, otro puesto). </summary>
        public static decimal FondoInicial(decimal esperado, decimal efectivo, decimal ingresos, decimal retiros)
        {
            // Inverse of Esperado. With the numbers above: 130 − 100 + 30 − 10 = 50.
            return esperado - efectivo + retiros - ingresos;
        }

        /// <summary>Los tres números que se recalculan de un turno cerrado.</summary>
        public struct RecalculoTurno
        {
            public decimal MontoReal;
            public decimal Diferencia;
            public decimal Fondo;
        }

        /// <summary>
        /// Recalcula un turno cerrado a partir de los datos que guarda: el importe
        /// esperado, la diferencia con lo contado y el fondo que queda en caja.
        /// </summary>
        public static RecalculoTurno RecalcularHistorico(
            decimal efectivo, decimal fondoInicial, decimal ingresos, decimal retiros,
            decimal fondoAlmacenadoPreArreglo, decimal montoRetiroCierre)
        {
            decimal esperado = Esperado(efectivo, fondoInicial, ingresos, retiros);
            decimal contado = fondoAlmacenadoPreArreglo;
            return new RecalculoTurno
            {
                MontoReal = esperado,
                Diferencia = Diferencia(contado, esperado),
                Fondo = FondoCierre(contado, montoRetiroCierre)
            };
        }
    }
}
