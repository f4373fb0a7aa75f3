using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;

namespace DorriTix
{
    //================================================================
    // Que faltaba por elegir en un menu de seleccion obligatoria.
    //
    // Cuenta por ID de grupo, no por descripcion: puede haber grupos
    // distintos con el mismo nombre.
    //================================================================
    public static class SeleccionMenu
    {
        /// <summary>
        /// Lo que aun le falta a un menu que se maneje por seleccion.
        /// <paramref name="grupos"/> lleva los grupos del menu (ID, DESCRIP y NRO_ITEMS, las opciones que hay que elegir); <paramref name="elegido"/> lleva las lineas elegidas, cada una con su idgrupo.
        /// Devuelve <c>null</c> si el menu esta completo, y si no el texto ya terminado.
        /// </summary>
        public static string QueFalta(DataTable grupos, DataTable elegido)
        {
            // No groups means nothing is required, so the menu counts as complete.
            if (grupos == null || grupos.Rows.Count == 0) return null;

            var hay = new Dictionary<string, int>();
            if (elegido != null)
            {
                foreach (DataRow r in elegido.Rows)
                {
                    // Deleted rows still in the table are skipped. Reading fields of a Deleted row
                    // throws.
                    if (r.RowState == DataRowState.Deleted) continue;
                    // Keys are trimmed text, and group IDs go through the same Texto below. So 5
                    // and "5 " land on the same group.
                    string idg = Texto(r["idgrupo"]);
                    if (idg.Length == 0)
                    {
                        continue; //--    la que no tiene grupo no cuenta a ninguno
                    }
                    int n;
                    hay.TryGetValue(idg, out n);
                    hay[idg] = n + 1;
                }
            }

            var faltan = new List<string>();
            foreach (DataRow g in grupos.Rows)
            {
                int nec = Entero(g["NRO_ITEMS"]);
                // A group whose NRO_ITEMS is null, unconvertible, zero or negative requires
                // nothing.
                if (nec <= 0) continue;

                int bien;
                hay.TryGetValue(Texto(g["ID"]), out bien);
                // Choosing more than NRO_ITEMS is not reported.
                if (bien >= nec) continue;

                // Example: NRO_ITEMS 3 with 1 chosen gives "<DESCRIP>: 2 por elegir".
                int falta = nec - bien;
                faltan.Add(Texto(g["DESCRIP"]) + ": " + falta.ToString(CultureInfo.InvariantCulture) + " por elegir");
            }

            if (faltan.Count == 0) return null;

            var sb = new StringBuilder("Este menú está incompleto. Falta elegir:");
            // Entries are separated by '\r' alone.
            foreach (string f in faltan) sb.Append('\r').Append("   - ").Append(f);
            return sb.ToString();
        }

        private static string Texto(object v)
        {
            return (v != null && v != DBNull.Value) ? v.ToString().Trim() : "";
        }

        private static int Entero(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }
    }
}
