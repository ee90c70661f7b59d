/*
 * Handles a public API request to apply a strategy spec. It first checks an idempotency key for a
 * stored reply. It then validates and normalises the JSON spec, enforces caller permissions,
 * parses it, hands it to the apply service, and turns the service's JSON reply into a public
 * response or error. When a non-blank Idempotency-Key header is sent, each rejection after the
 * replay check and each success is saved under the caller's API key name, so a repeated request
 * gets the same status and body. Rejections are 400 responses with a LanbeBexError body, while a
 * failure while reading the apply reply or storing its result gives a 500 problem response.
 */
using System.Text.Json;
using SYSAFEN_McpServer.Services;
using SYSAFEN_McpServer.Specs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LanbeBex;

/// <summary>
/// Holds no per-request state: its fields are set once in the constructor, and each call works only
/// on its arguments.
/// </summary>
internal sealed class SYSAFEN_StrategySpecPublicFacade
{
    private readonly SYSAFEN_StrategySpecParser _parser;
    private readonly SYSAFEN_StrategySpecApplyService _applyService;
    private readonly SYSAFEN_IdempotencyStore _idempotencyStore;
    private readonly ILogger<SYSAFEN_StrategySpecPublicFacade> _logger;

    public SYSAFEN_StrategySpecPublicFacade(
        SYSAFEN_StrategySpecParser parser,
        SYSAFEN_StrategySpecApplyService applyService,
        SYSAFEN_IdempotencyStore idempotencyStore,
        ILogger<SYSAFEN_StrategySpecPublicFacade> logger)
    {
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _applyService = applyService ?? throw new ArgumentNullException(nameof(applyService));
        _idempotencyStore = idempotencyStore ?? throw new ArgumentNullException(nameof(idempotencyStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns a flag and the HTTP result to send. The flag is false for a rejection and true for a
    /// success or a replayed response, whatever status was stored. Checks run in a fixed order
    /// (replay, object root, apply_mode, delete fields, strategy.key, parser, apply), and the first
    /// one that fails ends the call.
    /// </summary>
    public async Task<(bool ok, IResult result)> ApplyAsync(
        HttpContext httpContext,
        JsonElement specElement,
        CancellationToken cancellationToken)
    {
        if (httpContext is null) throw new ArgumentNullException(nameof(httpContext));

        var ctx = httpContext.GetSysafenRequestContext();

        // A missing header yields an empty string, so idempotency is used only when a non-blank
        // key is sent; surrounding spaces are trimmed, so ' abc ' and 'abc' find the same record.
        var idempotencyKey = (httpContext.Request.Headers["Idempotency-Key"].ToString() ?? string.Empty).Trim();
        if (idempotencyKey.Length > 0)
        {
            // The lookup is scoped by API key name and operation name, so the same key from two
            // callers does not collide. It runs before any validation, so a replay returns the
            // stored body even if this request's spec differs.
            var replay = await _idempotencyStore.TryGetAsync(
                apiKeyName: ctx.ApiKeyName,
                operationName: "apply_strategy_spec",
                idempotencyKey: idempotencyKey
            ).ConfigureAwait(false);

            if (replay.found)
            {
                // The stored JSON is sent unchanged with its stored status code, so a saved 400
                // replays as a 400.
                return (true, Results.Content(replay.bodyJson, "application/json", System.Text.Encoding.UTF8, replay.statusCode));
            }
        }

        // Arrays, strings, numbers and null are rejected here before any reparsing, and the error
        // is stored under the idempotency key like every later rejection.
        if (specElement.ValueKind != JsonValueKind.Object)
        {
            var err = new LanbeBexError
            {
                Code = "VALIDATION_ERROR",
                Message = "spec muss ein JSON-Objekt sein (Spec v1 Root).",
                RequestId = ctx.RequestId
            };

            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(
                    apiKeyName: ctx.ApiKeyName,
                    operationName: "apply_strategy_spec",
                    idempotencyKey: idempotencyKey,
                    statusCode: StatusCodes.Status400BadRequest,
                    bodyObject: err
                ).ConfigureAwait(false);
            }

            return (false, Results.BadRequest(err));
        }

        // --- setzt apply_mode auf merge, falls nicht angegeben
        // --- prüft Löschrechte

        var node = System.Text.Json.Nodes.JsonNode.Parse(specElement.GetRawText());
        // The spec is reparsed from its raw text into a mutable JsonObject so that apply_mode can
        // be added before the parser sees it.
        if (node is not System.Text.Json.Nodes.JsonObject obj)
        {
            var err = new LanbeBexError
            {
                Code = "VALIDATION_ERROR",
                Message = "spec muss ein JSON-Objekt sein (Spec v1 Root).",
                RequestId = ctx.RequestId
            };

            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(
                    apiKeyName: ctx.ApiKeyName,
                    operationName: "apply_strategy_spec",
                    idempotencyKey: idempotencyKey,
                    statusCode: StatusCodes.Status400BadRequest,
                    bodyObject: err
                ).ConfigureAwait(false);
            }

            return (false, Results.BadRequest(err));
        }

        // apply_mode darf nur merge sein
        // A non-string apply_mode passes here as merge; the spec parser then rejects it.
        var applyMode = obj["apply_mode"] is System.Text.Json.Nodes.JsonValue modeValue && modeValue.TryGetValue<string>(out var mode) ? mode : "merge";
        // An absent, null or non-string apply_mode becomes 'merge'. The value is trimmed and
        // lower-cased, so ' MERGE ' counts as merge and a blank string also falls back to merge.
        // This value only drives the permission check; an existing key in the object is not
        // rewritten.
        applyMode = (applyMode ?? string.Empty).Trim().ToLowerInvariant();
        if (applyMode.Length == 0) applyMode = "merge";

        // Any other mode, for example ' Replace ' normalised to 'replace', is allowed only when
        // the caller's permissions grant desired state; otherwise a POLICY_DENIED error echoes the
        // normalised mode.
        if (applyMode != "merge")
        {
            if (!ctx.Permissions.AllowDesiredState)
            {
                var err = new LanbeBexError
                {
                    Code = "POLICY_DENIED",
                    Message = "apply_mode darf in der Public API nur 'merge' sein.",
                    RequestId = ctx.RequestId,
                    Details = new { apply_mode = applyMode }
                };

                if (idempotencyKey.Length > 0)
                {
                    await _idempotencyStore.StoreAsync(
                        apiKeyName: ctx.ApiKeyName,
                        operationName: "apply_strategy_spec",
                        idempotencyKey: idempotencyKey,
                        statusCode: StatusCodes.Status400BadRequest,  //Status400BadRequest => Ungültige Anfrage (wird vom Client verursacht)
                                                                      //Status401Unauthorized => Nicht authentifiziert
                                                                      //Status502BadGateway => Upstream-Fehler, keine gültige Antwort (Explizit Fehler vom Upstream-Server)
                                                                      //Status504GatewayTimeout => Upstream-Timeout, keine antwort 
                                                                      //Status500InternalServerError => Allgemeiner Serverfehler
                                                                      //Status503ServiceUnavailable => Server nicht verfügbar
                        bodyObject: err
                    ).ConfigureAwait(false);
                }

                return (false, Results.BadRequest(err)); // => Ungültige Anfrage (wird vom Client verursacht)
            }
        }

        // ---- fehlendes apply_mode auf merge setzen ----
        if (!obj.ContainsKey("apply_mode"))
        {
            // Only a missing key is filled in; an existing null, blank or non-string value stays
            // in the JSON and reaches the parser unchanged.
            obj["apply_mode"] = "merge";
        }

        // ---- delete_* hard forbidden ----
        if (!ctx.Permissions.AllowDeletes)
        {
            // Only non-empty arrays count as a delete request, so an empty array, null or a
            // non-array value passes on to the parser. The keys are checked in this order, and the
            // first hit is named in the error details.
            var deletekeys = new[] { "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs" };
            foreach (var dk in deletekeys)
            {
                var n = obj[dk];
                if (n is System.Text.Json.Nodes.JsonArray arr && arr.Count > 0)
                {
                    var err = new LanbeBexError
                    {
                        Code = "POLICY_DENIED",
                        Message = "delete_* Felder sind in der Public API nicht erlaubt.",
                        RequestId = ctx.RequestId,
                        Details = new { field = dk }
                    };

                    if (idempotencyKey.Length > 0)
                    {
                        await _idempotencyStore.StoreAsync(
                            apiKeyName: ctx.ApiKeyName,
                            operationName: "apply_strategy_spec",
                            idempotencyKey: idempotencyKey,
                            statusCode: StatusCodes.Status400BadRequest,
                            bodyObject: err
                        ).ConfigureAwait(false);
                    }

                    return (false, Results.BadRequest(err)); // => Ungültige Anfrage (wird vom Client verursacht)
                }
            }
        }

        // --- strategy.key muss vorhanden sein (wird von Specparser hart vorausgesetzt)
        var strategyNode = obj["strategy"];
        // strategy must be an object whose key is a string with at least one non-whitespace
        // character; a number, null or '  ' fails here with VALIDATION_ERROR.
        if (strategyNode is System.Text.Json.Nodes.JsonObject so &&
            so["key"] is System.Text.Json.Nodes.JsonValue kv &&
            kv.TryGetValue<string>(out var k) && !string.IsNullOrWhiteSpace(k))
        {
            // ok
        }
        else
        {
            var err = new LanbeBexError
            {
                Code = "VALIDATION_ERROR",
                Message = "strategy.key ist Pflicht (stabiler Schlüssel für idempotente Upserts).",
                RequestId = ctx.RequestId
            };

            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(
                    apiKeyName: ctx.ApiKeyName,
                    operationName: "apply_strategy_spec",
                    idempotencyKey: idempotencyKey,
                    statusCode: StatusCodes.Status400BadRequest,
                    bodyObject: err
                ).ConfigureAwait(false);
            }

            return (false, Results.BadRequest(err));
        }

        // The possibly modified object is written back as compact text because the parser takes a
        // JSON string, not a node.
        var modifiedJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });

        // Parse Spec V1
        if (!_parser.TryParseV1(modifiedJson, out var spec, out var parseErrCode, out var parseErrMsg, out var parseDetails))
        {
            // Parser error code and message fall back to generic values when the parser leaves
            // them null, and its details pass through unchanged.
            var err = new LanbeBexError
            {
                Code = parseErrCode ?? "VALIDATION_ERROR",
                Message = parseErrMsg ?? "Spec ist ungültig.",
                RequestId = ctx.RequestId,
                Details = parseDetails
            };

            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(
                    apiKeyName: ctx.ApiKeyName,
                    operationName: "apply_strategy_spec",
                    idempotencyKey: idempotencyKey,
                    statusCode: StatusCodes.Status400BadRequest,
                    bodyObject: err
                ).ConfigureAwait(false);
            }

            return (false, Results.BadRequest(err));
        }

        // Deletes follow the caller's permission, which the check above already enforced for the
        // delete fields; the remaining intent fields are left null.
        var applyCtx = new SYSAFEN_ApplyContext
        {
            RequestId = ctx.RequestId,
            UserId = ctx.UserId,
            AllowDeletes = ctx.Permissions.AllowDeletes,
            AllowRunExecutionTools = false, // wichtig: Public API darf KEINE Runs starten
            StrategyApplyIntent = null,
            EnforcedStrategyId = null,
            UserMessage = null
        };

        // The service returns its result as JSON text. This call is outside the try block, so an
        // exception it throws leaves this method rather than becoming a 500 response.
        var json = await _applyService.ApplyAsync(spec, applyCtx).ConfigureAwait(false);

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A reply counts as success only when ok is the JSON literal true; a missing ok, false
            // or the string 'true' all take the error path.
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                // Aus MCP-Error-Shape in Public API Error-Shape transformieren
                if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.Object)
                {
                    // Code and message default to 'ERROR' and 'Fehler.' when absent or not
                    // strings.
                    var errCode = errEl.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? (c.GetString() ?? "ERROR") : "ERROR";
                    var errMsg = errEl.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? (m.GetString() ?? "Fehler.") : "Fehler.";

                    object? details = null;
                    if (errEl.TryGetProperty("details", out var d))
                    {
                        // Deserializing the raw text gives a details value that does not depend on
                        // doc, which is disposed when the try block ends.
                        details = JsonSerializer.Deserialize<object>(d.GetRawText());
                    }

                    var err = new LanbeBexError
                    {
                        Code = errCode,
                        Message = errMsg,
                        RequestId = ctx.RequestId,
                        Details = details
                    };

                    if (idempotencyKey.Length > 0)
                    {
                        await _idempotencyStore.StoreAsync(
                            apiKeyName: ctx.ApiKeyName,
                            operationName: "apply_strategy_spec",
                            idempotencyKey: idempotencyKey,
                            statusCode: StatusCodes.Status400BadRequest,
                            bodyObject: err
                        ).ConfigureAwait(false);
                    }

                    return (false, Results.BadRequest(err));
                }

                // An error reply without an error object is still reported, with the whole raw
                // service JSON embedded as mcp_error.
                var applyFailedError = new LanbeBexError
                {
                    Code = "APPLY_FAILED",
                    Message = "apply_strategy_spec fehlgeschlagen.",
                    RequestId = ctx.RequestId,
                    Details = new { mcp_error = json }
                };

                if (idempotencyKey.Length > 0)
                {
                    await _idempotencyStore.StoreAsync(
                        apiKeyName: ctx.ApiKeyName,
                        operationName: "apply_strategy_spec",
                        idempotencyKey: idempotencyKey,
                        statusCode: StatusCodes.Status400BadRequest,
                        bodyObject: applyFailedError
                    ).ConfigureAwait(false);
                }

                return (false, Results.BadRequest(applyFailedError));
            }

            // The strategy id is read from created.strategy_id and stays 0 when that path is
            // missing or not a number. GetInt64 throws for fractions or values beyond the long
            // range, which lands in the catch below.
            var strategyId = 0L;
            if (root.TryGetProperty("created", out var created) && created.ValueKind == JsonValueKind.Object &&
                created.TryGetProperty("strategy_id", out var sidEl) && sidEl.ValueKind == JsonValueKind.Number)
            {
                strategyId = sidEl.GetInt64();
            }

            var warningsArr = Array.Empty<string>();
            // Non-string warning entries are dropped, so ['a', 1, 'b'] yields ['a', 'b']; without
            // a warnings array the response carries an empty one.
            if (root.TryGetProperty("warnings", out var warnEl) && warnEl.ValueKind == JsonValueKind.Array)
            {
                var list = new List<string>();
                foreach (var w in warnEl.EnumerateArray())
                {
                    if (w.ValueKind == JsonValueKind.String) list.Add(w.GetString() ?? string.Empty);
                }
                warningsArr = list.ToArray();
            }

            object? idMap = null;
            if (root.TryGetProperty("details", out var detailsEl) && detailsEl.ValueKind == JsonValueKind.Object &&
                detailsEl.TryGetProperty("id_map", out var idMapEl))
            {
                // id_map is copied in whatever JSON shape the service returned, and it stays null
                // when details or id_map is absent.
                idMap = JsonSerializer.Deserialize<object>(idMapEl.GetRawText());
            }

            var resp = new SYSAFEN_ApplyStrategySpecResponse
            {
                Ok = true,
                RequestId = ctx.RequestId,
                StrategyId = strategyId,
                IdMap = idMap,
                Warnings = warningsArr
            };

            // Successes are stored with 200, so a retried request with the same key replays this
            // response instead of applying the spec again.
            if (idempotencyKey.Length > 0)
            {
                await _idempotencyStore.StoreAsync(
                    apiKeyName: ctx.ApiKeyName,
                    operationName: "apply_strategy_spec",
                    idempotencyKey: idempotencyKey,
                    statusCode: StatusCodes.Status200OK,
                    bodyObject: resp
                ).ConfigureAwait(false);
            }

            return (true, Results.Ok(resp));
        }
        catch (Exception ex)
        {
            // Failures while reading the reply or storing the result are logged with the request
            // id and answered with a 500 problem. No idempotency record is written in this branch,
            // so a retry with the same key runs the apply again.
            _logger.LogError(ex, "Failed to map apply result. requestId={RequestId}", ctx.RequestId);
            return (false, Results.Problem("Fehler beim Verarbeiten des Apply-Ergebnisses.", statusCode: StatusCodes.Status500InternalServerError, title: "INTERNAL_ERROR"));
        }
    }
}
