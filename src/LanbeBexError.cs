/*
 * Carries the JSON error body sent to clients: a code, a message and the request id that ties it
 * to logs.
 */
namespace LanbeBex;

internal sealed class LanbeBexError
{
    public string Code { get; set; } = "ERROR";
    public string Message { get; set; } = "Unbekannter Fehler.";
    public string RequestId { get; set; } = string.Empty;

    public object? Details { get; set; }
}
