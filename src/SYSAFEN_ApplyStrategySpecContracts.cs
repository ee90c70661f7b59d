/*
 * Defines the request and response for applying a strategy spec: the spec arrives as raw JSON, and
 * the reply carries success, strategy id, warnings and an id map.
 */
using System.Text.Json;

namespace LanbeBex;

internal sealed class SYSAFEN_ApplyStrategySpecRequest
{
    public JsonElement Spec { get; set; }
}

internal sealed class SYSAFEN_ApplyStrategySpecResponse
{
    public bool Ok { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public long StrategyId { get; set; }
    public string[] Warnings { get; set; } = Array.Empty<string>();
    public object? IdMap { get; set; }
}
