using System;
using System.Data;
using System.Globalization;

namespace DorriTix
{
    //================================================================
    // Lo que le queda por cobrar a una comanda: el total menos lo que
    // ya se ha cobrado por su cuenta (la suma de VENTA_PAGOS).
    //================================================================
    public static class SaldoComanda
    {
        /// <summary>Lo pendiente, separado de la consulta: el total menos lo cobrado, nunca por debajo de cero.</summary>
        public static decimal Pendiente(decimal total, decimal cobrado)
        {
            // Zero or a negative amount collected leaves the full total. Example: total 30.00 with
            // 12.50 collected gives 17.50; with 35.00 collected it gives 0.
            if (cobrado <= 0m) return total;
            decimal falta = total - cobrado;
            return falta > 0m ? falta : 0m;
        }

        public static decimal CobradoDe(SQLClassFB sql, object ordenId)
        {
            try
            {
                // A failure converting ordenId, or in the query, ends in the catch and returns 0.
                long id = Convert.ToInt64(ordenId, CultureInfo.InvariantCulture);
                DataTable d = sql.LoadTableQuieto(
                    "select coalesce(sum(p.TOTAL),0) COBRADO from VENTA_PAGOS p " +
                    " where p.IDVENTA = " + id.ToString(CultureInfo.InvariantCulture));
                if (d == null || d.Rows.Count == 0) return 0m;

                object v = d.Rows[0]["COBRADO"];
                if (v == null || v == DBNull.Value) return 0m;

                decimal c = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                // A negative sum counts as nothing collected.
                return c > 0m ? c : 0m;
            }
            catch (Exception)
            {
                return 0m; //--    sin dato de cobros, nada cobrado
            }
        }

        /// <summary>Lo que le queda por pagar a una comanda a partir de lo ya cobrado sobre ella</summary>
        public static decimal PendienteDe(SQLClassFB sql, object ordenId, decimal total)
        {
            try
            {
                long id = Convert.ToInt64(ordenId, CultureInfo.InvariantCulture);
                DataTable d = sql.LoadTableQuieto(
                    "select coalesce(sum(p.TOTAL),0) COBRADO from VENTA_PAGOS p " +
                    " where p.IDVENTA = " + id.ToString(CultureInfo.InvariantCulture));
                // No row leaves the whole total pending.
                if (d == null || d.Rows.Count == 0) return total;

                object v = d.Rows[0]["COBRADO"];
                decimal cobrado = (v == null || v == DBNull.Value)
                    ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

                // Goes through Pendiente, so the floor at zero is the same rule in both places.
                return SaldoComanda.Pendiente(total, cobrado);
            }
            catch (Exception)
            {
                return total; //--    sin dato de cobros, la cuenta entera
            }
        }
    }
}
