using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BelbeRia.Attributes;

/// <summary>
/// API key authorization attribute.
/// </summary>
public class ApiKeyAuthorizationAttribute :  TypeFilterAttribute
{
    /// <summary>
    /// API key authorization.
    /// </summary>
    public ApiKeyAuthorizationAttribute() : base(typeof(ApiKeyAuthorizationFilter))
    {
    }

    /// <summary>
    /// API key authorization filter.
    /// </summary>
    private class ApiKeyAuthorizationFilter : IAuthorizationFilter
    {
        /// <summary>
        /// TypeFilterAttribute builds this filter for each use and supplies the configuration from
        /// dependency injection.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// API key authorization.
        /// </summary>
        /// <param name="configuration"></param>
        public ApiKeyAuthorizationFilter(IConfiguration configuration)
        {
            _configuration = configuration;
        }
        /// <summary>
        /// API key authorization.
        /// </summary>
        /// <param name="context"></param>
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!context.HttpContext.Request.Headers.TryGetValue("X-Api-Key", out var apiKeyValue))
            {
                // No API key, deny access
                ReturnUnauthorizedJson(context, "API Key missing");
                return ;
            }
            var apikey = _configuration.GetValue<string>("Authentication:ApiKey");
            // Converting the header values to a string joins repeated X-Api-Key headers with
            // commas, so a request that sends the header twice never matches the key.
            string headerKey = apiKeyValue;
            // The comparison is ordinal and case-sensitive, so the header must match the
            // configured key exactly.
            if (apikey.Equals(headerKey))
            {
                // Valid API key, allow access
                return;
            }
            // Invalid API key, deny access
            ReturnUnauthorizedJson(context, "Invalid API Key");

        }

        private void ReturnUnauthorizedJson(AuthorizationFilterContext context, string errorMessage)
        {
            var result = new
            {
                Error = errorMessage
            };
            var jsonResult = new JsonResult(result)
            {
                StatusCode = StatusCodes.Status401Unauthorized
            };
            // Setting a result stops the request here, so the action never runs and the client
            // gets this 401 JSON body.
            context.Result = jsonResult;
        }
    }
    
}
