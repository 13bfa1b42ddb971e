/*
 * Windows service that polls an HTTP API for an exchange rate and, when the received rate is newer
 * than the newest stored one, applies it through a stored procedure and launches a notifier.
 * OnStart reads the intervals and API address from an XML file and the connection string from
 * config.json, then starts a polling timer and a daily reset timer. Each poll restarts the polling
 * timer on the short first-attempt interval or the long update interval, chosen by two shared
 * status flags. Shortly after midnight the daily reset clears those flags, so polling returns to
 * the short interval.
 */
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using WindowsServiceTasaCambio.DBcontext;
using WindowsServiceTasaCambio.Modelos;
using System.Data.SqlClient;
using log4net.Plugin;
using log4net.Layout;
using log4net.Appender;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Data.Entity;

namespace WindowsServiceTasaCambio
{
    public class ServicioTasaCambio : ServiceBase
    {
        /// <summary>
        /// Polling timer. Every interval change replaces it through IniciarTemporizador rather than
        /// reconfiguring it.
        /// </summary>
        private Timer temporizador;
        private Timer reinicioTemporizador;
        /// <summary>
        /// Retry interval in seconds, multiplied by 1000 for Timer. It is also the offset after
        /// midnight for the daily reset.
        /// </summary>
        private int temporizadorPrimerIntentoSegundos;
        /// <summary>
        /// Long polling interval in minutes, multiplied by 60000.
        /// </summary>
        private int temporizadorActualizacionMinutos;
        private string urlDireccion;
        private string urlPuerto;
        private string urlRutaAPI;
        private string connectionString;
        /// <summary>
        /// Only created in OnStart and disposed in OnStop; the data methods open their own
        /// contexts.
        /// </summary>
        private TasaCambioContext dbContext;
        private DateTime ultimaActualizacionExitosa;
        /// <summary>
        /// Set by GuardarDatos when a newer rate is applied and cleared only by the daily reset.
        /// </summary>
        private bool tasaActualizadaExitosamente;
        /// <summary>
        /// Set when the newest stored rate shares the received rate's calendar day; cleared only by
        /// the daily reset.
        /// </summary>
        private bool tasaActualizadadeldia;
        private IContainer components;
        /// <summary>
        /// Serializes timer replacement, since OnTimer and OnReinicioDiario run on thread-pool
        /// threads and both call IniciarTemporizador.
        /// </summary>
        private readonly object bloqueoTemporizador = new object();

        private readonly HttpClient httpClient = new HttpClient();
        private readonly ILog log = LogManager.GetLogger(typeof(ServicioTasaCambio));

        public ServicioTasaCambio()
        {
            InitializeComponent();
            tasaActualizadaExitosamente = false; // Inicializar la variable de estado
        }

        protected override void OnStart(string[] args)
        {
            log.Info("Inicio de servicio");
            try
            {
                // Must run before the timers start, because the intervals come from here. Any
                // failure in this block is logged and the service stops itself.
                CargarConfiguracion();
                connectionString = ObtenerCadenaConexion(); // Obtener la cadena de conexión
                dbContext = new TasaCambioContext(connectionString); // Inicializar el contexto con la cadena de conexión
                IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000); // Inicia con el intervalo de primer intento
                IniciarReinicioDiario(); // Configura el reinicio diario del temporizador
            }
            catch (Exception ex)
            {
                log.Error($"Error al iniciar el servicio: {ex.Message}");
                Stop();
            }
        }

        private string ObtenerCadenaConexion()
        {
            try
            {
                // config.json is read from the entry assembly's folder. A missing key casts to
                // null, which is passed to TasaCambioContext as is.
                string filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "config.json");
                string jsonContent = File.ReadAllText(filePath);
                JObject jsonObj = JObject.Parse(jsonContent);
                return (string)jsonObj["ConnectionString"];
            }
            catch (Exception ex)
            {
                log.Error($"Error al obtener la cadena de conexión: {ex.Message}");
                throw;
            }
        }

        private void CargarConfiguracion()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // A missing element makes SelectSingleNode return null, so the InnerText access
                // below throws and the rethrow aborts startup.
                doc.Load(@"D:\SPDV\config\configuracion.xml");

                XmlNode configNode = doc.SelectSingleNode("Configuracion");
                // int.Parse throws on non-numeric text. A value of 0 or below makes the Timer
                // constructor throw later, because its interval must be positive.
                temporizadorPrimerIntentoSegundos = int.Parse(configNode.SelectSingleNode("temporizadorPrimerIntentoSegundos").InnerText);
                temporizadorActualizacionMinutos = int.Parse(configNode.SelectSingleNode("temporizadorActualizacionMinutos").InnerText);
                XmlNode urlapiNode = configNode.SelectSingleNode("URLAPI");
                urlDireccion = urlapiNode.SelectSingleNode("Direccion").InnerText;
                urlPuerto = urlapiNode.SelectSingleNode("Puerto").InnerText;
                urlRutaAPI = urlapiNode.SelectSingleNode("RutaAPI").InnerText;

                if (string.IsNullOrEmpty(urlDireccion) || string.IsNullOrEmpty(urlPuerto) || string.IsNullOrEmpty(urlRutaAPI))
                {
                    throw new Exception("La configuración de la URL de la API no es válida.");
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error al cargar la configuración: {ex.Message}");
                throw;
            }
        }

        private void IniciarTemporizador(double interval)
        {
            // The old timer is stopped and disposed before its replacement starts, so only one
            // polling timer is live. The interval is in milliseconds: 30 seconds gives 30000.
            lock (bloqueoTemporizador)
            {
                if (temporizador != null)
                {
                    temporizador.Stop();
                    temporizador.Dispose();
                }

                temporizador = new Timer(interval);
                temporizador.Elapsed += OnTimer;
                temporizador.Start();
            }
        }

        private void IniciarReinicioDiario()
        {
            DateTime now = DateTime.Now;
            // Example: at 14:00 with an offset of 30 seconds, the next run is 00:00:30 tomorrow,
            // which is 36,030,000 ms away.
            DateTime nextRun = now.Date.AddDays(1).AddSeconds(temporizadorPrimerIntentoSegundos); // Mañana a medianoche más el offset desde XML
            double timeToNextRun = (nextRun - now).TotalMilliseconds;

            reinicioTemporizador = new Timer(timeToNextRun);
            reinicioTemporizador.Elapsed += OnReinicioDiario;
            reinicioTemporizador.Start();
        }

        private void OnReinicioDiario(object sender, ElapsedEventArgs args)
        {
            // Reiniciar el temporizador principal al estado inicial
            log.Info("Reiniciando servicio al final del día.");
            // Ends the current cycle before the flags are cleared. The timer is then replaced with
            // one on the short interval.
            temporizador.Stop();
            tasaActualizadaExitosamente = false; // Restablecer las variables de estado
            tasaActualizadadeldia = false;
            IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000); // Reiniciar con el intervalo de primer intento
            log.Info($"Temporizador reiniciado con un intervalo de {temporizadorPrimerIntentoSegundos} segundos");

            // Configurar el próximo reinicio diario
            reinicioTemporizador.Stop();
            // A fresh delay is computed from the current time, so the next reset again lands just
            // after midnight.
            IniciarReinicioDiario();
        }

        public string ObtenerIdEmpresa()
        {
            try
            {
                // Opens its own context and reads the first PARAMETROS row. No row, a null value
                // or an error all give an empty string, so the request is still sent.
                using (var dbContext = new TasaCambioContext(connectionString))
                {
                    var parametros = dbContext.PARAMETROS
                        .Select(p => new { p.IDEmpresa })
                        .FirstOrDefault();
                    return parametros?.IDEmpresa ?? "";
                }
            }
            catch (Exception ex)
            {
                log.Error("Error al obtener el ID de empresa: " + ex.Message);
                if (ex.InnerException != null)
                {
                    log.Error("Inner Exception: " + ex.InnerException.Message);
                }
                return "";
            }
        }

        public string ObtenerCodigo()
        {
            try
            {
                // Same pattern as ObtenerIdEmpresa: an empty string on no row, a null column or a
                // failure.
                using (var dbContext = new TasaCambioContext(connectionString))
                {
                    var parametros = dbContext.PARAMETROS
                        .Select(p => new { p.Codigo })
                        .FirstOrDefault();
                    return parametros?.Codigo ?? "";
                }
            }
            catch (Exception ex)
            {
                log.Error("Error al obtener el código de empresa: " + ex.Message);
                if (ex.InnerException != null)
                {
                    log.Error("Inner Exception: " + ex.InnerException.Message);
                }
                return "";
            }
        }


        public string ObtenerVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                log.Error("Error al obtener version: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Because this Elapsed handler is async void, its exceptions must be caught here. Every
        /// path ends in IniciarTemporizador, which restarts polling after the Stop below.
        /// </summary>
        public async void OnTimer(object sender, ElapsedEventArgs args)
        {
            // Otherwise the auto-restarting timer could raise another OnTimer while the HTTP call
            // and the save are still awaited.
            temporizador.Stop(); // Detener el temporizador mientras se procesa la tarea

            try
            {
                string idEmpresa = ObtenerIdEmpresa();
                string codigo = ObtenerCodigo();
                string version = ObtenerVersion();
                string url = $"http://{urlDireccion}:{urlPuerto}/{urlRutaAPI}?IdEmpresa={idEmpresa}&codigo={codigo}&version={version}";
                log.Info("URL de solicitud HTTP: " + url);
                log.Info("Version: " + version);
                log.Info("ID de Empresa obtenido: " + idEmpresa);
                log.Info("Código obtenido: " + codigo);
                // Network failures throw HttpRequestException, which is caught below. A
                // non-success status takes the else branch instead. Both retry on the short
                // interval.
                HttpResponseMessage response = await httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    ultimaActualizacionExitosa = DateTime.Now;

                    string json = await response.Content.ReadAsStringAsync();
                    TasaCambio tasaCambio = JsonConvert.DeserializeObject<TasaCambio>(json);
                    log.Info($"Evento Servicio: Se obtuvo respuesta del API {ultimaActualizacionExitosa}");

                    // Failures in the save, including the notifier not starting, reach the general
                    // catch and retry on the short interval.
                    await GuardarDatos(tasaCambio);

                    // Ajustar el temporizador según la disponibilidad de la tarifa
                    if (!tasaActualizadaExitosamente)
                    {
                        IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000);
                    }

                    // Each check replaces the timer, so the last one that applies wins. If either
                    // flag is true the long interval remains; only both false leaves the short
                    // one. With 30 s and 60 min, flags false and true give 30000 ms, then
                    // 3,600,000 ms.
                    if (!tasaActualizadadeldia)
                    {
                        IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000);
                    }

                    if (tasaActualizadadeldia)
                    {
                        IniciarTemporizador(temporizadorActualizacionMinutos * 60000);
                    }

                    if (tasaActualizadaExitosamente)
                    {
                        
                        IniciarTemporizador(temporizadorActualizacionMinutos * 60000);
                    }
                }
                else
                {
                   
                    log.Info("Evento Servicio: No se pudo consumir el API");
                    // The flags are left unchanged here; only the interval is reset.
                    IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000); // Continuar con el reintento al primer intento
                    log.Info($"Reintentando con temporizador de {temporizadorPrimerIntentoSegundos} segundos");
                }
            }
            catch (HttpRequestException httpEx)
            {
                log.Error("Error HTTP al consumir la API: " + httpEx.Message);
                IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000); // Continuar con el reintento al primer intento
                log.Info($"Reintentando con temporizador de {temporizadorPrimerIntentoSegundos} segundos");
            }
            catch (Exception ex)
            {
                log.Error("Ocurrió un error al consumir la API: " + ex.Message);
                IniciarTemporizador(temporizadorPrimerIntentoSegundos * 1000); // Continuar con el reintento al primer intento
                log.Info($"Reintentando con temporizador de {temporizadorPrimerIntentoSegundos} segundos");
            }
        }

        public async Task GuardarDatos(TasaCambio tasaCambio)
        {
            using (var dbContext = new TasaCambioContext(connectionString))
            using (var transaction = dbContext.Database.BeginTransaction())
            {
                bool confirmada = false;
                try
                {
                    // Newest stored rate by Fecha. An empty table gives null, which counts as a
                    // new rate.
                    TasaCambio tasaEnDB = dbContext.TasasDeCambio.OrderByDescending(t => t.Fecha).FirstOrDefault();

                    // Verificar si la tarifa es nueva o diferente a la existente
                    if (tasaEnDB == null || tasaEnDB.Fecha < tasaCambio.Fecha)
                    {
                        // Llamar al procedimiento almacenado con la nueva tasa de cambio
                        dbContext.Database.ExecuteSqlCommand(
                        "exec ActualizarInventarioConTasa @Valor",
                        new SqlParameter("@Valor", tasaCambio.Valor));

                        // The procedure ran inside the open transaction, so it takes effect only
                        // at the Commit below.
                        log.Info($"Se ha actualizado la tasa, el valor es: {tasaCambio.Valor}");
                        log.Info($"Temporizador ajustado a {temporizadorActualizacionMinutos} minutos tras actualización exitosa");
                        tasaActualizadaExitosamente = true; // Marcar la actualización como exitosa
                        transaction.Commit();
                        // Records that Commit succeeded, so a later failure such as the notifier
                        // not starting skips the rollback and is still rethrown.
                        confirmada = true;
                        string titulo = "Actualizacion";
                        string mensaje = $"Se ha actualizado la tasa a: {tasaCambio.Valor}.Bs";
                        // The notifier is started from a Notificador folder under the base
                        // directory, with the title and message as two quoted arguments.
                        string notificadorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notificador\\Notificador.exe");

                        // Ejecutar el proyecto de notificación
                        Process.Start(notificadorPath, $"\"{titulo}\" \"{mensaje}\"");
                    }
                    else
                    {
                        // tasaEnDB cannot be null here, because null takes the branch above.
                        log.Info($"No hay nuevas tasas para actualizar. Última tasa: {tasaEnDB.Valor}");
                    }

                    // Compares against the rate read before this save, whether or not it updated.
                    // A rate stored at 08:00 and one received at 10:00 the same day set the flag.
                    if (tasaEnDB != null && tasaEnDB.Fecha.Date == tasaCambio.Fecha.Date)
                    {
                        tasaActualizadadeldia = true;
                    }
                }
                catch (Exception ex)
                {
                    // Manejar excepciones
                    log.Error("Ocurrió un error en la aplicación: " + ex.Message + " - " + ex.StackTrace);
                    // The rethrow lets OnTimer log the failure and retry on the short interval.
                    if (!confirmada)
                    {
                        transaction.Rollback();
                    }
                    throw;
                }

            }

        }

        protected override void OnStop()
        {
            // Null-conditional because a failed OnStart may stop before these exist. The timers
            // are stopped first, so no new poll starts while resources are released.
            temporizador?.Stop();
            temporizador?.Dispose();
            reinicioTemporizador?.Stop();
            reinicioTemporizador?.Dispose();
            httpClient?.Dispose();
            dbContext?.Dispose(); // Liberar el contexto de la base de datos
            log.Info("Fin Servicio");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Must match the ServiceName that ProjectInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "ServicioTasaCambio";
        }
    }
}
