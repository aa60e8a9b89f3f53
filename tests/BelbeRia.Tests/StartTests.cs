/*
 * Starts the web API as a separate process and checks what it does at start-up. A missing or
 * unusable first argument should end the process with exit code 0. MaintenanceMode should answer
 * 503, and an empty Hangfire connection string should leave /hangfire unmapped. The two tests that
 * need a running API each use a SqlServerStandIn of their own and stop the process in finally.
 */
using System.Net;
using Xunit;

namespace BelbeRia.Tests;

public class StartTests
{
    /// <summary>
    /// The bare InlineData gives an empty args array; "uno" is not a number, and "9" is a number
    /// that is expected not to start the API.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("uno")]
    [InlineData("9")]
    public void StartEndsWithoutAValidEmpresa(params string[] args)
    {
        var process = Programs.StartWebApi(SqlServerStandIn.Shared, args);
        // The process must end by itself within 60 seconds.
        Assert.True(process.WaitForExit(60000), "The program kept running.");
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public async Task MaintenanceModeAnswers503()
    {
        using var sqlServer = new SqlServerStandIn();
        var process = Programs.StartWebApi(sqlServer, ["1"], new Dictionary<string, string> { ["MaintenanceMode"] = "true" });
        try
        {
            // ServesAsync counts any answer, so a 503 still counts as serving.
            Assert.True(await Programs.ServesAsync(process));
            using var response = await Programs.Http.GetAsync("/health/ready");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal("Service is undergoing maintenance. Please try again later.", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            Programs.Stop(process);
        }
    }

    [Fact]
    public async Task WithoutAHangfireConnectionTheApiStartsWithoutItsDashboard()
    {
        using var sqlServer = new SqlServerStandIn();
        // The empty value overrides the Hangfire connection string through the environment.
        var process = Programs.StartWebApi(sqlServer, ["1"], new Dictionary<string, string> { ["ConnectionStrings__Hangfire"] = "" });
        try
        {
            Assert.True(await Programs.ServesAsync(process), "The program ended at start.");
            using var response = await Programs.Http.GetAsync("/hangfire");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
        finally
        {
            Programs.Stop(process);
        }
    }
}
