/*
 * Checks that a strategy spec survives apply, export and a second apply through the tools object,
 * plus two smaller conversions. ApplyAsync writes a keyed JSON spec into the strategy, leg_group,
 * leg, indicator and trigger tables, and ExportStrategySpecAsync reads it back as a spec. Applying
 * the export again must find the same strategy by key and leave every stored row unchanged. Rows
 * flattens a strategy's rows into one string for that before/after comparison, and AssertContains
 * checks that everything the input spec sets appears in the export. The remaining tests cover an
 * automatic trigger repair during apply and the interval trigger builder and inspector.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Triggers;

namespace DalvaRia.Tests;

public class RoundTripTests
{
    /// <summary>
    /// The spec holds three data indicators with different sources, one DSL indicator, five trigger
    /// types, a leg that depends on another through depend_leg_key, and DSL exit JSON on the group.
    /// KEY becomes the unique key, used as both the strategy key and its name.
    /// </summary>
    private static string FullSpec(string key) => """
        {"version":"1",
         "strategy":{"key":"KEY","name":"KEY","symbol":"SPXW","backtest_start_date":"2024-01-02","backtest_end_date":"2024-03-28"},
         "leg_groups":[{"key":"g1","name":"Put Spread","quantity":2,"contracts_factor":1,"min_dte_days":0,"max_dte_days":1,"take_profit_pct":0.5,
                        "dsl_exit_json":{"dslSpec":{"outputType":"Bool","expression":{"kind":"gt","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"right":{"kind":"const","value":5000}}}}}],
         "legs":[{"key":"l_short","group_key":"g1","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":-0.1,"criterion_value2":-0.15},
                 {"key":"l_long","group_key":"g1","execution_type":"Buy","option_type":"P","criterion_name":"Leg to Leg Strike Offset","criterion_value1":-10,"depend_leg_key":"l_short"}],
         "indicators":[{"key":"ind_spx","name":"SMA","kind":"data","data_source":"SPX_SMA","sma_field":"sma20"},
                       {"key":"ind_fed","name":"FED","kind":"data","data_source":"BBT_EVENT","event_typ_id":4},
                       {"key":"ind_ema","name":"EMA","kind":"data","data_source":"SPX_EMA","ema_field":"ema20"},
                       {"key":"ind_dsl","name":"Above","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Decimal","expression":{"kind":"source","data_source":"SPX_MINUTE","field":"close"}}}}],
         "triggers":[{"key":"t_weekday","name":"Entry","type":"weekday","indicator_key":"ind_spx","from_date":"2024-01-02","to_date":"2024-03-28","weekday_bitmask":34,"times_of_day":["10:00"]},
                     {"key":"t_range","name":"Range","type":"date_range","indicator_key":"ind_fed","from_date":"2024-01-02","to_date":"2024-03-28","include_weekends":true,"times_of_day":["11:00"]},
                     {"key":"t_simple","name":"Once","type":"simple","indicator_key":"ind_ema","timestamps":["2024-01-05T10:30:00"]},
                     {"key":"t_grid","name":"Grid","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"ind_dsl"},
                     {"key":"t_cond","name":"Cond","type":"condition","indicator_key":"ind_dsl","dependent_indicator_key":"ind_dsl","condition":"GreaterThan","compare_to_value":true,"target_value":4800}]}
        """.Replace("KEY", key);

    /// <summary>Every row the strategy owns, as text, ids of keyed children aside.</summary>
    private static string Rows(long strategyId) => Convert.ToString(TestDb.Sql("""
        SELECT CONCAT_WS('#',
          (SELECT GROUP_CONCAT(CONCAT_WS('|', name, option_symbol, config_json)) FROM strategy WHERE id = @p0),
          (SELECT GROUP_CONCAT(CONCAT_WS('|', name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json) ORDER BY id) FROM leg_group WHERE strategy_id = @p0),
          (SELECT GROUP_CONCAT(CONCAT_WS('|', l.execution_type, l.option_type, l.criterion_name, l.criterion_value1, l.criterion_value2, l.depend_leg_id, l.stop_loss_pct, l.take_profit_pct, l.stop_loss_use_high, l.slippage, l.dsl_exit_json) ORDER BY l.id) FROM leg l JOIN leg_group g ON g.id = l.group_id WHERE g.strategy_id = @p0),
          (SELECT GROUP_CONCAT(CONCAT_WS('|', name, type, indicator_type, accuracy_ms, config_json) ORDER BY id) FROM strategy_indicator WHERE strategy_id = @p0),
          (SELECT GROUP_CONCAT(CONCAT_WS('|', t.trigger_name, t.trigger_type, t.trigger_json) ORDER BY t.id) FROM strategy_indicator_trigger t JOIN strategy_indicator i ON i.id = t.indicator_id WHERE i.strategy_id = @p0))
        """, strategyId));

    /// <summary>Every value the applied object names is in the exported one (numbers compared as numbers).</summary>
    private static void AssertContains(JsonNode? applied, JsonNode? exported, string path)
    {
        // The check runs one way: it walks only what the applied spec names, so fields the export
        // adds are ignored. A field missing from the export arrives as null and fails the
        // comparison.
        switch (applied)
        {
            case JsonObject o:
                // A missing property, or an exported value that is not an object, yields null here
                // rather than throwing.
                foreach (var (name, value) in o) AssertContains(value, (exported as JsonObject)?[name], $"{path}.{name}");
                break;
            case JsonArray a:
                // Arrays must keep the same length and order, e.g. legs[0] must still be l_short
                // after export.
                var e = Assert.IsType<JsonArray>(exported);
                Assert.Equal(a.Count, e.Count);
                for (var i = 0; i < a.Count; i++) AssertContains(a[i], e[i], $"{path}[{i}]");
                break;
            // Numbers are compared as decimals, so 0.5 against 0.50 or 5000 against 5000.0 still
            // passes. A missing exported number becomes a null decimal and never compares equal.
            case JsonValue v when v.GetValueKind() == JsonValueKind.Number:
                Assert.True(v.GetValue<decimal>() == exported?.GetValue<decimal>(), $"{path}: {v} != {exported}");
                break;
            default:
                // Strings, booleans and nulls must match exactly. The path in the message, e.g.
                // spec.legs[1].criterion_value1, shows where they differ.
                Assert.True(JsonNode.DeepEquals(applied, exported), $"{path}: {applied?.ToJsonString()} != {exported?.ToJsonString()}");
                break;
        }
    }

    [Fact]
    public async Task ExportedSpecAppliesBackUnchanged()
    {
        // Every-minute schedules are enabled because t_grid uses schedule
        // every_minute_in_backtest_range.
        var tools = TestDb.Tools(allowEveryMinuteSchedule: true);
        var specJson = FullSpec(TestDb.UniqueKey("roundtrip"));
        var applied = TestDb.Json(await tools.ApplyAsync(specJson));
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.ToString());
        var strategyId = applied.GetProperty("data").GetProperty("strategy_id").GetInt64();
        // Snapshot taken right after the first apply, to compare with the rows after the export is
        // applied again.
        var rowsBefore = Rows(strategyId);

        var exported = TestDb.Json(await tools.ExportStrategySpecAsync(strategyId));
        Assert.True(exported.GetProperty("ok").GetBoolean(), exported.ToString());
        // The exported spec is reparsed from its raw text, so the containment check and the second
        // apply work on exactly the JSON the tool returned.
        var exportedSpec = JsonNode.Parse(exported.GetProperty("details").GetProperty("spec").GetRawText())!;
        AssertContains(JsonNode.Parse(specJson), exportedSpec, "spec");

        // Applying the export again must find the existing strategy by key: same strategy_id, zero
        // created, at least one updated, and an unchanged snapshot. Because depend_leg_id is in
        // the snapshot, the dependent leg must still point at the same leg id.
        var reapplied = TestDb.Json(await tools.ApplyAsync(exportedSpec.ToJsonString()));
        Assert.True(reapplied.GetProperty("ok").GetBoolean(), reapplied.ToString());
        Assert.Equal(strategyId, reapplied.GetProperty("data").GetProperty("strategy_id").GetInt64());
        Assert.Equal(0, reapplied.GetProperty("data").GetProperty("created").GetInt32());
        Assert.True(reapplied.GetProperty("data").GetProperty("updated").GetInt32() > 0);
        Assert.Equal(rowsBefore, Rows(strategyId));
    }

    [Fact]
    public async Task Apply_AddsMissingPulseConditionTrigger()
    {
        var key = TestDb.UniqueKey("pulse");
        // The pulse indicator declares expect series pulse_01 and yields 1 or 0 from an if
        // expression. The only trigger given is a weekday trigger.
        var spec = """
            {"strategy":{"key":"KEY","name":"KEY","symbol":"SPXW","backtest_start_date":"2024-01-02","backtest_end_date":"2024-03-28"},
             "leg_groups":[{"key":"g1","name":"G","quantity":1}],
             "legs":[{"key":"l1","group_key":"g1","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":-0.1}],
             "indicators":[{"key":"ind_pulse","name":"Pulse","kind":"dsl","expect":{"series":"pulse_01"},
                            "dsl_json":{"dslSpec":{"outputType":"Int","expression":{"kind":"if","condition":{"kind":"gt","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"right":{"kind":"const","value":4800}},"then":{"kind":"const","value":1},"else":{"kind":"const","value":0}}}}}],
             "triggers":[{"key":"t_entry","name":"Entry","type":"weekday","indicator_key":"ind_pulse","from_date":"2024-01-02","to_date":"2024-03-28","weekday_bitmask":62,"times_of_day":["10:00"]}]}
            """.Replace("KEY", key);

        var result = TestDb.Json(await TestDb.Tools().ApplyAsync(spec));

        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        // Apply succeeds and lists at least one entry in context.auto_repairs instead of rejecting
        // the spec.
        Assert.NotEmpty(result.GetProperty("context").GetProperty("auto_repairs").EnumerateArray());
        var strategyId = result.GetProperty("data").GetProperty("strategy_id").GetInt64();
        // The added trigger is found by the SYSAFEN_DependentTrigger type name inside
        // trigger_json, and its JSON must contain an Equals condition.
        var triggerJson = Convert.ToString(TestDb.Sql(
            "SELECT t.trigger_json FROM strategy_indicator_trigger t JOIN strategy_indicator i ON i.id = t.indicator_id WHERE i.strategy_id = @p0 AND t.trigger_json LIKE '%SYSAFEN_DependentTrigger%'", strategyId));
        Assert.Contains("Equals", triggerJson);
    }

    [Fact]
    public void IntervalInspector_ReadsInnerTypeOfBuiltIntervalTrigger()
    {
        var trigger = JsonDocument.Parse("""
            {"type":"interval","interval_minutes":30,"inner_type":"weekday",
             "inner":{"from_date":"2024-01-02","to_date":"2024-03-28","times_of_day":["10:00"]}}
            """).RootElement;
        // Builds the stored form of an interval trigger that wraps a weekday trigger, passing an
        // empty key-to-id dictionary and the backtest range as date strings.
        var built = SYSAFEN_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson("interval", trigger, new Dictionary<string, long>(), "2024-01-02", "2024-03-28");

        // The inspector must read the inner trigger's stored type name, SYSAFEN_WeekDayTrigger,
        // out of the built JSON rather than the spec-level "weekday".
        Assert.Equal("SYSAFEN_WeekDayTrigger", SYSAFEN_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(built));
    }
}
