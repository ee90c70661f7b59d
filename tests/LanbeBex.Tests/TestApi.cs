using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using SYSAFEN_McpServer.Services;

// The tests share the local tenant database, and the backtest engine stand-in takes every
// waiting job, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanbeBex.Tests;

/// <summary>
/// Drives the service through its own Program in Development, where appsettings.Development.json
/// holds the local keys, against the database that setup-db.sh readies.
/// </summary>
internal static class TestApi
{
    public const string PlainKey = "local-dev-key";
    public const string AdminKey = "local-admin-key";

    public static readonly WebApplicationFactory<Program> Factory = new();

    public static string NewKey() => "test-" + Guid.NewGuid().ToString("N");

    public static async Task<(int Status, JsonElement Body, HttpResponseMessage Response)> SendAsync(
        HttpMethod method, string path, string? apiKey, object? body = null, string? idempotencyKey = null, string? requestId = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (apiKey != null) request.Headers.Add("X-API-Key", apiKey);
        if (idempotencyKey != null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        if (requestId != null) request.Headers.Add("X-Request-Id", requestId);
        if (body != null) request.Content = JsonContent.Create(body);

        var response = await Factory.CreateClient().SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, JsonDocument.Parse(text).RootElement.Clone(), response);
    }

    public static Task<(int Status, JsonElement Body, HttpResponseMessage Response)> ApplyAsync(string apiKey, object spec, string? idempotencyKey = null)
        => SendAsync(HttpMethod.Post, "/v1/strategies/apply-spec", apiKey, new { spec }, idempotencyKey);

    public static Task<(int Status, JsonElement Body, HttpResponseMessage Response)> EnqueueAsync(object request, string? idempotencyKey = null)
        => SendAsync(HttpMethod.Post, "/v1/backtests/enqueue", PlainKey, request, idempotencyKey);

    public static string TenantConnectionString()
        => Factory.Services.GetRequiredService<SYSAFEN_TenantConnectionStringBuilder>().BuildUserDbConnectionString("lanbebex_local");

    /// <summary>
    /// Runs SQL on the local tenant database and returns the first value it selects, if any.
    /// </summary>
    public static async Task<object?> TenantSqlAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var conn = new MySqlConnection(TenantConnectionString());
        await conn.OpenAsync();
        using var cmd = SYSAFEN_DatabaseService.Command(conn, null, sql, parameters);
        return await cmd.ExecuteScalarAsync();
    }

    public static Task RunBacktestEngineStandInAsync()
        => TenantSqlAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backtest_engine.sql")));
}
