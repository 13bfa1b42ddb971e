using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ejecutar
{
    /// <summary>
    /// This is four levels above the test binaries' folder, and relative paths such as
    /// stubs/start.sh and 001_part/bin/... are resolved from it, as is each program's default
    /// working directory.
    /// </summary>
    public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    public static Process Iniciar(string programa, string argumentos, StringBuilder salida, string directorio = null, string entrada = null)
    {
        var info = new ProcessStartInfo(programa, argumentos)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = directorio ?? Raiz,
        };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["PGPASSWORD"] = "spdv";
        var proceso = new Process { StartInfo = info };
        // The handlers run on other threads, so both lock the shared builder, and the null that
        // ends each stream adds an empty line.
        proceso.OutputDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
        proceso.ErrorDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
        proceso.Start();
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();
        proceso.StandardInput.Write(entrada ?? "");
        proceso.StandardInput.Close();
        return proceso;
    }

    public static string Hasta(string programa, string argumentos, string directorio = null, string entrada = null)
    {
        var salida = new StringBuilder();
        Process proceso = Iniciar(programa, argumentos, salida, directorio, entrada);
        Assert.True(proceso.WaitForExit(120000), programa + " " + argumentos);
        // Waiting again without a timeout lets the asynchronous readers drain, so salida holds all
        // the output before it is checked or returned.
        proceso.WaitForExit();
        Assert.True(proceso.ExitCode == 0, salida.ToString());
        return salida.ToString();
    }

    // PostgreSQL with the SPDV schema and the SQL Server stand-in, started once for all tests.
    public static readonly Lazy<string> Stubs = new Lazy<string>(() => Hasta("bash", "stubs/start.sh"));

    // One value or row of the SPDV database, read through PostgreSQL as the SQL Server stand-in stores it.
    public static string Sql(string sql)
    {
        _ = Stubs.Value;
        // -tA prints bare values joined by |, so two columns read as 1|36.55. ON_ERROR_STOP turns
        // a failing statement into a non-zero exit, which Hasta turns into a failed assertion.
        return Hasta("psql", "-h localhost -U spdv -d spdv -tA -v ON_ERROR_STOP=1", entrada: sql).Trim();
    }

    public static bool Esperar(Func<bool> condicion, int segundos = 30)
    {
        for (DateTime fin = DateTime.Now.AddSeconds(segundos); DateTime.Now < fin; Thread.Sleep(200))
            if (condicion())
                return true;
        return false;
    }

    public static bool Escucha(int puerto)
    {
        try
        {
            using (new TcpClient("127.0.0.1", puerto))
                return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
