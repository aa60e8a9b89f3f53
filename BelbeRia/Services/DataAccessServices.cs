using BralaLin.Interfaces;
using BralaLin.Services;
using RalsaRo;
using RalsaRo.Interfaces;
using RalsaRo.Services;

namespace BelbeRia.Services;

public static class DataAccessServices
{
    /// <summary>
    /// PublicVariables is bound from the configuration keys named like its properties; the
    /// context and data services live for one request.
    /// </summary>
    public static IServiceCollection AddDataAccessServices(this IServiceCollection services)
    {
        services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().Get<PublicVariables>() ?? new PublicVariables());
        services.AddScoped<IContextService, ContextService>();
        services.AddScoped<IDataService, DataService>();
        return services;
    }
}
