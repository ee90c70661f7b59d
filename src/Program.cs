/*
 * Sets up and runs the web host for the public API. It reads the "LanbeBex" options early to pick
 * the listen URLs, then registers options and services. The API key registry, the connection
 * string builder and the spec parser and validator are singletons; the database service, the
 * facades and the idempotency store are created once per request. The database service is built
 * from the tenant schema in the current request context, so it can only be resolved inside a
 * request whose context is already in HttpContext.Items. Last, it adds Swagger with an X-API-Key
 * header scheme, the request-context middleware and the routes.
 */
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;
using SYSAFEN_McpServer.Services;
using LanbeBex;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Options are read eagerly here because the listen URLs must be set before the host is
        // built; a missing "LanbeBex" section falls back to defaults.
        var publicApiOptions = builder.Configuration.GetSection("LanbeBex").Get<LanbeBexOptions>();
        publicApiOptions ??= new LanbeBexOptions();
        builder.WebHost.UseUrls(publicApiOptions.Bind.Urls);

        // Same section bound again through the options system so singletons like the API key
        // registry receive IOptions<LanbeBexOptions>.
        builder.Services.Configure<LanbeBexOptions>(builder.Configuration.GetSection("LanbeBex"));
        builder.Services.Configure<SYSAFEN_PreflightEnterpriseOptions>(builder.Configuration.GetSection("SYSAFEN_PreflightEnterprise"));

        builder.Services.AddHttpContextAccessor();

        builder.Services.AddSingleton<SYSAFEN_ApiKeyRegistry>();
        builder.Services.AddSingleton<SYSAFEN_TenantConnectionStringBuilder>();
        builder.Services.AddSingleton<SYSAFEN_StrategySpecParser>();
        builder.Services.AddSingleton<SYSAFEN_StrategySpecPreflightValidator>();

        // The factory runs once per request scope and ties the connection to that request's
        // tenant, so two concurrent requests with different keys get separate connection strings.
        builder.Services.AddScoped<SYSAFEN_DatabaseService>(serviceProvider =>
        {
            var httpContextAccessor = serviceProvider.GetRequiredService<IHttpContextAccessor>();
            var httpContext = httpContextAccessor.HttpContext;
            // Resolving the service outside an HTTP request leaves the accessor's HttpContext
            // null, and the factory fails here instead of building an untenanted connection.
            if (httpContext is null)
            {
                throw new InvalidOperationException("HttpContext ist null. Stelle sicher, dass IHttpContextAccessor korrekt registriert ist.");
            }

            // This throws if no request context was stored in HttpContext.Items, so the database
            // service cannot be resolved before that has happened.
            var ctx = httpContext.GetSysafenRequestContext();
            var connectionStringBuilder = serviceProvider.GetRequiredService<SYSAFEN_TenantConnectionStringBuilder>();
            var connectionString = connectionStringBuilder.BuildUserDbConnectionString(ctx.UserSchema);
            var logger = serviceProvider.GetRequiredService<ILogger<SYSAFEN_DatabaseService>>();

            // The auth database connection string is derived from the tenant's user connection
            // string, not read separately from configuration.
            return new SYSAFEN_DatabaseService(connectionString, connectionStringBuilder.BuildAuthDbConnectionString(connectionString), logger);
        });

        builder.Services.AddScoped<SYSAFEN_StrategySpecApplyService>();
        builder.Services.AddScoped<SYSAFEN_StrategySpecPublicFacade>();
        builder.Services.AddScoped<SYSAFEN_BacktestPublicFacade>();
        builder.Services.AddScoped<SYSAFEN_RunPublicFacade>();
        builder.Services.AddScoped<SYSAFEN_IdempotencyStore>();

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(options =>
        {
            var apiKeyScheme = new OpenApiSecurityScheme
            {
                Name = "X-API-Key",
                Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "ApiKey" },
                Type = SecuritySchemeType.ApiKey,
                In = ParameterLocation.Header,
                Description = "Public API Key"
            };

            options.AddSecurityDefinition("ApiKey", apiKeyScheme);
            // A single global requirement makes Swagger show the API key on every operation. The
            // scope list is empty because API key schemes have no scopes.
            options.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                [apiKeyScheme] = Array.Empty<string>()
            });
        });

        var app = builder.Build();

        // Swagger JSON and UI are served only in the Development environment.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();
        // The middleware is added before the endpoints are mapped, so it runs ahead of every route
        // handler that reads the request context.
        app.UseMiddleware<SYSAFEN_RequestContextMiddleware>();

        SYSAFEN_Endpoints.Map(app);

        app.Run();
    }
}
