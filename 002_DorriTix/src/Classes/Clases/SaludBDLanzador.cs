using System;
using System.IO;
using System.Diagnostics;

namespace DorriTix
{
	/// <summary>
	/// Lanza, en segundo plano y sin ventana, la herramienta de salud de la base de datos
	/// (backup + verificación + gfix + sweep + rotación) cuando se ha completado un cierre de día.
	/// </summary>
	public static class SaludBDLanzador
	{
		/// <summary>
		/// This is set by MarcarCierreDia and consumed by LanzarSiProcede, so one day close
		/// launches the tool at most once. It is kept apart from the flag in
		/// ActualizacionPendiente.
		/// </summary>
		private static bool _cierreDiaHecho;

		/// <summary>El TPV llama a esto cuando se ha completado un cierre de día.</summary>
		public static void MarcarCierreDia()
		{
			_cierreDiaHecho = true;
		}

		public static void LanzarSiProcede()
		{
			if (!_cierreDiaHecho) return;
			// The flag is cleared before launching. A missing runner or a failed start is only
			// logged, and nothing is retried until the next day close.
			_cierreDiaHecho = false;

			try
			{
				string sDir = AppDomain.CurrentDomain.BaseDirectory;
				string sLanzador = Path.Combine(sDir, "SaludBDRunner.exe");
				if (!File.Exists(sLanzador))
				{
					Registro.Escribir("SaludBD.log", "cierre de dia hecho, pero no se encuentra " + sLanzador + ". No se ha podido lanzar la herramienta de salud de la base.");
					return;
				}

				ProcessStartInfo p = new ProcessStartInfo(sLanzador);
				p.UseShellExecute = false;
				p.CreateNoWindow = true;
				// The runner is started detached and never awaited. Its outcome is not seen here.
				Process.Start(p);
				Registro.Escribir("SaludBD.log", "cierre de dia hecho: se lanza " + sLanzador + " (backup + verificacion + gfix + sweep + rotacion, en segundo plano)");
			}
			catch (Exception ex)
			{
				Registro.Excepcion("SaludBD.log", "lanzando SaludBDRunner.exe tras el cierre de dia", ex);
			}
		}
	}
}
