/*
 * Captures details of the current HTTP request and caller into mutable properties when SetContext
 * is called. It first fills request data, configuration values and anonymous user defaults. It
 * then overwrites user, role and id from the principal's claims when any exist. A failure while
 * reading claims is logged, not thrown, so values set before the failure remain.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RalsaRo.Interfaces;

namespace RalsaRo.Services;

public class ContextService : IContextService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<ContextService> _logger;
    private readonly IConfiguration _configuration;
    private readonly PublicVariables _publicVariables;
    public string Guid { get; set; }
    public string Path { get; set; }
    public string Ip { get; set; }
    public string Method { get; set; }
    public string User { get; set; }
    public string Role { get; set; }
    public int Userid { get; set; }
    public string MsSqlConn { get; set; }
    public string PdvDbName { get; set; }

    public ContextService(IHttpContextAccessor httpContextAccessor, ILogger<ContextService> logger, IConfiguration configuration, PublicVariables publicVariables)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _configuration = configuration;
        _publicVariables = publicVariables;
    }

    public void SetContext()
    {
        // TraceIdentifier is the correlation id, and the failure log below uses it too.
        Guid = _httpContextAccessor.HttpContext.TraceIdentifier;
        // The query string is kept, so a request for /items?page=2 stores /items?page=2.
        Path = _httpContextAccessor.HttpContext.Request.Path + _httpContextAccessor.HttpContext.Request.QueryString;
        // Null when no remote address is available.
        Ip = _httpContextAccessor.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
        Method = _httpContextAccessor.HttpContext.Request.Method;
        // Defaults for callers without claims; they are kept only when the principal has no
        // claims.
        User = "anonymous@email.com";
        Role = "users";
        Userid = 0;
        MsSqlConn = _configuration["ConnectionStrings:MSSqlConnection"];
        PdvDbName = _configuration["PdvDbName"];
        
        if (!_publicVariables.ShowIpLogs)
        {
            Ip = string.Empty;
        }

        try
        {
            if (!_httpContextAccessor.HttpContext.User.Claims.Any()) return;
            
            // A missing name or role claim yields null, not the anonymous default.
            User = _httpContextAccessor.HttpContext
                .User
                .Claims
                .FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value;
            Role = _httpContextAccessor.HttpContext
                .User
                .Claims
                .FirstOrDefault(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value;
            // Convert.ToInt32 gives 0 for a missing claim but throws on non-numeric text, which is
            // caught below after User and Role are already set.
            Userid = Convert.ToInt32(_httpContextAccessor.HttpContext
                .User
                .Claims
                .FirstOrDefault(c => c.Type == "userid")?.Value);
        }
        catch (Exception e)
        {
           _logger.LogCritical(e, "Error SetContext {Guid}", Guid);
        }
    }
}
