/*
 * Configures and starts the server: it builds the host with NLog logging, optional Windows-service
 * hosting, JWT authentication and a fallback admin policy, scoped ledger and sync services,
 * Hangfire on its own SQLite store, OpenAPI generation and an optional SPA. The request pipeline
 * runs in the order the middleware is added: forwarded headers, exception mapping, the
 * development-only API docs, static files, the loopback-gated Hangfire dashboard, authentication,
 * authorization and then controllers. After the pipeline is built, database migration has to come
 * before the label seed, recurring-job registration and the optional reclassify job, because
 * `Migrate` reports whether the database was recreated. Only then does `Run` start serving.
 */
using System.Net;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Cloud.Dralenex.Shared.Web.Middlewares;
using Cloud.Dralenex.Shared.Web.Services;
using Hangfire;
using Hangfire.Common;
using Hangfire.Dashboard;
using Hangfire.Storage.SQLite;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.OpenApi;
using NLog.Extensions.Logging;
using Scalar.AspNetCore;
using Tally.Data;
using Tally.Server.Jobs;
using Tally.Server.Ledger;
using Tally.Server.Services;
using Tally.Server.Settings;
using Tally.Server.Users;

public class Program {
    static void Main(string[] args) {
        if (WindowsServiceHelpers.IsWindowsService()) {
            // Relative paths used later resolve against the application folder instead of the
            // directory the service manager starts the process in.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        } 
        // The client output sits one level above the application folder; with a base directory
        // `C:\app\server\` this resolves to `C:\app\web\browser`.
        var wwwroot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "web", "browser"));
        // The SPA is served from the built client output (web/browser beside the application folder)
        // when it exists; otherwise requests fall through to the API.
        var hasSpa = Directory.Exists(wwwroot);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            Args = args,
            WebRootPath = hasSpa ? wwwroot : null,
        });
        #region NLog
        // NLog is built before the host so that startup itself can be logged; Debug and above go
        // to file.
        var nlogBuilder = new NLogBuilder()
            .WithApplicationName("Tally.Server")
            .WithFile(NLog.LogLevel.Debug);
        var sentryDsn = builder.Configuration["Sentry:Dsn"];
        if (!string.IsNullOrEmpty(sentryDsn)) {
            // Sentry is attached only when a DSN is configured, taking Info and above.
            nlogBuilder.WithSentry(sentryDsn, NLog.LogLevel.Info, true);
        }
        nlogBuilder.Build(null);
        var logger = NLog.LogManager.GetCurrentClassLogger();
        logger.Info("NLog started");
        #endregion
        // Keeping the logger factory filter means the `Logging` configuration levels still apply
        // on top of NLog's rules.
        builder.Logging.AddNLog(new NLogProviderOptions {
            RemoveLoggerFactoryFilter = false
        });
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = "Tally.Server";
        });
        // Clearing both lists drops the defaults, so X-Forwarded-For/Proto are honoured only from
        // the two loopback addresses. That rewritten `RemoteIpAddress` is what the dashboard
        // filter later checks.
        builder.Services.Configure<ForwardedHeadersOptions>(options => {
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            options.KnownIPNetworks.Clear();
            options.KnownProxies.Clear();
            options.KnownProxies.Add(IPAddress.Loopback);
            options.KnownProxies.Add(IPAddress.IPv6Loopback);
        });
        var oidcSection = builder.Configuration.GetSection("Authentication:Oidc");
        var authority = oidcSection["Authority"];
        var audience = oidcSection["Audience"];
        // This falls back to true when the key is absent, so metadata must come over HTTPS unless
        // it is explicitly disabled.
        var requireHttpsMetadata = oidcSection.GetValue<bool>("RequireHttpsMetadata", true);
        builder.Services
            .AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(options =>
            {
                options.Authority = authority;
                options.Audience = audience;
                options.RequireHttpsMetadata = requireHttpsMetadata;
                // Claim names are kept as issued, so `Roles.ClaimType` and `name` below match the
                // raw token claims rather than remapped ones.
                options.MapInboundClaims = false;
                // Issuer and audience are checked only when configured; an empty Authority or
                // Audience turns that check off.
                options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = !string.IsNullOrEmpty(authority),
                    ValidIssuer = authority,
                    ValidateAudience = !string.IsNullOrEmpty(audience),
                    ValidAudience = audience,
                    ValidateIssuerSigningKey = true,
                    ValidateLifetime = true,
                    RoleClaimType = Roles.ClaimType,
                    NameClaimType = "name",
                };
            });
        var adminPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .RequireRole(Roles.Administrator)
            .Build();
        // Because the admin policy is also the fallback, every endpoint without its own
        // authorization metadata requires an authenticated Administrator. This is why the docs and
        // SPA fallback endpoints opt out with `AllowAnonymous`.
        builder.Services.AddAuthorizationBuilder()
            .AddPolicy(Policies.Administrator, adminPolicy)
            .SetFallbackPolicy(adminPolicy);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddMemoryCache();
        builder.Services.AddScoped<TallyDbContext>();
        builder.Services.AddScoped<ProviderIdentityService, OidcIdentityService>();
        builder.Services.AddScoped<CurrentUser>();
        // Keys are persisted to a file directory resolved through
        // `TallyDbContext.ResolveAppDataPath`, so they survive restarts. The fixed application
        // name lets all instances share protected payloads.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("Tally")
            .PersistKeysToFileSystem(new DirectoryInfo(
                TallyDbContext.ResolveAppDataPath(
                    builder.Configuration["DataProtection:KeysPath"] ?? "{appDataPath}\\keys")));
        if (OperatingSystem.IsWindows()) {
            // On Windows the key files are additionally encrypted with machine-scoped DPAPI.
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);
        }
        builder.Services.AddSingleton<SettingsService>();
        // Resolving through `SettingsService` makes `ISettings` the same singleton instance; a
        // separate registration would create a second instance with its own state.
        builder.Services.AddSingleton<ISettings>(services => services.GetRequiredService<SettingsService>());
        builder.Services.AddHttpClient(EvmSyncService.HttpClientName, client => {
            // Chain calls time out after `Chains:Timeout`, defaulting to 30 seconds.
            client.Timeout = builder.Configuration.GetValue("Chains:Timeout", TimeSpan.FromSeconds(30));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Tally/1.0");
        });
        builder.Services.AddScoped<AssetStore>();
        builder.Services.AddScoped<ClassificationService>();
        builder.Services.AddScoped<EvmProviderFactory>();
        builder.Services.AddScoped<EvmSyncService>();
        builder.Services.AddScoped<SolanaSyncService>();
        builder.Services.AddScoped<TonSyncService>();
        builder.Services.AddScoped<BscStakingService>();
        builder.Services.AddScoped<EvmStakingLedger>();
        builder.Services.AddScoped<SonicStakingService>();
        builder.Services.AddScoped<BridgeLinkService>();
        builder.Services.AddScoped<LedgerStore>();
        builder.Services.AddHttpClient(PriceService.HttpClientName, client => {
            client.Timeout = builder.Configuration.GetValue("Chains:Timeout", TimeSpan.FromSeconds(30));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Tally/1.0");
        });
        builder.Services.AddScoped<LedgerQueries>();
        builder.Services.AddScoped<PriceService>();
        builder.Services.AddScoped<ReportService>();
        var jobsSection = builder.Configuration.GetSection("Jobs");
        // Hangfire persists its own SQLite file: recurring-job schedules
        // survive restarts and get a dashboard (GET /hangfire) to trigger them manually.
        var hangfireDatabase = TallyDbContext.ResolveAppDataPath(jobsSection["Database"] ?? "{appDataPath}\\hangfire.db");
        builder.Services.AddHangfire(configuration => {
            configuration
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseSQLiteStorage(hangfireDatabase, new SQLiteStorageOptions());
            // Hangfire registers a global `AutomaticRetryAttribute` by default. It is removed
            // first so that only the configured one below applies. `ToList` snapshots the matches
            // so the collection is not changed while it is being enumerated.
            GlobalJobFilters.Filters.Select(filter => filter.Instance).OfType<AutomaticRetryAttribute>()
                .ToList().ForEach(GlobalJobFilters.Filters.Remove);
            // A failing job is retried `Jobs:RetryAttempts` times, 3 unless configured.
            configuration.UseFilter(new AutomaticRetryAttribute {
                Attempts = jobsSection.GetValue("RetryAttempts", 3)
            });
        });
        builder.Services.AddHangfireServer(options =>
            options.WorkerCount = jobsSection.GetValue("WorkerCount", 2));
        // The updater runs only when a manifest URI is configured.
        if (!string.IsNullOrEmpty(builder.Configuration["UpdaterManifestUri"])) {
            builder.Services.AddHostedService<UpdaterService>();
        }
        builder.Services.AddOpenApi(options =>
        {
            // `JsonElement`, including `JsonElement?` after `Nullable` is unwrapped, gets an
            // inline schema instead of a shared component reference; all other types keep the
            // default id.
            options.CreateSchemaReferenceId = typeInfo => (Nullable.GetUnderlyingType(typeInfo.Type) ?? typeInfo.Type) == typeof(System.Text.Json.JsonElement) ? null : OpenApiOptions.CreateDefaultSchemaReferenceId(typeInfo);
            options.AddOperationTransformer((operation, context, cancellationToken) =>
            {
                if (context.Description.ActionDescriptor is Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor ctrl)
                {
                    // Operation ids become `Controller_Action`; for example, `GetSummary` on
                    // `ReportController` gives `Report_GetSummary`.
                    operation.OperationId = $"{ctrl.ControllerName}_{ctrl.ActionName}";
                }
                return Task.CompletedTask;
            });
            // Error responses that have no documented body type, or only ProblemDetails, are
            // described as plain text. For example, a 404 with only ProblemDetails gets
            // `text/plain` string content. A 200 is skipped, and so is `default`, because it does
            // not parse as a number.
            options.AddOperationTransformer((operation, context, cancellationToken) => {
                foreach (var (status, response) in operation.Responses ?? []) {
                    var documented = context.Description.SupportedResponseTypes
                        .Any(type => type.StatusCode.ToString() == status
                            && type.Type != null && type.Type != typeof(void)
                            && !typeof(Microsoft.AspNetCore.Mvc.ProblemDetails).IsAssignableFrom(type.Type));
                    if (int.TryParse(status, out int code) && code >= 400 && !documented
                        && response is OpenApiResponse openApiResponse) {
                        openApiResponse.Content = new Dictionary<string, OpenApiMediaType> {
                            ["text/plain"] = new() {
                                Schema = new OpenApiSchema { Type = JsonSchemaType.String }
                            }
                        };
                    }
                }
                return Task.CompletedTask;
            });
            options.AddDocumentTransformer((document, context, cancellationToken) =>
            {
                // Components and the scheme map may be null on a fresh document, so they are
                // created before the scheme is added.
                document.Components ??= new();
                document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>()!;

                document.Components.SecuritySchemes[ScalarSchemes.Auth0] = new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.OAuth2,
                    Description = "Auth0 login (Authorization Code + PKCE)",
                    Flows = new OpenApiOAuthFlows
                    {
                        AuthorizationCode = new OpenApiOAuthFlow
                        {
                            AuthorizationUrl = new Uri(new Uri(authority!), "authorize"),
                            TokenUrl = new Uri(new Uri(authority!), "oauth/token"),
                            Scopes = new Dictionary<string, string>
                            {
                                { "openid", "OpenID" },
                                { "profile", "Name" },
                            },
                        },
                    }
                };
                // A document-wide requirement with no scopes marks every operation as needing this
                // scheme.
                document.Security = new List<OpenApiSecurityRequirement>
                {
                    new OpenApiSecurityRequirement
                    {
                        { new OpenApiSecuritySchemeReference(ScalarSchemes.Auth0, document), [] },
                    }
                };
                return Task.CompletedTask;
            });
        });
        // Both minimal-API and MVC serializers are configured, so enums read and write as
        // camelCase strings on all endpoints.
        builder.Services.ConfigureHttpJsonOptions(options => {
            options.SerializerOptions.Converters.Add(
                new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase));
        });
        builder.Services.AddControllers()
            .AddJsonOptions(options => {
                options.JsonSerializerOptions.Converters.Add(
                    new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase));
            });
        var app = builder.Build();
        // Make the proxy headers effective within the pipeline; only loopback proxies are trusted.
        app.UseForwardedHeaders();
        // `SettingValidationException` becomes a 400 carrying its message; returning null leaves
        // every other exception to the middleware's default handling.
        app.UseHttpException(ex => ex switch {
            SettingValidationException => new HttpException(400, ex.Message),
            _ => null,
        });
        if (app.Environment.IsDevelopment()) {
            // The OpenAPI document and the Scalar UI exist only in Development and are anonymous
            // so that they are reachable despite the fallback policy.
            app.MapOpenApi("/openapi/{documentName}.json")
                .AllowAnonymous();
            app.MapScalarApiReference(options =>
                options.AddPreferredSecuritySchemes(ScalarSchemes.Auth0)
                    .AddAuthorizationCodeFlow(ScalarSchemes.Auth0, flow => flow
                        .WithClientId(oidcSection["ClientId"])
                        .WithPkce(Pkce.Sha256)
                        .WithSelectedScopes("openid", "profile")
                        .AddQueryParameter("audience", audience!))
                    .EnablePersistentAuthentication())
                .AllowAnonymous();
        }
        if (hasSpa) {
            // Default files must come before static files so that `/` is rewritten to `index.html`
            // before the file lookup. Files served here end the request before authorization runs.
            app.UseDefaultFiles();
            app.UseStaticFiles();
        }
        // The dashboard is mapped before `UseAuthentication`; access depends only on its own
        // filter, not on the JWT or the fallback policy.
        app.UseHangfireDashboard("/hangfire", new DashboardOptions {
            Authorization = [new LocalDashboardAuthorizationFilter()]
        });
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        if (hasSpa) {
            // Unmatched routes, such as client-side SPA paths, return `index.html` anonymously so
            // the client can handle them.
            app.MapFallbackToFile("index.html")
                .AllowAnonymous();
        }
        // Apply any missing migrations at startup; if that recreated an empty database, schedule a
        // one-off system-wide classification pass so the new schema's caches get populated.
        bool recreatedDatabase = DatabaseInitializer.Migrate(app.Services);
        // Seeding follows migration because it needs the migrated schema.
        ContractLabelSeed.Apply(app.Services);
        // Recurring schedules are registered on every start; they are stored in Hangfire's
        // database.
        JobRegistration.RegisterRecurringJobs(app.Services.GetRequiredService<IRecurringJobManager>());
        if (recreatedDatabase) {
            app.Services.GetRequiredService<IBackgroundJobClient>().Enqueue<ReclassifyJob>(job => job.ExecuteAsync(default));
        }
        // This blocks until the host shuts down.
        app.Run();
    }
}
