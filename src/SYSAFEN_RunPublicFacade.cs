/*
 * Serves read-only strategy-run lookups for the public API: one run by id, or a list filtered by
 * optional strategy id and status. Both methods take the request id from the per-request context,
 * query through the database service and copy each run into the public response shape. Errors come
 * back as a LanbeBexError carrying that request id.
 */
using System.Linq;
using SYSAFEN_McpServer.Services;
using Microsoft.AspNetCore.Http;

namespace LanbeBex;

/// <summary>
/// Public (ChatGPT) read-only wrapper for strategy runs.
///
/// Allows the model to retrieve:
/// - a single run by id (e.g. after backtest completion)
/// - a filtered list of recent runs
/// </summary>
internal sealed class SYSAFEN_RunPublicFacade
{
    private readonly SYSAFEN_DatabaseService _databaseService;

    public SYSAFEN_RunPublicFacade(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
    }

    public async Task<IResult> GetRunAsync(HttpContext httpContext, long runId, CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));

        var ctx = httpContext.GetSysafenRequestContext();

        // Ids of zero or below are rejected with 400 before any database call.
        if (runId <= 0)
        {
            return Results.BadRequest(new LanbeBexError
            {
                Code = "VALIDATION_ERROR",
                Message = "runId muss > 0 sein.",
                RequestId = ctx.RequestId
            });
        }

        var run = await _databaseService.GetStrategyRunByIdAsync(runId);
        // A missing run yields 404, with the id in the message.
        if (run == null)
        {
            return Results.NotFound(new LanbeBexError
            {
                Code = "NOT_FOUND",
                Message = $"Run #{runId} nicht gefunden.",
                RequestId = ctx.RequestId
            });
        }

        // A null Status becomes an empty string, and the other fields are copied over unchanged,
        // nulls included.
        var response = new SYSAFEN_StrategyRunResponse
        {
            Id = run.Id,
            StrategyId = run.StrategyId,
            StrategyName = run.StrategyName,
            StartedAt = run.StartedAt,
            FinishedAt = run.FinishedAt,
            Status = run.Status ?? string.Empty,
            ProgressPercent = run.ProgressPercent,
            ExitMode = run.ExitMode,
            ParamsJson = run.ParamsJson,
            SummaryJson = run.SummaryJson
        };

        return Results.Ok(response);
    }

    public async Task<IResult> ListRunsAsync(
        HttpContext httpContext,
        long? strategyId,
        string? status,
        int? limit,
        CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));

        var ctx = httpContext.GetSysafenRequestContext();

        // The limit defaults to 50 and is clamped to 1..500, so limit=0 becomes 1 and limit=1000
        // becomes 500.
        var effectiveLimit = limit ?? 50;
        if (effectiveLimit < 1) effectiveLimit = 1;
        if (effectiveLimit > 500) effectiveLimit = 500;

        var runs = await _databaseService.ListStrategyRunsAsync(strategyId, status, effectiveLimit);

        var mapped = runs.Select(run => new SYSAFEN_StrategyRunResponse
        {
            Id = run.Id,
            StrategyId = run.StrategyId,
            StrategyName = run.StrategyName,
            StartedAt = run.StartedAt,
            FinishedAt = run.FinishedAt,
            Status = run.Status ?? string.Empty,
            ProgressPercent = run.ProgressPercent,
            ExitMode = run.ExitMode,
            ParamsJson = run.ParamsJson,
            SummaryJson = run.SummaryJson
        }).ToArray();

        // Unlike GetRunAsync, the list is wrapped with Ok and RequestId so the client gets the
        // correlation id in the body. An empty result still returns 200 with an empty Runs array.
        return Results.Ok(new { Ok = true, RequestId = ctx.RequestId, Runs = mapped });
    }
}
