using System.Reflection;

/// <summary>
/// Members that .NET Framework 4.8 lacks and this part uses, as C# 14 extension members.
/// </summary>
internal static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>
        /// The program's own file: under Mono the process is the mono binary, so this is the entry
        /// assembly's location, as the exe is on Windows.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Path)
    {
        public static string TrimEndingDirectorySeparator(string path)
        {
            var trim = path.Length > 1 && (path.EndsWith("/") || path.EndsWith("\\")) && path != Path.GetPathRoot(path);
            return trim ? path.Substring(0, path.Length - 1) : path;
        }
    }

    extension(File)
    {
        public static Task WriteAllBytesAsync(string path, byte[] bytes) => Task.Run(() => File.WriteAllBytes(path, bytes));
    }

    extension(string text)
    {
        public bool Contains(char value) => text.IndexOf(value) >= 0;
    }

    extension(Application)
    {
        /// <summary>
        /// .NET Framework takes its DPI awareness from the manifest, so the mode is not applied.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}
