using System;
using Newtonsoft.Json.Linq;

namespace DorriTix
{
    /// <summary>
    /// De la respuesta del /salud, el modo en que trabaja el modulo.
    /// </summary>
    public static class VerifactuSalud
    {
        /// <summary>El modulo no sella: modo preparado.</summary>
        public const string ModoPreparado = "preparado";
        /// <summary>Lo normal: el modulo sella las facturas.</summary>
        public const string ModoVerifactu = "verifactu";

        /// <summary>
        /// El modo que indica el /salud. Si la respuesta no se entiende o no trae
        /// "preparado", se toma el modo Verifactu.
        /// </summary>
        public static string LeerModo(string cuerpoSalud)
        {
            try
            {
                string modo = (string)JObject.Parse(cuerpoSalud ?? "")["modo"];
                // Only the exact "preparado" switches the mode. Anything else, a missing field or
                // a non-object body gives verifactu, where printing needs a seal.
                return modo == ModoPreparado ? ModoPreparado : ModoVerifactu;
            }
            catch (Exception)
            {
                return ModoVerifactu;
            }
        }
    }
}
