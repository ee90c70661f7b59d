namespace LanbeBex;

/// <summary>
/// Per-request context (isolated from BBT_Settings.json).
/// Stored in HttpContext.Items.
/// </summary>
internal sealed class SYSAFEN_RequestContext
{
    /// <summary>
    /// Init-only identity fields are fixed once the registry resolves a key; only RequestId is set
    /// afterwards.
    /// </summary>
    public long UserId { get; init; }

    public string ApiKeyName { get; init; } = string.Empty;

    public string UserSchema { get; init; } = string.Empty;

    public LanbeBexPermissionsOptions Permissions { get; init; } = new();

    /// <summary>
    /// RequestId for correlation between logs and client responses.
    /// Always set by middleware.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
}
