using Hangfire.Dashboard;

namespace BelbeRia.Classes;

/// <summary>
/// Lets the Hangfire dashboard open: the program registers no sign-in scheme, and Hangfire's
/// default filter refuses every request that is not local.
/// </summary>
public class HangfireCustomAuthorization : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        return true;
    }
}
