using System;
using System.Windows;

namespace DorriTix
{
	/// <summary>
	/// Muro de activación (<c>WActivarLic</c>) cuando la licencia NO permite entrar en el TPV
	/// al arrancar.
	/// </summary>
	public static class MuroActivacion
	{
		/// <summary>
		/// Muestra el muro y devuelve true si el usuario activó la licencia (la app arranca
		/// normalmente), false si eligió salir (se cancela el arranque).
		/// </summary>
		public static bool Mostrar(MotivoBloqueo motivo)
		{
			try
			{
				LicenciaLog.Escribir("muro de activación: " + motivo.ToString());
				// Logging the reason first means the log still records which wall was shown if
				// constructing or showing the window throws.
				WActivarLic activacionLicencia = new WActivarLic { op = 3, motivoMuro = motivo };
				activacionLicencia.ShowDialog();
				// Only an explicit activation lets startup continue. Closing the dialog any other
				// way counts as choosing to leave.
				if (activacionLicencia.swactivada)
				{
					LicenciaLog.Escribir("muro: activada, se entra al TPV");
					return true;
				}
				LicenciaLog.Escribir("muro: sin activar, se sale");
				return false;
			}
			catch (Exception ex)
			{
				LicenciaLog.Excepcion("muro de activación", ex);
				// Any failure showing the wall counts as not activated, so startup is cancelled
				// rather than allowed through.
				return false;
			}
		}
	}
}
