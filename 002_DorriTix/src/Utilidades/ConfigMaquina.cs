using System;
using System.Collections.Generic;
using System.IO;

namespace DorriTix
{
    /// <summary>
    /// Configuración de ESTA máquina: el fichero INI config.ini de la carpeta del programa.
    ///
    ///   [Base]       Servidor, Puerto, Ruta, Usuario, Clave
    ///   [Api]        Puerto
    ///   [Verifactu]  Activo, Servidor, Puerto, Desde
    ///   [SaludBD]    CarpetaFirebird, CarpetaBackups, SubidaNube
    ///   [Central]    Servidor, Puerto, Base, Usuario, Clave (MySQL central)
    ///
    /// Secciones y claves sin distinguir mayúsculas; líneas que empiezan por ';' o '#' son comentarios.
    /// También se compila en PRNServicio: no usa nada de WPF ni de ParametersClass.
    /// </summary>
    public static class ConfigMaquina
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, Dictionary<string, string>> _secciones;

        /// <summary>Ruta completa del config.ini de esta máquina.</summary>
        public static string Ruta
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"); }
        }

        /// <summary>
        /// Valor de [seccion] clave. Si falta el fichero, la sección o la clave, devuelve
        /// porDefecto tal cual; una clave presente pero vacía devuelve "".
        /// </summary>
        public static string Leer(string seccion, string clave, string porDefecto)
        {
            lock (_lock)
            {
                if (_secciones == null)
                    _secciones = Cargar(Ruta);
                Dictionary<string, string> claves;
                string valor;
                if (_secciones.TryGetValue((seccion ?? "").Trim(), out claves) &&
                    claves.TryGetValue((clave ?? "").Trim(), out valor))
                    return valor;
                return porDefecto;
            }
        }

        /// <summary>Vuelve a leer el fichero (p. ej. tras corregirlo y pulsar Reintentar).</summary>
        public static void Recargar()
        {
            lock (_lock)
            {
                _secciones = Cargar(Ruta);
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Cargar(string ruta)
        {
            var secciones = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(ruta))
                    return secciones;
                Dictionary<string, string> actual = null;
                foreach (string bruta in File.ReadAllLines(ruta))
                {
                    string linea = bruta.Trim();
                    if (linea.Length == 0 || linea[0] == ';' || linea[0] == '#')
                        continue;
                    if (linea[0] == '[' && linea[linea.Length - 1] == ']')
                    {
                        string nombre = linea.Substring(1, linea.Length - 2).Trim();
                        if (!secciones.TryGetValue(nombre, out actual))
                        {
                            actual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            secciones[nombre] = actual;
                        }
                        continue;
                    }
                    int igual = linea.IndexOf('=');
                    if (actual == null || igual <= 0)
                        continue;
                    string clave = linea.Substring(0, igual).Trim();
                    // Como en Windows, si una clave se repite vale la primera.
                    if (!actual.ContainsKey(clave))
                        actual[clave] = linea.Substring(igual + 1).Trim();
                }
            }
            catch (Exception)
            {
                // Un fichero ilegible cuenta como ausente: se usan los valores por defecto.
            }
            return secciones;
        }
    }
}
