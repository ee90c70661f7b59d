/*
 * Turns a parsed spec into tenant database writes inside one transaction and reports the outcome
 * as JSON text instead of throwing. ApplyAsync runs the preflight validator first. It then makes
 * sure the key table exists, opens a connection and transaction, finds or creates the strategy
 * through the key table, and upserts every entity row. Finally it collects removals, checks them
 * against the caller's delete right, deletes, and commits. SYSAFEN_ApplyContext carries the
 * per-request permissions, of which ApplyAsync reads UserId, AllowDeletes and RequestId. Null
 * arguments and exceptions other than MySqlException still propagate.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MySql.Data.MySqlClient;
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;

namespace SYSAFEN_McpServer.Services;

/// <summary>
/// What the caller of an apply allows; the public facade always switches run execution off.
/// </summary>
internal sealed class SYSAFEN_ApplyContext
{
    /// <summary>
    /// Used only in the error log line, so that a database failure can be matched to its request.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Written as user_id only when a new strategy row is inserted; updating an existing strategy
    /// leaves its owner untouched.
    /// </summary>
    public long UserId { get; set; }
    /// <summary>
    /// Gates every removal, whether it comes from a delete_* list or from desired_state pruning.
    /// </summary>
    public bool AllowDeletes { get; set; }
    public bool AllowRunExecutionTools { get; set; }
    public string? StrategyApplyIntent { get; set; }
    public long? EnforcedStrategyId { get; set; }
    public string? UserMessage { get; set; }
}

/// <summary>
/// Writes a parsed spec into the tenant database: the strategy by its key (key table, entity
/// "strategy", parent 0), its entities by key in tbl_bbt_strategyspecs.
/// </summary>
internal sealed class SYSAFEN_StrategySpecApplyService
{
    private readonly SYSAFEN_DatabaseService _databaseService;
    private readonly SYSAFEN_StrategySpecPreflightValidator _validator;
    private readonly ILogger<SYSAFEN_StrategySpecApplyService> _logger;

    public SYSAFEN_StrategySpecApplyService(
        SYSAFEN_DatabaseService databaseService,
        SYSAFEN_StrategySpecPreflightValidator validator,
        ILogger<SYSAFEN_StrategySpecApplyService> logger)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Applies the spec in one transaction and returns JSON text:
    /// {"ok":true,"created":{"strategy_id":N},"warnings":[...],"details":{"id_map":{...}}} or
    /// {"ok":false,"error":{"code":...,"message":...,"details":...}}. Nothing is written on failure.
    /// </summary>
    public async Task<string> ApplyAsync(SYSAFEN_StrategySpecV1 spec, SYSAFEN_ApplyContext applyContext)
    {
        if (spec == null) throw new ArgumentNullException(nameof(spec));
        if (applyContext == null) throw new ArgumentNullException(nameof(applyContext));

        // Runs before any database access, so a rejected spec never opens a connection or
        // transaction.
        var preflightErrors = _validator.Validate(spec);
        if (preflightErrors.Count > 0)
        {
            return Error("VALIDATION_ERROR", "Spec-Prüfung fehlgeschlagen.", new { errors = preflightErrors });
        }

        try
        {
            // Runs on its own connection before the transaction begins, so the CREATE TABLE is not
            // part of the apply transaction.
            await _databaseService.RequireMcpEntityKeyTableAsync();
            await using var conn = await _databaseService.OpenConnectionAsync();
            // Disposing without commit rolls back, so every early return and exception writes nothing.
            await using var tx = await conn.BeginTransactionAsync();

            // Strategy keys are stored with entity type "strategy" and parent 0; passing tx runs
            // the lookup on the transaction's connection.
            var mappedId = await _databaseService.GetMcpEntityIdByKeyAsync("strategy", 0, spec.StrategyKey, tx);
            long strategyId;
            if (mappedId.HasValue)
            {
                strategyId = mappedId.Value;
                // COALESCE keeps the stored name when the spec has no strategy.name, so only a
                // spec that names the strategy renames it.
                using var update = SYSAFEN_DatabaseService.Command(conn, tx,
                    "UPDATE tbl_bbt_strategys SET name = COALESCE(@n, name), updated_at = NOW() WHERE id = @id",
                    ("@n", spec.StrategyName), ("@id", strategyId));
                await update.ExecuteNonQueryAsync();
            }
            else
            {
                // Without a name, the strategy key itself becomes the name.
                using var insert = SYSAFEN_DatabaseService.Command(conn, tx,
                    "INSERT INTO tbl_bbt_strategys (user_id, name) VALUES (@u, @n)",
                    ("@u", applyContext.UserId), ("@n", spec.StrategyName ?? spec.StrategyKey));
                await insert.ExecuteNonQueryAsync();
                // The auto-increment id of the new strategy row, which the mapping row below
                // records against the key.
                strategyId = insert.LastInsertedId;

                // Inside the same transaction, so the strategy row and its key mapping are kept or
                // rolled back together; a second mapping for the same key breaks the unique key
                // and ends as DB_ERROR.
                using var map = SYSAFEN_DatabaseService.Command(conn, tx,
                    "INSERT INTO tbl_bbt_mcp_entity_keys (entity_type, parent_id, entity_key, entity_id) VALUES ('strategy', 0, @k, @id)",
                    ("@k", spec.StrategyKey), ("@id", strategyId));
                await map.ExecuteNonQueryAsync();
            }

            // Example result: {"strategy":{"s1":42},"indicators":{"rsi":7,"ema":8}}, with one
            // object per list the spec contains.
            var idMap = new JsonObject { ["strategy"] = new JsonObject { [spec.StrategyKey] = strategyId } };
            foreach (var (list, entities) in spec.Entities)
            {
                var ids = new JsonObject();
                // Entities go in spec order; the validator has already rejected duplicate keys
                // within a list.
                foreach (var (key, json) in entities)
                {
                    // LAST_INSERT_ID(id) makes an update report the id of the existing row.
                    using var upsert = SYSAFEN_DatabaseService.Command(conn, tx, @"
                        INSERT INTO tbl_bbt_strategyspecs (strategy_id, entity_type, entity_key, spec_json)
                        VALUES (@s, @t, @k, @j)
                        ON DUPLICATE KEY UPDATE spec_json = VALUES(spec_json), id = LAST_INSERT_ID(id)",
                        ("@s", strategyId), ("@t", list), ("@k", key), ("@j", json));
                    await upsert.ExecuteNonQueryAsync();
                    // For a new row this is the inserted id; for an existing row
                    // LAST_INSERT_ID(id) returns its old id, so re-applying a key keeps the same
                    // id.
                    ids[key] = upsert.LastInsertedId;
                }
                idMap[list] = ids;
            }

            // Removals: the delete_* keys and, in desired_state, every stored entity the spec does
            // not list.
            var removals = spec.Deletes.SelectMany(d => d.Value.Select(key => (List: d.Key, Key: key))).ToList();
            // Only desired_state prunes; in merge mode the stored entities missing from the spec
            // stay.
            if (spec.ApplyMode == "desired_state")
            {
                using var select = SYSAFEN_DatabaseService.Command(conn, tx,
                    "SELECT entity_type, entity_key FROM tbl_bbt_strategyspecs WHERE strategy_id = @s", ("@s", strategyId));
                // The reader is scoped to this block, so it closes before the delete commands
                // reuse the connection, which allows one open reader at a time.
                await using var reader = await select.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var (list, key) = (reader.GetString(0), reader.GetString(1));
                    // Example: stored triggers.cross with no triggers list in the spec fails
                    // TryGetValue and is removed; stored indicators.rsi while the spec lists only
                    // ema is removed too.
                    if (!spec.Entities.TryGetValue(list, out var listed) || listed.All(e => e.Key != key)) removals.Add((list, key));
                }
            }

            // Checked after the upserts but before commit; returning here disposes the uncommitted
            // transaction, so those upserts are undone as well.
            if (removals.Count > 0 && !applyContext.AllowDeletes)
            {
                return Error("POLICY_DENIED", "Löschen ist für diesen API-Key nicht erlaubt.", new { removals = removals.Select(r => $"{r.List}.{r.Key}") });
            }

            var warnings = new JsonArray();
            // Distinct removes a key that appears both in delete_* and in desired_state pruning;
            // otherwise its second DELETE would find nothing and add a false warning.
            foreach (var (list, key) in removals.Distinct())
            {
                using var delete = SYSAFEN_DatabaseService.Command(conn, tx,
                    "DELETE FROM tbl_bbt_strategyspecs WHERE strategy_id = @s AND entity_type = @t AND entity_key = @k",
                    ("@s", strategyId), ("@t", list), ("@k", key));
                // Zero affected rows means no stored entity has that key, which is reported as a
                // warning, not as a failure.
                if (await delete.ExecuteNonQueryAsync() == 0)
                {
                    warnings.Add($"{list}: Schlüssel '{key}' nicht gefunden, nichts gelöscht.");
                }
            }

            // The only commit; every return or exception before this point leaves the database
            // unchanged.
            await tx.CommitAsync();

            return new JsonObject
            {
                ["ok"] = true,
                ["created"] = new JsonObject { ["strategy_id"] = strategyId },
                ["warnings"] = warnings,
                ["details"] = new JsonObject { ["id_map"] = idMap }
            }.ToJsonString();
        }
        catch (MySqlException ex)
        {
            // The exception is logged but not returned, so callers see only a generic code and
            // message.
            _logger.LogError(ex, "Apply failed. requestId={RequestId}", applyContext.RequestId);
            return Error("DB_ERROR", "Datenbankfehler beim Anwenden der Spec.", null);
        }
    }

    private static string Error(string code, string message, object? details)
    {
        // Example: {"ok":false,"error":{"code":"DB_ERROR","message":"...","details":null}};
        // details holds whatever object the caller passed.
        return JsonSerializer.Serialize(new { ok = false, error = new { code, message, details } });
    }
}
