/*
 * Maps the public HTTP routes and passes each request to a facade that dependency injection
 * supplies for that request. /health returns a fixed body and uses no facade. Apply-spec and
 * enqueue bind their body as JSON. The run routes take a numeric path id or optional query values.
 * Each handler only checks its arguments for null and returns the facade's IResult unchanged, so
 * status codes and bodies come entirely from the facades.
 */
using SYSAFEN_McpServer.Services;
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;
using MySql.Data.MySqlClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace LanbeBex;

internal static class SYSAFEN_Endpoints
{
    public static void Map(WebApplication app)
    {
        if (app == null) throw new ArgumentNullException(nameof(app));

        app.MapGet("/health", () => Results.Ok(new { ok = true })).WithName("Health");

        app.MapPost("/v1/strategies/apply-spec", ApplyStrategySpecAsync).WithName("ApplyStrategySpec");
        app.MapPost("/v1/backtests/enqueue", EnqueueBacktestAsync).WithName("EnqueueBacktest");

        app.MapGet("/v1/runs", ListRunsAsync).WithName("ListRuns");
        // The long constraint means a non-numeric runId does not match this route and ends in 404
        // before the facade is called.
        app.MapGet("/v1/runs/{runId:long}", GetRunAsync).WithName("GetRun");
    }

    private static async Task<IResult> ApplyStrategySpecAsync(
        HttpContext httpContext,
        SYSAFEN_StrategySpecPublicFacade facade,
        SYSAFEN_ApplyStrategySpecRequest request,
        CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        if (facade == null) throw new ArgumentNullException(nameof(facade));
        if (request == null) throw new ArgumentNullException(nameof(request));
        // The facade returns a tuple, and only its HTTP result is used here.
        var (_, result) = await facade.ApplyAsync(httpContext, request.Spec, cancellationToken);
        return result;
    }

    private static async Task<IResult> EnqueueBacktestAsync(
        HttpContext httpContext,
        SYSAFEN_BacktestPublicFacade facade,
        SYSAFEN_EnqueueBacktestRequest request,
        CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        if (facade == null) throw new ArgumentNullException(nameof(facade));
        if (request == null) throw new ArgumentNullException(nameof(request));
        return await facade.EnqueueAsync(httpContext, request, cancellationToken);
    }

    private static async Task<IResult> GetRunAsync(
        HttpContext httpContext,
        SYSAFEN_RunPublicFacade facade,
        long runId,
        CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        if (facade == null) throw new ArgumentNullException(nameof(facade));
        return await facade.GetRunAsync(httpContext, runId, cancellationToken);
    }

    /// <summary>
    /// strategyId, status and limit are read from the query string by name. Any that are missing
    /// arrive as null, and the facade handles them.
    /// </summary>
    private static async Task<IResult> ListRunsAsync(
        HttpContext httpContext,
        SYSAFEN_RunPublicFacade facade,
        long? strategyId,
        string? status,
        int? limit,
        CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        if (facade == null) throw new ArgumentNullException(nameof(facade));
        return await facade.ListRunsAsync(httpContext, strategyId, status, limit, cancellationToken);
    }
}
