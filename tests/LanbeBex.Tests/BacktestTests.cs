using Xunit;

namespace LanbeBex.Tests;

public class BacktestTests
{
    /// <summary>
    /// Applies a spec holding only a unique key, then reads the new strategy id from the response.
    /// The status is discarded, so a failed apply shows up as a missing-property exception at
    /// GetProperty.
    /// </summary>
    private static async Task<(string Key, long Id)> NewStrategyAsync()
    {
        var key = TestApi.NewKey();
        var (_, body, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { strategy = new { key } });
        return (key, body.GetProperty("strategyId").GetInt64());
    }

    [Fact]
    public async Task Enqueue_ByKeyThenById_QueuesOneJob()
    {
        var (key, strategyId) = await NewStrategyAsync();

        var (status, byKey, _) = await TestApi.EnqueueAsync(new { strategyKey = key });
        Assert.Equal(200, status);
        Assert.True(byKey.GetProperty("ok").GetBoolean());
        Assert.Equal(strategyId, byKey.GetProperty("strategyId").GetInt64());
        Assert.True(byKey.GetProperty("jobId").GetInt64() > 0);
        // Jobs left by earlier tests may still be waiting, so only a lower bound is certain here.
        Assert.True(byKey.GetProperty("position").GetInt32() >= 1);

        // Enqueuing the same strategy again by id is expected to return the job already queued by
        // key, with a note, rather than a second job.
        var (idStatus, byId, _) = await TestApi.EnqueueAsync(new { strategyId });
        Assert.Equal(200, idStatus);
        Assert.Equal(byKey.GetProperty("jobId").GetInt64(), byId.GetProperty("jobId").GetInt64());
        Assert.NotNull(byId.GetProperty("note").GetString());
    }

    [Fact]
    public async Task Position_PutsHigherPriorityFirstThenOlder()
    {
        // Draining the queue first makes the positions below count from an empty queue.
        await TestApi.RunBacktestEngineStandInAsync();
        var (_, low) = await NewStrategyAsync();
        var (_, high) = await NewStrategyAsync();
        var (_, clamped) = await NewStrategyAsync();

        Assert.Equal(1, (await TestApi.EnqueueAsync(new { strategyId = low })).Body.GetProperty("position").GetInt32());
        // Priority 1000 puts this job ahead of the default-priority job, so it also reports
        // position 1.
        Assert.Equal(1, (await TestApi.EnqueueAsync(new { strategyId = high, priority = 1000 })).Body.GetProperty("position").GetInt32());
        // 5000 is clamped to 1000, so the older job of the same priority stays ahead.
        Assert.Equal(2, (await TestApi.EnqueueAsync(new { strategyId = clamped, priority = 5000 })).Body.GetProperty("position").GetInt32());
        // The low strategy already has a waiting job, so this returns that job, which now sits
        // behind the high and clamped jobs: position 3.
        Assert.Equal(3, (await TestApi.EnqueueAsync(new { strategyId = low })).Body.GetProperty("position").GetInt32());
    }

    [Fact]
    public async Task Enqueue_RejectsMissingTargetsAndRunningStrategies()
    {
        var (noneStatus, none, _) = await TestApi.EnqueueAsync(new { });
        Assert.Equal(400, noneStatus);
        Assert.Equal("VALIDATION_ERROR", none.GetProperty("code").GetString());

        // An unknown strategy key is expected as 400 with NOT_FOUND, not 404.
        var (keyStatus, unknownKey, _) = await TestApi.EnqueueAsync(new { strategyKey = TestApi.NewKey() });
        Assert.Equal(400, keyStatus);
        Assert.Equal("NOT_FOUND", unknownKey.GetProperty("code").GetString());

        // long.MaxValue stands for an id no strategy has. Only the ok flag and the presence of an
        // error message are asserted.
        var (idStatus, unknownId, _) = await TestApi.EnqueueAsync(new { strategyId = long.MaxValue });
        Assert.Equal(400, idStatus);
        Assert.False(unknownId.GetProperty("ok").GetBoolean());
        Assert.NotNull(unknownId.GetProperty("error").GetString());

        var (_, strategyId) = await NewStrategyAsync();
        // A running run is written straight into the runs table to trigger the running-strategy
        // rejection.
        await TestApi.TenantSqlAsync("INSERT INTO tbl_bbt_strategyruns (strategy_id, started_at, status) VALUES (@s, NOW(), 'running')", ("@s", strategyId));
        // The strategy is fresh, so the highest id for it is the row just inserted.
        var runningRunId = Convert.ToInt64(await TestApi.TenantSqlAsync("SELECT MAX(id) FROM tbl_bbt_strategyruns WHERE strategy_id = @s", ("@s", strategyId)));
        var (runningStatus, running, _) = await TestApi.EnqueueAsync(new { strategyId });
        Assert.Equal(400, runningStatus);
        Assert.Equal(runningRunId, running.GetProperty("runningRunId").GetInt64());
    }

    [Fact]
    public async Task Enqueue_ReplaysByIdempotencyKeyWithoutSecondJob()
    {
        var (key, strategyId) = await NewStrategyAsync();
        var idempotencyKey = TestApi.NewKey();

        var (status, first, _) = await TestApi.EnqueueAsync(new { strategyKey = key }, idempotencyKey);
        // The body is empty, which on its own would fail validation. A 200 with byte-identical
        // text shows the stored first response is replayed.
        var (replayStatus, replay, _) = await TestApi.EnqueueAsync(new { }, idempotencyKey);

        Assert.Equal(200, status);
        Assert.Equal(200, replayStatus);
        Assert.Equal(first.GetRawText(), replay.GetRawText());
        // Exactly one queue row proves the replay did not enqueue again.
        Assert.Equal(1L, await TestApi.TenantSqlAsync("SELECT COUNT(*) FROM tbl_bbt_strategyrun_queue WHERE strategy_id = @s", ("@s", strategyId)));
    }
}
