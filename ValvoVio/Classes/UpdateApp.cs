/*
 * Checks a remote endpoint for a newer build of the running program and, if the user agrees,
 * downloads and launches its installer. The constructor must run first, because it sets
 * UpdateApiUrl and adds User-Agent headers to the shared client. CheckUpdate then fetches a JSON
 * file list and compares the first entry with the running executable's version. If the user
 * accepts, it streams the file into an "installer" folder under VarGlobals.GlobalRootDocsPath and
 * starts it elevated through StartProcess.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Versioning;
namespace ValvoVio.Classes;

internal class UpdateApp
{
    public static string UpdateApiUrl;
    /// <summary>
    /// Appended to the request path, so the list comes from UpdateApiUrl + "/files/32".
    /// </summary>
    public static int SystemApp = 32; 
    /// <summary>
    /// Shared by all instances, so the headers added in the constructor apply to every later
    /// request made through it.
    /// </summary>
    static readonly HttpClient HttpClient = new HttpClient();
    public UpdateApp()
    {
        string frameworkVersion = "N/A";
        Assembly executingAssembly = Assembly.GetExecutingAssembly();

        TargetFrameworkAttribute? targetFramework =
              executingAssembly.GetCustomAttribute<TargetFrameworkAttribute>();

        // FrameworkName has the form ".NETCoreApp,Version=v8.0", so splitting on '=' gives "v8.0";
        // without an '=' the value stays "N/A".
        if (targetFramework != null && targetFramework.FrameworkName.Contains('='))
        {
            frameworkVersion = targetFramework.FrameworkName.Split('=')[1];
        }

        UpdateApiUrl = Program.Configuration["Api:Url"] ?? "https://files.updates.example";

        HttpClient.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(".NET", frameworkVersion));
        HttpClient.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(executingAssembly.GetName().Name, FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileVersion));
        HttpClient.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("(+" + UpdateApiUrl + ")"));
    }
    /// <summary>
    /// Because this is async void, callers cannot await it or observe failures, so every exception
    /// is caught below and shown in a message box.
    /// </summary>
    public async void CheckUpdate(bool autorun = true)
    {
        try
        {
            List<FileData> filesData = new List<FileData>();
            bool res = false;
            string url = UpdateApiUrl + "/files/" + SystemApp;
            HttpResponseMessage response = await HttpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                filesData = JsonConvert.DeserializeObject<List<FileData>>(await response.Content.ReadAsStringAsync());
                string outputString = JsonConvert.SerializeObject(filesData, Newtonsoft.Json.Formatting.Indented);
                Debug.WriteLine(outputString);
                res = true;
            }
            else
            {
                Debug.WriteLine($"Error (382) al llamar al API - {response.StatusCode}");
            }


            // A failed HTTP status, a null list or an empty list ends the check without telling
            // the user.
            if (!res) return;
            if (filesData == null || filesData.Count == 0) return;

            // Only the first entry is considered; a null Version or an Enabled value other than 1
            // ends the check.
            FileData fileData = filesData[0];
            if (fileData.Version == null) return;
            if (fileData.Enabled != 1) return;


            if (Environment.ProcessPath == null) return;

            // Obtiene la información de la versión desde el ejecutable
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Environment.ProcessPath);
            string fileVersion = fileVersionInfo.FileVersion;
            int FilePrivatePart = fileVersionInfo.FilePrivatePart;


            string[] versionParts = fileData.Version.Split('.');
            int latestPrivatePart = int.Parse(versionParts[versionParts.Length - 1]);



            // An equal or lower remote number counts as current: 15 against a running private part
            // of 15 shows the up-to-date message.
            if (latestPrivatePart <= FilePrivatePart)
            {
                MessageBox.Show("Tiene la ultima version: " + fileData.Version, "Actualización", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = MessageBox.Show("Se encuentra disponible una nueva version: " + fileData.Version + ". ¿Deseas actualizar a la ultima version disponible?", "Version Actual: " + fileVersion, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            string tempDirectory = Path.Combine(VarGlobals.GlobalRootDocsPath, "installer");

            Directory.CreateDirectory(tempDirectory);

            // When the server sends no name, the file is named after the number, for example
            // "15.exe".
            fileData.FileName ??= latestPrivatePart + ".exe";  // For NULL
            string downloadedFilePath = Path.Combine(VarGlobals.GlobalRootDocsPath, "installer", fileData.FileName);

            string installerRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(tempDirectory)) + Path.DirectorySeparatorChar;
            // Rejects names such as "..\x.exe" that resolve outside the installer folder. The
            // trailing separator keeps a sibling folder like "installer2" from matching the
            // prefix.
            if (!Path.GetFullPath(downloadedFilePath).StartsWith(installerRoot, StringComparison.OrdinalIgnoreCase)) return;

            if (fileData.Url == null) return;

            await DownloadFileV2Async(fileData.Url, downloadedFilePath);

            // Start the process
            if (!this.StartProcess(downloadedFilePath, "/VERYSILENT /SUPPRESSMSGBOXES /FORCECLOSEAPPLICATIONS"))
                MessageBox.Show("Error al iniciar el instalador - " + downloadedFilePath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al revisar version - " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Buffers the whole body in memory before writing it, and throws on a non-success status.
    /// </summary>
    private static async Task DownloadFileAsync(string fileUrl, string destinationPath)
    {
        using var client = new HttpClient();
        var response = await client.GetAsync(fileUrl);
        response.EnsureSuccessStatusCode();

        var fileBytes = await response.Content.ReadAsByteArrayAsync();
        await File.WriteAllBytesAsync(destinationPath, fileBytes);
    }

    private static async Task DownloadFileV2Async(string fileUrl, string destinationPath)
    {
        using var client = new HttpClient();
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk instead of being buffered whole.
        var response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create overwrites an earlier download with the same name.
        using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
        await stream.CopyToAsync(fileStream);
    }

    private bool StartProcess(string filePath, string? arguments)
    {
        if (!File.Exists(filePath)) return false;

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = filePath,
            WorkingDirectory = Path.GetDirectoryName(filePath),
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",

            WindowStyle = ProcessWindowStyle.Minimized,
        };
        // Any launch failure, such as a declined elevation prompt, is swallowed and returned as
        // false, so the caller shows its error box.
        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch { }
        return false;
    }

}
