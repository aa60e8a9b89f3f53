/*
 * Holds shared helpers that find build output under the solution root, make temp folders and free
 * ports, and start child processes that are killed when the test host exits. StartWebApi runs the
 * built web API dll with a connection string to a SqlServerStandIn and a fresh RootDataPath, and
 * ServesAsync polls the fixed address on port 5017 until the API answers. Test parallelization is
 * off for the assembly, since any two web API processes would both need port 5017.
 * SqlServerStandIn starts the stub SQL Server dll and counts it ready once a TCP connect succeeds;
 * Shared is one lazily made instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeRia.Tests;

/// <summary>
/// Where the built programs are, and how the tests start them as their users do.
/// </summary>
public static class Programs
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// AppContext.BaseDirectory is bin/&lt;configuration&gt;/&lt;framework&gt;/, so the parent's
    /// name is the configuration; for example, .../bin/Debug/net10.0/ gives "Debug".
    /// </summary>
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string WebDir = Path.Combine(Root, "BelbeRia", "bin", Configuration, "net10.0");
    public static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:5017"), Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Climbs parent folders until one holds BelbeRia.slnx; TrimEnd('/') makes GetDirectoryName go
    /// up a level instead of dropping only the trailing slash.
    /// </summary>
    private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "BelbeRia.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens; the folders are not removed here.
        var folder = Path.Combine(Path.GetTempPath(), "belberia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port, and stopping the listener releases it so a child
        // process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process Start(string fileName, IEnumerable<string> args, string workingDirectory, IDictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(fileName) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        var process = Process.Start(info)!;
        // The empty handlers, together with BeginOutputReadLine and BeginErrorReadLine, keep
        // draining the redirected pipes so a talkative child never blocks on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Kills the child when the test host exits, which also covers instances that no test
        // stops, such as the shared SQL stub.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop(process);
        return process;
    }

    public static void Stop(Process process)
    {
        try
        {
            // Kill(true) ends the whole process tree, then waits up to 10 seconds; an
            // InvalidOperationException from the process object is ignored.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit(10000);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The web API as `dotnet run --project BelbeRia -- args` starts it, pointed at a
    /// SQL Server stand-in.
    /// </summary>
    public static Process StartWebApi(SqlServerStandIn sqlServer, string[] args, IDictionary<string, string>? settings = null)
    {
        // The double underscore maps to the ConnectionStrings:MSSqlConnection configuration key.
        var environment = new Dictionary<string, string>
        {
            ["ConnectionStrings__MSSqlConnection"] = sqlServer.ConnectionString,
            ["RootDataPath"] = NewFolder()
        };
        // Settings are applied after the defaults, so they override them, as WebApiFixture does
        // with RootDataPath.
        foreach (var (key, value) in settings ?? new Dictionary<string, string>()) environment[key] = value;
        // The dll runs directly under dotnet with WebDir as its working folder, and the test's
        // arguments follow the dll path.
        return Start("dotnet", [Path.Combine(WebDir, "BelbeRia.dll"), .. args], WebDir, environment);
    }

    /// <summary>
    /// True once the program answers on port 5017; false when it ends first.
    /// </summary>
    public static async Task<bool> ServesAsync(Process process)
    {
        // Up to 240 tries, 250 ms apart; any HTTP answer counts, even 503, and a process that has
        // exited ends the loop with false.
        for (var i = 0; i < 240 && !process.HasExited; i++)
        {
            try
            {
                using var response = await Http.GetAsync("/health/ready");
                return true;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(250);
            }
        }
        return false;
    }
}

/// <summary>
/// The SQL Server stand-in of stubs/SqlServer on a free loopback port, with a fresh data folder.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
    /// <summary>
    /// Lazy creates one shared server on first use; later starts against it see whatever data
    /// earlier tests left in its folder.
    /// </summary>
    private static readonly Lazy<SqlServerStandIn> SharedInstance = new(() => new SqlServerStandIn());
    public static SqlServerStandIn Shared => SharedInstance.Value;

    private readonly Process _process;
    /// <summary>
    /// Property initializers run before the constructor body, so Port and Folder are set when the
    /// start command is built.
    /// </summary>
    public int Port { get; } = Programs.FreePort();
    public string Folder { get; } = Programs.NewFolder();
    public string ConnectionString => $"Server=127.0.0.1,{Port};User Id=sa;Password=test-placeholder;Encrypt=False";

    public SqlServerStandIn()
    {
        var dll = Path.Combine(Programs.Root, "stubs", "SqlServer", "bin", Programs.Configuration, "net10.0", "SqlServer.dll");
        _process = Programs.Start("dotnet", [dll, Port.ToString(), Folder], Folder);
        // Up to 200 tries, 100 ms apart (about 20 seconds); an accepted TCP connection counts as
        // ready.
        for (var i = 0; i < 200; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The SQL Server stand-in did not start.");
    }

    public void Dispose() => Programs.Stop(_process);
}
