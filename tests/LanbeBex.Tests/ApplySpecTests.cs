/*
 * Exercises spec application end to end, mostly through TestApi calls that return a status and a
 * JSON body, plus one parser theory and one test that builds the services directly against the
 * tenant database. The tests use two API keys: a plain key that they expect to be refused removals
 * and desired_state, and an admin key they expect to be allowed them. TestApi.NewKey gives each
 * test a strategy key of its own. Database results are checked with TenantSqlAsync queries on
 * tbl_bbt_strategys and tbl_bbt_strategyspecs.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SYSAFEN_McpServer.Services;
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;
using Xunit;

namespace LanbeBex.Tests;

public class ApplySpecTests
{
    [Fact]
    public async Task Apply_CreatesThenUpdatesByKeyAndReplaysByIdempotencyKey()
    {
        var key = TestApi.NewKey();

        var (status, first, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new
        {
            strategy = new { key, name = "Erste" },
            indicators = new[] { new { key = "rsi" }, new { key = "ema" } }
        });
        Assert.Equal(200, status);
        // Expected to equal the id mapped under the strategy key in idMap, which the assertion two
        // lines down checks.
        var strategyId = first.GetProperty("strategyId").GetInt64();
        var indicators = first.GetProperty("idMap").GetProperty("indicators");
        Assert.Equal(strategyId, first.GetProperty("idMap").GetProperty("strategy").GetProperty(key).GetInt64());

        var idempotencyKey = TestApi.NewKey();
        // Same strategy key with a new name and an extra indicator, so the strategy is updated
        // rather than created.
        var (againStatus, again, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new
        {
            strategy = new { key, name = "Zweite" },
            indicators = new[] { new { key = "rsi" }, new { key = "ema" }, new { key = "sma" } }
        }, idempotencyKey);
        Assert.Equal(200, againStatus);
        Assert.Equal(strategyId, again.GetProperty("strategyId").GetInt64());
        var againIndicators = again.GetProperty("idMap").GetProperty("indicators");
        // rsi and ema keep their ids on re-apply, as the upsert reports the existing row id for an
        // updated entity.
        Assert.Equal(indicators.GetProperty("rsi").GetInt64(), againIndicators.GetProperty("rsi").GetInt64());
        Assert.Equal(indicators.GetProperty("ema").GetInt64(), againIndicators.GetProperty("ema").GetInt64());
        // The new name replaces the old one because this spec supplies strategy.name.
        Assert.Equal("Zweite", await TestApi.TenantSqlAsync("SELECT name FROM tbl_bbt_strategys WHERE id = @id", ("@id", strategyId)));

        // Another body under the same key gets the first status and body back.
        var (replayStatus, replay, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { strategy = new { key = TestApi.NewKey() } }, idempotencyKey);
        Assert.Equal(200, replayStatus);
        Assert.Equal(again.GetRawText(), replay.GetRawText());
    }

    [Fact]
    public async Task PlainKey_IsDeniedDesiredStateAndDeletes()
    {
        var key = TestApi.NewKey();

        // The spec would remove nothing, yet the plain key is still expected to be refused
        // desired_state.
        var (modeStatus, mode, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { apply_mode = "desired_state", strategy = new { key } });
        Assert.Equal(400, modeStatus);
        Assert.Equal("POLICY_DENIED", mode.GetProperty("code").GetString());

        // An explicit delete list is expected to be refused to the plain key as well.
        var (deleteStatus, delete, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { strategy = new { key }, delete_indicators = new[] { "rsi" } });
        Assert.Equal(400, deleteStatus);
        Assert.Equal("POLICY_DENIED", delete.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Apply_RejectsMissingKeysWithTheirPath()
    {
        // A strategy without key fails parsing, so no database write is attempted.
        var (strategyStatus, strategy, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { strategy = new { name = "ohne Schlüssel" } });
        Assert.Equal(400, strategyStatus);
        Assert.Equal("VALIDATION_ERROR", strategy.GetProperty("code").GetString());

        // The second indicator has no key, so the reported path carries index 1.
        var (indicatorStatus, indicator, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new
        {
            strategy = new { key = TestApi.NewKey() },
            indicators = new object[] { new { key = "rsi" }, new { period = 14 } }
        });
        Assert.Equal(400, indicatorStatus);
        Assert.Equal("VALIDATION_ERROR", indicator.GetProperty("code").GetString());
        Assert.Equal("indicators[1].key", indicator.GetProperty("details").GetProperty("path").GetString());
    }

    [Theory]
    [InlineData("""{"apply_mode":"replace","strategy":{"key":"s"}}""", "apply_mode")]
    [InlineData("""{"strategy":"s"}""", "strategy")]
    [InlineData("""{"strategy":{"key":"s","name":7}}""", "strategy.name")]
    [InlineData("""{"strategy":{"key":"s"},"triggers":{"key":"t"}}""", "triggers")]
    [InlineData("""{"strategy":{"key":"s"},"legs":["l1"]}""", "legs[0]")]
    [InlineData("""{"strategy":{"key":"s"},"delete_legs":["l1",""]}""", "delete_legs[1]")]
    public void Parser_NamesThePathOfABrokenShape(string json, string path)
    {
        // Calls the parser directly; the only output checked besides the result is the code and
        // the serialized details.
        Assert.False(new SYSAFEN_StrategySpecParser().TryParseV1(json, out _, out var code, out _, out var details));
        Assert.Equal("VALIDATION_ERROR", code);
        // Anonymous details serialize to exactly {"path":"..."}, so the comparison is on the whole
        // JSON text.
        Assert.Equal($$"""{"path":"{{path}}"}""", JsonSerializer.Serialize(details));
    }

    [Fact]
    public async Task Preflight_RejectsDuplicateKeysAndKeysBothWrittenAndDeleted()
    {
        // The admin key is used so that the delete right plays no part and only the preflight
        // validator rejects the spec.
        var (status, body, _) = await TestApi.ApplyAsync(TestApi.AdminKey, new
        {
            strategy = new { key = TestApi.NewKey() },
            indicators = new[] { new { key = "rsi" }, new { key = "rsi" } },
            legs = new[] { new { key = "leg1" } },
            delete_legs = new[] { "leg1" }
        });

        Assert.Equal(400, status);
        Assert.Equal("VALIDATION_ERROR", body.GetProperty("code").GetString());
        // Two problems are expected: rsi listed twice in indicators, and leg1 both written and
        // deleted.
        Assert.Equal(2, body.GetProperty("details").GetProperty("errors").GetArrayLength());
    }

    [Fact]
    public async Task Deletes_RemoveListedKeysAndWarnOfUnknownOnes()
    {
        var key = TestApi.NewKey();
        var (_, created, _) = await TestApi.ApplyAsync(TestApi.AdminKey, new { strategy = new { key }, indicators = new[] { new { key = "rsi" }, new { key = "ema" } } });
        var strategyId = created.GetProperty("strategyId").GetInt64();

        // rsi exists and is deleted; nope matches no row, so it produces a warning instead of an
        // error.
        var (status, body, _) = await TestApi.ApplyAsync(TestApi.AdminKey, new { strategy = new { key }, delete_indicators = new[] { "rsi", "nope" } });

        Assert.Equal(200, status);
        Assert.Contains("nope", body.GetProperty("warnings")[0].GetString());
        // Only ema remains, so GROUP_CONCAT over the remaining keys yields the single value "ema".
        Assert.Equal("ema", await TestApi.TenantSqlAsync("SELECT GROUP_CONCAT(entity_key) FROM tbl_bbt_strategyspecs WHERE strategy_id = @s", ("@s", strategyId)));
    }

    [Fact]
    public async Task DesiredState_RemovesWhatTheSpecDoesNotList()
    {
        var key = TestApi.NewKey();
        var (_, created, _) = await TestApi.ApplyAsync(TestApi.AdminKey, new
        {
            strategy = new { key },
            indicators = new[] { new { key = "rsi" }, new { key = "ema" } },
            triggers = new[] { new { key = "cross" } }
        });
        var strategyId = created.GetProperty("strategyId").GetInt64();

        // desired_state with only ema removes rsi, and also cross because the spec has no triggers
        // list at all.
        var (status, _, _) = await TestApi.ApplyAsync(TestApi.AdminKey, new { apply_mode = "desired_state", strategy = new { key }, indicators = new[] { new { key = "ema" } } });

        Assert.Equal(200, status);
        // Only indicators.ema remains, so the concatenated list has exactly one entry.
        Assert.Equal("indicators.ema", await TestApi.TenantSqlAsync("SELECT GROUP_CONCAT(CONCAT(entity_type, '.', entity_key)) FROM tbl_bbt_strategyspecs WHERE strategy_id = @s", ("@s", strategyId)));
    }

    [Fact]
    public async Task Removals_WithoutDeleteRight_AreDeniedAndWriteNothing()
    {
        var key = TestApi.NewKey();
        // Creating with only rsi needs no removal, so the plain key succeeds here.
        var (_, created, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { strategy = new { key }, indicators = new[] { new { key = "rsi" } } });
        var strategyId = created.GetProperty("strategyId").GetInt64();
        Assert.True(new SYSAFEN_StrategySpecParser().TryParseV1(
            $$"""{"apply_mode":"desired_state","strategy":{"key":"{{key}}"},"indicators":[{"key":"ema"}]}""", out var spec, out _, out _, out _));
        // Both connection strings point at the tenant database, so the key table and spec rows
        // share one database in this test.
        var databaseService = new SYSAFEN_DatabaseService(TestApi.TenantConnectionString(), TestApi.TenantConnectionString(), NullLogger<SYSAFEN_DatabaseService>.Instance);
        var applyService = new SYSAFEN_StrategySpecApplyService(databaseService, new SYSAFEN_StrategySpecPreflightValidator(), NullLogger<SYSAFEN_StrategySpecApplyService>.Instance);

        // AllowDeletes is false while desired_state would remove rsi, so the service returns
        // POLICY_DENIED before committing.
        var json = await applyService.ApplyAsync(spec, new SYSAFEN_ApplyContext { UserId = 1, AllowDeletes = false });

        Assert.Contains("\"POLICY_DENIED\"", json);
        // Still only rsi: the denial rolled back the ema upsert made earlier in the same
        // transaction.
        Assert.Equal("rsi", await TestApi.TenantSqlAsync("SELECT GROUP_CONCAT(entity_key) FROM tbl_bbt_strategyspecs WHERE strategy_id = @s", ("@s", strategyId)));
    }
}
