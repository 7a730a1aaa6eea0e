/*
 * Runs the DSL engine from the PelviTec library end to end. BBT_DslSpec.ParseFromConfigJson parses
 * a JSON config, and BBT_DslEngine.ComputeValuesWithDebug evaluates it over a date range against
 * the bbt_market database. The per-minute result dictionaries are then flattened into time-ordered
 * arrays for comparison. SeedDay rewrites index_data for a date before it is read, and option
 * contracts and quotes are deleted and reinserted for their expiry window, so reruns see the same
 * data.
 */
using PelviTec;

namespace DalvaRia.Tests;

/// <summary>
/// The DSL library as a caller uses it: parse a config, compute it over seeded market data.
/// Each test owns its own dates, so the seeds do not meet.
/// </summary>
public class DslEngineTests
{
    /// <summary>
    /// Connection string for the market database, used by both the seeds and the engine, so the
    /// engine reads exactly the rows seeded here.
    /// </summary>
    private static readonly string Market = TestDb.ConnectionString("bbt_market");

    /// <summary>Replaces the day's minute rows; each close is also the index value.</summary>
    private static void SeedDay(string date, params (string time, decimal open, decimal close)[] minutes)
    {
        // Deleting first makes the seed repeatable. ms_of_day is the time of day in milliseconds,
        // e.g. 09:30 gives 34,200,000.
        TestDb.SqlIn("bbt_market", "DELETE FROM index_data WHERE index_date = @p0", date);
        foreach (var (time, open, close) in minutes)
        {
            TestDb.SqlIn("bbt_market", "INSERT INTO index_data (index_date, ms_of_day, index_value, index_open, index_close) VALUES (@p0, @p1, @p2, @p3, @p2)",
                date, (int)TimeOnly.Parse(time).ToTimeSpan().TotalMilliseconds, close, open);
        }
    }

    /// <summary>
    /// from and to are inclusive: each test with from equal to to still gets that day's minutes.
    /// </summary>
    private static BBT_DslEngine.BBT_DslComputeWithDebugResult Compute(string configJson, string from, string to) =>
        BBT_DslEngine.ComputeValuesWithDebug(Market, new BBT_DslBacktestContext(DateOnly.Parse(from), DateOnly.Parse(to)), BBT_DslSpec.ParseFromConfigJson(configJson));

    /// <summary>
    /// Drops the timestamps but keeps time order and any null entries, so expected arrays are
    /// written minute by minute.
    /// </summary>
    private static decimal?[] Series(IReadOnlyDictionary<DateTime, decimal?> values) =>
        values.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();

    [Fact]
    public void SourceAgainstRollingMean_MainAndDebugOutputsPerMinute()
    {
        SeedDay("2031-03-03", ("09:30", 4742, 4740), ("09:31", 4740, 4744), ("09:32", 4744, 4745), ("09:33", 4745, 4741), ("09:34", 4741, 4739), ("09:35", 4739, 4746));

        var result = Compute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "close_vs_mean.json")), "2031-03-03", "2031-03-03");

        Assert.Equal(new DateTime(2031, 3, 3, 9, 30, 0), result.Main.Keys.Min());
        // Main is 1 exactly where close is strictly above mean_3. At 09:31, 4744 > 4742 gives 1.
        // At 09:30 both values are 4740, which gives 0.
        Assert.Equal(new decimal?[] { 0, 1, 1, 0, 0, 1 }, Series(result.Main));
        Assert.Equal(new decimal?[] { 4740, 4744, 4745, 4741, 4739, 4746 }, Series(result.DebugOutputs["close"]));
        // At the start of the day mean_3 averages only the minutes available so far: 4740, then
        // (4740+4744)/2 = 4742, then (4740+4744+4745)/3 = 4743.
        Assert.Equal(new decimal?[] { 4740, 4742, 4743 }, Series(result.DebugOutputs["mean_3"]).Take(3));
        // At 09:35 the window holds 4741, 4739 and 4746, whose mean is 14226/3 = 4742.
        Assert.Equal(4742m, Series(result.DebugOutputs["mean_3"])[5]);
    }

    [Fact]
    public void OptionQuoteByRule_NearestStrikeAtOpenZeroDteMid()
    {
        SeedDay("2031-03-04", ("09:30", 4741, 4741), ("09:31", 4741, 4736));
        // Quotes are deleted first because they are found through their contract's expiry date.
        // Deleting the contracts first would leave the quotes unreachable by this join.
        TestDb.SqlIn("bbt_market", "DELETE q FROM options_quote q JOIN options_contract c ON c.id = q.contract_id WHERE c.expiry_date BETWEEN '2031-03-04' AND '2031-03-05'");
        TestDb.SqlIn("bbt_market", "DELETE FROM options_contract WHERE expiry_date BETWEEN '2031-03-04' AND '2031-03-05'");
        // Three puts expire on the computed day, at strikes 4730, 4740 and 4750, and a fourth at
        // 4740 expires the next day. Each contract gets its own bid, so the mid shows which
        // contract was chosen.
        foreach (var (strike, expiry, bid) in new[] { (4730m, "2031-03-04", 1.0m), (4740m, "2031-03-04", 3.0m), (4750m, "2031-03-04", 8.0m), (4740m, "2031-03-05", 20.0m) })
        {
            var contractId = TestDb.SqlIn("bbt_market", "INSERT INTO options_contract (symbol, option_type, strike_price, expiry_date) VALUES ('SPXW', 'P', @p0, @p1)", strike, expiry);
            // Each contract gets two quotes, at 09:30 (34,200,000 ms) and 09:31 (34,260,000 ms).
            // With bid b, bid/ask is b/b+0.5 and then b+0.5/b+1, so the mids are b+0.25 and
            // b+0.75.
            TestDb.SqlIn("bbt_market", "INSERT INTO options_quote (contract_id, quote_date, ms_of_day, granularity, bid_price, ask_price) VALUES (@p0, '2031-03-04', 34200000, 'M', @p1, @p2), (@p0, '2031-03-04', 34260000, 'M', @p2, @p3)",
                contractId, bid, bid + 0.5m, bid + 1.0m);
        }

        var result = Compute("""
            {"session":{"open":"09:30","close":"09:31"},
             "expression":{"kind":"option_quote","field":"mid","granularity":"MINUTE",
                           "selector":{"kind":"rule","rule":{"symbol":"SPXW","option_type":"P","min_dte_days":0,"max_dte_days":0}}}}
            """, "2031-03-04", "2031-03-04");

        // With the index at 4741 at 09:30, the nearest same-day strike is 4740 (bid 3.0), which
        // gives 3.25 and 3.75. max_dte_days 0 excludes the next-day contract at the same strike.
        Assert.Equal(new decimal?[] { 3.25m, 3.75m }, Series(result.Main));

        var minOnly = Compute("""
            {"session":{"open":"09:30","close":"09:31"},
             "expression":{"kind":"option_quote","field":"mid","granularity":"MINUTE",
                           "selector":{"kind":"rule","rule":{"symbol":"SPXW","option_type":"P","min_dte_days":1}}}}
            """, "2031-03-04", "2031-03-04");
        // With min_dte_days 1 and no maximum, only the next-day contract with bid 20.0 qualifies,
        // giving 20.25 and 20.75.
        Assert.Equal(new decimal?[] { 20.25m, 20.75m }, Series(minOnly.Main));
    }

    [Fact]
    public void IntradayBucketStat_MeanCloseMinusOpenPerMinuteOfFixedWindow()
    {
        SeedDay("2031-02-03", ("09:30", 100, 101), ("09:31", 101, 104), ("09:32", 104, 98));
        SeedDay("2031-02-04", ("09:30", 200, 199), ("09:31", 199, 202), ("09:32", 202, 206));
        // close_minus_open measures each close against the day's 09:30 open. The computed day's
        // flat 50s must stay out of the stat. If they counted, the 09:31 mean would be (4+2+0)/3 =
        // 2 instead of 3.
        SeedDay("2031-02-10", ("09:30", 50, 50), ("09:31", 50, 50), ("09:32", 50, 50));

        var result = Compute("""
            {"session":{"open":"09:30","close":"09:32"},
             "expression":{"kind":"intraday_bucket_stat","data_source":"SPX_MINUTE","metric":"close_minus_open","from_date":"2031-02-03","to_date":"2031-02-04"}}
            """, "2031-02-10", "2031-02-10");

        // (101-100 + 199-200)/2, (104-100 + 202-200)/2, (98-100 + 206-200)/2
        Assert.Equal(new decimal?[] { 0, 3, 2 }, Series(result.Main));
    }

    [Fact]
    public void SessionValueAndShift_ReachIntoThePreviousTradingDay()
    {
        // The two consecutive days have distinct levels, so any value carried over from 2031-03-06
        // is recognisable on 2031-03-07.
        SeedDay("2031-03-06", ("09:30", 10, 10), ("09:31", 10, 11), ("09:32", 11, 12));
        SeedDay("2031-03-07", ("09:30", 20, 20), ("09:31", 20, 21), ("09:32", 21, 22));
        // Shared source expression, substituted for each CLOSE placeholder in the config below.
        const string close = """{"kind":"source","data_source":"SPX_MINUTE","field":"close"}""";

        var result = Compute("""
            {"session":{"open":"09:30","close":"09:32"},
             "expression":{"kind":"session_value","mode":"prev_session_close","expr":CLOSE},
             "debugOutputs":[{"name":"prev_minute","expr":{"kind":"shift","offset":{"minutes":1},"expr":CLOSE}},
                             {"name":"prev_session","expr":{"kind":"shift","offset":{"sessions":1},"expr":CLOSE}}]}
            """.Replace("CLOSE", close), "2031-03-06", "2031-03-07");

        // prev_session_close has no earlier session in the range on the first day, so it is null
        // there. Throughout the second day it is 12, the last close of 2031-03-06.
        Assert.Equal(new decimal?[] { null, null, null, 12, 12, 12 }, Series(result.Main));
        // A one-minute shift crosses the day boundary: 09:30 on the second day takes 12 from 09:32
        // the day before.
        Assert.Equal(new decimal?[] { null, 10, 11, 12, 20, 21 }, Series(result.DebugOutputs["prev_minute"]));
        // A one-session shift pairs each minute with the same minute of the prior session, e.g.
        // 09:31 gets 11.
        Assert.Equal(new decimal?[] { null, null, null, 10, 11, 12 }, Series(result.DebugOutputs["prev_session"]));
    }

    [Fact]
    public void ParseFromConfigJson_RejectsExpressionInsteadOfExpr()
    {
        var ex = Assert.Throws<ArgumentException>(() => BBT_DslSpec.ParseFromConfigJson("""
            {"expression":{"kind":"rolling_mean","window":{"size":3},"expression":{"kind":"source","data_source":"SPX_MINUTE","field":"close"}}}
            """));
        // The German message is compared verbatim, so changing its wording breaks this test.
        Assert.Equal("rolling_mean benötigt 'expr'.", ex.Message);
    }

    [Fact]
    public void RangeWithoutIndexData_GivesEmptyResult()
    {
        var result = Compute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "close_vs_mean.json")), "2035-01-01", "2035-01-31");

        // Without index rows the engine returns empty results rather than failing. DebugOutputs
        // has no keys at all, not keys holding empty series.
        Assert.Empty(result.Main);
        Assert.Empty(result.DebugOutputs);
    }
}
