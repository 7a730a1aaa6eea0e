/*
 * Integration tests for ApplyAsync and ExportStrategySpecAsync on the tool object from
 * TestDb.Tools, run against a live database. Each test builds a JSON spec, mostly through
 * BasicSpec, and applies it. It then checks the returned envelope (ok, data, error.code, warnings)
 * and reads rows back with raw SQL through TestDb.Sql. TestDb.UniqueKey gives every test its own
 * strategy key, which is also the strategy name, so counts filtered by strategy id or name see
 * only that test's rows.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Triggers;

namespace DalvaRia.Tests;

public class ApplyExportToolTests
{
    /// <summary>
    /// Both fragments start with a comma because BasicSpec appends them after the first array
    /// element. LateTrigger points at ind_ema, so the two must be added or dropped together, which
    /// the single withEma flag does.
    /// </summary>
    private const string EmaIndicator = """,{"key":"ind_ema","name":"EMA","kind":"data","data_source":"SPX_EMA","ema_field":"ema20"}""";
    private const string LateTrigger = """,{"key":"t_late","name":"Late","type":"weekday","indicator_key":"ind_ema","from_date":"2024-01-02","to_date":"2024-03-28","weekday_bitmask":62,"times_of_day":["14:00"]}""";

    /// <summary>
    /// In the $$ raw string, holes are written {{...}}, so single braces stay literal JSON.
    /// rootExtra is pasted right after "version":"1", and must end with a comma; legGroupExtra
    /// lands inside the group object and must start with one. With withEma true the spec holds 1
    /// strategy, 1 leg group, 1 leg, 2 indicators and 2 triggers. weekday_bitmask 62 is
    /// 2+4+8+16+32, bits 1 to 5.
    /// </summary>
    private static string BasicSpec(string key, string legGroupExtra = "", string rootExtra = "", bool withEma = true) => $$"""
        {"version":"1",{{rootExtra}}
         "strategy":{"key":"{{key}}","name":"{{key}}","symbol":"SPXW","backtest_start_date":"2024-01-02","backtest_end_date":"2024-03-28"},
         "leg_groups":[{"key":"g1","name":"Put Spread","quantity":1,"stop_loss_pct":2.0{{legGroupExtra}}}],
         "legs":[{"key":"l1","group_key":"g1","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":0.1,"criterion_value2":0.15}],
         "indicators":[{"key":"ind_spx","name":"SPX","kind":"data","data_source":"SPX_MINUTE"}{{(withEma ? EmaIndicator : "")}}],
         "triggers":[{"key":"t_entry","name":"Entry","type":"weekday","indicator_key":"ind_spx","from_date":"2024-01-02","to_date":"2024-03-28","weekday_bitmask":62,"times_of_day":["10:00"]}{{(withEma ? LateTrigger : "")}}]}
        """;

    private static long CountTriggers(long strategyId) => Convert.ToInt64(TestDb.Sql(
        "SELECT COUNT(*) FROM strategy_indicator_trigger t JOIN strategy_indicator i ON i.id = t.indicator_id WHERE i.strategy_id = @p0", strategyId));

    [Fact]
    public async Task Apply_CreatesRowsThenUpdatesOnSecondApply()
    {
        var tools = TestDb.Tools();
        var key = TestDb.UniqueKey("apply");

        var first = TestDb.Json(await tools.ApplyAsync(BasicSpec(key)));
        Assert.True(first.GetProperty("ok").GetBoolean(), first.ToString());
        var strategyId = first.GetProperty("data").GetProperty("strategy_id").GetInt64();
        // Seven created rows: 1 strategy + 1 leg group + 1 leg + 2 indicators + 2 triggers.
        Assert.Equal(7, first.GetProperty("data").GetProperty("created").GetInt32());
        Assert.Equal(key, TestDb.Sql("SELECT name FROM strategy WHERE id = @p0", strategyId));
        Assert.Equal(1L, Convert.ToInt64(TestDb.Sql("SELECT COUNT(*) FROM leg l JOIN leg_group g ON g.id = l.group_id WHERE g.strategy_id = @p0", strategyId)));
        // Both indicators in the spec are kind data, and the smallest stored type value must be
        // BBT_DataIndicator.
        Assert.Equal("BBT_DataIndicator", TestDb.Sql("SELECT MIN(type) FROM strategy_indicator WHERE strategy_id = @p0", strategyId));
        Assert.Equal(2L, CountTriggers(strategyId));

        // Reapplying the identical spec must match the existing strategy and update it in place.
        // That means the same strategy_id, zero created, some updated, and still two triggers
        // rather than four.
        var second = TestDb.Json(await tools.ApplyAsync(BasicSpec(key)));
        Assert.True(second.GetProperty("ok").GetBoolean(), second.ToString());
        Assert.Equal(strategyId, second.GetProperty("data").GetProperty("strategy_id").GetInt64());
        Assert.Equal(0, second.GetProperty("data").GetProperty("created").GetInt32());
        Assert.True(second.GetProperty("data").GetProperty("updated").GetInt32() > 0);
        Assert.Equal(2L, CountTriggers(strategyId));
    }

    [Fact]
    public async Task Apply_PreflightMistakeWritesNothing()
    {
        var key = TestDb.UniqueKey("preflight");
        // A stop_loss_pct of 150 is rejected. The zero count of strategies with this name shows
        // that nothing was written before the error.
        var result = TestDb.Json(await TestDb.Tools().ApplyAsync(BasicSpec(key).Replace("\"stop_loss_pct\":2.0", "\"stop_loss_pct\":150")));

        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("VALIDATION_ERROR", result.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(0L, Convert.ToInt64(TestDb.Sql("SELECT COUNT(*) FROM strategy WHERE name = @p0", key)));
    }

    [Fact]
    public async Task Apply_SourceOnlyDslIsRefusedWithADataIndicatorThatApplies()
    {
        var tools = TestDb.Tools();
        // Swaps ind_ema for a DSL indicator whose whole expression is a single source read.
        // LateTrigger still references ind_ema by key, so the replacement keeps that key.
        var spec = JsonNode.Parse(BasicSpec(TestDb.UniqueKey("fix")).Replace(EmaIndicator,
            """,{"key":"ind_ema","name":"FED","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Decimal","expression":{"kind":"source","data_source":"BBT_EVENT","field":"4"}}}}"""))!;

        var refused = TestDb.Json(await tools.ApplyAsync(spec.ToJsonString()));
        var error = refused.GetProperty("error");
        Assert.Equal("SPEC_DSL_SHOULD_BE_DATA_INDICATOR", error.GetProperty("code").GetString());
        // The error carries a ready replacement under details.fix.indicator. It goes into index 1,
        // where ind_ema sat, and applying the spec with that swap must succeed.
        spec["indicators"]![1] = JsonNode.Parse(error.GetProperty("details").GetProperty("fix").GetProperty("indicator").GetRawText());

        var applied = TestDb.Json(await tools.ApplyAsync(spec.ToJsonString()));
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.ToString());
    }

    [Fact]
    public async Task Apply_InvalidJsonReturnsParserError()
    {
        // Truncated JSON yields JSON_PARSE_ERROR rather than a validation code.
        var result = TestDb.Json(await TestDb.Tools().ApplyAsync("{\"strategy\":"));
        Assert.Equal("JSON_PARSE_ERROR", result.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task ApplyAndExport_MissingSchemaGiveSchemaNotMigrated()
    {
        // Creates an empty database through the mysql connection, so the tools point at a schema
        // without the migrated tables. Both apply and export must report SCHEMA_NOT_MIGRATED.
        TestDb.SqlIn("mysql", "CREATE DATABASE IF NOT EXISTS bbt_test_unmigrated");
        var tools = TestDb.Tools("bbt_test_unmigrated");

        var apply = TestDb.Json(await tools.ApplyAsync(BasicSpec(TestDb.UniqueKey("nomig"))));
        var export = TestDb.Json(await tools.ExportStrategySpecAsync(1));

        Assert.Equal("SCHEMA_NOT_MIGRATED", apply.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("SCHEMA_NOT_MIGRATED", export.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Apply_DeletesAndDesiredStateNeedAllowDeletes()
    {
        var tools = TestDb.Tools();
        var key = TestDb.UniqueKey("deletes");
        var strategyId = TestDb.Json(await tools.ApplyAsync(BasicSpec(key))).GetProperty("data").GetProperty("strategy_id").GetInt64();

        // Lists t_late and ind_ema for deletion and also omits them from the spec (withEma false).
        // Without allow_deletes the apply still succeeds and warns with allow_deletes=false. Both
        // triggers stay, so neither the delete lists nor the omission removes rows.
        var withDelete = BasicSpec(key, rootExtra: "\"delete_triggers\":[\"t_late\"],\"delete_indicators\":[\"ind_ema\"],", withEma: false);
        var ignored = TestDb.Json(await tools.ApplyAsync(withDelete));
        Assert.True(ignored.GetProperty("ok").GetBoolean(), ignored.ToString());
        Assert.Contains(ignored.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("allow_deletes=false"));
        Assert.Equal(2L, CountTriggers(strategyId));

        // desired_state mode without allow_deletes is refused outright with POLICY_DENIED, unlike
        // the delete lists, which only warn.
        var desired = BasicSpec(key, rootExtra: "\"apply_mode\":\"desired_state\",", withEma: false);
        var denied = TestDb.Json(await tools.ApplyAsync(desired));
        Assert.Equal("POLICY_DENIED", denied.GetProperty("error").GetProperty("code").GetString());

        // The second argument is an options JSON. With allow_deletes true the listed trigger and
        // indicator are removed, leaving only t_entry.
        var deleted = TestDb.Json(await tools.ApplyAsync(withDelete, "{\"allow_deletes\":true}"));
        Assert.True(deleted.GetProperty("ok").GetBoolean(), deleted.ToString());
        Assert.Equal(1L, CountTriggers(strategyId));

        // Renaming the legs array to legs_removed leaves the spec with no legs. In desired_state
        // with deletes allowed, the stored leg is removed, so the count falls from 1 to 0.
        var specWithoutLeg = desired.Replace("\"legs\":[{\"key\":\"l1\"", "\"legs_removed\":[{\"key\":\"l1\"");
        var pruned = TestDb.Json(await tools.ApplyAsync(specWithoutLeg, "{\"allow_deletes\":true}"));
        Assert.True(pruned.GetProperty("ok").GetBoolean(), pruned.ToString());
        Assert.Equal(0L, Convert.ToInt64(TestDb.Sql("SELECT COUNT(*) FROM leg l JOIN leg_group g ON g.id = l.group_id WHERE g.strategy_id = @p0", strategyId)));
    }

    [Fact]
    public async Task Apply_MovesScheduleFromRedundantDataHostToTheDslIndicator()
    {
        var key = TestDb.UniqueKey("host");
        // Trigger t is scheduled on the plain data indicator spx. Condition c compares sig with
        // spx as its dependent, so spx only hosts the schedule. KEY is replaced by the unique key
        // in both key and name.
        var spec = """
            {"strategy":{"key":"KEY","name":"KEY","symbol":"SPXW","backtest_start_date":"2024-04-01","backtest_end_date":"2024-04-30"},
             "leg_groups":[{"key":"g","name":"G","quantity":1}],
             "legs":[{"key":"s","group_key":"g","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":-0.1}],
             "indicators":[{"key":"spx","name":"SPX host","kind":"data","data_source":"SPX_MINUTE"},
               {"key":"sig","name":"Above","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Bool","expression":{"kind":"gt","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"right":{"kind":"const","value":5000}}}}}],
             "triggers":[{"key":"t","name":"Entry","type":"weekday","indicator_key":"spx","from_date":"2024-04-01","to_date":"2024-04-30","weekday_bitmask":62,"times_of_day":["10:00"]},
               {"key":"c","name":"Gate","type":"condition","indicator_key":"sig","dependent_indicator_key":"spx","condition":"Equals","compare_to_value":true,"target_value":1}]}
            """.Replace("KEY", key);
        var tools = TestDb.Tools();

        var result = TestDb.Json(await tools.ApplyAsync(spec));

        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        Assert.Contains(result.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("schedule-host 'spx'"));
        // Export returns the spec under details.spec, not under a data object as apply does.
        var exported = TestDb.Json(await tools.ExportStrategySpecAsync(result.GetProperty("data").GetProperty("strategy_id").GetInt64())).GetProperty("details").GetProperty("spec");
        // After apply, spx is gone. Both references that pointed at it, t's indicator_key and c's
        // dependent_indicator_key, now name sig.
        Assert.Equal("sig", Assert.Single(exported.GetProperty("indicators").EnumerateArray()).GetProperty("key").GetString());
        var triggers = exported.GetProperty("triggers").EnumerateArray().ToDictionary(t => t.GetProperty("key").GetString()!);
        Assert.Equal("sig", triggers["t"].GetProperty("indicator_key").GetString());
        Assert.Equal("sig", triggers["c"].GetProperty("dependent_indicator_key").GetString());
    }
}
