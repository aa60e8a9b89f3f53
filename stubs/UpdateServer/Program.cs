// Stand-in for the update server behind the desktop part's Api:Url (it cannot be had here).
// GET /files/{app} answers the JSON list of the installers kept in <root>/<app>/, newest version
// first (the version is taken from the file name, e.g. ValvoVio-1.0.0.12.exe), and
// GET /files/{app}/{file} serves one of them.
// Usage: UpdateServer <port> <root>
using System.Text.RegularExpressions;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: UpdateServer <port> <root>");
    return 2;
}
var root = Path.GetFullPath(args[1]);

var app = WebApplication.Create();

app.MapGet("/files/{system}", (string system, HttpRequest request) =>
{
    var folder = Path.Combine(root, Path.GetFileName(system));
    var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
    var list = files
        .Select(file => (Name: Path.GetFileName(file), Match: Regex.Match(Path.GetFileNameWithoutExtension(file), @"\d+(\.\d+){1,3}$")))
        .Where(file => file.Match.Success)
        .OrderByDescending(file => Version.Parse(file.Match.Value))
        .Select(file => new
        {
            Version = file.Match.Value,
            Enabled = 1,
            FileName = file.Name,
            Url = $"{request.Scheme}://{request.Host}/files/{Uri.EscapeDataString(system)}/{Uri.EscapeDataString(file.Name)}"
        });
    return Results.Json(list);
});

app.MapGet("/files/{system}/{file}", (string system, string file) =>
{
    var path = Path.Combine(root, Path.GetFileName(system), Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(file)) : Results.NotFound();
});

app.Run($"http://127.0.0.1:{port}");
return 0;
