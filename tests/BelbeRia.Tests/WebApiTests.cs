/*
 * All tests in the "WebApi" collection share one web API process, which WebApiFixture starts
 * against the shared SQL stub. The fixture first records whether the stub's folder lacked
 * BDPdv_Ventas.sqlite. It then starts the API and stops it, and starts it again with a known
 * RootDataPath so log files can be read. Tests call the API over HTTP on port 5017 and check the
 * effects by querying the stub directly with SqlClient. Uploads are built as a DataSet inside a
 * StatsResponse, serialized to JSON, compressed with CompressStringV2Async and base64-encoded into
 * UploadDatav2. Since the tests share the database, each upload test uses a different sales date.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BralaLin;
using BralaLin.Models;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Xunit;

namespace BelbeRia.Tests;

/// <summary>
/// The web API started twice with argument 1 on a stand-in with an empty folder: the first start
/// creates the sales database, the second finds it and keeps serving.
/// </summary>
public sealed class WebApiFixture : IAsyncLifetime
{
    /// <summary>
    /// The stub is shared, so FolderWasEmpty is true only if no earlier start against it created
    /// the database file.
    /// </summary>
    public SqlServerStandIn SqlServer => SqlServerStandIn.Shared;
    public string RootDataPath { get; } = Programs.NewFolder();
    public bool FolderWasEmpty { get; private set; }
    public bool FirstStartServed { get; private set; }
    private Process? _webApi;

    public async Task InitializeAsync()
    {
        // Checked before the first start, because that start is expected to create the file.
        FolderWasEmpty = !File.Exists(Path.Combine(SqlServer.Folder, "BDPdv_Ventas.sqlite"));
        var first = Programs.StartWebApi(SqlServer, ["1"]);
        // Recorded rather than asserted here; FirstStartCreatesTheSalesDatabaseAndItsView asserts
        // it.
        FirstStartServed = await Programs.ServesAsync(first);
        Programs.Stop(first);
        // The second start gets a RootDataPath the fixture knows, so
        // RequestsAreLoggedToFilesAndGetsAreCached can find its Logs folder.
        _webApi = Programs.StartWebApi(SqlServer, ["1"], new Dictionary<string, string> { ["RootDataPath"] = RootDataPath });
        Assert.True(await Programs.ServesAsync(_webApi), "The second start did not serve.");
    }

    public Task DisposeAsync()
    {
        // The first process was already stopped in InitializeAsync, so only the second one
        // remains.
        if (_webApi != null) Programs.Stop(_webApi);
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit creates WebApiFixture once for every class marked [Collection("WebApi")] and shares it
/// among them.
/// </summary>
[CollectionDefinition("WebApi")]
public class WebApiCollection : ICollectionFixture<WebApiFixture>;

[Collection("WebApi")]
public class WebApiTests(WebApiFixture fixture)
{
    private const string ApiKey = "dev-api-key-placeholder";

    private SqlConnection Open()
    {
        // The database name is appended to the stub's connection string so that queries run
        // against BDPdv_Ventas.
        var connection = new SqlConnection(fixture.SqlServer.ConnectionString + ";Database=BDPdv_Ventas");
        connection.Open();
        return connection;
    }

    [Fact]
    public void FirstStartCreatesTheSalesDatabaseAndItsView()
    {
        Assert.True(fixture.FolderWasEmpty && fixture.FirstStartServed);
        using var connection = Open();
        using var reader = new SqlCommand("SELECT aCve, aTabDes, aLen, aPre1 FROM vwPlu ORDER BY aCve", connection).ExecuteReader();
        var rows = new List<(string, string, int, decimal)>();
        while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetDecimal(3)));
        // The view is expected to hold exactly these two rows, in aCve order.
        Assert.Equal([("1001", "Bebidas", 4, 15.00m), ("2001", "Alimentos", 4, 45.50m)], rows);
    }

    [Fact]
    public async Task SwaggerDocumentsDescribeTheApiKeyAndTheSalesDateHeader()
    {
        using var v3 = JsonDocument.Parse(await Programs.Http.GetStringAsync("/swagger/v1/openapiV3.json"));
        // The OpenAPI 3 document must declare an apiKey security scheme and list x-salesdate as a
        // header parameter of POST /api/Upload.
        Assert.Equal("apiKey", v3.RootElement.GetProperty("components").GetProperty("securitySchemes").GetProperty("ApiKey").GetProperty("type").GetString());
        var post = v3.RootElement.GetProperty("paths").GetProperty("/api/Upload").GetProperty("post");
        Assert.Contains(post.GetProperty("parameters").EnumerateArray(), p => p.GetProperty("name").GetString() == "x-salesdate" && p.GetProperty("in").GetString() == "header");
        var tags = v3.RootElement.TryGetProperty("tags", out var t) ? t.EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToList() : [];
        // Tags must already be in ordinal order; a document with no tags gives an empty list and
        // passes.
        Assert.Equal(tags.Order(StringComparer.Ordinal), tags);

        using var v2 = JsonDocument.Parse(await Programs.Http.GetStringAsync("/swagger/v1/swaggerV2.json"));
        Assert.Equal("2.0", v2.RootElement.GetProperty("swagger").GetString());
        // The Swagger 2 document must name the key header x-api-key and also list x-salesdate.
        Assert.Equal("x-api-key", v2.RootElement.GetProperty("securityDefinitions").GetProperty("ApiKey").GetProperty("name").GetString());
        Assert.Contains(v2.RootElement.GetProperty("paths").GetProperty("/api/Upload").GetProperty("post").GetProperty("parameters").EnumerateArray(), p => p.GetProperty("name").GetString() == "x-salesdate");

        Assert.Contains("swagger", await Programs.Http.GetStringAsync("/index.html"), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task HealthAnswersJsonAndTheDashboardListsTheEndpoint()
    {
        using var health = JsonDocument.Parse(await Programs.Http.GetStringAsync("/health/ready"));
        Assert.Equal("Healthy", health.RootElement.GetProperty("status").GetString());

        var page = "";
        // Polls the dashboard up to 40 times, 500 ms apart, because the page may not show a result
        // when first loaded.
        for (var i = 0; i < 40 && !page.Contains("Healthy"); i++, await Task.Delay(500))
            page = await Programs.Http.GetStringAsync("/dashboard");
        Assert.Contains("Healthcheck API", page);
        Assert.Contains("Healthy", page);
    }

    [Fact]
    public async Task HangfireDashboardOpens()
    {
        // The fixture leaves the Hangfire connection in place, so the dashboard is mapped here,
        // unlike in the StartTests case with an empty connection.
        using var response = await Programs.Http.GetAsync("/hangfire");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Hangfire", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A status other than "200" is expected to make the API answer with an error body instead of
    /// storing the upload.
    /// </summary>
    private static async Task<UploadDatav2> UploadAsync(DateTime salesDate, string status = "200")
    {
        var data = new DataSet();
        var cta = data.Tables.Add("pdv_cta");
        cta.Columns.Add("folio", typeof(int));
        cta.Columns.Add("cajero", typeof(string));
        cta.Columns.Add("total", typeof(decimal));
        cta.Rows.Add(1, "ANA", 120.50m);
        cta.Rows.Add(2, "LUIS", 80.25m);
        var tbt = data.Tables.Add("pdvtbt");
        tbt.Columns.Add("cve", typeof(string));
        tbt.Columns.Add("des", typeof(string));
        tbt.Rows.Add("01", "Bebidas");
        tbt.Rows.Add("02", "Alimentos");
        var stats = new StatsResponse { Status = 200, Client = 1, Site = 1, SiteName = "Centro", SalesDate = salesDate, Now = 1, Data = data };
        var json = JsonConvert.SerializeObject(stats);
        // JSON is compressed with CompressStringV2Async and then base64-encoded, and the result
        // goes into Data.
        return new UploadDatav2 { Status = status, Client = "1", Site = "1", SiteName = "Centro", SalesDate = salesDate, Data = Convert.ToBase64String(await SubsFuncsGeneric.CompressStringV2Async(json)) };
    }

    private static async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(UploadDatav2 upload, string? apiKey, string? salesDateHeader = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/Upload") { Content = JsonContent.Create(upload) };
        // Sending no key, or a changed key, exercises the two 401 answers.
        if (apiKey != null) request.Headers.Add("X-Api-Key", apiKey);
        if (salesDateHeader != null) request.Headers.Add("x-salesdate", salesDateHeader);
        using var response = await Programs.Http.SendAsync(request);
        // Clone makes the element independent of its JsonDocument, so it stays valid after this
        // method returns.
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    [Fact]
    public async Task UploadStoresTheDayOfSalesOncePerDate()
    {
        var salesDate = DateTime.Today;
        var (status, body) = await PostAsync(await UploadAsync(salesDate), ApiKey);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("202", body.GetProperty("status").GetString());
        // On success the message carries the sales date as yyyy-MM-dd.
        Assert.Equal("Procesados - " + salesDate.ToString("yyyy-MM-dd"), body.GetProperty("msg").GetString());

        using var connection = Open();
        (int Count, DateTime LastUpdated) Data()
        {
            // The data table is expected to hold one row per sales date; the query returns when
            // that row was last updated.
            using var cmd = new SqlCommand("SELECT data_lastupdatedon FROM data WHERE data_salesdate = @d", connection);
            cmd.Parameters.Add("@d", SqlDbType.DateTime2).Value = salesDate;
            using var reader = cmd.ExecuteReader();
            var dates = new List<DateTime>();
            while (reader.Read()) dates.Add(reader.GetDateTime(0));
            return (dates.Count, dates.Max());
        }
        List<string> Cta()
        {
            using var reader = new SqlCommand("SELECT pdvcta_folio, pdvcta_status, pdvcta_now, pdvcta_fechaventa, pdvcta_dayofweek, pdvcta_total FROM pdvcta ORDER BY pdvcta_folio", connection).ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
                rows.Add($"{reader.GetInt32(0)}|{reader.GetInt32(1)}|{reader.GetInt32(2)}|{reader.GetDateTime(3):yyyy-MM-dd}|{reader.GetInt32(4)}|{reader.GetDecimal(5).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            return rows;
        }
        var first = Data();
        Assert.Equal(1, first.Count);
        var day = $"{salesDate:yyyy-MM-dd}|{(int)salesDate.DayOfWeek}";
        // Each pdv_cta row is stored with status 1, now 1, the sales date and DayOfWeek as a
        // number (Sunday is 0); on a Wednesday, for example, day ends in "|3".
        Assert.Equal([$"1|1|1|{day}|120.50", $"2|1|1|{day}|80.25"], Cta());
        Assert.Equal(2, (int)new SqlCommand("SELECT COUNT(*) FROM pdvtbt WHERE pdvtbt_status = 1", connection).ExecuteScalar());

        // The short pause lets the second upload's data_lastupdatedon be strictly later than the
        // first.
        await Task.Delay(50);
        (status, body) = await PostAsync(await UploadAsync(salesDate), ApiKey);
        Assert.Equal("202", body.GetProperty("status").GetString());
        var second = Data();
        // A second upload for the same date replaces the day instead of adding to it: still one
        // data row, two pdvcta rows and two pdvtbt rows in all.
        Assert.Equal(1, second.Count);
        Assert.True(second.LastUpdated > first.LastUpdated);
        Assert.Equal(2, Cta().Count);
        Assert.Equal(2, (int)new SqlCommand("SELECT COUNT(*) FROM pdvtbt", connection).ExecuteScalar());
    }

    [Fact]
    public async Task UploadRefusesMissingOrWrongKeysAndAnswersErrorForAnotherStatus()
    {
        // Three days back keeps this date apart from the other upload tests.
        var upload = await UploadAsync(DateTime.Today.AddDays(-3));
        var (status, body) = await PostAsync(upload, null);
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("API Key missing", body.GetProperty("error").GetString());
        (status, body) = await PostAsync(upload, ApiKey.ToUpperInvariant());
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Invalid API Key", body.GetProperty("error").GetString());

        (status, body) = await PostAsync(await UploadAsync(DateTime.Today.AddDays(-3), "100"), ApiKey);
        Assert.Equal("500", body.GetProperty("status").GetString());
        Assert.Equal("Error", body.GetProperty("msg").GetString());
    }

    [Fact]
    public async Task RequestsAreLoggedToFilesAndGetsAreCached()
    {
        // The x-salesdate header value is expected to appear in the request log line.
        await PostAsync(await UploadAsync(DateTime.Today.AddDays(-5), "100"), ApiKey, "2026/01/02");
        var logs = Path.Combine(fixture.RootDataPath, "Logs");
        var logged = "";
        // Polls up to 20 times, 250 ms apart; FileShare.ReadWrite lets the test read log files
        // that the API still holds open for writing.
        for (var i = 0; i < 20 && !logged.Contains("SalesDate: 2026/01/02"); i++, await Task.Delay(250))
            logged = string.Concat(Directory.GetFiles(logs, "webapi_2*.log").Select(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd(); }));
        Assert.Matches(@"HTTP POST /api/Upload responded 200 in [\d.]+ ms, SalesDate: 2026/01/02", logged);

        var first = await Programs.Http.GetStringAsync("/health/ready");
        // Two reads of /health/ready must return identical text, which the test takes as the
        // response being cached.
        Assert.Equal(first, await Programs.Http.GetStringAsync("/health/ready"));
    }
}
