using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows;

namespace DorriTix
{
	/// <summary>
	/// Actualización de la app que no se lanza en caliente: se instala al CERRAR el día.
	///
	///   actualizacion.pendiente (2 ó 3 líneas):
	///     1) el fichero del instalador a correr
	///     2) su sha256 (verificación antes de ejecutarlo)
	///     3) la versión a la que lleva el instalador (si falta, se saca del nombre del fichero)
	/// </summary>
	public static class ActualizacionPendiente
	{
		/// <summary>
		/// This flag is independent of the SaludBDLanzador one. Each class consumes only its own
		/// mark from the same day close.
		/// </summary>
		private static bool _cierreDiaHecho;

		/// <summary>Se llama cuando se ha completado un cierre de día.</summary>
		public static void MarcarCierreDia()
		{
			_cierreDiaHecho = true;
		}

		/// <summary>
		/// true si hay un instalador descargado pendiente de aplicar; devuelve su versión y su fichero.
		/// </summary>
		public static bool Hay(out string version, out string fichero)
		{
			version = "";
			fichero = "";
			try
			{
				string sDir = AppDomain.CurrentDomain.BaseDirectory;
				string pendiente = Path.Combine(sDir, "actualizacion.pendiente");
				if (!File.Exists(pendiente))
					return false;
				// The split is on '\n' only, and the Trim calls remove a trailing '\r' when the
				// file was written with CRLF. Without a second (hash) line, nothing counts as
				// pending.
				string[] lineas = File.ReadAllText(pendiente).Split('\n');
				if (lineas.Length < 2)
					return false;
				fichero = lineas[0].Trim();
				if (fichero.Length == 0)
					return false;
				// A pending entry whose installer is missing from disk is reported as not pending,
				// but the marker file is left in place.
				if (!File.Exists(Path.Combine(sDir, fichero)))
					return false;
				// The third line is optional. Blank or missing falls back to the version taken
				// from the file name.
				version = lineas.Length >= 3 ? lineas[2].Trim() : "";
				if (version.Length == 0)
					version = VersionDelNombre(fichero);
				return true;
			}
			catch (Exception ex)
			{
				ActuLog.Excepcion("mirando si hay una actualizacion pendiente", ex);
				return false;
			}
		}

		// La versión es lo que va entre el último '-' y el último '.' del nombre del fichero.
		private static string VersionDelNombre(string fichero)
		{
			// Example: "DorriTix-1.4.2.exe" gives guion=8 and punto=14, so Substring(9, 5) returns
			// "1.4.2". Without a '-', or with the last '.' not after it, the result is "".
			int guion = fichero.LastIndexOf('-');
			int punto = fichero.LastIndexOf('.');
			if (guion < 0 || punto <= guion + 1)
				return "";
			return fichero.Substring(guion + 1, punto - guion - 1);
		}

		/// <summary>Versión instalada, leída de TPVVersion.txt ("" si no se puede leer).</summary>
		public static string VersionInstalada()
		{
			try
			{
				string rutaVersion = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TPVVersion.txt");
				if (!File.Exists(rutaVersion))
					return "";
				return File.ReadAllText(rutaVersion).Trim();
			}
			catch (Exception ex)
			{
				ActuLog.Excepcion("leyendo la version instalada", ex);
				return "";
			}
		}

		public static bool EsMayor(string remota, string local)
		{
			return VersionComparador.EsMayor(remota, local);
		}

		private static void TirarPendiente(string fichero)
		{
			try
			{
				string sDir = AppDomain.CurrentDomain.BaseDirectory;
				File.Delete(Path.Combine(sDir, "actualizacion.pendiente"));
				// An empty or null name deletes only the marker. Resetting swActu allows a fresh
				// download.
				if (fichero != null && fichero.Length > 0)
					File.Delete(Path.Combine(sDir, fichero));
				Properties.Settings.Default.swActu = false;
				Properties.Settings.Default.Save();
			}
			catch (Exception ex)
			{
				ActuLog.Excepcion("tirando la actualizacion pendiente", ex);
			}
		}

		/// <summary>
		/// Tras un cierre de día, aplica la actualización pendiente si es más nueva que lo instalado;
		/// si no lo es, la descarta.
		/// </summary>
		public static void AplicarSiProcede()
		{
			if (!_cierreDiaHecho) return;
			string version, fichero;
			if (!Hay(out version, out fichero))
			{
				// The flag is cleared on both paths, so one day close makes at most one attempt.
				_cierreDiaHecho = false;
				return;
			}
			_cierreDiaHecho = false;
			string instalada = VersionInstalada();
			// If either version is empty, the comparison is skipped and the installer is applied
			// anyway.
			if (version.Length > 0 && instalada.Length > 0 && !EsMayor(version, instalada))
			{
				ActuLog.Escribir("no se aplica: lo descargado (" + version + ") no es mas nuevo que lo instalado (" + instalada + "). Se descarta.");
				TirarPendiente(fichero);
				return;
			}
			ActuLog.Escribir("cierre de dia hecho: se aplica la actualizacion pendiente (" + (version.Length > 0 ? version : fichero) + ")");
			// The result of Aplicar is not used here. A failure is logged and handled inside it.
			ActualizadorApp.Aplicar(version);
		}
	}

	/// <summary>
	/// Ejecuta el instalador descargado tras verificar su sha256.
	/// </summary>
	public static class ActualizadorApp
	{
		/// <summary>
		/// Lanza el instalador descargado en modo silencioso. true si se ha lanzado.
		/// </summary>
		public static bool Aplicar(string sVersion)
		{
			string sDir = AppDomain.CurrentDomain.BaseDirectory;
			string rutaInstalador = "";
			string sha256Esperado = "";
			string pendiente = Path.Combine(sDir, "actualizacion.pendiente");
			if (File.Exists(pendiente))
			{
				// Path and hash are read again from the marker rather than taken from Hay, so both
				// come from the same read of the file.
				string[] lineas = File.ReadAllText(pendiente).Split('\n');
				if (lineas.Length >= 2)
				{
					rutaInstalador = Path.Combine(sDir, lineas[0].Trim());
					sha256Esperado = lineas[1].Trim();
				}
			}
			if (rutaInstalador.Length == 0 || !File.Exists(rutaInstalador))
			{
				ActuLog.Escribir("no se puede actualizar: falta el instalador descargado. Se reintentará la descarga.");
				// The missing installer is not deleted from the marker, but swActu false makes the
				// download run again.
				Properties.Settings.Default.swActu = false;   // vuelve a descargarse
				Properties.Settings.Default.Save();
				MessageBox.Show("La actualización aún no está lista para instalarse.\rSe descargará de nuevo; inténtelo en unos minutos.",
					"Actualización", MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}

			// Se re-verifica el sha256 justo antes de ejecutar, por si el fichero se hubiese
			// corrompido en disco entre que se descargó y que se aplicó.
			try
			{
				string shaActual = DescargaActualizacion.Sha256(rutaInstalador);
				// The comparison ignores case, so upper- and lower-case hex digests match.
				if (!string.Equals(shaActual, sha256Esperado, StringComparison.OrdinalIgnoreCase))
				{
					ActuLog.Escribir("NO se aplica: el sha256 del instalador no coincide. esperado=" + sha256Esperado + " real=" + shaActual);
					// Both the installer and the marker are deleted, so Hay reports nothing
					// pending until a new download completes.
					try { File.Delete(rutaInstalador); } catch { }
					try { File.Delete(pendiente); } catch { }
					Properties.Settings.Default.swActu = false;   // vuelve a descargarse (y re-verificarse) bien
					Properties.Settings.Default.Save();
					return false;
				}
			}
			catch (Exception ex)
			{
				ActuLog.Excepcion("verificando el sha256 del instalador", ex);
				// An exception during hashing leaves the installer, the marker and swActu as they
				// were, so the next day close tries again.
				return false;   // no se puede comprobar la integridad: no se aplica
			}

			ActuLog.Escribir("aplicando la actualización a la versión " + sVersion + " (sha256 verificado)");
			// Aviso NO modal, para no bloquear el bucle de mensajes de la ventana abierta.
			WdialogmessageNuevo ventanaAviso = null;
			// Failure to show the notice does not stop the update.
			try { ventanaAviso = WdialogmessageNuevo.AvisoNoModal("Actualizando a la versión " + sVersion + ".\rLa caja se cerrará y se volverá a abrir sola.", "Actualización", TipoMensaje.Info, "OK"); }
			catch (Exception ex) { ActuLog.Excepcion("mostrando el aviso de actualizacion", ex); }

			// copia de seguridad del .exe actual por si hubiera que volver atrás
			try
			{
				string sDirBackup = Path.Combine(sDir, "VAnterior");
				if (!Directory.Exists(sDirBackup)) Directory.CreateDirectory(sDirBackup);
				string rutaExe = Path.Combine(sDir, "DorriTix.exe");
				// The copy is overwritten each time, so VAnterior holds only the exe from the most
				// recent update. Other files are not copied.
				if (File.Exists(rutaExe)) File.Copy(rutaExe, Path.Combine(sDirBackup, "DorriTix.exe"), true);
			}
			catch (Exception ex)
			{
				ActuLog.Excepcion("guardando la copia de la versión anterior", ex);
			}

			try
			{
				// swActu and the marker are cleared before starting the installer. If the start
				// throws, nothing is pending any more and the update will be downloaded again.
				Properties.Settings.Default.swActu = false;
				Properties.Settings.Default.Save();
				try { File.Delete(pendiente); } catch { }
				// instalación silenciosa, sin preguntar a nadie.
				Process.Start(rutaInstalador, "/VERYSILENT /SUPPRESSMSGBOXES /SYSDBA=no");
				// true means only that the installer process started. It is not awaited.
				return true;
			}
			catch (Exception ex)
			{
				ActuLog.Excepcion("lanzando el instalador", ex);
				try { if (ventanaAviso != null) ventanaAviso.Close(); } catch { }
				MessageBox.Show("No se pudo iniciar la actualización." + "\r" + ex.Message, "Actualización",
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
		}
	}
}
