using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace DorriTix
{
    //================================================================
    // De donde sale el tipo de IVA de una linea de la venta.
    //
    // Primero el que lleva la propia linea vendida; si no lo lleva, la
    // columna TIPOIVA del Menu.  Lo que falte, no se entienda o este a
    // cero cae al tipo por defecto.
    //================================================================
    public static class IvaMenu
    {
        //--    los cacheados pueden estar desfasados tras una reconfiguracion; Olvidar permite limpiar sin reiniciar
        private static readonly Dictionary<int, decimal> _cache = new Dictionary<int, decimal>();

        /// <summary>Uso: repercusion y rejilla de la venta.</summary>
        public static decimal Interpretar(object valorDeLaColumna)
        {
            // Null, DBNull, unconvertible, zero or negative all give TipoPorDefecto.
            if (valorDeLaColumna == null || valorDeLaColumna == DBNull.Value)
                return TipoPorDefecto;

            try
            {
                decimal t = Convert.ToDecimal(valorDeLaColumna, CultureInfo.InvariantCulture);
                // Zero counts as missing, not as a 0% rate, so a 0 in TIPOIVA becomes 10.
                return t > 0m ? t : TipoPorDefecto;
            }
            catch (Exception)
            {
                return TipoPorDefecto;
            }
        }

        public static decimal DelMenu(SQLClassFB sql, int idMenu)
        {
            decimal cacheado;
            // A cached rate is returned without going to the database, even if the MENU row has
            // changed since. Olvidar clears it.
            if (_cache.TryGetValue(idMenu, out cacheado)) return cacheado;

            decimal t = TipoPorDefecto;
            try
            {
                // If the menu has no row, t keeps the default.
                DataTable d = sql.LoadTableQuieto(
                    "select TIPOIVA from MENU where ID = " + idMenu.ToString(CultureInfo.InvariantCulture));
                if (d != null && d.Rows.Count > 0) t = Interpretar(d.Rows[0]["TIPOIVA"]);
            }
            catch (Exception)
            {
                t = TipoPorDefecto;
            }

            // The default is cached as well, both for a missing row and after an exception. The
            // query is not retried for that menu until Olvidar.
            _cache[idMenu] = t;
            return t;
        }

        /// <summary>Vacia los tipos guardados por menu.</summary>
        public static void Olvidar()
        {
            _cache.Clear();
        }

        public const decimal TipoPorDefecto = 10m;

        /// <summary>Lo que se le escribe a la rejilla. El punto, en todas las culturas.</summary>
        public static string ParaLaRejilla(decimal tipo)
        {
            // Examples: 10 gives "10", 10.5 gives "10.5", 21.00 gives "21".
            return tipo.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// El IVA de una linea ya vendida, tal como lo guarda VENTA_DETALLE; la coma se acepta como separador decimal. Devuelve null si no hay valor, si no se entiende o si no es positivo.
        /// </summary>
        public static decimal? DeLaLineaVendida(object valorDeLaCelda)
        {
            if (valorDeLaCelda == null || valorDeLaCelda == DBNull.Value) return null;

            string s = Convert.ToString(valorDeLaCelda, CultureInfo.InvariantCulture);
            if (s == null) return null;
            // The comma becomes a point before the invariant parse, so "10,5" reads as 10.5 and "
            // 21 " as 21.
            s = s.Trim().Replace(',', '.');
            if (s.Length == 0) return null;

            decimal t;
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out t)) return null;
            // Zero or negative gives null, which sends DeLaLineaODelMenu on to the menu.
            return t > 0m ? t : (decimal?)null;
        }

        /// <summary>El tipo de la linea vendida si lo lleva; si no, el del Menu.</summary>
        public static decimal DeLaLineaODelMenu(SQLClassFB sql, int idMenu, object valorDeLaCelda)
        {
            decimal? delApunte = DeLaLineaVendida(valorDeLaCelda);
            // The menu, and so its cache, is only consulted when the line carries no usable rate.
            return delApunte ?? DelMenu(sql, idMenu);
        }
    }
}
