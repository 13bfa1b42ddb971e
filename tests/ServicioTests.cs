using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using WindowsServiceTasaCambio;
using Xunit;

// The built service in a folder of its own, run by mono-service as the host does, against the SQL Server
// stand-in and a rate API stand-in on port 5081.
sealed class Servicio : IDisposable
{
    public static readonly string Compilado = Path.Combine(Ejecutar.Raiz, "002_WindowsServiceTasaCambio/bin/Debug/net48");

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "servicio-" + Guid.NewGuid().ToString("N"));
    public readonly StringBuilder Salida = new StringBuilder();
    readonly Process host, api;

    public Servicio(string direccion = "localhost", bool conApi = true, string faketime = null)
    {
        _ = Ejecutar.Stubs.Value;
        Ejecutar.Hasta("cp", $"-r {Compilado} {Dir}");
        File.Delete(Path.Combine(Dir, "ServicioTasaCambio.log"));
        // On Linux, D: is only a folder name here, so the configuration lands in
        // Dir/D:/SPDV/config.
        string config = Path.Combine(Dir, "D:", "SPDV", "config");
        Directory.CreateDirectory(config);
        config = Path.Combine(config, "configuracion.xml");
        // A 1-second first attempt keeps the tests short, and taking Direccion from the argument
        // lets a test leave the API address empty.
        File.WriteAllText(config, "<Configuracion><temporizadorPrimerIntentoSegundos>1</temporizadorPrimerIntentoSegundos>" +
            "<temporizadorActualizacionMinutos>60</temporizadorActualizacionMinutos><URLAPI>" +
            $"<Direccion>{direccion}</Direccion><Puerto>5081</Puerto><RutaAPI>api/TasaCambio</RutaAPI></URLAPI></Configuracion>");
        File.WriteAllText(Path.Combine(Dir, "tasas.json"), "[{\"Id\": 1, \"Fecha\": \"2026-01-02T08:00:00\", \"Valor\": 36.55}]");
        if (conApi)
        {
            api = Ejecutar.Iniciar("dotnet", $"stubs/RateApi/bin/Debug/net10.0/RateApi.dll {config} {Dir}/tasas.json", new StringBuilder());
            Assert.True(Ejecutar.Esperar(() => Ejecutar.Escucha(5081)), "rate API stand-in");
        }
        // --no-daemon keeps mono-service in the foreground with its output in Salida, and -l:
        // names the lock file that Detener takes the pid from.
        string servicio = $"--no-daemon -d:{Dir} -l:{Dir}/lock {Dir}/WindowsServiceTasaCambio.exe";
        host = faketime == null
            ? Ejecutar.Iniciar("mono-service", servicio, Salida)
            : Ejecutar.Iniciar("faketime", $"-f \"@{faketime}\" mono-service " + servicio, Salida);
    }

    public string Log
    {
        get
        {
            string archivo = Path.Combine(Dir, "ServicioTasaCambio.log");
            if (!File.Exists(archivo))
                return "";
            // FileShare.ReadWrite lets the log be read while the service still has it open for
            // writing.
            using (var lector = new StreamReader(new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return lector.ReadToEnd();
        }
    }

    public bool Esperar(string texto, int veces = 1) =>
        Ejecutar.Esperar(() => Regex.Matches(Log + Salida, Regex.Escape(texto)).Count >= veces);

    // Ends the service as mono-service is told to: SIGTERM to the pid in its lock file.
    public void Detener()
    {
        Assert.True(Ejecutar.Esperar(() => File.Exists(Path.Combine(Dir, "lock"))), "lock file");
        Ejecutar.Hasta("kill", File.ReadAllText(Path.Combine(Dir, "lock")).Trim());
        Assert.True(host.WaitForExit(20000), "mono-service did not end");
    }

    public void Dispose()
    {
        // A test may already have stopped the service with Detener, which must not run twice.
        if (!host.HasExited)
            Detener();
        if (api != null && !api.HasExited)
            api.Kill();
        api?.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

public class ServicioTests
{
    const string Tasas = "dbo.\"TASA_CAMBIO\"";

    [Fact]
    public void Guarda_la_tasa_nueva_avisa_y_luego_no_la_repite()
    {
        Ejecutar.Sql($"DELETE FROM {Tasas}");
        using (var servicio = new Servicio())
        {
            Assert.True(servicio.Esperar("Notification shown: Actualizacion - Se ha actualizado la tasa a: 36.55.Bs"), servicio.Log + servicio.Salida);
            Assert.Contains("api/TasaCambio?IdEmpresa=J000000001&codigo=TIENDA01&version=1.0.0.0", servicio.Log);
            Assert.Contains("Se ha actualizado la tasa, el valor es: 36.55", servicio.Log);
            // Starting from an empty table, the single stored rate reads back as 1|36.55.
            Assert.Equal("1|36.55", Ejecutar.Sql($"SELECT count(*), max(\"Valor\") FROM {Tasas}"));
            servicio.Detener();
            Assert.EndsWith("Fin Servicio", servicio.Log.Trim());
        }
        // A second run against the same API rate must store nothing new, so the count stays 1.
        using (var servicio = new Servicio())
            Assert.True(servicio.Esperar("No hay nuevas tasas para actualizar. Última tasa: 36.55"), servicio.Log);
        Assert.Equal("1", Ejecutar.Sql($"SELECT count(*) FROM {Tasas}"));
    }

    [Fact]
    public void Reintenta_cuando_el_API_rechaza_o_no_responde()
    {
        // IDEmpresa is shared by all tests, so the finally block puts it back even when the
        // assertion fails.
        Ejecutar.Sql("UPDATE dbo.\"PARAMETROS\" SET \"IDEmpresa\" = NULL");
        try
        {
            using (var servicio = new Servicio())
                Assert.True(servicio.Esperar("Evento Servicio: No se pudo consumir el API", 2), servicio.Log);
        }
        finally
        {
            Ejecutar.Sql("UPDATE dbo.\"PARAMETROS\" SET \"IDEmpresa\" = 'J000000001'");
        }
        using (var servicio = new Servicio(conApi: false))
            Assert.True(servicio.Esperar("Error HTTP al consumir la API", 2), servicio.Log);
    }

    [Fact]
    public void Con_una_Direccion_vacia_se_detiene_sin_consultar()
    {
        using (var servicio = new Servicio(direccion: ""))
        {
            Assert.True(servicio.Esperar("Fin Servicio"), servicio.Log);
            // The pause gives a late request time to reach the log before the check that none was
            // made.
            System.Threading.Thread.Sleep(2000);
            Assert.Contains("Error al cargar la configuración: La configuración de la URL de la API no es válida.", servicio.Log);
            Assert.DoesNotContain("URL de solicitud HTTP", servicio.Log);
        }
    }

    [Fact]
    public void A_medianoche_reinicia_el_temporizador_de_primer_intento()
    {
        // The API's rate has the date of the newest stored one, which marks the day's rate as had.
        Ejecutar.Sql($"DELETE FROM {Tasas}; INSERT INTO {Tasas} (\"Fecha\", \"Valor\") VALUES ('2026-01-02 08:00', 36.55)");
        // The faked clock starts ten seconds before midnight, so the end of the day passes within
        // the wait.
        using (var servicio = new Servicio(faketime: DateTime.Today.ToString("yyyy-MM-dd") + " 23:59:50"))
        {
            Assert.True(servicio.Esperar("No hay nuevas tasas para actualizar. Última tasa: 36.55"), servicio.Log);
            // This rate, dated the next day, is the one the later checks expect to see reported as
            // the last rate.
            Ejecutar.Sql($"INSERT INTO {Tasas} (\"Fecha\", \"Valor\") VALUES ('2026-01-03 08:00', 36.73)");
            Assert.True(servicio.Esperar("Reiniciando servicio al final del día."), servicio.Log);
            Assert.True(servicio.Esperar("Temporizador reiniciado con un intervalo de 1 segundos"), servicio.Log);
            // The new day has no rate of its own yet: the poll keeps to the first-attempt interval.
            Assert.True(servicio.Esperar("Última tasa: 36.73", 2), servicio.Log);
        }
    }

    [Fact]
    public void El_instalador_registra_el_servicio_con_inicio_automatico()
    {
        // installutil is run in the build folder and must reach OnCommitted. The installer is then
        // also built in process to check its service name and start mode.
        Assert.Contains("OnCommitted", Ejecutar.Hasta("mono", "/usr/lib/mono/4.5/installutil.exe WindowsServiceTasaCambio.exe", Servicio.Compilado));

        ServiceInstaller instalador = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal(new ServicioTasaCambio().ServiceName, instalador.ServiceName);
        Assert.Equal(ServiceStartMode.Automatic, instalador.StartType);
    }
}
