namespace DorriTix
{
    /// <summary>Reglas de un PIN nuevo: de 4 a 8 números y distinto del actual.</summary>
    public static class ReglasPin
    {
        private const int LargoMinimo = 4;
        private const int LargoMaximo = 8;

        /// <summary>"" si el PIN nuevo vale; si no, el motivo para mostrarlo al usuario.</summary>
        public static string Motivo(string pinNuevo, string pinActual)
        {
            string pin = pinNuevo ?? "";
            bool soloNumeros = pin.Length > 0;
            foreach (char c in pin)
                if (c < '0' || c > '9') soloNumeros = false;
            if (!soloNumeros || pin.Length < LargoMinimo || pin.Length > LargoMaximo)
                return "El PIN tiene que ser de " + LargoMinimo + " a " + LargoMaximo + " números.";
            if (pin == (pinActual ?? ""))
                return "El PIN nuevo tiene que ser distinto del actual.";
            return "";
        }
    }
}
