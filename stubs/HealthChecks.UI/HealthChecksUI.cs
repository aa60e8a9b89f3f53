// Stand-in for the AspNetCore.HealthChecks.UI and AspNetCore.HealthChecks.UI.InMemory.Storage
// packages (not served here): only the members the program calls. It polls each endpoint at the
// evaluation interval, keeps the latest status in memory and serves a plain page listing them.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using HealthChecks.UI.Configuration;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HealthChecks.UI.Configuration
{
    public class Settings
    {
        internal List<KeyValuePair<string, string>> Endpoints { get; } = new();
        internal int EvaluationTimeInSeconds { get; private set; } = 10;

        public Settings AddHealthCheckEndpoint(string name, string uri)
        {
            Endpoints.Add(new KeyValuePair<string, string>(name, uri));
            return this;
        }

        public Settings SetEvaluationTimeInSeconds(int seconds)
        {
            EvaluationTimeInSeconds = seconds;
            return this;
        }
    }

    public class Options
    {
        public string UIPath { get; set; } = "/healthchecks-ui";
        /// <summary>
        /// This stub only keeps the value and nothing reads it, whereas the package uses it to make
        /// the page call its API by a relative path.
        /// </summary>
        public bool UseRelativeApiPath { get; set; } = true;
    }

    public class HealthChecksUIBuilder
    {
        public IServiceCollection Services { get; }

        internal HealthChecksUIBuilder(IServiceCollection services)
        {
            Services = services;
        }

        public HealthChecksUIBuilder AddInMemoryStorage()
        {
            // This registers a dictionary holding only each endpoint's latest status, whereas the
            // package's in-memory storage keeps a history of executions in an in-memory database.
            Services.AddSingleton<HealthChecksUIStore>();
            return this;
        }
    }

    /// <summary>
    /// Latest status of each endpoint, by name.
    /// </summary>
    internal class HealthChecksUIStore
    {
        public ConcurrentDictionary<string, (string Uri, string Status, DateTime CheckedOn)> Statuses { get; } = new();
    }

    internal class HealthChecksUICollector : BackgroundService
    {
        private readonly Settings _settings;
        private readonly HealthChecksUIStore _store;
        private readonly IServer _server;
        private readonly IHostApplicationLifetime _lifetime;

        public HealthChecksUICollector(Settings settings, HealthChecksUIStore store, IServer server, IHostApplicationLifetime lifetime)
        {
            _settings = settings;
            _store = store;
            _server = server;
            _lifetime = lifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The listening address is known once the server has started.
            var started = new TaskCompletionSource();
            using (_lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
                await started.Task.WaitAsync(stoppingToken);

            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _settings.EvaluationTimeInSeconds)));
            do
            {
                foreach (var endpoint in _settings.Endpoints)
                {
                    var uri = ResolveUri(endpoint.Value);
                    _store.Statuses[endpoint.Key] = (uri, await CheckAsync(httpClient, uri, stoppingToken), DateTime.Now);
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }

        private static async Task<string> CheckAsync(HttpClient httpClient, string uri, CancellationToken stoppingToken)
        {
            try
            {
                using var response = await httpClient.GetAsync(uri, stoppingToken);
                var body = await response.Content.ReadAsStringAsync(stoppingToken);
                using var json = JsonDocument.Parse(body);
                return json.RootElement.TryGetProperty("status", out var status) ? status.GetString() ?? "Unhealthy" : "Unhealthy";
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                return "Unhealthy";
            }
        }

        /// <summary>
        /// A relative uri is taken against the program's own listening address; a wildcard host
        /// there is reached through the loopback address.
        /// </summary>
        private string ResolveUri(string uri)
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http")) return uri;
            var address = _server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "http://localhost";
            var baseUri = new UriBuilder(address.Replace("://+", "://localhost").Replace("://*", "://localhost"));
            if (baseUri.Host is "0.0.0.0" or "[::]") baseUri.Host = "localhost";
            return new Uri(baseUri.Uri, uri).ToString();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class HealthChecksUIServiceCollectionExtensions
    {
        public static HealthChecksUIBuilder AddHealthChecksUI(this IServiceCollection services, Action<Settings>? setupSettings = null)
        {
            var settings = new Settings();
            setupSettings?.Invoke(settings);
            services.AddSingleton(settings);
            services.AddHostedService<HealthChecksUICollector>();
            return new HealthChecksUIBuilder(services);
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class HealthChecksUIApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseHealthChecksUI(this IApplicationBuilder app, Action<Options>? setupOptions = null)
        {
            var options = new Options();
            setupOptions?.Invoke(options);
            var store = app.ApplicationServices.GetRequiredService<HealthChecksUIStore>();

            // The page is a server-built HTML table with no script, whereas the package serves a
            // single-page app and a separate JSON API.
            return app.Map(options.UIPath, ui => ui.Run(async context =>
            {
                var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Health Checks UI</title></head><body>");
                html.Append("<h1>Health Checks</h1><table border=\"1\"><tr><th>Name</th><th>Endpoint</th><th>Status</th><th>Checked</th></tr>");
                foreach (var entry in store.Statuses.OrderBy(e => e.Key))
                {
                    html.Append("<tr><td>").Append(WebUtility.HtmlEncode(entry.Key))
                        .Append("</td><td>").Append(WebUtility.HtmlEncode(entry.Value.Uri))
                        .Append("</td><td>").Append(WebUtility.HtmlEncode(entry.Value.Status))
                        .Append("</td><td>").Append(entry.Value.CheckedOn.ToString("yyyy-MM-dd HH:mm:ss"))
                        .Append("</td></tr>");
                }
                html.Append("</table></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(html.ToString());
            }));
        }
    }
}
