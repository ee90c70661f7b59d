/*
 * Builds a lookup from API key to its configured entry once, when the registry is constructed, and
 * turns a presented key into a request context. Keys are trimmed both when loaded and when looked
 * up, so " abc" and "abc" match. Matching is ordinal, so case matters. Null entries and blank keys
 * are dropped, and a duplicate key keeps its first entry.
 */
using Microsoft.Extensions.Options;

namespace LanbeBex;

/// <summary>
/// Globale Registry mapping from X-API-Key to tenant context (userId + schema).
/// </summary>
internal sealed class SYSAFEN_ApiKeyRegistry
{
    private readonly Dictionary<string, LanbeBexApiKeyEntry> _entryByApiKey;

    public SYSAFEN_ApiKeyRegistry(IOptions<LanbeBexOptions> options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        var value = options.Value ?? new LanbeBexOptions();
        _entryByApiKey = new Dictionary<string, LanbeBexApiKeyEntry>(StringComparer.Ordinal);

        foreach (var entry in value.ApiKeys)
        {
            if (entry == null) continue;

            var key = (entry.ApiKey ?? string.Empty).Trim();
            if (key.Length == 0) continue;

            // First wins (Dictionary would throw on duplicates)
            if (_entryByApiKey.ContainsKey(key)) continue;

            _entryByApiKey.Add(key, entry);
        }
    }

    public bool TryResolve(string apiKey, out SYSAFEN_RequestContext? context)
    {
        context = null;
        var key = (apiKey ?? string.Empty).Trim();
        if (key.Length == 0) return false;

        // Entries are not validated at load time. An entry with a user id of 0 or less, or a blank
        // schema, is rejected here, so callers cannot tell it apart from an unknown key.
        if (!_entryByApiKey.TryGetValue(key, out var e)) return false;
        if (e.UserId <= 0) return false;
        if (string.IsNullOrWhiteSpace(e.UserSchema)) return false;

        context = new SYSAFEN_RequestContext
        {
            ApiKeyName = e.Name ?? string.Empty,
            UserId = e.UserId,
            UserSchema = e.UserSchema.Trim(),
            Permissions = e.Permissions ?? new LanbeBexPermissionsOptions()
        };
        return true;
    }
}
