/*
 * Queues a backtest run for a strategy named by numeric id or by key, and can replay answers
 * through an Idempotency-Key header. The flow reads the request context and checks the idempotency
 * store for a cached answer. It then resolves the strategy id, clamps the priority, queues the run
 * and stores the result. When a key is present, every answer except a cache hit and a thrown
 * exception is stored under it, including 400 errors. A retry with the same key therefore returns
 * the same error even if the strategy exists by then.
 */
using SYSAFEN_McpServer.Services;
using MySql.Data.MySqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LanbeBex;

/// <summary>
/// Enterprise/public backtest operations.
/// Preferred flow: apply-spec -> enqueue_backtest.
/// </summary>
internal sealed class SYSAFEN_BacktestPublicFacade
{
    private readonly SYSAFEN_DatabaseService _databaseService;
    private readonly SYSAFEN_IdempotencyStore _idempotencyStore;
    private readonly ILogger<SYSAFEN_BacktestPublicFacade> _logger;

    public SYSAFEN_BacktestPublicFacade(SYSAFEN_DatabaseService databaseService, SYSAFEN_IdempotencyStore idempotencyStore, ILogger<SYSAFEN_BacktestPublicFacade> logger)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _idempotencyStore = idempotencyStore ?? throw new ArgumentNullException(nameof(idempotencyStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IResult> EnqueueAsync(HttpContext httpContext, SYSAFEN_EnqueueBacktestRequest request, CancellationToken cancellationToken)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        if (request == null) throw new ArgumentNullException(nameof(request));

        var ctx = httpContext.GetSysafenRequestContext();

        // A missing header gives an empty string, and a header of only spaces is treated as
        // absent.
        var idempotencyKey = (httpContext.Request.Headers["Idempotency-Key"].ToString() ?? string.Empty).Trim();
        if (idempotencyKey.Length > 0)
        {
            // Cache entries are keyed by the API key's configured Name, the fixed operation name
            // and the header value. Keys that share a Name also share cached answers.
            var cached = await _idempotencyStore.TryGetAsync(ctx.ApiKeyName, "enqueue_backtest", idempotencyKey);
            if (cached.found)
            {
                // A cached answer is replayed as raw JSON with its stored status, without running
                // any lookup or queueing again.
                return Results.Content(cached.bodyJson, "application/json", System.Text.Encoding.UTF8, cached.statusCode);
            }
        }

        long strategyId = 0;

        // A positive StrategyId wins even if a StrategyKey is also sent. An id of 0 or less falls
        // through to the key.
        if (request.StrategyId.HasValue && request.StrategyId.Value > 0)
        {
            strategyId = request.StrategyId.Value;
        }
        else if (!string.IsNullOrWhiteSpace(request.StrategyKey))
        {
            var key = request.StrategyKey.Trim();

            await _databaseService.RequireMcpEntityKeyTableAsync();

            var mapped = await _databaseService.GetMcpEntityIdByKeyAsync("strategy", 0, key, null);
            // A key with no mapping, or one that maps to 0 or less, is reported with code
            // NOT_FOUND but HTTP status 400.
            if (!mapped.HasValue || mapped.Value <= 0)
            {
                var error = new LanbeBexError
                {
                    Code = "NOT_FOUND",
                    Message = $"Unbekannter strategy_key '{key}'.",
                    RequestId = ctx.RequestId
                };

                if (idempotencyKey.Length > 0)
                {
                    await _idempotencyStore.StoreAsync(ctx.ApiKeyName, "enqueue_backtest", idempotencyKey, StatusCodes.Status400BadRequest, error);
                }

                return Results.BadRequest(error);
            }

            strategyId = mapped.Value;
        }
        else
        {
            var error = new LanbeBexError
            {
                Code = "VALIDATION_ERROR",
                Message = "strategy_id oder strategy_key ist Pflicht.",
                RequestId = ctx.RequestId
            };

            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(ctx.ApiKeyName, "enqueue_backtest", idempotencyKey, StatusCodes.Status400BadRequest, error);
            }

            return Results.BadRequest(error);
        }

        // Priority is clamped to the range 0..1000; for example, -5 becomes 0 and 5000 becomes
        // 1000.
        var priority = request.Priority;
        if (priority < 0) priority = 0;
        if (priority > 1000) priority = 1000;

        // The run is queued under the caller's user id from the request context, not under any
        // user named in the request body.
        var enqueueResult = await _databaseService.EnqueueStrategyRunAsync(strategyId, ctx.UserId, priority);

        var response = new SYSAFEN_EnqueueBacktestResponse
        {
            Ok = enqueueResult.Ok,
            RequestId = ctx.RequestId,
            JobId = enqueueResult.JobId,
            Position = enqueueResult.Position,
            Note = enqueueResult.Note,
            Error = enqueueResult.Error,
            RunningRunId = enqueueResult.RunningRunId,
            StrategyId = strategyId
        };

        // A failed enqueue still returns the whole response body, including fields such as Note
        // and RunningRunId, with status 400.
        if (!enqueueResult.Ok)
        {
            _logger.LogWarning("Enqueue failed. requestId={RequestId} strategyId={StrategyId} error={Error}", ctx.RequestId, strategyId, enqueueResult.Error);

            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(ctx.ApiKeyName, "enqueue_backtest", idempotencyKey, StatusCodes.Status400BadRequest, response);
            }

            return Results.BadRequest(response);
        }

        if (idempotencyKey.Length > 0)
        {
            await _idempotencyStore.StoreAsync(ctx.ApiKeyName, "enqueue_backtest", idempotencyKey, StatusCodes.Status200OK, response);
        }

        return Results.Ok(response);
    }
}
