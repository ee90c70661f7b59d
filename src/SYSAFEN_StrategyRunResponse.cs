/*
 * Public JSON shape of a strategy run: FinishedAt and ProgressPercent are nullable, and params and
 * summary travel as raw JSON strings.
 */
namespace LanbeBex;

internal sealed class SYSAFEN_StrategyRunResponse
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }

    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }

    public string Status { get; set; } = string.Empty;
    public decimal? ProgressPercent { get; set; }

    public string? ExitMode { get; set; }

    public string? ParamsJson { get; set; }
    public string? SummaryJson { get; set; }
}
