/*
 * Turns request JSON text into a SYSAFEN_StrategySpecV1, or into the path and message of the first
 * place where the v1 shape is broken. TryParseV1 parses the text into a JsonObject and passes it
 * to Parse. Parse reads apply_mode, then strategy, then each list and its delete_* field in
 * ListNames order, and stops at the first problem. TryGetKey and TryGetString accept only JSON
 * string values. Every failure carries the code VALIDATION_ERROR and details of the form {path}.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SYSAFEN_McpServer.Specs;

/// <summary>
/// A parsed spec v1. Entity keys are trimmed; each entity keeps its JSON as sent.
/// </summary>
internal sealed class SYSAFEN_StrategySpecV1
{
    /// <summary>
    /// The entity lists; each also has a delete_* field of the same name.
    /// </summary>
    public static readonly string[] ListNames = { "indicators", "triggers", "leg_groups", "legs" };

    /// <summary>
    /// Stays "merge" when apply_mode is absent, JSON null, or blank.
    /// </summary>
    public string ApplyMode { get; set; } = "merge";
    public string StrategyKey { get; set; } = string.Empty;
    public string? StrategyName { get; set; }

    /// <summary>
    /// Entities per list name, in the order of the spec; lists the spec leaves out are missing.
    /// </summary>
    public Dictionary<string, List<(string Key, string Json)>> Entities { get; } = new();

    /// <summary>
    /// Keys per list name from the matching delete_* field.
    /// </summary>
    public Dictionary<string, List<string>> Deletes { get; } = new();
}

internal sealed class SYSAFEN_StrategySpecParser
{
    /// <summary>
    /// Fails with VALIDATION_ERROR and details.path naming where the spec v1 shape is not met.
    /// </summary>
    public bool TryParseV1(
        string json,
        [NotNullWhen(true)] out SYSAFEN_StrategySpecV1? spec,
        out string? errorCode,
        out string? errorMessage,
        out object? details)
    {
        // Created up front so Parse can fill it, and set back to null on failure.
        spec = new SYSAFEN_StrategySpecV1();
        errorCode = null;
        errorMessage = null;
        details = null;

        JsonObject? root;
        try
        {
            // Malformed text throws JsonException; valid JSON that is not an object (an array, a
            // string, a number) gives null through the cast. Both cases report the path "$".
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }

        // Parse returns the first failing check, so the order of checks decides which path is
        // reported.
        var error = root == null ? ("$", "Spec muss ein JSON-Objekt sein.") : Parse(root, spec);
        if (error == null) return true;

        spec = null;
        errorCode = "VALIDATION_ERROR";
        errorMessage = error.Value.Message;
        details = new { path = error.Value.Path };
        return false;
    }

    /// <summary>
    /// Fills the spec and returns null, or returns the path and message of the first problem.
    /// </summary>
    private static (string Path, string Message)? Parse(JsonObject root, SYSAFEN_StrategySpecV1 spec)
    {
        var applyMode = root["apply_mode"];
        if (applyMode != null)
        {
            if (!TryGetString(applyMode, out var mode)) return ("apply_mode", "apply_mode muss ein String sein.");
            // Normalises case and spaces, for example " Desired_State " becomes "desired_state";
            // an empty result falls back to merge on the next line.
            spec.ApplyMode = mode.Trim().ToLowerInvariant();
            if (spec.ApplyMode.Length == 0) spec.ApplyMode = "merge";
            if (spec.ApplyMode != "merge" && spec.ApplyMode != "desired_state")
            {
                return ("apply_mode", "apply_mode muss 'merge' oder 'desired_state' sein.");
            }
        }

        // The pattern rejects a missing strategy, JSON null, and a non-object such as "s" with the
        // same path.
        if (root["strategy"] is not JsonObject strategy) return ("strategy", "strategy muss ein JSON-Objekt sein.");
        if (!TryGetKey(strategy, out var strategyKey)) return ("strategy.key", "strategy.key muss ein nicht-leerer String sein.");
        spec.StrategyKey = strategyKey;

        var name = strategy["name"];
        if (name != null)
        {
            if (!TryGetString(name, out var strategyName)) return ("strategy.name", "strategy.name muss ein String sein.");
            spec.StrategyName = strategyName;
        }

        foreach (var list in SYSAFEN_StrategySpecV1.ListNames)
        {
            // A missing list and an explicit JSON null are both skipped and leave no entry in
            // Entities.
            var entitiesNode = root[list];
            if (entitiesNode != null)
            {
                if (entitiesNode is not JsonArray entities) return (list, $"{list} muss ein Array sein.");

                var parsed = new List<(string Key, string Json)>();
                for (var i = 0; i < entities.Count; i++)
                {
                    // The index in the path points to the offending element, for example ["l1"]
                    // fails at legs[0].
                    if (entities[i] is not JsonObject entity) return ($"{list}[{i}]", $"{list}[{i}] muss ein JSON-Objekt sein.");
                    if (!TryGetKey(entity, out var key)) return ($"{list}[{i}].key", $"{list}[{i}].key muss ein nicht-leerer String sein.");
                    // The whole entity object is stored, including its key as sent, even though
                    // the key in the tuple is trimmed.
                    parsed.Add((key, entity.ToJsonString()));
                }
                spec.Entities[list] = parsed;
            }

            var deleteField = "delete_" + list;
            var deletesNode = root[deleteField];
            if (deletesNode != null)
            {
                if (deletesNode is not JsonArray deletes) return (deleteField, $"{deleteField} muss ein Array sein.");

                var keys = new List<string>();
                for (var i = 0; i < deletes.Count; i++)
                {
                    // Both a non-string and a blank string fail; for example ["l1",""] stops at
                    // delete_legs[1].
                    if (!TryGetString(deletes[i], out var key) || string.IsNullOrWhiteSpace(key))
                    {
                        return ($"{deleteField}[{i}]", $"{deleteField}[{i}] muss ein nicht-leerer String sein.");
                    }
                    // Trimmed like entity keys, so " rsi " matches a stored key "rsi".
                    keys.Add(key.Trim());
                }
                spec.Deletes[list] = keys;
            }
        }

        return null;
    }

    private static bool TryGetKey(JsonObject obj, out string key)
    {
        // A missing key yields a null node, which TryGetString rejects; a whitespace-only key is
        // rejected as well.
        var ok = TryGetString(obj["key"], out key) && !string.IsNullOrWhiteSpace(key);
        // Safe on failure because key is at least an empty string.
        key = key.Trim();
        return ok;
    }

    private static bool TryGetString(JsonNode? node, out string value)
    {
        string? text = null;
        // TryGetValue with a string target succeeds only for JSON strings, so a number such as 7
        // fails here.
        var ok = node is JsonValue jsonValue && jsonValue.TryGetValue(out text);
        value = text ?? string.Empty;
        return ok;
    }
}
