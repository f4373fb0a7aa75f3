using System;
using System.IO;
using Xunit;

// Las pruebas comparten el config.ini de la carpeta de las pruebas y la base de Firebird:
// se ejecutan una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriTix.Tests
{
    /// <summary>El config.ini de esta máquina (junto al ensamblado de las pruebas) y la base de pruebas.</summary>
    public static class ConfigPrueba
    {
        /// <summary>La base que crea 002_DorriTix/DB/crear_bd.sh (o la de DORRITIX_FDB).</summary>
        public static string RutaBase
        {
            // DORRITIX_FDB, when set, replaces this path; the fallback is the Debian Firebird 3.0
            // data folder.
            get { return Environment.GetEnvironmentVariable("DORRITIX_FDB") ?? "/var/lib/firebird/3.0/data/DBTPV.FDB"; }
        }

        /// <summary>Escribe el config.ini con [Base] apuntando a la base de pruebas más las secciones dadas, y lo relee.</summary>
        public static void Escribir(string otrasSecciones = "")
        {
            // The whole file is replaced: any section not passed in otrasSecciones is gone, which
            // is how a call with no argument undoes an earlier [SaludBD] section.
            File.WriteAllText(ConfigMaquina.Ruta,
                "[Base]\nServidor=127.0.0.1\nPuerto=3050\nRuta=" + RutaBase + "\nUsuario=SYSDBA\nClave=masterkey\n" + otrasSecciones);
            // Reloaded right after writing, so what the program reads matches the file just
            // written.
            ConfigMaquina.Recargar();
        }
    }
}
