/*
 * Holds application settings as plain mutable properties, with no defaults or validation.
 */
using RalsaRo.Services;

namespace RalsaRo;

public class PublicVariables
{
    public string MSSqlConnectionString { get; set; }
    public string DbHangConnectionString { get; set; }
    public string SQLiteDbConnection { get; set; }
    public bool DebugMode { get; set; }
    public string Url { get; set; }
    public int CacheDuration { get; set; }
    public string RootDataPath { get; set; }
    public string PdvDbName { get; set; }
    /// <summary>
    /// When false, ContextService.SetContext replaces the captured client IP with an empty string.
    /// </summary>
    public bool ShowIpLogs { get; set; }
}
