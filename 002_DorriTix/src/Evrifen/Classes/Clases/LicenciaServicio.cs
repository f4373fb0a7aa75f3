using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace DorriTix
{
	/// <summary>
	/// Lógica de licencias del TPV: comprueba la licencia contra el servidor de licencias y,
	/// si no hay conexión, se apoya en la copia guardada en local (CONFIG_LIC) durante el
	/// periodo de gracia.
	/// </summary>
	public class LicenciaServicio
	{
		private readonly SQLClassFB sqlaccfb;
		// Última verificación y su resultado, compartidos por todas las instancias de este proceso: la
		// verificación real contra el servidor se hace como mucho una vez cada
		// <see cref="ParametersClass.HorasEntreVerificaciones"/> horas; mientras tanto se reutiliza el
		// resultado guardado.
		private static DateTime _ultimaVerificacion = DateTime.MinValue;
		/// <summary>
		/// Until the first real check in this process, UltimoResultado reports false.
		/// </summary>
		private static bool _ultimoResultado;
		private static MotivoBloqueo _ultimoMotivo = MotivoBloqueo.Ninguno;

		private readonly ClassLicenciaAPI licApi = new ClassLicenciaAPI();

		/// <summary>Motivo de bloqueo de la última verificación, para que la pantalla de login/APP
		/// muestre el muro de activación adecuado (ver <see cref="MuroActivacion"/>).</summary>
		public MotivoBloqueo Motivo { get; private set; }

		/// <summary>Resultado de la última verificación hecha en este proceso.</summary>
		public static bool UltimoResultado
		{
			get { return _ultimoResultado; }
		}

		// =====================================================================
		//  Re-verificación periódica "en segundo plano"
		// =====================================================================

		/// <summary>
		/// Re-verifica la licencia sin mostrar mensajes (solo se escriben al log) y guarda el
		/// resultado y su motivo para las siguientes consultas.
		/// </summary>
		public void VerificarEnSegundoPlano()
		{
			// The flag belongs to this instance and is reset in finally, so later Verificar calls
			// on the same instance show windows again.
			_silencioso = true;
			try
			{
				// Cualquier fallo aquí se registra en el log en vez de perderse.
				try
				{
					// The time is stamped before checking. VerificarAhora returns false on any
					// exception, so a failed check is also cached and holds off the next real one.
					_ultimaVerificacion = DateTime.Now;
					// The background check always uses the configured mode, not the one the caller
					// last passed to Verificar.
					_ultimoResultado = VerificarAhora(ParametersClass.LicenciaModoSuave);   // recuerda el resultado (quien verifique a partir de ahora reutiliza éste)
					_ultimoMotivo = Motivo;                // y su motivo
					if (_ultimoResultado == false)
						LicenciaLog.Escribir("la licencia ya NO es válida; se avisará/bloqueará en el próximo arranque (no se interrumpe el servicio en curso)");
				}
				catch (Exception ex)
				{
					LicenciaLog.Excepcion("re-verificación periódica", ex);
				}
			}
			finally { _silencioso = false; }
		}

		// --- flag del modo silencioso: si está a true, los mensajes solo se escriben
		//     al log (no se abren ventanas) y no se intenta el pago ni la demo.
		private bool _silencioso;

		public LicenciaServicio(SQLClassFB fb)
		{
			sqlaccfb = fb;
		}

		/// <summary>
		/// true si la empresa tiene marcada la activación de la demo (primera instalación).
		/// </summary>
		public static bool EsPrimeraInstalacion(SQLClassFB fb)
		{
			try
			{
				DataTable empresa = fb.LoadTable("select ACTIVAR_DEMO from EMPRESA");
				if (empresa == null || empresa.Rows.Count == 0)
					return false;
				if (Convert.IsDBNull(empresa.Rows[0]["ACTIVAR_DEMO"]))
					return false;
				// Any value other than 1 counts as not the first installation.
				return Convert.ToInt16(empresa.Rows[0]["ACTIVAR_DEMO"]) == 1;
			}
			catch (Exception ex)
			{
				LicenciaLog.Excepcion("comprobando si es la primera instalación", ex);
				return false;
			}
		}

		/// <summary>
		/// true si junto al ejecutable existe el fichero "licencia.off", que desactiva el control de licencia.
		/// </summary>
		public static bool ControlDesactivado()
		{
			try
			{
				// The path is taken from the running module, not BaseDirectory. Any error reading
				// it returns false, so the control stays on.
				string rutaOff = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "licencia.off");
				return File.Exists(rutaOff);
			}
			catch (Exception)
			{
				return false;
			}
		}

		// ---------------------------------------------------------------
		//  Punto de entrada.
		// ---------------------------------------------------------------

		/// <summary>
		/// Comprueba la licencia y ajusta las flags de Parameters. Devuelve true
		/// cuando se puede entrar en la aplicación.
		/// </summary>
		/// <param name="suave">
		/// true = aviso: los problemas de licencia se comunican, pero no se bloquea la entrada.
		/// false = bloqueante. En la APP la decide el ajuste «Modo licencia» (ParametersClass.LicenciaModoSuave).
		/// </param>
		public bool Verificar(bool suave)
		{
			// Caché: como mucho una verificación real cada ParametersClass.HorasEntreVerificaciones horas (ver
			// la nota sobre los campos estáticos).
			Motivo = MotivoBloqueo.Ninguno;
			// A cached answer ignores suave, and the mode of the earlier real check applies.
			// Example: with 4 hours between checks, a check at 09:00 is reused until 13:00.
			bool repetir = _ultimaVerificacion == DateTime.MinValue || (DateTime.Now - _ultimaVerificacion).TotalHours >= ParametersClass.HorasEntreVerificaciones;
			if (!repetir)
			{
				Motivo = _ultimoMotivo;
				return _ultimoResultado;
			}
			_ultimaVerificacion = DateTime.Now;
			_ultimoResultado = VerificarAhora(suave);
			_ultimoMotivo = Motivo;
			return _ultimoResultado;
		}

		private static int ConvInt(object valor)
		{
			// Null and DBNull map to 0. An idcomp of 0 is treated below as an unregistered
			// machine.
			if (valor == null || Convert.IsDBNull(valor))
				return 0;
			return Convert.ToInt32(valor);
		}

		/// <summary>
		/// Verificación real (sin caché): comprueba la licencia contra el servidor. Si el servidor no responde,
		/// se usa la copia local dentro de la gracia de <see cref="ParametersClass.DiasGraciaLicencia"/> días.
		/// <paramref name="suave"/>: true = si la licencia no se confirma, se avisa pero se entra.
		/// </summary>
		private bool VerificarAhora(bool suave)
		{
			try
			{
				licApi.AsegurarEsquemaLic(sqlaccfb);

				// The fingerprint is computed before any server call, so the log and every later
				// query use the same value.
				ParametersClass.Mac = HuellaEquipo.Calcular();

				// API: token + canal de licencias. Si falla, seguimos con la copia de la licencia guardada en local.
				LicenciaLog.Escribir("=== " + (_silencioso ? "re-verificación" : "arranque") + ": licencia (modo " + (suave ? "suave" : "estricto") + ") MAC=" + ParametersClass.Mac + " empresa='" + ParametersClass.Company + "' cif='" + ParametersClass.CIF + "'");
				if (!string.IsNullOrEmpty(ConfiguracionLicencia.AvisoConfig))
					LicenciaLog.Escribir(ConfiguracionLicencia.AvisoConfig);
				bool apiOk = licApi.Login_API();

				if (!apiOk)
				{
					// Sin conexión con el servidor: si hay una licencia válida guardada de la última vez,
					// la aplicación sigue abriendo (hasta DiasGraciaLicencia días sin verificar). Sin ninguna, no se entra.
					if (ValidarLicenciaOffline())
						return true;
					AvisoLicencia("Sin conexión con el servidor de licencias",
						"No se ha podido validar la licencia porque no hay conexión con el servidor.",
						"Conecte el equipo a Internet y vuelva a abrir la aplicación.",
						ofrecerRenovar: false, ofrecerDemo: false, suave: suave);
					return false;
				}

				// Datos del equipo en CONFIG_LIC.
				string keyLocal = "";
				DataTable confData = sqlaccfb.LoadTable("select * from CONFIG_LIC");
				// Without a CONFIG_LIC row, idapp, idver and idcomp keep whatever values they
				// already had.
				bool confOk = confData != null && confData.Rows.Count > 0;
				if (confOk)
				{
					ParametersClass.idapp = ConvInt(confData.Rows[0]["ID_APP"]);
					ParametersClass.idver = ConvInt(confData.Rows[0]["ID_VERSION"]);
					ParametersClass.idcomp = ConvInt(confData.Rows[0]["ID_COMP"]);
					keyLocal = confData.Rows[0]["KEY_LIC"] is DBNull ? "" : confData.Rows[0]["KEY_LIC"].ToString();
				}

				// Si la copia no traía identificador de equipo, se intenta cargar la configuración
				// desde el servidor de licencias; si no se consigue, el equipo está sin registrar.
				if (ParametersClass.idcomp == 0 && !licApi.CargarConfigLicencia())
				{
					AvisoLicencia("Equipo sin registrar",
						"Este equipo aún no está dado de alta en el servidor de licencias.",
						"Empresa: " + ParametersClass.Company + "   ·   Equipo: " + ParametersClass.Mac + "\rFacilite estos datos a su proveedor para completar el alta.",
						ofrecerRenovar: false, ofrecerDemo: false, suave: suave);
					return false;
				}

				// Fuente de la verdad: el servidor. Se le pregunta por la key activa del equipo.
				bool huboComError;
				string keyLic = licApi.ObtenerKeyActiva(ParametersClass.Mac, ParametersClass.idcomp, out huboComError);
				// The legacy fingerprint is tried only when the server answered and had no key for
				// the current one. If that query also finds nothing, keyLic stays empty and the
				// block below applies.
				if (!huboComError && string.IsNullOrEmpty(keyLic))
				{
					// El equipo puede estar dado de alta con la huella antigua: se pregunta también por ella
					// y, si tiene licencia, se sigue usando esa MAC.
					string macAntigua = HuellaEquipo.MacLegacy();
					if (!string.IsNullOrEmpty(macAntigua) && macAntigua != ParametersClass.Mac)
					{
						bool errorMacAntigua;
						string keyMacAntigua = licApi.ObtenerKeyActiva(macAntigua, ParametersClass.idcomp, out errorMacAntigua);
						if (!string.IsNullOrEmpty(keyMacAntigua))
						{
							LicenciaLog.Escribir("licencia encontrada por la MAC antigua (" + macAntigua + "); se sigue usando. Huella de este equipo: " + ParametersClass.Mac);
							// Switching Mac here matters because key.Validar compares against
							// ParametersClass.Mac, so a key issued for the legacy fingerprint
							// still validates.
							ParametersClass.Mac = macAntigua;
							keyLic = keyMacAntigua;
						}
					}
				}
				if (!huboComError)
				{
					if (string.IsNullOrEmpty(keyLic))
					{
						// El servidor responde pero no tiene ninguna key activa para este equipo.
						LicenciaLog.Escribir("el servidor no devuelve licencia activa para idcomp=" + ParametersClass.idcomp.ToString());
						if (!string.IsNullOrEmpty(keyLocal))
							LicenciaLog.Escribir("AVISO: había key local pero ya no está activa en el servidor (¿revocada o impagada?)");
						Motivo = MotivoBloqueo.SinLicencia;
						OfrecerActivacionOPago(expirada: false, fexp: DateTime.Now, suave: suave);
						return false;
					}
					if (keyLic != keyLocal)
					{
						LicenciaLog.Escribir("el servidor devuelve una key nueva: se instala");
						licApi.GuardarKeyLocal(sqlaccfb, keyLic, ParametersClass.idcomp, ParametersClass.idapp, ParametersClass.idver);
					}
					else
					{
						licApi.MarcarVerificado(sqlaccfb);
					}
					// From here on, AplicarKey evaluates the server's key rather than the
					// previously stored one.
					keyLocal = keyLic;

					// Copia de seguimiento en CONFIG_LIC (por si el servidor cae despues): inicio
					// de la suscripcion, plan elegido y estado.
					string saasInicio, saasPlan, saasEstado;
					licApi.SincronizarSnapshotPlan(sqlaccfb, ParametersClass.Mac, out saasInicio, out saasPlan, out saasEstado);
				}
				else
				{
					LicenciaLog.Escribir("no se pudo consultar la licencia (fallo de comunicación); se usa la copia local");
					// Sin conexión con el servidor: si hay una licencia válida guardada de la última vez,
					// la aplicación sigue abriendo (hasta DiasGraciaLicencia días sin verificar). Sin ninguna, no se entra.
					if (ValidarLicenciaOffline())
						return true;
					// When the offline check fails but a local key exists, execution continues to
					// AplicarKey with that key.
					if (string.IsNullOrEmpty(keyLocal))
					{
						// El servidor no responde y ademas no hay ninguna key guardada: no se valida.
						AvisoLicencia("No se pudo validar la licencia",
							"El servidor de licencias no responde en este momento.",
							"Inténtelo de nuevo en unos minutos.",
							ofrecerRenovar: false, ofrecerDemo: false, suave: suave);
						return false;
					}
				}

				// Leer y evaluar la key (ya descargada del servidor, o la guardada en local).
				return AplicarKey(keyLocal, suave);
			}
			catch (Exception ex)
			{
				LicenciaLog.Excepcion("verificando la licencia", ex);
				// Motivo keeps whatever was set before the exception, and Verificar caches this
				// false.
				return false;
			}
		}

		/// <summary>
		/// Lee la key, decide si es válida para este cliente/aplicación (y las fechas de la demo),
		/// ajusta Parameters.LicenciaActiva / Parameters.EsDemo, y muestra los mensajes (o ejecuta
		/// la acción elegida: renovar con internet / activar demo). Si <paramref name="suave"/>,
		/// los problemas de licencia se comunican sin bloquear la entrada.
		/// </summary>
		private bool AplicarKey(string keyLic, bool suave)
		{
			LicenciaKey key = LicenciaKey.Parse(keyLic);
			if (key == null)
			{
				LicenciaLog.Escribir("la key almacenada no es legible");
				AvisoLicencia("Licencia no válida", "La licencia instalada no se ha podido leer.", "Póngase en contacto con su proveedor.",
					ofrecerRenovar: true, ofrecerDemo: false, suave: suave);
				return false;
			}

			int diasRestantes;
			EstadoLicencia estado = key.Validar(ParametersClass.Mac, ParametersClass.Company,
				ParametersClass.desapp, ParametersClass.desver, ParametersClass.DiasGraciaCaducidad, out diasRestantes);

			ParametersClass.FechaFinLic = key.Hasta;
			ParametersClass.EsDemo = key.EsDemo;
			ParametersClass.TipoLicencia = key.Tipo;

			LicenciaLog.Escribir("licencia " + key.Tipo + " de '" + key.Empresa + "' (" + key.App + "/" + key.Version + ") hasta " + key.Hasta.ToString("yyyy-MM-dd") + " -> " + LicenciaKey.Describir(estado) + " (días restantes: " + diasRestantes.ToString() + ")");

			switch (estado)
			{
				case EstadoLicencia.Valida:
					ParametersClass.LicenciaActiva = true;
					// Example: a key ending 10 days from now gives diasRestantes=10 and shows the
					// warning. The user still enters.
					if (diasRestantes <= 10)
						AvisoLicencia("La licencia caduca pronto",
							"Su licencia caduca en " + diasRestantes.ToString() + " día" + (diasRestantes == 1 ? "" : "s") + ".",
							"Caduca el " + key.Hasta.ToString("dd/MM/yyyy") + ". Renueve para no interrumpir el servicio.",
							ofrecerRenovar: true, ofrecerDemo: false, suave: suave, textoContinuar: "Continuar");
					return true;

				case EstadoLicencia.EnGracia:
					// Una demo expirada bloquea distinto que una licencia de pago vencida.
					Motivo = key.EsDemo ? MotivoBloqueo.DemoCaducada : MotivoBloqueo.SinLicencia;
					ParametersClass.LicenciaActiva = true;
					// Whole dates are compared, so the time of day is ignored. Example: with 15
					// days of grace and a key that ended 3 days ago, 12 days remain.
					int diasQueQuedan = ParametersClass.DiasGraciaCaducidad - (int)(DateTime.Now.Date - key.Hasta.Date).TotalDays;
					AvisoLicencia("Licencia caducada",
						"Su licencia caducó el " + key.Hasta.ToString("dd/MM/yyyy") + ".",
						"Puede seguir trabajando " + diasQueQuedan.ToString() + " día" + (diasQueQuedan == 1 ? "" : "s") + " más. Después, la aplicación dejará de abrirse.",
						ofrecerRenovar: true, ofrecerDemo: key.EsDemo, suave: suave, textoContinuar: "Continuar");
					return true;

				case EstadoLicencia.Caducada:
					Motivo = key.EsDemo ? MotivoBloqueo.DemoCaducada : MotivoBloqueo.SinLicencia;
					OfrecerActivacionOPago(expirada: true, fexp: key.Hasta, suave: suave);
					return false;

				case EstadoLicencia.MacDistinta:   // MAC de otro equipo
					// Here and in default, Motivo stays Ninguno.
					AvisoLicencia("Licencia de otro equipo",
						"Esta licencia se emitió para un equipo distinto y no puede usarse aquí.",
						"Equipo actual: " + ParametersClass.Mac,
						ofrecerRenovar: false, ofrecerDemo: false, suave: suave);
					return false;

				default:
					// La key no es para esta instalación, aunque la MAC coincida.
					AvisoLicencia("La licencia no corresponde a esta instalación",
						"La licencia instalada está " + LicenciaKey.Describir(estado) + ".",
						"Empresa de la licencia: " + key.Empresa + " · " + key.App + " " + key.Version,
						ofrecerRenovar: true, ofrecerDemo: false, suave: suave);
					return false;
			}
		}

		/// <summary>
		/// Valida la copia local de la licencia sin conexión al servidor de licencias.
		/// Acepta la licencia guardada en <c>CONFIG_LIC</c> solo si se verificó en el servidor
		/// en los últimos <see cref="ParametersClass.DiasGraciaLicencia"/> días y su key local
		/// es válida o está en gracia.
		/// </summary>
		private bool ValidarLicenciaOffline()
		{
			// El modo suave (aviso) también se respeta sin conexión.
			bool suaveOffline = ParametersClass.LicenciaModoSuave;
			try
			{
				DataTable confData = sqlaccfb.LoadTable("select * from CONFIG_LIC");
				if (confData == null || confData.Rows.Count == 0)
					return false;

				string keyLocal = confData.Rows[0]["KEY_LIC"] is DBNull ? "" : confData.Rows[0]["KEY_LIC"].ToString();
				if (keyLocal == "")
					return false;

				DateTime fVerif;
				if (!ClassLicenciaAPI.TryFechaVerif(confData.Rows[0]["FECHA_ULT_VERIF"], out fVerif))
				{
					LicenciaLog.Escribir("offline: sin fecha de verificación previa válida");
					return false;   // nunca se verificó en internet: no hay nada en lo que apoyarse sin conexión
				}
				// Calendar days are counted. Verified at 23:59 yesterday and checked at 00:01
				// today gives 1. A value equal to DiasGraciaLicencia is still accepted.
				int dias = (int)(DateTime.Now.Date - fVerif.Date).TotalDays;
				if (dias > ParametersClass.DiasGraciaLicencia)
				{
					LicenciaLog.Escribir("offline: " + dias.ToString() + " días sin verificar (gracia " + ParametersClass.DiasGraciaLicencia.ToString() + ") -> agotada");
					// Sin conexión y sin gracia: se pide reconectar.
					AvisoLicencia("Hay que revalidar la licencia",
						"Lleva " + dias.ToString() + " días sin conexión con el servidor de licencias.",
						"Conecte el equipo a Internet para seguir trabajando.",
						ofrecerRenovar: false, ofrecerDemo: false, suave: suaveOffline);
					return false;
				}

				LicenciaKey key = LicenciaKey.Parse(keyLocal);
				if (key == null)
					return false;

				int diasRestantes;
				EstadoLicencia estadoOffline = key.Validar(ParametersClass.Mac, ParametersClass.Company,
					ParametersClass.desapp, ParametersClass.desver, ParametersClass.DiasGraciaCaducidad, out diasRestantes);
				// These are set even when the key is rejected below. TipoLicencia is not set on
				// this path.
				ParametersClass.FechaFinLic = key.Hasta;
				ParametersClass.EsDemo = key.EsDemo;

				// A rejected key returns false without any notice from here.
				if (estadoOffline != EstadoLicencia.Valida && estadoOffline != EstadoLicencia.EnGracia)
				{
					LicenciaLog.Escribir("offline: key " + LicenciaKey.Describir(estadoOffline));
					return false;
				}

				LicenciaLog.Escribir("offline: OK (" + dias.ToString() + " días sin verificar, licencia " + LicenciaKey.Describir(estadoOffline) + ")");
				// Válida u «en gracia» (caducada hace menos de DiasGraciaCaducidad días): se puede seguir trabajando offline.
				ParametersClass.LicenciaActiva = true;
				return true;
			}
			catch (Exception ex)
			{
				LicenciaLog.Excepcion("validación offline", ex);
				return false;
			}
		}

		// ---------------------------------------------------------------
		//  Mensajes para el usuario / log.
		// ---------------------------------------------------------------

		/// <summary>
		/// Aviso de licencia caducada o sin licencia activa. En modo suave solo informa; en modo
		/// bloqueante ofrece renovar (y la prueba si no ha caducado) y ejecuta lo elegido.
		/// </summary>
		private void OfrecerActivacionOPago(bool expirada, DateTime fexp, bool suave)
		{
			// The silent mode stops here, before any window, payment or demo request.
			if (_silencioso)
			{
				LicenciaLog.Escribir("(silencioso) " + (expirada ? "licencia caducada" : "sin licencia activa"));
				return;
			}
			string titulo = expirada ? "Licencia caducada" : "Sin licencia activa";
			string msg = expirada ? "Su licencia caducó el " + fexp.ToString("dd/MM/yyyy") + " y no se ha renovado."
			                      : "Este equipo no tiene una licencia activa en el servidor.";
			string det = expirada ? "Renueve la suscripción para volver a trabajar."
			                      : "Puede contratar una suscripción o solicitar una licencia de prueba.";
			if (suave)
			{
				// Aviso: informa y deja entrar igualmente.
				LicenciaLog.Escribir("aviso al usuario: " + titulo + " (modo suave: no se bloquea)");
				LicenciaUI.MostrarAviso(titulo, msg, det, ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
				return;
			}
			AccionLicencia accion = LicenciaUI.MostrarAviso(titulo, msg, det, ofrecerRenovar: true, ofrecerDemo: !expirada, textoContinuar: null);
			EjecutarAccion(accion);
		}

		/// <summary>
		/// Aviso genérico de problema de licencia al usuario (caducidad, licencia de otra empresa…).
		/// En modo bloqueante ofrece los botones indicados y ejecuta la acción elegida. En modo suave
		/// solo informa, y únicamente si hay texto de continuar o se ofrecía renovar.
		/// </summary>
		private void AvisoLicencia(string titulo, string mensaje, string detalle, bool ofrecerRenovar, bool ofrecerDemo, bool suave, string textoContinuar = null)
		{
			if (_silencioso)
			{
				LicenciaLog.Escribir("(silencioso) " + titulo + ": " + mensaje);
				return;          // en el chequeo periódico solo se escribe en el log (no hay UI)
			}
			if (suave)
			{
				// Aviso (modo suave): se informa y se deja entrar.
				if (textoContinuar == null && !ofrecerRenovar) return;
				// Soft mode always turns off renew and demo, so the user can only continue.
				LicenciaUI.MostrarAviso(titulo, mensaje, detalle, ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
				return;
			}
			AccionLicencia accion = LicenciaUI.MostrarAviso(titulo, mensaje, detalle, ofrecerRenovar, ofrecerDemo, textoContinuar);
			EjecutarAccion(accion);
		}

		/// <summary>Ejecuta lo que haya elegido el usuario en el aviso.</summary>
		private void EjecutarAccion(AccionLicencia accion)
		{
			if (accion == AccionLicencia.Renovar)
			{
				int idPlan = LicenciaUI.ElegirPlanFull(licApi, ParametersClass.idapp);
				// A value of 0 or less means no plan was chosen, and nothing is charged.
				if (idPlan > 0)
					IniciarPagoSuscripcionStripe(idPlan);
			}
			else if (accion == AccionLicencia.Demo)
			{
				// Activación de demo ligada al equipo (id_comp/MAC): el servidor devuelve la key.
				string keyDemo = licApi.SolicitarLicenciaDemo(
					ParametersClass.idcomp, ParametersClass.Mac, ParametersClass.NombreCaja, ParametersClass.idapp, ParametersClass.idver);
				if (!string.IsNullOrEmpty(keyDemo))
				{
					// This restarts the application when it succeeds.
					InstalarKeyLicencia(keyDemo);
				}
				else
				{
					LicenciaUI.MostrarAviso("No se pudo activar la demo",
						"El servidor no ha concedido una licencia de prueba para este equipo.",
						"Puede que ya haya disfrutado del periodo de prueba.",
						ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
				}
			}
		}

		/// <summary>
		/// Renovación de suscripción: pide al servidor de licencias la URL de la pasarela de pago,
		/// la abre en el navegador y vuelve a consultar cada pocos segundos hasta que el servidor
		/// devuelve la key activada.
		/// </summary>
		private bool IniciarPagoSuscripcionStripe(int idPlan)
		{
			try
			{
				string emailUsu = string.IsNullOrEmpty(ParametersClass.CmpEmail) ? ParametersClass.userApi : ParametersClass.CmpEmail;
				string urlPago = licApi.CrearCheckoutSuscripcion(
					ParametersClass.idcomp, ParametersClass.Mac, emailUsu, ParametersClass.NombreCaja,
					ParametersClass.idapp, ParametersClass.idver, idPlan, ParametersClass.Company);
				if (string.IsNullOrEmpty(urlPago))
				{
					LicenciaUI.MostrarAviso("No se pudo iniciar el pago", "El servidor de licencias no ha podido abrir la pasarela de pago.",
						"Inténtelo de nuevo más tarde.", ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
					return false;
				}

				// Shell execute is what lets a URL open in the default browser.
				Process.Start(new ProcessStartInfo(urlPago) { UseShellExecute = true });

				MessageBox.Show("Se abrió el navegador para completar el pago de la suscripción.\rCuando termine el pago, pulse OK para activar la licencia.",
					"Pago de licencia", MessageBoxButton.OK, MessageBoxImage.Information);

				// Esperar (como mucho ~2 min) a que el servidor de licencias active la licencia tras cobrar.
				for (int i = 0; i < 24; i++)
				{
					bool ignoradoComError;
					string keyNueva = licApi.ObtenerKeyActiva(ParametersClass.Mac, ParametersClass.idcomp, out ignoradoComError);
					if (!string.IsNullOrEmpty(keyNueva))
					{
						InstalarKeyLicencia(keyNueva);
						return true;
					}
					System.Threading.Thread.Sleep(5000);
				}
				LicenciaUI.MostrarAviso("Aún no se confirma el pago",
					"Si ya ha pagado, la licencia se activará en unos minutos.",
					"Vuelva a abrir la aplicación pasado un momento.",
					ofrecerRenovar: false, ofrecerDemo: false, textoContinuar: "Continuar");
				return false;
			}
			catch (Exception ex)
			{
				LicenciaLog.Excepcion("iniciando el pago", ex);
				return false;
			}
		}

		private void InstalarKeyLicencia(string key)
		{
			string rutaKeyLocal = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\Keylicence.txt";
			if (File.Exists(rutaKeyLocal))
				File.Delete(rutaKeyLocal);
			// The file is deleted first, so the append-mode writer leaves only this key and a
			// newline.
			using (TextWriter dataw1 = new StreamWriter(rutaKeyLocal, true))
			{
				dataw1.WriteLine(key);
			}

			licApi.GuardarKeyLocal(sqlaccfb, key, ParametersClass.idcomp, ParametersClass.idapp, ParametersClass.idver);

			System.Windows.MessageBox.Show("Licencia activada correctamente. La aplicación se reiniciará.",
				"Licencia activada", MessageBoxButton.OK, MessageBoxImage.Information);
			// A new instance is started before the current one is asked to shut down, so the new
			// key is read on a fresh start.
			Process.Start(Process.GetCurrentProcess().MainModule.FileName);
			System.Windows.Application.Current.Shutdown();
		}
	}
}
