using System;
using System.Collections.Generic;

namespace DorriTix
{
    /// <summary>
    /// Retardo creciente tras intentos fallidos de PIN, por clave (el usuario).
    /// Los dos primeros fallos no esperan; desde el tercero, 5 s que se doblan con cada
    /// fallo más, hasta 5 minutos. Un acierto lo borra todo.
    /// </summary>
    public class LimitadorIntentos
    {
        private const int FallosLibres = 2;
        private const int EsperaInicial = 5;
        private const int EsperaMaxima = 300;

        private class Estado
        {
            public int Fallos;
            public DateTime UltimoFallo;
        }

        private readonly Dictionary<string, Estado> _estados = new Dictionary<string, Estado>();
        private readonly object _lock = new object();

        /// <summary>Segundos que aún debe esperar 'clave' antes de otro intento (0 = puede intentarlo).</summary>
        public int SegundosDeEspera(string clave, DateTime ahora)
        {
            lock (_lock)
            {
                Estado e;
                if (!_estados.TryGetValue(clave ?? "", out e) || e.Fallos <= FallosLibres)
                    return 0;
                double espera = EsperaInicial * Math.Pow(2, e.Fallos - FallosLibres - 1);
                if (espera > EsperaMaxima) espera = EsperaMaxima;
                double quedan = (e.UltimoFallo.AddSeconds(espera) - ahora).TotalSeconds;
                return quedan <= 0 ? 0 : (int)Math.Ceiling(quedan);
            }
        }

        /// <summary>Anota un intento: un fallo alarga la espera, un acierto la borra.</summary>
        public void Registrar(string clave, bool acierto, DateTime ahora)
        {
            lock (_lock)
            {
                clave = clave ?? "";
                if (acierto)
                {
                    _estados.Remove(clave);
                    return;
                }
                Estado e;
                if (!_estados.TryGetValue(clave, out e))
                {
                    e = new Estado();
                    _estados[clave] = e;
                }
                e.Fallos++;
                e.UltimoFallo = ahora;
            }
        }
    }
}
