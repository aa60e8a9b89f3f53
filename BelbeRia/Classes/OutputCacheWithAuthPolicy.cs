/*
 * An output caching policy used through its single Instance. Before the endpoint runs,
 * CacheRequestAsync turns caching on and allows lookup and storage only for GET and HEAD. After
 * the endpoint runs, ServeResponseAsync withdraws storage when the status is not 200. It reads
 * neither the Authorization header nor the user.
 */
using Microsoft.AspNetCore.OutputCaching;

namespace BelbeRia.Classes;

/// <summary>
/// Output cache policy like the default one, but it also caches responses to requests that carry
/// credentials: GET and HEAD requests whose response is 200.
/// </summary>
public sealed class OutputCacheWithAuthPolicy : IOutputCachePolicy
{
    public static readonly OutputCacheWithAuthPolicy Instance = new();

    private OutputCacheWithAuthPolicy()
    {
    }

    ValueTask IOutputCachePolicy.CacheRequestAsync(OutputCacheContext context, CancellationToken cancellation)
    {
        var request = context.HttpContext.Request;
        var attemptOutputCaching = HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method);
        context.EnableOutputCaching = true;
        context.AllowCacheLookup = attemptOutputCaching;
        context.AllowCacheStorage = attemptOutputCaching;
        // Locking lets concurrent requests for the same key wait for the first response instead of
        // each one running the endpoint.
        context.AllowLocking = true;
        context.CacheVaryByRules.QueryKeys = "*";
        return ValueTask.CompletedTask;
    }

    ValueTask IOutputCachePolicy.ServeFromCacheAsync(OutputCacheContext context, CancellationToken cancellation)
    {
        return ValueTask.CompletedTask;
    }

    ValueTask IOutputCachePolicy.ServeResponseAsync(OutputCacheContext context, CancellationToken cancellation)
    {
        if (context.HttpContext.Response.StatusCode != StatusCodes.Status200OK)
            context.AllowCacheStorage = false;
        return ValueTask.CompletedTask;
    }
}
