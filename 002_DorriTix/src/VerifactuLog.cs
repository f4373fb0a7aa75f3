using System;

namespace DorriTix
{
    /// <summary>
    /// Diario de la comunicacion con el modulo Verifactu, en Verifactu.log.
    /// </summary>
    public static class VerifactuLog
    {
        public static void Escribir(string mensaje)
        {
            // Both methods write to the same file through Registro.
            Registro.Escribir("Verifactu.log", mensaje);
        }

        public static void Excepcion(string contexto, Exception ex)
        {
            Registro.Excepcion("Verifactu.log", contexto, ex);
        }
    }
}
