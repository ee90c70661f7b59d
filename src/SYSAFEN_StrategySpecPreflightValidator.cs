using SYSAFEN_McpServer.Specs;

namespace SYSAFEN_McpServer.Specs.Validation;

/// <summary>
/// Bound from the "SYSAFEN_PreflightEnterprise" section; no setting of it is read yet.
/// </summary>
internal sealed class SYSAFEN_PreflightEnterpriseOptions
{
}

/// <summary>
/// Checks a parsed spec before anything is written.
/// </summary>
internal sealed class SYSAFEN_StrategySpecPreflightValidator
{
    /// <summary>
    /// Returns one message per problem: a key twice in one list, or a key both upserted and
    /// deleted. An empty list means the spec may be applied.
    /// </summary>
    public List<string> Validate(SYSAFEN_StrategySpecV1 spec)
    {
        if (spec == null) throw new ArgumentNullException(nameof(spec));

        var errors = new List<string>();
        foreach (var (list, entities) in spec.Entities)
        {
            foreach (var group in entities.GroupBy(e => e.Key).Where(g => g.Count() > 1))
            {
                errors.Add($"{list}: Schlüssel '{group.Key}' ist doppelt.");
            }
        }

        foreach (var (list, keys) in spec.Deletes)
        {
            if (!spec.Entities.TryGetValue(list, out var entities)) continue;
            foreach (var key in keys.Where(k => entities.Any(e => e.Key == k)))
            {
                errors.Add($"{list}: Schlüssel '{key}' wird zugleich geschrieben und gelöscht.");
            }
        }

        return errors;
    }
}
