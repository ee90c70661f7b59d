using Xunit;

namespace LanbeBex.Tests;

public class RunTests
{
    /// <summary>
    /// Applies a strategy, enqueues it and lets the engine stand-in write its run.
    /// </summary>
    private static async Task<(long StrategyId, string Name)> FinishedStrategyAsync()
    {
        // A unique name lets the returned strategyName be matched to this strategy alone.
        var name = "Lauf " + TestApi.NewKey();
        var (_, applied, _) = await TestApi.ApplyAsync(TestApi.PlainKey, new { strategy = new { key = TestApi.NewKey(), name } });
        var strategyId = applied.GetProperty("strategyId").GetInt64();
        await TestApi.EnqueueAsync(new { strategyId });
        await TestApi.RunBacktestEngineStandInAsync();
        return (strategyId, name);
    }

    [Fact]
    public async Task ListRuns_ReturnsTheFinishedRunOfAStrategy()
    {
        var (strategyId, name) = await FinishedStrategyAsync();

        var (status, body, _) = await TestApi.SendAsync(HttpMethod.Get, $"/v1/runs?strategyId={strategyId}", TestApi.PlainKey);

        Assert.Equal(200, status);
        // A fresh strategy has exactly one run, so the filtered list must hold one element.
        var run = Assert.Single(body.GetProperty("runs").EnumerateArray());
        Assert.Equal("finished", run.GetProperty("status").GetString());
        Assert.Equal(name, run.GetProperty("strategyName").GetString());
    }

    [Fact]
    public async Task GetRun_ReturnsOneRunOrNotFoundOrValidationError()
    {
        var (strategyId, name) = await FinishedStrategyAsync();
        // The strategy has one run, so the scalar is that run's id.
        var runId = Convert.ToInt64(await TestApi.TenantSqlAsync("SELECT id FROM tbl_bbt_strategyruns WHERE strategy_id = @s", ("@s", strategyId)));

        var (status, run, _) = await TestApi.SendAsync(HttpMethod.Get, $"/v1/runs/{runId}", TestApi.PlainKey);
        Assert.Equal(200, status);
        Assert.Equal(name, run.GetProperty("strategyName").GetString());

        // An unknown run id is expected as 404 here, unlike the 400 the enqueue endpoint gives for
        // an unknown strategy.
        var (missingStatus, missing, _) = await TestApi.SendAsync(HttpMethod.Get, $"/v1/runs/{long.MaxValue}", TestApi.PlainKey);
        Assert.Equal(404, missingStatus);
        Assert.Equal("NOT_FOUND", missing.GetProperty("code").GetString());

        // Zero is expected to be rejected as invalid input rather than looked up.
        var (zeroStatus, zero, _) = await TestApi.SendAsync(HttpMethod.Get, "/v1/runs/0", TestApi.PlainKey);
        Assert.Equal(400, zeroStatus);
        Assert.Equal("VALIDATION_ERROR", zero.GetProperty("code").GetString());
    }

    [Fact]
    public async Task ListRuns_ClampsTheLimitAndFiltersByStatus()
    {
        var (strategyId, _) = await FinishedStrategyAsync();
        // Adding a running run gives the strategy two runs, one finished and one running, for the
        // filters below.
        await TestApi.TenantSqlAsync("INSERT INTO tbl_bbt_strategyruns (strategy_id, started_at, status) VALUES (@s, NOW(), 'running')", ("@s", strategyId));

        // No strategy filter is set, so many runs exist. Getting exactly one back means a limit of
        // 0 is raised to 1.
        var (_, limited, _) = await TestApi.SendAsync(HttpMethod.Get, "/v1/runs?limit=0", TestApi.PlainKey);
        Assert.Single(limited.GetProperty("runs").EnumerateArray());

        var (_, all, _) = await TestApi.SendAsync(HttpMethod.Get, $"/v1/runs?strategyId={strategyId}", TestApi.PlainKey);
        Assert.Equal(2, all.GetProperty("runs").GetArrayLength());

        var (_, finished, _) = await TestApi.SendAsync(HttpMethod.Get, $"/v1/runs?strategyId={strategyId}&status=finished", TestApi.PlainKey);
        Assert.Equal("finished", Assert.Single(finished.GetProperty("runs").EnumerateArray()).GetProperty("status").GetString());
    }
}
