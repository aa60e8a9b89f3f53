/*
 * Calls library helpers in-process: gzip round trips of text and streams, building a key index
 * from a DataTable, trimming a table in place, and ContextService.SetContext reading a
 * DefaultHttpContext. ContextService is built from an in-memory configuration and a
 * PublicVariables whose ShowIpLogs decides whether the client address is kept.
 */
using System.Data;
using System.Net;
using System.Security.Claims;
using BralaLin;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RalsaRo;
using RalsaRo.Services;
using Xunit;

namespace BelbeRia.Tests;

public class LibraryTests
{
    /// <summary>
    /// The text has multi-byte UTF-8 characters (í, ñ, ú, €), so its byte count differs from its
    /// character count, and the trailer check below depends on bytes.
    /// </summary>
    private const string Text = "Ventas del día: ñandú, 120.50 €";

    [Fact]
    public async Task CompressedTextComesBackUnchanged()
    {
        var gzipped = await SubsFuncsGeneric.CompressStringAsync(Text);
        Assert.Equal(Text, await SubsFuncsGeneric.DecompressStringAsync(gzipped));
        // A complete gzip member ends with the length of the text it holds.
        Assert.Equal(BitConverter.GetBytes(System.Text.Encoding.UTF8.GetByteCount(Text)), gzipped[^4..]);
        // Only the V2 round trip is checked here; its byte layout is not.
        Assert.Equal(Text, await SubsFuncsGeneric.DecompressStringV2Async(await SubsFuncsGeneric.CompressStringV2Async(Text)));

        var source = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Text));
        // The stream form reads the source stream and returns the compressed bytes, which are
        // wrapped in a new stream for decompression.
        var compressed = await SubsFuncsGeneric.CompressStreamAsync(source);
        Assert.Equal(Text, await SubsFuncsGeneric.DecompressStreamAsync(new MemoryStream(compressed)));
    }

    [Fact]
    public void BuildIndexKeepsTheLastRowOfADuplicateKey()
    {
        var table = new DataTable();
        table.Columns.Add("value", typeof(int));
        table.Columns.Add("cve", typeof(string));
        table.Rows.Add(1, "A");
        table.Rows.Add(2, "B");
        table.Rows.Add(3, "A");

        // Column 1 ("cve") is the key; the rows A, B, A give two keys, and the later A row (value
        // 3) replaces the first one (value 1).
        var index = SubsFuncsGeneric.BuildIndex(table, 1);

        Assert.Equal(2, index.Count);
        Assert.Equal(3, index["A"]["value"]);
    }

    [Fact]
    public void TrimDatatableTrimsTextAndEmptiesNulls()
    {
        var table = new DataTable();
        table.Columns.Add("name", typeof(string));
        table.Columns.Add("amount", typeof(int));
        table.Rows.Add("  Agua  ", 5);
        table.Rows.Add(DBNull.Value, DBNull.Value);

        // Assert.Same shows that the table is changed in place and the same instance is returned.
        Assert.Same(table, SubsFuncsGeneric.Trim_Datatable(table));
        Assert.Equal("Agua", table.Rows[0]["name"]);
        // DBNull in a string column becomes "", while the int column keeps DBNull.
        Assert.Equal("", table.Rows[1]["name"]);
        Assert.Equal(DBNull.Value, table.Rows[1]["amount"]);
    }

    private static ContextService Context(HttpContext httpContext, bool showIpLogs)
    {
        // These are the two settings whose values SetContext is expected to copy into MsSqlConn
        // and PdvDbName.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:MSSqlConnection"] = "Server=127.0.0.1,1433",
            ["PdvDbName"] = "BDPdv_Ventas"
        }).Build();
        return new ContextService(new HttpContextAccessor { HttpContext = httpContext }, NullLogger<ContextService>.Instance, configuration, new PublicVariables { ShowIpLogs = showIpLogs });
    }

    private static DefaultHttpContext Request()
    {
        var httpContext = new DefaultHttpContext { TraceIdentifier = "trace-1" };
        httpContext.Request.Method = "POST";
        httpContext.Request.Path = "/api/Upload";
        httpContext.Request.QueryString = new QueryString("?site=1");
        httpContext.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.7");
        return httpContext;
    }

    [Fact]
    public void SetContextTakesTheRequestAndBlanksTheIpUnlessShowIpLogs()
    {
        var hidden = Context(Request(), false);
        hidden.SetContext();
        // Guid comes from TraceIdentifier and Path joins the path with the query string; Ip is
        // blank because ShowIpLogs is false.
        Assert.Equal(("trace-1", "/api/Upload?site=1", "", "POST"), (hidden.Guid, hidden.Path, hidden.Ip, hidden.Method));
        Assert.Equal(("anonymous@email.com", "users", 0), (hidden.User, hidden.Role, hidden.Userid));
        Assert.Equal(("Server=127.0.0.1,1433", "BDPdv_Ventas"), (hidden.MsSqlConn, hidden.PdvDbName));

        var shown = Context(Request(), true);
        shown.SetContext();
        Assert.Equal("192.0.2.7", shown.Ip);
    }

    [Fact]
    public void SetContextKeepsNameAndRoleWhenTheUserIdIsNotANumber()
    {
        var httpContext = Request();
        httpContext.User = new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim(ClaimTypes.Name, "ana@example.com"),
            new Claim(ClaimTypes.Role, "uploads"),
            new Claim("userid", "abc")
        ], "test"));
        var context = Context(httpContext, false);
        context.SetContext();
        // A userid claim that is not a number leaves Userid at 0, while name and role are still
        // read from their claims.
        Assert.Equal(("ana@example.com", "uploads", 0), (context.User, context.Role, context.Userid));
    }
}
