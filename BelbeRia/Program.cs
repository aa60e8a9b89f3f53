using Hangfire;
using Hangfire.Dashboard;
using HealthChecks.UI.Client;
using HealthChecks.UI.Configuration;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.OpenApi.Models;
using Serilog;
using Serilog.Context;
using Serilog.Events;
using Serilog.Templates.Themes;
using SerilogTracing.Expressions;
using BralaLin.Interfaces;
using BelbeRia.Classes;
using BelbeRia.Filters;
using BelbeRia.Services;
using System.Net;
using System.Reflection;
using System.Text.Json.Serialization;
using ValvoVio;

internal class Program
{
    private static async Task Main(string[] args)
    {
        #region Variables locales de configuracion
        string appName = "CoreCASiWebApi";
        int cacheDuration = 6;

        // Config seq
        bool seqEnabled = false; string seqUrl = "http://192.168.1.65:4000/"; string seqKey = "xxx";

        // Config chk-ui
        string hUrl = "/health/ready"; bool logBatch = false;
        string rootDataPath = @"D:\CoreCasiApi";
        int daysHistory = 28;
        int httpPort = 5017;
        int healthChecksUiInterval = 15;
        bool showIpLogs = false;
        bool inDocker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
        string scheme = string.Empty;
        string basePath = string.Empty;
        string UIPath = "/dashboard";

        #endregion

        #region WebApplication Configuracion

        var builder = WebApplication.CreateBuilder(args);
        string docName = builder.Configuration["SwaggerUI:Name"] ?? string.Empty;
        rootDataPath = builder.Configuration["RootDataPath"] ?? rootDataPath;

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddOutputCache(options =>
        {
            options.AddBasePolicy(build => build.Cache().SetVaryByHeader("X-Api-Key"));
            options.DefaultExpirationTimeSpan = TimeSpan.FromSeconds(cacheDuration);
            options.AddPolicy("OutputCacheWithAuthPolicy", OutputCacheWithAuthPolicy.Instance);
            options.AddPolicy("NoCache", opt => opt.NoCache());
        });

        builder.Services.AddControllers(options => { options.Filters.Add(typeof(SetContextFilter)); })
            .ConfigureApiBehaviorOptions(options =>
            {
                options.SuppressConsumesConstraintForFormFileParameters = true;
                options.SuppressInferBindingSourcesForParameters = true;
                options.SuppressModelStateInvalidFilter = false;
                options.SuppressMapClientErrors = true;
                options.ClientErrorMapping[404].Link = "https://httpstatuses.com/404";
            })
            .AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.WriteIndented = true;
                options.JsonSerializerOptions.NumberHandling = JsonNumberHandling.AllowReadingFromString;
                options.JsonSerializerOptions.Converters.Add(new JsonResponseDecimalConverter());
            });

        //Priv.Can read table
        builder.Services.AddAuthorizationBuilder()
            .AddPolicy("POLICY_USR0", policy => policy.RequireRole(["users", "reports", "mods", "admins", "devel"]))
            .AddPolicy("POLICY_UPL0", policy => policy.RequireRole(["uploads", "admins", "devel"]))
            .AddPolicy("POLICY_MOD0", policy => policy.RequireRole(["mods", "admins", "devel"]))
            .AddPolicy("POLICY_ADM0", policy => policy.RequireRole(["admins", "devel"]))
            .AddPolicy("POLICY_SER0", policy => policy.RequireRole(["uploads", "users", "reports", "mods", "admins", "devel"]));

        builder.Services.Configure<FormOptions>(options => { options.MultipartBodyLengthLimit = 134217728; });

        // Service Background
        builder.Services.AddScoped<IServiceBackgroundJob, ServiceBackgroundJob>();

        // Singleton Websocket
        builder.Services.AddSingleton(new WebSocketService(observacionesUrl: "ws://0.0.0.0:11222", inventarioUrl: "ws://0.0.0.0:11223"));

        // Config Seq
        Log.Logger = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .Enrich.WithClientIp()
            .WriteTo.Logger(l =>
            {
                if (!seqEnabled) return;
                l.WriteTo.Seq(seqUrl, apiKey: seqKey);
                l.Filter.ByExcluding("RequestUri = '" + hUrl + "'");
                l.Filter.ByExcluding("RequestPath like '/_frame%'");
                l.Filter.ByExcluding("RequestPath like '/_vs%'");
                l.Filter.ByExcluding("RequestPath like '/docs%'");
                l.Filter.ByExcluding("RequestPath like '/health%' and StatusCode < 400");
                l.Filter.ByExcluding("RequestPath like '/ui%'");
                l.Filter.ByExcluding("RequestPath like '/dashboard%'");
                l.Filter.ByExcluding("RequestPath like '/hangfire%'");
                l.Filter.ByExcluding("RequestPath like '/swagger%'");
                l.Filter.ByExcluding("RequestPath like '/favicon%'");
                l.Filter.ByExcluding("RequestPath like '/index%'");
                l.Filter.ByExcluding("RequestPath like '/'");
                if (!logBatch) l.Filter.ByExcluding("RequestPath like '%batch%'");
            })
            .WriteTo.Logger(l =>
            {
                l.WriteTo.Console(Formatters.CreateConsoleTextFormatter(TemplateTheme.Code));
                l.Enrich.WithProperty("App", appName);
                l.Filter.ByExcluding("RequestUri = '" + hUrl + "'");
                l.Filter.ByExcluding("RequestPath like '/_frame%'");
                l.Filter.ByExcluding("RequestPath like '/_vs%'");
                l.Filter.ByExcluding("RequestPath like '/docs%'");
                l.Filter.ByExcluding("RequestPath like '/health%' and StatusCode < 400");
                l.Filter.ByExcluding("RequestPath like '/ui%'");
                l.Filter.ByExcluding("RequestPath like '/dashboard%'");
                l.Filter.ByExcluding("RequestPath like '/hangfire%'");
                l.Filter.ByExcluding("RequestPath like '/swagger%'");
                l.Filter.ByExcluding("RequestPath like '/favicon%'");
                l.Filter.ByExcluding("RequestPath like '/index%'");
                l.Filter.ByExcluding("RequestPath like '/'");
                if (!logBatch) l.Filter.ByExcluding("RequestPath like '%batch%'");
            })
            .WriteTo.Logger(l =>
            {
                l.WriteTo.Async(a => a.File(Path.Combine(rootDataPath, "Logs", "webapi_error_.log"), LogEventLevel.Warning,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 10000000, shared: true, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true,
                    retainedFileCountLimit: daysHistory, retainedFileTimeLimit: new TimeSpan(daysHistory, 0, 0, 0)), bufferSize: 500);
                l.Filter.ByExcluding("RequestUri = '" + hUrl + "'");
                l.Filter.ByExcluding("RequestPath like '/swagger%'");
                l.Filter.ByExcluding("RequestPath like '/favicon%'");
                l.Filter.ByExcluding("RequestPath like '/index%'");
                l.Filter.ByExcluding("RequestPath like '/'");
                if (!logBatch) l.Filter.ByExcluding("RequestPath like '%batch%'");
            })
            .WriteTo.Logger(l =>
            {
                l.WriteTo.Async(a => a.File(Path.Combine(rootDataPath, "Logs", "webapi_.log"), LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 10000000, shared: true, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true,
                    retainedFileCountLimit: daysHistory, retainedFileTimeLimit: new TimeSpan(daysHistory, 0, 0, 0)), bufferSize: 500);
                l.Filter.ByExcluding("RequestUri = '" + hUrl + "'");
                l.Filter.ByExcluding("RequestPath like '/health%' and StatusCode < 400");
                l.Filter.ByExcluding("RequestPath like '/ui%'");
                l.Filter.ByExcluding("RequestPath like '/dashboard%'");
                l.Filter.ByExcluding("RequestPath like '/hangfire%'");
                l.Filter.ByExcluding("RequestPath like '/swagger%'");
                l.Filter.ByExcluding("RequestPath like '/favicon%'");
                l.Filter.ByExcluding("RequestPath like '/index%'");
                l.Filter.ByExcluding("RequestPath like '/'");
                if (!logBatch) l.Filter.ByExcluding("RequestPath like '%batch%'");
            })
            .CreateLogger();
        builder.Host.UseSerilog();

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddDataAccessServices();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Any, httpPort);
            options.Limits.MaxRequestBodySize = null;
        });

        builder.Services.AddHealthChecks();

        builder.Services.AddHealthChecksUI(options =>
        {
            options.AddHealthCheckEndpoint("Healthcheck API", hUrl);
            options.SetEvaluationTimeInSeconds(healthChecksUiInterval);
        }
        ).AddInMemoryStorage();

        #endregion

        #region CORS para SELeCORE Web Remote
        builder.Services.AddCors();

        #endregion

        #region Configurar Conexion Hangfire
        if (builder.Configuration.GetConnectionString("Hangfire") != string.Empty)
        {
            builder.Services.AddHangfire(config =>
            {
                config.UseSerilogLogProvider();
                config.UseInMemoryStorage();
            });

            builder.Services.AddHangfireServer();
        }
        #endregion

        #region Configurar Swagger:
        builder.Services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc(builder.Configuration["SwaggerUI:Name"], new OpenApiInfo
            {
                Version = builder.Configuration["SwaggerUI:Version"],
                Title = builder.Configuration["SwaggerUI:Title"],
                Description = builder.Configuration["SwaggerUI:Description"] +
                new BuildVersion().GetBuildVersionText(inDocker, builder.Environment.EnvironmentName),
                TermsOfService = new Uri(builder.Configuration["SwaggerUI:TermsOfServiceUri"] ?? "https://example.com/terms"),

                Contact = new OpenApiContact
                {
                    Name = builder.Configuration["SwaggerUI:Contact:Name"],
                    Url = new Uri(builder.Configuration["SwaggerUI:Contact:Url"] ?? "https://www.jalsanix.example"),
                    Email = builder.Configuration["SwaggerUI:Contact:Email"]
                },

                License = new OpenApiLicense
                {
                    Name = builder.Configuration["SwaggerUI:License:Name"],
                    Url = new Uri(builder.Configuration["SwaggerUI:License:Url"] ?? "http://www.apache.org/licenses/LICENSE-2.0.html"),
                }
            });

            var xmlFilename = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, xmlFilename))) options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, xmlFilename), true);
            options.EnableAnnotations();
            options.DocumentFilter<OrderTagsDocumentFilter>();
            options.OperationFilter<AddSwaggerServiceFilter>();

            options.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme
            {
                Description = "The API Key to access the API",
                Type = SecuritySchemeType.ApiKey,
                Name = "x-api-key",
                In = ParameterLocation.Header,
                Scheme = "ApiKeyScheme"
            });

            var key = new OpenApiSecurityScheme()
            {
                Reference = new OpenApiReference
                {
                    Type = ReferenceType.SecurityScheme,
                    Id = "ApiKey"
                },
                In = ParameterLocation.Header
            };
            var requirement = new OpenApiSecurityRequirement { { key, new List<string>() } };

            options.AddSecurityRequirement(requirement);
        });
        #endregion

        var app = builder.Build();

        #region Configurar rutas en appsettings.json
        //-1- Obtener datos del la configuración appSettings DB/Empresas
        using (var scope = app.Services.CreateScope())
        {
            IDataService ds = scope.ServiceProvider.GetRequiredService<IDataService>();

            //-2- Obtener el idEmpresa pasado por Main como argumento, si no lo tiene sale
            int idEmpresa = 1;
            if (args.Length == 0 || !Int32.TryParse(args[0], out idEmpresa)) return; else
                if (ds != null)
                    if (!await ds.IsThisAValidEmpresa(idEmpresa)) return;
        }

        #endregion

        #region Middlewares
        // Configure the HTTP request pipeline.
        app.UseSerilogRequestLogging(options =>
        {
            // Customize the message template
            StringValues salesdate = new StringValues(string.Empty);
            if (showIpLogs)
                options.MessageTemplate = "{ClientIp} {RequestScheme} {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms, SalesDate: {SalesDate}, SessionID: {Guid})";
            else
                options.MessageTemplate = "{RequestScheme} {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms, SalesDate: {SalesDate}, SessionID: {Guid}";

            // Emit information-level events
            options.GetLevel = (httpContext, elapsed, ex) => LogEventLevel.Information;

            // Attach additional properties to the request completion event
            options.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
            {
                diagnosticContext.Set("RequestScheme", httpContext.Request.Scheme.ToUpper());
                diagnosticContext.Set("Guid", httpContext.TraceIdentifier);
                httpContext.Request.Headers.TryGetValue("x-salesdate", out salesdate);
                if (string.IsNullOrEmpty(salesdate.ToString()))
                    salesdate = "2000/01/01";

                diagnosticContext.Set("SalesDate", salesdate.ToString());
            };
        });

        app.Use(async (httpContext, next) =>
        {
            httpContext.Request.Headers.TryGetValue("User-Agent", out StringValues userAgent);
            LogContext.PushProperty("UserAgent", userAgent.ToString());
            if (httpContext.Request.QueryString.HasValue)
                LogContext.PushProperty("RequestQuery", httpContext.Request.QueryString);
            await next();
        });

        app.Use(async (httpContext, next) =>
        {
            var value = builder.Configuration.GetValue<bool>("MaintenanceMode");
            if (value)
            {
                httpContext.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await httpContext.Response.WriteAsync("Service is undergoing maintenance. Please try again later.");
            }
            else
                await next();
        });

        // For testing purposes only on lab server IIS Not IIS Express
        app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto });

        app.UseOutputCache();
        app.UseWebSockets();

        app.UseSwagger(options =>
        {
            options.PreSerializeFilters.Add((swagger, httpReq) =>
            {
                string requestScheme = string.IsNullOrEmpty(scheme) ? httpReq.Scheme : scheme;
                swagger.Servers = new List<OpenApiServer> { new OpenApiServer { Url = $"{requestScheme}://{httpReq.Host.Value}{basePath}" } };
            });

            options.OpenApiVersion = Microsoft.OpenApi.OpenApiSpecVersion.OpenApi2_0;
            options.RouteTemplate = "swagger/{documentName}/swaggerV2.json";
        });

        app.UseSwagger(options =>
        {
            options.PreSerializeFilters.Add((swagger, httpReq) =>
            {
                string requestScheme = string.IsNullOrEmpty(scheme) ? httpReq.Scheme : scheme;
                swagger.Servers = new List<OpenApiServer> { new OpenApiServer { Url = $"{requestScheme}://{httpReq.Host.Value}{basePath}" } };
            });

            options.OpenApiVersion = Microsoft.OpenApi.OpenApiSpecVersion.OpenApi3_0;
            options.RouteTemplate = "swagger/{documentName}/openapiV3.json";
        });

        app.UseSwaggerUI(options =>
        {
            options.SwaggerEndpoint("swagger/" + docName + "/openapiV3.json", "OpenApi v3");
            options.SwaggerEndpoint("swagger/" + docName + "/swaggerV2.json", "Swagger v2");
            options.RoutePrefix = string.Empty;
            options.DefaultModelsExpandDepth(1);
            options.EnablePersistAuthorization();
            options.DocumentTitle = "Sistemas Jalsanix WebAPI";
            options.DocExpansion(Swashbuckle.AspNetCore.SwaggerUI.DocExpansion.None);
            options.DefaultModelRendering(Swashbuckle.AspNetCore.SwaggerUI.ModelRendering.Example);
            options.EnableTryItOutByDefault();
            options.EnableDeepLinking();
        });
        if (builder.Configuration.GetConnectionString("Hangfire") != string.Empty)
            app.UseHangfireDashboard("/hangfire", new DashboardOptions
            {
                Authorization = new[] { new HangfireCustomAuthorization() },
                IsReadOnlyFunc = (DashboardContext context) => false
            });

        app.UseHealthChecks(hUrl, new HealthCheckOptions()
        {
            ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
        });

        app.UseHealthChecksUI(options =>
        {
            options.UIPath = UIPath;
            options.UseRelativeApiPath = true;
        });

        #endregion

        #region Webapp Services
        // Configure the HTTP request pipeline.
        app.UseCors(options => options.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
#if DEBUG
        app.UseDeveloperExceptionPage();
#endif
        app.UseWhen(context => !context.Request.Path.StartsWithSegments("/health"), b => b.UseHttpsRedirection());
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers().RequireAuthorization();

        app.Run();
        #endregion

    }
} // End Program class
