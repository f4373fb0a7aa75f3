/*
 * Starts a stub server as a child dotnet process on a free loopback port, passing it the port and
 * any extra arguments. The constructor blocks until a TCP connection succeeds. The DLL path is
 * derived from the test output folder, so the stub must already be built in the same
 * configuration. Dispose kills the process tree, and the constructor also calls it when startup
 * times out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DorriTix.Tests
{
    /// <summary>
    /// Arranca uno de los servidores de stubs/ (ya compilado por la referencia del proyecto)
    /// en un puerto libre de 127.0.0.1, espera a que escuche y lo para al acabar.
    /// </summary>
    public sealed class ServidorPrueba : IDisposable
    {
        private readonly Process _proceso;

        public int Puerto { get; }

        public string Url
        {
            get { return "http://127.0.0.1:" + Puerto; }
        }

        public ServidorPrueba(string nombre, params string[] argumentos)
        {
            Puerto = PuertoLibre();

            // bin/<Configuracion>/net10.0-windows de las pruebas -> stubs/<nombre>/bin/<Configuracion>/net10.0
            DirectoryInfo salida = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Five levels up from tests/DorriTix.Tests/bin/<Configuracion>/<target> is the
            // repository root.
            string raiz = salida.Parent.Parent.Parent.Parent.Parent.FullName;
            // salida.Parent.Name is the configuration folder, so a test run in one configuration
            // looks for the stub built in that same configuration.
            string dll = Path.Combine(raiz, "stubs", nombre, "bin", salida.Parent.Name, "net10.0", nombre + ".dll");
            if (!File.Exists(dll)) throw new FileNotFoundException("No está compilado " + nombre, dll);

            // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise
            // dotnet is looked up on the PATH.
            var inicio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            inicio.ArgumentList.Add(dll);
            inicio.ArgumentList.Add(Puerto.ToString());
            foreach (string a in argumentos) inicio.ArgumentList.Add(a);
            _proceso = Process.Start(inicio);
            // The redirected output and error are read asynchronously so the stub cannot stall on
            // a full pipe; the lines themselves are discarded.
            _proceso.BeginOutputReadLine();
            _proceso.BeginErrorReadLine();

            // Up to 300 checks 100 ms apart, about 30 seconds. A stub that exits early is reported
            // at once instead of waiting out the time.
            for (int i = 0; i < 300; i++)
            {
                if (_proceso.HasExited) throw new InvalidOperationException(nombre + " se ha parado al arrancar");
                if (Escucha(Puerto)) return;
                Thread.Sleep(100);
            }
            // A constructor that throws leaves no object for the caller to dispose, so the process
            // is stopped here.
            Dispose();
            throw new TimeoutException(nombre + " no escucha en " + Url);
        }

        /// <summary>Un puerto de 127.0.0.1 en el que ahora no escucha nadie.</summary>
        public static int PuertoLibre()
        {
            // Port 0 lets the system choose a free port. The listener is stopped straight away, so
            // the port is known free only at that moment.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        private static bool Escucha(int puerto)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    // A completed connection means the stub is accepting connections; a refused
                    // one throws SocketException.
                    c.Connect(IPAddress.Loopback, puerto);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // Kill(true) also stops child processes, and the wait gives them up to five
                // seconds to exit.
                if (!_proceso.HasExited) _proceso.Kill(true);
                _proceso.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            _proceso.Dispose();
        }
    }
}
