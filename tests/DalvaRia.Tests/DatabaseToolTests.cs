/*
 * Tests the database-backed tool methods from TestDb.Tools() against a live schema: strategy
 * search, run listing and lookup, job enqueueing, portfolio management and per-run trade
 * statistics. Each test seeds its own rows through raw SQL and uses names from TestDb.UniqueKey,
 * so that a name search can expect exactly one match. It then calls a tool, parses the JSON answer
 * with TestDb.Json and checks the response envelope. Successful answers carry their data under
 * "details" ("entity" for creation), and failures carry it under "error.code", so these tests also
 * fix that response shape.
 */
namespace DalvaRia.Tests;

public class DatabaseToolTests
{
    /// <summary>
    /// Inserts a strategy with option symbol SPXW and converts the TestDb.Sql result to a long,
    /// which the tests use as the new strategy's id. SPXW comes back as OptionSymbol in the
    /// trade-statistics payload.
    /// </summary>
    private static long SeedStrategy(string name) =>
        Convert.ToInt64(TestDb.Sql("INSERT INTO strategy (name, option_symbol) VALUES (@p0, 'SPXW')", name));

    /// <summary>
    /// Seeds one run with a fixed summary_json of {"pnl":1} and finished_at from the database
    /// clock. The default status "finished" is what the run listing filter matches. Passing
    /// "running" instead makes the strategy busy for the enqueue test.
    /// </summary>
    private static long SeedRun(long strategyId, string status = "finished", string? exitMode = null) =>
        Convert.ToInt64(TestDb.Sql("INSERT INTO strategy_run (strategy_id, status, finished_at, exit_mode, summary_json) VALUES (@p0, @p1, NOW(), @p2, '{\"pnl\":1}')", strategyId, status, exitMode));

    [Fact]
    public async Task FindStrategiesByName_MatchesPartOfName()
    {
        var name = TestDb.UniqueKey("Iron Condor");
        var id = SeedStrategy(name);

        // Searches with a 20-character slice starting at index 5, upper-cased, so matching must
        // accept part of the name and ignore case. The unique key must be at least 25 characters
        // long, or Substring throws before the tool is called.
        var found = TestDb.Json(await TestDb.Tools().FindStrategiesByNameAsync(name.Substring(5, 20).ToUpperInvariant()));

        var strategy = Assert.Single(found.GetProperty("details").GetProperty("strategies").EnumerateArray());
        Assert.Equal(id, strategy.GetProperty("Id").GetInt64());
    }

    [Fact]
    public async Task StrategyRuns_ListAndGetSeededRun()
    {
        var tools = TestDb.Tools();
        var strategyId = SeedStrategy(TestDb.UniqueKey("runs"));
        var runId = SeedRun(strategyId);

        // The filter is passed as "FINISHED" while SeedRun stored "finished", so status matching
        // must ignore case for the single run to come back.
        var list = TestDb.Json(await tools.ListStrategyRunsAsync(strategyId, "FINISHED"));
        var get = TestDb.Json(await tools.GetStrategyRunByIdAsync(runId));
        // long.MaxValue serves as a run id that does not exist, so the lookup must answer with a
        // NOT_FOUND error rather than throw.
        var missing = TestDb.Json(await tools.GetStrategyRunByIdAsync(long.MaxValue));

        Assert.Equal(runId, Assert.Single(list.GetProperty("details").GetProperty("runs").EnumerateArray()).GetProperty("Id").GetInt64());
        Assert.Equal("{\"pnl\":1}", get.GetProperty("details").GetProperty("run").GetProperty("SummaryJson").GetString());
        Assert.Equal("NOT_FOUND", missing.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task EnqueueStrategyRun_NeedsFlagQueuesOnceAndRefusesRunningStrategy()
    {
        var tools = TestDb.Tools();
        var strategyId = SeedStrategy(TestDb.UniqueKey("enqueue"));
        // The context JSON carries both the permission flag and the user id, and the queued job
        // row must take user_id 42 from it.
        const string context = "{\"allow_run_execution_tools\":true,\"user_id\":42}";

        // Without allow_run_execution_tools the same user context is refused with POLICY_DENIED.
        // The row count of 1 checked below shows that this call queued nothing.
        var denied = TestDb.Json(await tools.EnqueueStrategyRunAsync(strategyId, "{\"user_id\":42}"));
        var first = TestDb.Json(await tools.EnqueueStrategyRunAsync(strategyId, context));
        // A second enqueue for the same strategy returns the existing job_id with the note
        // "already_queued" instead of adding a row.
        var second = TestDb.Json(await tools.EnqueueStrategyRunAsync(strategyId, context));

        Assert.Equal("POLICY_DENIED", denied.GetProperty("error").GetProperty("code").GetString());
        var jobId = first.GetProperty("details").GetProperty("job_id").GetInt64();
        Assert.Equal(jobId, second.GetProperty("details").GetProperty("job_id").GetInt64());
        Assert.Equal("already_queued", second.GetProperty("details").GetProperty("note").GetString());
        // job_queue is read through TestDb.SqlIn with "BBT", a different database from the one
        // TestDb.Sql writes to. args_json is compared as exact text.
        Assert.Equal(1L, Convert.ToInt64(TestDb.SqlIn("BBT", "SELECT COUNT(*) FROM job_queue WHERE strategy_id = @p0", strategyId)));
        Assert.Equal(42L, Convert.ToInt64(TestDb.SqlIn("BBT", "SELECT user_id FROM job_queue WHERE id = @p0", jobId)));
        Assert.Equal("{\"schema\":\"bbt_user\"}", TestDb.SqlIn("BBT", "SELECT args_json FROM job_queue WHERE id = @p0", jobId));

        // A strategy with a run in status "running" cannot be queued. Because the permission flag
        // is present, the refusal code is ENQUEUE_FAILED, not POLICY_DENIED.
        var runningStrategy = SeedStrategy(TestDb.UniqueKey("running"));
        SeedRun(runningStrategy, "running");
        var refused = TestDb.Json(await tools.EnqueueStrategyRunAsync(runningStrategy, context));
        Assert.Equal("ENQUEUE_FAILED", refused.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Portfolio_CreateUpdateAddRunTwiceListRemoveDelete()
    {
        var tools = TestDb.Tools();
        var runId = SeedRun(SeedStrategy(TestDb.UniqueKey("portfolio")));
        const string allowDeletes = "{\"allow_deletes\":true}";

        // Creation answers under "entity.entityId" instead of "details". The padded description is
        // cleared again below, so its trimming is not checked here.
        var portfolioId = TestDb.Json(await tools.CreatePortfolioAsync("Mein Portfolio", "  erste  ")).GetProperty("entity").GetProperty("entityId").GetInt64();
        // The update trims the name, so " Umbenannt " reads back as "Umbenannt". clear_description
        // sets Description to JSON null, not an empty string.
        Assert.True(TestDb.Json(await tools.UpdatePortfolioAsync(portfolioId, " Umbenannt ", clear_description: true)).GetProperty("ok").GetBoolean());
        var portfolio = TestDb.Json(await tools.GetPortfolioByIdAsync(portfolioId)).GetProperty("details").GetProperty("portfolio");
        Assert.Equal("Umbenannt", portfolio.GetProperty("Name").GetString());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, portfolio.GetProperty("Description").ValueKind);

        var added = TestDb.Json(await tools.AddRunToPortfolioAsync(portfolioId, runId)).GetProperty("details");
        // Adding the same run twice is not an error: the second call reports already_exists, and
        // the list still holds a single row.
        var again = TestDb.Json(await tools.AddRunToPortfolioAsync(portfolioId, runId)).GetProperty("details");
        Assert.True(added.GetProperty("added").GetBoolean());
        Assert.True(again.GetProperty("already_exists").GetBoolean());
        var runs = TestDb.Json(await tools.ListPortfolioRunsAsync(portfolioId)).GetProperty("details").GetProperty("runs");
        Assert.Equal(runId, Assert.Single(runs.EnumerateArray()).GetProperty("RunId").GetInt64());

        // Removing a run and deleting the portfolio both need allow_deletes in the context.
        // Without it the removal is refused, and the link remains, as the later removed=true
        // shows.
        var removeDenied = TestDb.Json(await tools.RemoveRunFromPortfolioAsync(portfolioId, runId));
        Assert.Equal("POLICY_DENIED", removeDenied.GetProperty("error").GetProperty("code").GetString());
        Assert.True(TestDb.Json(await tools.RemoveRunFromPortfolioAsync(portfolioId, runId, allowDeletes)).GetProperty("details").GetProperty("removed").GetBoolean());
        Assert.Empty(TestDb.Json(await tools.ListPortfolioRunsAsync(portfolioId)).GetProperty("details").GetProperty("runs").EnumerateArray());

        Assert.True(TestDb.Json(await tools.DeletePortfolioAsync(portfolioId, allowDeletes)).GetProperty("ok").GetBoolean());
        // After deletion the portfolio lookup answers NOT_FOUND, the same code an unknown run id
        // gives.
        Assert.Equal("NOT_FOUND", TestDb.Json(await tools.GetPortfolioByIdAsync(portfolioId)).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task RunTrades_GroupExitsAggregateAndLegExitsExpand()
    {
        var strategyId = SeedStrategy(TestDb.UniqueKey("trades"));
        // Only this group has stop_loss_pct, and the assertions expect its group_run as one
        // group-level trade. groupPlain has no stop loss, and its group_run is reported as one
        // trade per leg_run.
        var groupWithStop = Convert.ToInt64(TestDb.Sql("INSERT INTO leg_group (strategy_id, name, stop_loss_pct) VALUES (@p0, 'sl', 2.0)", strategyId));
        var groupPlain = Convert.ToInt64(TestDb.Sql("INSERT INTO leg_group (strategy_id, name) VALUES (@p0, 'plain')", strategyId));
        var legSell = Convert.ToInt64(TestDb.Sql("INSERT INTO leg (group_id, execution_type, option_type, criterion_name) VALUES (@p0, 'Sell', 'P', 'Delta')", groupPlain));
        var legBuy = Convert.ToInt64(TestDb.Sql("INSERT INTO leg (group_id, execution_type, option_type, criterion_name) VALUES (@p0, 'Buy', 'P', 'Delta')", groupPlain));
        var runId = SeedRun(strategyId);
        // The two group_run rows fall on 2024-01-02 and 2024-01-03. The expected order is the
        // group trade first, then the two leg trades by their close_ts of 14:00 and 15:00.
        TestDb.Sql("INSERT INTO group_run (run_id, leg_group_id, quantity, open_ts, close_ts, open_signed_mid, close_signed_mid, fees) VALUES (@p0, @p1, 2, '2024-01-02 10:00', '2024-01-02 15:00', 1.50, 0.40, 2.6)", runId, groupWithStop);
        var plainRun = Convert.ToInt64(TestDb.Sql("INSERT INTO group_run (run_id, leg_group_id, quantity, open_ts, close_ts, open_signed_mid) VALUES (@p0, @p1, 1, '2024-01-03 10:00', '2024-01-03 15:00', 1.00)", runId, groupPlain));
        // The sell leg sets no fees column, so its 150 has nothing deducted. The buy leg's 2.0
        // fees are its own and are not the group's.
        TestDb.Sql("INSERT INTO leg_run (group_run_id, leg_id, close_ts, open_mid, close_mid, exit_price, strike_value) VALUES (@p0, @p1, '2024-01-03 14:00', 2.00, 0.50, 0.50, 4700)", plainRun, legSell);
        TestDb.Sql("INSERT INTO leg_run (group_run_id, leg_id, close_ts, open_mid, close_mid, exit_price, fees, strike_value) VALUES (@p0, @p1, '2024-01-03 15:00', 1.00, 0.02, 0.02, 2.0, 4690)", plainRun, legBuy);

        var payload = TestDb.Json(await TestDb.Tools().GetRunTradesForStatisticsAsync(runId)).GetProperty("details");

        Assert.Equal(100, payload.GetProperty("Multiplier").GetInt32());
        Assert.Equal("SPXW", payload.GetProperty("OptionSymbol").GetString());
        var trades = payload.GetProperty("Trades").EnumerateArray().ToList();
        // Three trades: one for the stop-loss group and two for the legs of the plain group.
        Assert.Equal(3, trades.Count);
        Assert.Equal(217, trades[0].GetProperty("Pnl").GetDouble());           // (1.50 - 0.40) * 2 * 100 - 2.6, rounded
        Assert.Equal("group", trades[0].GetProperty("ExitType").GetString());
        Assert.Equal(150, trades[1].GetProperty("Pnl").GetDouble());           // sell leg: (2.00 - 0.50) * 100
        Assert.Equal(-102, trades[2].GetProperty("Pnl").GetDouble());          // buy leg expires worthless: (0 - 1.00) * 100 - 2.0 fees
        // StrikeValue comes from the buy leg's leg_run row, where strike_value is 4690.
        Assert.Equal(4690, trades[2].GetProperty("StrikeValue").GetDouble());
    }
}
