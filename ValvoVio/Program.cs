using Microsoft.Extensions.Configuration;
using ValvoVio.Classes;

internal static class Program
{
    /// <summary>
    /// Settings read from appsettings.json beside the program (Api:Url).
    /// </summary>
    public static IConfiguration Configuration { get; private set; } = null!;

    /// <summary>
    /// Opens the main window, which checks for a newer version once it is shown.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        ApplicationConfiguration.Initialize();
        VarGlobals.GlobalRootDocsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ValvoVio");

        using var mainForm = new Form { Text = "ValvoVio", Width = 480, Height = 240 };
        mainForm.Shown += (_, _) => new UpdateApp().CheckUpdate();
        Application.Run(mainForm);
    }
}
