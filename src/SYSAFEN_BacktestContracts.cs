/*
 * Defines the request and response for enqueueing a backtest: the request names a strategy by key
 * or id with a priority, and the reply carries job id, queue position and error details.
 */
namespace LanbeBex;

internal sealed class SYSAFEN_EnqueueBacktestRequest
{
    public string? StrategyKey { get; set; }
    public long? StrategyId { get; set; }
    public int Priority { get; set; } = 0;
}

internal sealed class SYSAFEN_EnqueueBacktestResponse
{
    public bool Ok { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public long JobId { get; set; }
    public int Position { get; set; }
    public string? Note { get; set; }

    public string? Error { get; set; }
    public long? RunningRunId { get; set; }

    public long StrategyId { get; set; }
}
