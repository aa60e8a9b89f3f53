/*
 * Runs the desktop program under mono on a private Xvfb display and checks how it reacts to a stub
 * update server that serves installer files from a temp folder. DisplayFixture starts Xvfb once
 * for the test class. Each test takes a free port, starts the stub with chosen installer names,
 * and copies the built program into a fresh folder whose appsettings.json points at that port. It
 * then waits, through xdotool, for a window whose title matches a pattern. Every test stops the
 * program and the server in finally, so a failed check leaves no process running.
 */
using System.Diagnostics;
using Xunit;

namespace BelbeRia.Tests;

/// <summary>
/// An X display of its own (Xvfb) for the desktop part.
/// </summary>
public sealed class DisplayFixture : IDisposable
{
    /// <summary>
    /// The display number is 100 plus the process id modulo 400, which keeps it in 100 to 499; for
    /// example, pid 1234 gives 1234 % 400 = 34, so the display is ":134".
    /// </summary>
    public string Display { get; } = ":" + (100 + Environment.ProcessId % 400);
    private readonly Process _xvfb;

    public DisplayFixture()
    {
        _xvfb = Programs.Start("Xvfb", [Display, "-screen", "0", "1024x768x24", "-nolisten", "tcp"], "/");
        // Xvfb gets one second to open its socket before any test starts a program on it, because
        // the constructor does no other readiness check.
        Thread.Sleep(1000);
    }

    public void Dispose() => Programs.Stop(_xvfb);
}

/// <summary>
/// The desktop part as its users start it (mono ValvoVio.exe), checking for updates against the
/// update server stand-in; its version is 1.0.0.10.
/// </summary>
public class DesktopTests(DisplayFixture display) : IClassFixture<DisplayFixture>
{
    /// <summary>
    /// Configuration comes from the test assembly's own bin folder, so the desktop build of the
    /// same configuration is used.
    /// </summary>
    private static readonly string ExeDir = Path.Combine(Programs.Root, "ValvoVio", "bin", Programs.Configuration, "net48");

    private static Process StartUpdateServer(int port, params string[] installers)
    {
        var root = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "32"));
        // Each installer goes into the "32" subfolder, and its content is "installer " plus its
        // name, so a download can be checked by its text.
        foreach (var installer in installers) File.WriteAllText(Path.Combine(root, "32", installer), "installer " + installer);
        var dll = Path.Combine(Programs.Root, "stubs", "UpdateServer", "bin", Programs.Configuration, "net10.0", "UpdateServer.dll");
        var server = Programs.Start("dotnet", [dll, port.ToString(), root], root);
        // Polls /files/32 up to 100 times, sleeping 200 ms after each failure, which gives about
        // 20 seconds; Wait() wraps the request failure in an AggregateException.
        for (var i = 0; i < 100; i++, Thread.Sleep(200))
        {
            try
            {
                new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/files/32").Wait();
                return server;
            }
            catch (AggregateException)
            {
            }
        }
        throw new InvalidOperationException("The update server stand-in did not start.");
    }

    private (Process App, string Home) StartDesktop(int apiPort)
    {
        var dir = Programs.NewFolder();
        // The program is copied so that each test writes its own appsettings.json beside it
        // without changing the build output.
        foreach (var file in Directory.GetFiles(ExeDir)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), $"{{ \"Api\": {{ \"Url\": \"http://127.0.0.1:{apiPort}\" }} }}");
        var home = Programs.NewFolder();
        // A fresh HOME isolates anything the program writes under the home folder and lets the
        // test find it; DISPLAY sends its windows to the fixture's Xvfb.
        var app = Programs.Start("mono", [Path.Combine(dir, "ValvoVio.exe")], dir, new Dictionary<string, string> { ["DISPLAY"] = display.Display, ["HOME"] = home });
        return (app, home);
    }

    private string? Xdotool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["DISPLAY"] = display.Display;
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Returns only the first line of stdout, and only on exit code 0; any nonzero exit, such
        // as a search that matches nothing, gives null.
        return process.ExitCode == 0 ? output.Split('\n')[0] : null;
    }

    private string WaitForWindow(string title)
    {
        // Tries up to 120 times at 500 ms, about a minute; the title is a pattern given to xdotool
        // search --name.
        for (var i = 0; i < 120; i++, Thread.Sleep(500))
            if (Xdotool("search", "--name", title) is { } window) return window;
        throw new TimeoutException($"No window titled {title}.");
    }

    [Fact]
    public void NoNewerVersionShowsTheUpToDateBox()
    {
        var port = Programs.FreePort();
        var server = StartUpdateServer(port, "ValvoVio-1.0.0.9.exe", "ValvoVio-1.0.0.10.exe");
        var (app, _) = StartDesktop(port);
        try
        {
            WaitForWindow("^Actualizaci");
        }
        finally
        {
            Programs.Stop(app);
            Programs.Stop(server);
        }
    }

    [Fact]
    public void NewerVersionAsksAndYesDownloadsTheInstaller()
    {
        var port = Programs.FreePort();
        var server = StartUpdateServer(port, "ValvoVio-1.0.0.5.exe", "ValvoVio-1.0.0.12.exe");
        var (app, home) = StartDesktop(port);
        try
        {
            var question = WaitForWindow("^Version Actual: 1.0.0.10$");
            // Return is sent to the question window, and the test expects this to accept the
            // download.
            Xdotool("key", "--window", question, "Return");
            var installer = Path.Combine(home, "ValvoVio", "installer", "ValvoVio-1.0.0.12.exe");
            // Waits up to 30 seconds for the file to appear, then another 500 ms so the write can
            // finish before its text is compared.
            for (var i = 0; i < 60 && !File.Exists(installer); i++) Thread.Sleep(500);
            Thread.Sleep(500);
            Assert.Equal("installer ValvoVio-1.0.0.12.exe", File.ReadAllText(installer));
        }
        finally
        {
            Programs.Stop(app);
            Programs.Stop(server);
        }
    }

    [Fact]
    public void NoUpdateServerShowsTheErrorBox()
    {
        // Nothing listens on this free port, so the update check fails and a window titled exactly
        // "Error" is expected.
        var (app, _) = StartDesktop(Programs.FreePort());
        try
        {
            WaitForWindow("^Error$");
        }
        finally
        {
            Programs.Stop(app);
        }
    }
}
