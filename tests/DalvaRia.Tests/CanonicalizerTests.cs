/*
 * Unit tests for the static FendeVoCanonicalizer passes; each pass takes a spec JSON string and
 * gives back a rewritten string plus warnings. Specs are assembled from string templates: Fill
 * substitutes @0, @1 and further placeholders, while Dsl, Bucket and Pulse produce indicator and
 * expression fragments. Rewrite asserts that a pass changed the spec and warned, then parses the
 * result for JsonNode assertions. Unchanged asserts that the pass declined and returned the input
 * text as is. Passes that also read a user message do not fit the Pass shape and are called
 * directly.
 */
using System.Text.Json.Nodes;
using DalvaRia.Specs;

namespace DalvaRia.Tests;

/// <summary>
/// One small spec per canonicalizer pass that apply runs, checking the rewritten JSON and its warning.
/// </summary>
public class CanonicalizerTests
{
    /// <summary>
    /// Matches the signature of the message-free passes, so each one can be handed to Rewrite or
    /// Unchanged by name.
    /// </summary>
    private delegate bool Pass(string specJson, out string canonicalSpecJson, out List<string> warnings);

    private static (JsonObject Spec, List<string> Warnings) Rewrite(Pass pass, string json)
    {
        // A pass signals a rewrite by returning true. A rewrite with no warning also fails here,
        // so every change must be reported.
        Assert.True(pass(json, out var rewritten, out var warnings), "pass did not rewrite");
        Assert.NotEmpty(warnings);
        return (JsonNode.Parse(rewritten)!.AsObject(), warnings);
    }

    private static void Unchanged(Pass pass, string json)
    {
        // Declining means returning false and also handing back output equal to the input text
        // character for character, so a no-op pass must not reformat the JSON.
        Assert.False(pass(json, out var rewritten, out _));
        Assert.Equal(json, rewritten);
    }

    private static string Fill(string template, params string[] values)
    {
        // Replacing from the highest index down keeps short tokens from eating longer ones. With
        // eleven values, replacing @1 first would turn @10 into values[1] followed by a 0.
        for (var i = values.Length - 1; i >= 0; i--) template = template.Replace("@" + i, values[i]);
        return template;
    }

    /// <summary>
    /// The minute close field of the source data, reused inside conditions, shifts and debug
    /// outputs.
    /// </summary>
    private const string Close = """{"kind":"source","data_source":"SPX_MINUTE","field":"close"}""";
    /// <summary>
    /// A Decimal DSL whose expression is the constant 1; used for schedule hosts and always-true
    /// entries.
    /// </summary>
    private const string Always1 = """{"dslSpec":{"outputType":"Decimal","expression":{"kind":"const","value":1}}}""";

    /// <summary>
    /// extra is pasted right after "kind":"dsl" and must begin with a comma. key fills both key and
    /// name.
    /// </summary>
    private static string Dsl(string key, string expression, string outputType = "Decimal", string extra = "") =>
        Fill("""{"key":"@0","name":"@0","kind":"dsl"@1,"dsl_json":{"dslSpec":{"outputType":"@2","expression":@3}}}""", key, extra, outputType, expression);

    /// <summary>
    /// Only the weekday bitmask and the lookback years vary; the consolidation tests compare
    /// buckets on exactly these two values.
    /// </summary>
    private static string Bucket(int weekdayBitmask, int lookbackYears = 1) =>
        Fill("""{"kind":"intraday_bucket_stat","data_source":"SPX_MINUTE","metric":"close_minus_open","lookback_years":@0,"weekday_bitmask":@1}""", lookbackYears.ToString(), weekdayBitmask.ToString());

    /// <summary>
    /// Turns a condition into a 0/1 series: 1 when it holds, else 0.
    /// </summary>
    private static string Pulse(string condition) =>
        Fill("""{"kind":"if","condition":@0,"then":{"kind":"const","value":1},"else":{"kind":"const","value":0}}""", condition);

    /// <summary>
    /// Asserts the array has exactly one element and returns it as an object.
    /// </summary>
    private static JsonObject Single(JsonObject spec, string array) => Assert.Single(spec[array]!.AsArray())!.AsObject();

    [Fact]
    public void StrategyDateAliases_MoveToBacktestDates()
    {
        var (startEnd, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeStrategyStartEndDatesToBacktestDates,
            """{"strategy":{"key":"s","start_date":"2024-01-02","end_date":"2024-02-01"}}""");
        var (fromTo, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeStrategyFromToDatesToBacktestDates,
            """{"strategy":{"key":"s","from_date":"2024-01-02","to_date":"2024-02-01"}}""");

        foreach (var spec in new[] { startEnd, fromTo })
        {
            Assert.Equal("2024-01-02", (string?)spec["strategy"]!["backtest_start_date"]);
            Assert.Equal("2024-02-01", (string?)spec["strategy"]!["backtest_end_date"]);
        }
        // The old alias keys are removed, not just copied.
        Assert.Null(startEnd["strategy"]!["start_date"]);
        Assert.Null(fromTo["strategy"]!["to_date"]);
        // When backtest dates are already set, the aliases are ignored even though their values
        // differ, and the pass declines.
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeStrategyStartEndDatesToBacktestDates,
            """{"strategy":{"key":"s","backtest_start_date":"2024-01-02","backtest_end_date":"2024-02-01","start_date":"2023-01-01","end_date":"2023-02-01"}}""");
    }

    [Fact]
    public void CoerceNumericStrings_BecomeNumbers()
    {
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeCoerceNumericStringFields,
            """{"leg_groups":[{"key":"g","quantity":"2"}],"legs":[{"key":"l","criterion_value1":"-10","criterion_value2":"1.5"}],"triggers":[{"key":"t","weekday_bitmask":"62"}]}""");

        // Only integer strings become numbers: "2", "-10" and "62" convert while "1.5" stays a
        // string, hence Coerced 3.
        Assert.Equal(2, (int)spec["leg_groups"]![0]!["quantity"]!);
        Assert.Equal(-10, (int)spec["legs"]![0]!["criterion_value1"]!);
        Assert.Equal("1.5", (string?)spec["legs"]![0]!["criterion_value2"]);
        Assert.Equal(62, (int)spec["triggers"]![0]!["weekday_bitmask"]!);
        Assert.Contains("Coerced 3", warnings[0]);
    }

    [Fact]
    public void ZeroQuantityLegs_AreRemovedWithTheirEmptyGroups()
    {
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups,
            """{"leg_groups":[{"key":"g1"},{"key":"g2"}],"legs":[{"key":"l1","group_key":"g1","quantity":"0"},{"key":"l2","group_key":"g2","quantity":1},{"key":"l3","group_key":"g2","kind":"hedge","quantity":0}]}""");

        // l1 goes because its quantity "0" counts as zero even as a string, which empties g1 and
        // prunes it. l3 stays at quantity 0; it differs from l1 by its hedge kind.
        Assert.Equal("g2", (string?)Single(spec, "leg_groups")["key"]);
        Assert.Equal(new[] { "l2", "l3" }, spec["legs"]!.AsArray().Select(l => (string?)l!["key"]));
    }

    [Fact]
    public void EveryMinuteSchedule_GetsTheBacktestRange()
    {
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy,
            """{"strategy":{"key":"s","backtest_start_date":"2024-01-02","backtest_end_date":"2024-02-01"},"triggers":[{"key":"t","type":"schedule","schedule":"every_minute_in_backtest_range"}]}""");

        // The trigger's dates are copied from the strategy's backtest range when its schedule
        // names that range.
        Assert.Equal("2024-01-02", (string?)spec["triggers"]![0]!["from_date"]);
        Assert.Equal("2024-02-01", (string?)spec["triggers"]![0]!["to_date"]);
    }

    [Fact]
    public void RedundantGateIndicator_IsRemovedAndTriggersPointAtThePulse()
    {
        var gate = Dsl("gate", """{"kind":"eq","left":{"kind":"source","data_source":"INDICATOR","field":"pulse"},"right":{"kind":"const","value":1}}""", "Bool");
        var pulse = Dsl("pulse", Pulse(Fill("""{"kind":"gt","left":@0,"right":{"kind":"const","value":4800}}""", Close)), "Int", ""","expect":{"series":"pulse_01"}""");
        // Fill puts pulse first and gate second. gate only tests whether the pulse indicator's
        // output equals 1. The pass drops gate and repoints both triggers to pulse, and the
        // condition trigger's GreaterThan becomes Equals.
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeRedundantGateIndicators, Fill("""
            {"indicators":[@0,@1],
             "triggers":[{"key":"t_time","type":"weekday","indicator_key":"gate"},
                         {"key":"t_cond","type":"condition","indicator_key":"gate","dependent_indicator_key":"gate","condition":"GreaterThan"}]}
            """, pulse, gate));

        Assert.Equal("pulse", (string?)Single(spec, "indicators")["key"]);
        Assert.All(spec["triggers"]!.AsArray(), t => Assert.Equal("pulse", (string?)t!["indicator_key"]));
        Assert.Equal("Equals", (string?)spec["triggers"]![1]!["condition"]);
        Assert.Contains("gate", warnings[0]);
    }

    [Fact]
    public void WeekdaysArray_BecomesBitmask()
    {
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeWeekdaysArrayToWeekdayBitmask,
            """{"triggers":[{"key":"t","type":"weekday","weekdays":[1,3,5,9]}]}""");

        // Bit n stands for weekday n: 1, 3 and 5 give 2+8+32 = 42. Day 9 would add 512 and is
        // dropped, as the result shows.
        Assert.Equal(42, (int)spec["triggers"]![0]!["weekday_bitmask"]!);
        Assert.Null(spec["triggers"]![0]!["weekdays"]);
        Assert.Contains("weekday_bitmask=42", warnings[0]);
    }

    [Theory]
    [InlineData("Verkaufe Puts mit 0-1 DTE", 0, 1)]
    [InlineData("sell 7 DTE puts", 7, 7)]
    [InlineData("between 3 to 5 dte", 3, 5)]
    public void LegGroupDte_ComesFromTheUserMessage(string message, int min, int max)
    {
        // The DTE range is read from free text. "0-1 DTE" gives 0 to 1, a single "7 DTE" fills
        // both bounds with 7, and "3 to 5 dte" shows a lowercase match with "to" as separator. A
        // message with no DTE leaves the spec alone.
        Assert.True(FendeVoCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage("""{"leg_groups":[{"key":"g"}]}""", message, out var rewritten, out var warnings));
        var group = JsonNode.Parse(rewritten)!["leg_groups"]![0]!;

        Assert.Equal(min, (int)group["min_dte_days"]!);
        Assert.Equal(max, (int)group["max_dte_days"]!);
        Assert.Single(warnings);
        Assert.False(FendeVoCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage("""{"leg_groups":[{"key":"g"}]}""", "no expiry given", out _, out _));
    }

    [Fact]
    public void StopLossFactor_FollowsTheDirectionTheUserNames()
    {
        const string spec = """{"leg_groups":[{"key":"put_spread","stop_condition":{"type":"Stop Loss","factor":-1}},{"key":"call_spread","stop_condition":{"type":"StopLoss","factor":-1}}]}""";

        // Both groups start with factor -1. Only put_spread is named, together with stop loss and
        // "rises", so its factor flips to 1 while call_spread keeps -1. Naming the group without a
        // direction changes nothing.
        Assert.True(FendeVoCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(spec,
            "For put_spread: stop loss when the option price rises above 200%.", out var rewritten, out var warnings));
        var groups = JsonNode.Parse(rewritten)!["leg_groups"]!;

        Assert.Equal(1, (int)groups[0]!["stop_condition"]!["factor"]!);
        Assert.Equal(-1, (int)groups[1]!["stop_condition"]!["factor"]!);
        Assert.Contains(warnings, w => w.Contains("stop loss ... rises"));
        Assert.False(FendeVoCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(spec, "For put_spread: use a stop loss.", out _, out _));
    }

    [Fact]
    public void ScheduleOnlyAlwaysOnePulse_LosesItsRedundantCondition()
    {
        // entry always yields 1, and the condition only checks that it equals 1. The pass removes
        // that condition trigger and the pulse_01 expectation, with one warning each, leaving the
        // weekday trigger.
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition, Fill("""
            {"indicators":[{"key":"entry","kind":"dsl","expect":{"series":"pulse_01"},"dsl_json":@0}],
             "triggers":[{"key":"t_time","type":"weekday","indicator_key":"entry"},
                         {"key":"t_cond","type":"condition","indicator_key":"entry","dependent_indicator_key":"entry","condition":"Equals","compare_to_value":true,"target_value":1}]}
            """, Always1));

        Assert.Equal("t_time", (string?)Single(spec, "triggers")["key"]);
        Assert.Null(spec["indicators"]![0]!["expect"]);
        Assert.Equal(2, warnings.Count);

        // With GreaterThan instead of Equals, and no weekday trigger, the pass declines.
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition, Fill("""
            {"indicators":[{"key":"entry","kind":"dsl","expect":{"series":"pulse_01"},"dsl_json":@0}],
             "triggers":[{"key":"t_cond","type":"condition","indicator_key":"entry","dependent_indicator_key":"entry","condition":"GreaterThan","compare_to_value":true,"target_value":1}]}
            """, Always1));
    }

    [Fact]
    public void ConditionTriggers_DefaultToFireTypeMust()
    {
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeConditionTriggers_DefaultFireTypeMust,
            """{"triggers":[{"key":"c","type":"condition"},{"key":"w","type":"weekday"}]}""");

        // fire_type 1 is set only on condition triggers; the weekday trigger gets no field.
        Assert.Equal(1, (int)spec["triggers"]![0]!["fire_type"]!);
        Assert.Null(spec["triggers"]![1]!["fire_type"]);
    }

    [Fact]
    public void EveryMinuteScheduleNamedLikeTime_BecomesWeekdayPoint()
    {
        const string template = """
            {"enterprise_policy":{"canonicalize_every_minute_named_like_time_to_weekday":true},
             "strategy":{"key":"s","backtest_start_date":"2024-01-02","backtest_end_date":"2024-02-01"},
             "triggers":[{"key":"@0","type":"schedule","schedule":"every_minute"}]}
            """;
        // The template enables the pass through enterprise_policy. The clock time 09:45 comes from
        // the trigger key entry_09:45 and becomes a weekday trigger's times_of_day.
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint, Fill(template, "entry_09:45"));

        var trigger = Single(spec, "triggers");
        Assert.Equal("weekday", (string?)trigger["type"]);
        Assert.Equal("09:45", (string?)trigger["times_of_day"]![0]);
        Assert.Contains("09:45", warnings[0]);
        // only HH:mm, as the preflight reads it: a year or a period in a key is no clock time
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint, Fill(template, "grid_2024"));
    }

    [Fact]
    public void MissingIndicatorName_IsTakenFromTheKey()
    {
        // The key is trimmed before use, and a whitespace-only name counts as missing.
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeIndicators_DefaultNameFromKey, """{"indicators":[{"key":" ind_rsi ","name":" "}]}""");
        Assert.Equal("ind_rsi", (string?)spec["indicators"]![0]!["name"]);
    }

    [Fact]
    public void PulseIndicators_GetEmaAndSmaDebugOutputs()
    {
        // pulse_ema compares close with a 20-period EMA of close; pulse_sma compares it with a
        // rolling mean over a window of 5.
        var ema = Dsl("pulse_ema", Pulse(Fill("""{"kind":"gt","left":@0,"right":{"kind":"ema","period":20,"expr":@0}}""", Close)), "Int");
        var sma = Dsl("pulse_sma", Pulse(Fill("""{"kind":"gt","left":@0,"right":{"kind":"rolling_mean","window":{"size":5},"expr":@0}}""", Close)), "Int");
        var spec = Fill("""{"indicators":[@0,@1]}""", ema, sma);

        var (withEma, emaWarnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizePulseIndicators_AddEmaDebugOutputs, spec);
        // The SMA pass runs on the EMA pass's output, so withSma holds both sets of debug outputs.
        var (withSma, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizePulseIndicators_AddRollingMeanDebugOutputs, withEma.ToJsonString());

        // Each pass appends the averaged series and the raw close as named debug outputs, and
        // ema_20 keeps the period 20 taken from the condition.
        var emaOutputs = withEma["indicators"]![0]!["dsl_json"]!["dslSpec"]!["debugOutputs"]!.AsArray();
        Assert.Equal(new[] { "ema_20", "spx_close" }, emaOutputs.Select(o => (string?)o!["name"]));
        Assert.Equal(20, (int)emaOutputs[0]!["expression"]!["period"]!);
        Assert.Contains("ema_20, spx_close", emaWarnings[0]);
        var smaOutputs = withSma["indicators"]![1]!["dsl_json"]!["dslSpec"]!["debugOutputs"]!.AsArray();
        Assert.Equal(new[] { "sma5", "spx_close" }, smaOutputs.Select(o => (string?)o!["name"]));
        Assert.Equal("close", (string?)smaOutputs[1]!["expression"]!["field"]);
        // Rerunning the EMA pass on a spec that already has its outputs declines, so the outputs
        // are not added twice.
        Unchanged(FendeVoCanonicalizer.TryCanonicalizePulseIndicators_AddEmaDebugOutputs, withSma.ToJsonString());
    }

    [Fact]
    public void ExitPulseIndicator_MovesIntoTheLegGroupDslExit()
    {
        var exit = Dsl("pulse_indicator_exit", Fill("""{"kind":"gt","left":@0,"right":{"kind":"const","value":5000}}""", Close));
        var entry = Dsl("entry", """{"kind":"const","value":1}""");
        // Fill makes entry indicators[0] and the exit indicator [1]. The exit condition moves into
        // the leg group's dsl_exit_json as a Bool spec, although the indicator was Decimal. The
        // indicator, the condition trigger using it and its entry in delete_indicators are
        // removed, while the unrelated "old" stays.
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeExitIndicatorToLegGroupDslExitJson, Fill("""
            {"leg_groups":[{"key":"g"}],"indicators":[@0,@1],
             "triggers":[{"key":"t_entry","type":"weekday","indicator_key":"entry"},{"key":"t_exit","type":"condition","indicator_key":"pulse_indicator_exit"}],
             "delete_indicators":["pulse_indicator_exit","old"]}
            """, entry, exit));

        Assert.Equal("Bool", (string?)spec["leg_groups"]![0]!["dsl_exit_json"]!["dslSpec"]!["outputType"]);
        Assert.Equal("entry", (string?)Single(spec, "indicators")["key"]);
        Assert.Equal("t_entry", (string?)Single(spec, "triggers")["key"]);
        Assert.Equal(new[] { "old" }, spec["delete_indicators"]!.AsArray().Select(k => (string?)k));
        Assert.Contains("removed 1 trigger", warnings[0]);
    }

    [Fact]
    public void UntriggeredIndicators_AreRemoved()
    {
        // b is referenced by no trigger, either as indicator_key or as dependent_indicator_key, so
        // only b goes. c survives through the dependent key alone.
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeRemoveUntriggeredDataIndicators, """
            {"indicators":[{"key":"a","kind":"data"},{"key":"b","kind":"data"},{"key":"c","kind":"data"}],
             "triggers":[{"key":"t","type":"condition","indicator_key":"a","dependent_indicator_key":"c"}]}
            """);
        Assert.Equal(new[] { "a", "c" }, spec["indicators"]!.AsArray().Select(i => (string?)i!["key"]));
    }

    [Fact]
    public void IntradayBucketTimeHosts_AreRemovedAndTheirSchedulesMoved()
    {
        // now is a plain minute data host for the entry schedule, and bucket has its own grid
        // trigger. The pass keeps only bucket and only t_entry.
        var (timeHost, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost, Fill("""
            {"indicators":[@0,{"key":"now","kind":"data","data_source":"SPX_MINUTE"}],
             "triggers":[{"key":"t_entry","type":"weekday","indicator_key":"now"},{"key":"t_grid","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"bucket"}]}
            """, Dsl("bucket", Bucket(2))));
        Assert.Equal("bucket", (string?)Single(timeHost, "indicators")["key"]);
        Assert.Equal("t_entry", (string?)Single(timeHost, "triggers")["key"]);

        // In the second shape the host is an always-1 DSL indicator with a weekday_at_times
        // schedule. The pass removes it, the trigger now targets bucket, and the last warning
        // names clock.
        var (clockHost, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl, Fill("""
            {"indicators":[@0,{"key":"clock","kind":"dsl","dsl_json":@1}],
             "triggers":[{"key":"t_sched","type":"schedule","schedule":"weekday_at_times","indicator_key":"clock"}]}
            """, Dsl("bucket", Bucket(2)), Always1));
        Assert.Equal("bucket", (string?)Single(clockHost, "indicators")["key"]);
        Assert.Equal("bucket", (string?)Single(clockHost, "triggers")["indicator_key"]);
        Assert.Contains("clock", warnings.Last());
    }

    /// <summary>
    /// Five single-weekday buckets with bitmasks 2, 4, 8, 16 and 32 for keys mon to fri. Only
    /// Monday's lookback varies, and only mon and tue have triggers.
    /// </summary>
    private static string WeekdayBuckets(int mondayLookbackYears) => Fill("""
        {"indicators":[@0,@1,@2,@3,@4],
         "triggers":[{"key":"t_mon","type":"weekday","indicator_key":"mon"},{"key":"t_tue","type":"weekday","indicator_key":"tue"}]}
        """, Dsl("mon", Bucket(2, mondayLookbackYears)), Dsl("tue", Bucket(4)), Dsl("wed", Bucket(8)), Dsl("thu", Bucket(16)), Dsl("fri", Bucket(32)));

    [Fact]
    public void SingleWeekdayBuckets_ConsolidateOnlyWhenCompatible()
    {
        // With every lookback at 1, the five buckets merge into mon, each day becoming a debug
        // output from Mon to Fri. Four indicators and the trigger t_tue go.
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs, WeekdayBuckets(1));

        var host = Single(spec, "indicators");
        Assert.Equal("mon", (string?)host["key"]);
        Assert.Equal(new[] { "Mon", "Tue", "Wed", "Thu", "Fri" }, host["dsl_json"]!["dslSpec"]!["debugOutputs"]!.AsArray().Select(o => (string?)o!["name"]));
        Assert.Equal("t_mon", (string?)Single(spec, "triggers")["key"]);
        Assert.Contains("Removed 4 indicator(s) and 1 trigger(s)", warnings[0]);

        // A Monday lookback of 2 differs from the other days, so nothing merges.
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs, WeekdayBuckets(2));

        // The merged host's main expression still has mon's bitmask 2; the follow-up pass, run on
        // the merged spec, strips it.
        var (main, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday, spec.ToJsonString());
        Assert.Null(main["indicators"]![0]!["dsl_json"]!["dslSpec"]!["expression"]!["weekday_bitmask"]);
    }

    [Fact]
    public void ScheduleHost_IsReplacedByTheIndicatorItsConditionsCompare()
    {
        // host always yields 1 and only carries the weekday schedule, while t_cond compares signal
        // against host. The pass drops host and points every reference at signal, including the
        // dependent key.
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeRedundantScheduleHosts, Fill("""
            {"indicators":[{"key":"host","kind":"dsl","dsl_json":@0},@1],
             "triggers":[{"key":"t_time","type":"weekday","indicator_key":"host"},
                         {"key":"t_cond","type":"condition","indicator_key":"signal","dependent_indicator_key":"host","compare_to_value":true,"target_value":1}]}
            """, Always1, Dsl("signal", Close)));

        Assert.Equal("signal", (string?)Single(spec, "indicators")["key"]);
        Assert.All(spec["triggers"]!.AsArray(), t => Assert.Equal("signal", (string?)t!["indicator_key"]));
        Assert.Equal("signal", (string?)spec["triggers"]![1]!["dependent_indicator_key"]);
    }

    [Fact]
    public void ExitTimeTriggers_BecomeLegGroupEarlyExit()
    {
        // The enterprise_policy flag enables the pass. The trigger keyed exit_close becomes the
        // group's early_exit_time of 15:55 and is removed, while t_entry stays. Without the flag
        // the same exit trigger is left alone.
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit, """
            {"enterprise_policy":{"canonicalize_exit_time_triggers_to_early_exit":true},"leg_groups":[{"key":"g"}],
             "triggers":[{"key":"t_entry","type":"weekday","times_of_day":["10:00"]},{"key":"exit_close","type":"weekday","times_of_day":["15:55"]}]}
            """);

        Assert.Equal("15:55", (string?)spec["leg_groups"]![0]!["early_exit_time"]);
        Assert.Equal("t_entry", (string?)Single(spec, "triggers")["key"]);
        Assert.Contains("15:55", warnings[0]);

        Unchanged(FendeVoCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit, """
            {"leg_groups":[{"key":"g"}],"triggers":[{"key":"exit_close","type":"weekday","times_of_day":["15:55"]}]}
            """);
    }

    [Fact]
    public void AlwaysWhenIndicatorTrue_UsesTheMinuteGrid()
    {
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid,
            """{"triggers":[{"key":"a","type":"always_when_indicator_true","indicator_key":"i"},{"key":"b","type":"schedule","schedule":"while_true"},{"key":"c","type":"weekday"}]}""");

        // Both the always_when_indicator_true type and the while_true schedule map to
        // every_minute_when_true with type schedule, one warning each. The weekday trigger gets no
        // schedule.
        Assert.Equal(new[] { "every_minute_when_true", "every_minute_when_true", null }, spec["triggers"]!.AsArray().Select(t => (string?)t!["schedule"]));
        Assert.Equal("schedule", (string?)spec["triggers"]![0]!["type"]);
        Assert.Equal(2, warnings.Count);
        // disable_canonicalizer in enterprise_policy turns the pass off, even for a matching
        // always trigger.
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid,
            """{"enterprise_policy":{"disable_canonicalizer":true},"triggers":[{"key":"a","type":"always"}]}""");
    }

    [Fact]
    public void StopLossWithoutBasis_DefaultsToUseHigh()
    {
        var (spec, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeDefaultStopLossUseHigh,
            """{"leg_groups":[{"key":"g","stop_loss_pct":2.0},{"key":"h","stop_loss_pct":2.0,"stop_loss_use_high":false}],"legs":[{"key":"l","stop_loss_pct":1.5},{"key":"m"}]}""");

        // The default true is added only where stop_loss_pct is set and stop_loss_use_high is
        // absent, so g and l change. h keeps its explicit false and m has no stop loss: two
        // changes, two warnings.
        Assert.True((bool)spec["leg_groups"]![0]!["stop_loss_use_high"]!);
        Assert.False((bool)spec["leg_groups"]![1]!["stop_loss_use_high"]!);
        Assert.True((bool)spec["legs"]![0]!["stop_loss_use_high"]!);
        Assert.Null(spec["legs"]![1]!["stop_loss_use_high"]);
        Assert.Equal(2, warnings.Count);
    }

    [Fact]
    public void SingleEntryPulse_DropsTheRedundantMinuteHost()
    {
        // pulse is a 0/1 entry with expect pulse_01, gated on the minute data host now. The pass
        // removes now and repoints the grid trigger and the gate's dependent key to pulse.
        var (spec, _) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost, Fill("""
            {"indicators":[@0,{"key":"now","kind":"data","data_source":"SPX_MINUTE"}],
             "triggers":[{"key":"t_grid","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"now"},
                         {"key":"t_gate","type":"condition","indicator_key":"pulse","dependent_indicator_key":"now","condition":"Equals","compare_to_value":true,"target_value":1}]}
            """, Dsl("pulse", Pulse(Close), "Int", ""","expect":{"series":"pulse_01"}""")));

        Assert.Equal("pulse", (string?)Single(spec, "indicators")["key"]);
        Assert.All(spec["triggers"]!.AsArray(), t => Assert.Equal("pulse", (string?)t!["indicator_key"]));
        Assert.Equal("pulse", (string?)spec["triggers"]![1]!["dependent_indicator_key"]);
    }

    [Fact]
    public void ExitCrossDown_GetsGtOnThePreviousMinuteAndLteNow()
    {
        // Exit builds "close > 4800 and the previous minute's field < 4800" from binary nodes and
        // a one-minute shift. The rewrite checked below turns it into "close <= 4800 and previous
        // > 4800".
        var level = """{"kind":"const","value":4800}""";
        string Cmp(string op, string left, string right) => Fill("""{"kind":"binary","op":"@0","left":@1,"right":@2}""", op, left, right);
        string Previous(string field) => Fill("""{"kind":"shift","offset":{"minutes":1},"expr":@0}""", Close.Replace("close", field));
        string And(string left, string right) => Fill("""{"dslSpec":{"outputType":"Bool","expression":{"kind":"binary","op":"and","left":@0,"right":@1}}}""", left, right);
        string Exit(string previousField) => And(Cmp("gt", Close, level), Cmp("lt", Previous(previousField), level));
        // The leg's dsl_exit_json is serialized into a JSON string literal, so the pass also has
        // to read a DSL stored as text; the group's copy is a plain object.
        var spec = Fill("""{"leg_groups":[{"key":"g","dsl_exit_json":@0}],"legs":[{"key":"l","dsl_exit_json":@1}]}""", Exit("close"), System.Text.Json.JsonSerializer.Serialize(Exit("close")));

        var (rewritten, warnings) = Rewrite(FendeVoCanonicalizer.TryCanonicalizeFixExitCrossDown, spec);

        foreach (var entity in new[] { rewritten["leg_groups"]![0]!, rewritten["legs"]![0]! })
        {
            // Indexing dslSpec works for the leg as well, so the pass writes the changed exit back
            // as an object even where it read a string.
            var and = entity["dsl_exit_json"]!["dslSpec"]!["expression"]!;
            Assert.Equal("lte", (string?)and["left"]!["op"]);
            Assert.Equal("gt", (string?)and["right"]!["op"]);
        }
        Assert.Equal(2, warnings.Count);
        // When the shifted series is open instead of close, the pattern does not match and the
        // pass declines.
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeFixExitCrossDown, Fill("""{"leg_groups":[{"key":"g","dsl_exit_json":@0}]}""", Exit("open")));
        // level first: "4800 < previous close and 4800 >= close" is already a cross-down
        Unchanged(FendeVoCanonicalizer.TryCanonicalizeFixExitCrossDown, Fill("""{"leg_groups":[{"key":"g","dsl_exit_json":@0}]}""",
            And(Cmp("lt", level, Previous("close")), Cmp("gte", level, Close))));
    }
}
