/*
 * Checks DataService's readiness for an empresa against a fresh SqlServerStandIn. One test builds
 * the sales database from the two creation scripts and puts a copy of its SQLite file in a 7z
 * archive beside the test assembly. It then expects that validating empresa 1 creates the database
 * and its data file from that archive. The other expects an unlisted empresa, or one whose
 * database cannot be made, to be invalid.
 */
using System.Diagnostics;
using BralaLin.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RalsaRo;
using RalsaRo.Services;
using Xunit;

namespace BelbeRia.Tests;

/// <summary>
/// The sales database readiness that the start runs, beside the test assembly, where the
/// creation scripts are not.
/// </summary>
public class DataServiceTests
{
    private static DataService Service(SqlServerStandIn sqlServer, string pdvDbName, string rootDataPath)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:MSSqlConnection"] = sqlServer.ConnectionString,
            ["PdvDbName"] = pdvDbName,
            ["RootDataPath"] = rootDataPath,
            ["Empresas:0"] = "1"
        }).Build();
        var publicVariables = configuration.Get<PublicVariables>()!;
        var context = new ContextService(new HttpContextAccessor(), NullLogger<ContextService>.Instance, configuration, publicVariables);
        return new DataService(NullLogger<DataService>.Instance, configuration, publicVariables, context);
    }

    [Fact]
    public async Task ValidEmpresaRestoresTheDatabaseFromItsArchive()
    {
        using var sqlServer = new SqlServerStandIn();
        using (var connection = new SqlConnection(sqlServer.ConnectionString + ";Database=master"))
        {
            connection.Open();
            new SqlCommand(File.ReadAllText(Path.Combine(Programs.Root, "BelbeRia", "BDPdvVentas.sql")), connection).ExecuteNonQuery();
            new SqlCommand(File.ReadAllText(Path.Combine(Programs.Root, "BelbeRia", "BDPdvVentasData.sql")), connection).ExecuteNonQuery();
        }
        var work = Programs.NewFolder();
        File.Copy(Path.Combine(sqlServer.Folder, "BDPdv_Ventas.sqlite"), Path.Combine(work, "BDRestore.bak"));
        var archive = Path.Combine(AppContext.BaseDirectory, "BDRestore.7z");
        // The archive is deleted first because 7z's add command would otherwise add to an archive
        // left by an earlier run.
        File.Delete(archive);
        var zip = Process.Start(new ProcessStartInfo("7z", ["a", "-bso0", archive, "BDRestore.bak"]) { WorkingDirectory = work })!;
        zip.WaitForExit();
        try
        {
            var rootDataPath = Programs.NewFolder();
            var service = Service(sqlServer, "BDRestore", rootDataPath);
            Assert.False(await service.CheckDatabaseExists("BDRestore"));
            Assert.True(await service.IsThisAValidEmpresa(1));
            Assert.True(await service.CheckDatabaseExists("BDRestore"));
            Assert.True(File.Exists(Path.Combine(rootDataPath, "BDRestore_Data.mdf")));
            // The extracted backup must not be left in the data folder once the database exists.
            Assert.False(File.Exists(Path.Combine(rootDataPath, "BDRestore.bak")));

            using var restored = new SqlConnection(sqlServer.ConnectionString + ";Database=BDRestore");
            restored.Open();
            // Reading a known row through a view shows the data came across, not just an empty
            // database.
            Assert.Equal("Bebidas", new SqlCommand("SELECT aTabDes FROM vwPlu WHERE aCve = '1001'", restored).ExecuteScalar());
        }
        finally
        {
            File.Delete(archive);
        }
    }

    [Fact]
    public async Task EmpresaIsNotValidWhenUnlistedOrItsDatabaseCannotBeMade()
    {
        using var sqlServer = new SqlServerStandIn();
        var service = Service(sqlServer, "BDMissing", Programs.NewFolder());
        Assert.False(await service.IsThisAValidEmpresa(9));
        Assert.False(await service.CheckDatabaseExists("BDMissing"));
        // Empresa 1 is listed, but BDMissing does not exist and cannot be made, so it is still not
        // valid.
        Assert.False(await service.IsThisAValidEmpresa(1));
    }
}
