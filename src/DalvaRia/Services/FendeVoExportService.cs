/*
 * Builds a version "1" strategy spec from one stored strategy and returns it as the tool result
 * string. ExportAsync first checks that the key table is available, then loads the strategy and
 * its config, leg groups, legs, indicators and their triggers in that order. Each record gets a
 * stable text key through GetOrCreateKeyAsync. The keys are collected in id-to-key maps before
 * they are needed, so legs and triggers can refer to other legs and indicators by key instead of
 * by database id. Config, exit and trigger JSON that fails to parse is exported as null, or as an
 * "unknown" entry, and the export carries on.
 */
using System.Globalization;
using System.Text.Json;
using DalvaRia.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalvaRia.Services;

/// <summary>
/// Exportiert eine bestehende SYSAFEN-Strategie in das StrategyBuilder-Spec-Format (Version 1),
/// mit stabilen Keys aus mcp_entity_key (fehlende Keys werden angelegt).
/// </summary>
public sealed class FendeVoExportService
{
    /// <summary>
    /// Supplies every read in the export and the lookups and writes on the key table that
    /// GetOrCreateKeyAsync uses.
    /// </summary>
    private readonly BBT_DatabaseService _databaseService;
    private readonly ILogger<FendeVoExportService> _logger;

    public FendeVoExportService(BBT_DatabaseService databaseService, ILogger<FendeVoExportService>? logger = null)
    {
        _databaseService = databaseService;
        // When no logger is passed, the no-op logger is used, so the logging calls below need no
        // null checks.
        _logger = logger ?? NullLogger<FendeVoExportService>.Instance;
    }

    /// <summary>
    /// Returns the serialized tool result string. A bad id, a failed schema check and a missing
    /// strategy come back as error results, not as exceptions. Malformed JSON in the config, exit
    /// or trigger data never stops the export. Exceptions from the other database calls are not
    /// caught here and reach the caller.
    /// </summary>
    public async Task<string> ExportAsync(long strategyId)
    {
        // Zero and negative ids are rejected before any database access.
        if (strategyId <= 0)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "strategy_id muss > 0 sein.", new { strategy_id = strategyId });
        }

        try
        {
            // Runs before any key is read or written. Any exception from the check is reported as
            // SCHEMA_NOT_MIGRATED with the exception's message, and no partial spec is built.
            await _databaseService.RequireMcpEntityKeyTableAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "export_strategy_spec failed in phase=schema_check strategy_id={StrategyId}", strategyId);
            return BBT_ToolResult.Error("SCHEMA_NOT_MIGRATED", ex.Message);
        }

        // ------------------------------------------------------------------
        // Strategie + Config
        // ------------------------------------------------------------------
        var strategies = await _databaseService.ListStrategiesAsync();
        // The whole strategy list is loaded and then matched on Id. An id that matches nothing
        // gives NOT_FOUND, with the requested id echoed in the error details.
        var strategy = strategies.FirstOrDefault(s => s.Id == strategyId);
        if (strategy == null)
        {
            _logger.LogWarning("export_strategy_spec not found strategy_id={StrategyId}", strategyId);
            return BBT_ToolResult.Error("NOT_FOUND", $"Strategie {strategyId} nicht gefunden.", new { strategy_id = strategyId });
        }

        // Strategy keys are scoped with 0 rather than a strategy id. For example, strategy 7 with
        // no stored key gets "strategy_7".
        var strategyKey = await GetOrCreateKeyAsync("strategy", 0, strategyId, "strategy");

        // Each setting stays null when ConfigJson is blank, is not a JSON object, lacks the
        // property or has it with the wrong JSON kind. A null setting is exported as null, not as
        // a default.
        string? backtestStart = null;
        string? backtestEnd = null;
        decimal? tradeFee = null;
        bool? useMargin = null;
        decimal? marginValue = null;
        bool? scaleContracts = null;
        string? capitalScalingMode = null;
        bool? carryForwardUnusedEntrySlotBudget = null;
        bool? recordTimeseries = null;

        if (!string.IsNullOrWhiteSpace(strategy.ConfigJson))
        {
            try
            {
                // Any parse or read exception in this block is swallowed by the catch below.
                // Settings read before the failure keep their values, and the later ones stay
                // null.
                var cfg = JsonSerializer.Deserialize<JsonElement>(strategy.ConfigJson);
                if (cfg.ValueKind == JsonValueKind.Object)
                {
                    // The two backtest dates are read without a kind check. A non-string value
                    // makes GetString throw, which ends reading at that point through the catch.
                    if (cfg.TryGetProperty("backtestStartDate", out var s)) backtestStart = s.GetString();
                    if (cfg.TryGetProperty("backtestEndDate", out var e)) backtestEnd = e.GetString();
                    if (cfg.TryGetProperty("trade_fee", out var f) && f.ValueKind == JsonValueKind.Number) tradeFee = f.GetDecimal();
                    if (cfg.TryGetProperty("use_margin", out var um) && (um.ValueKind == JsonValueKind.True || um.ValueKind == JsonValueKind.False)) useMargin = um.GetBoolean();
                    if (cfg.TryGetProperty("margin_value", out var mv) && mv.ValueKind == JsonValueKind.Number) marginValue = mv.GetDecimal();
                    if (cfg.TryGetProperty("scale_contracts_based_on_current_capital", out var scc) && (scc.ValueKind == JsonValueKind.True || scc.ValueKind == JsonValueKind.False)) scaleContracts = scc.GetBoolean();
                    if (cfg.TryGetProperty("capital_scaling_mode", out var csm) && csm.ValueKind == JsonValueKind.String) capitalScalingMode = csm.GetString();
                    if (cfg.TryGetProperty("carry_forward_unused_entry_slot_budget", out var cfusb) && (cfusb.ValueKind == JsonValueKind.True || cfusb.ValueKind == JsonValueKind.False)) carryForwardUnusedEntrySlotBudget = cfusb.GetBoolean();
                    if (cfg.TryGetProperty("record_timeseries", out var rt) && (rt.ValueKind == JsonValueKind.True || rt.ValueKind == JsonValueKind.False)) recordTimeseries = rt.GetBoolean();
                }
            }
            catch
            {
                // Fallback ohne config, falls ungültig
            }
        }

        // ------------------------------------------------------------------
        // Leg-Gruppen
        // ------------------------------------------------------------------
        var legGroups = await _databaseService.ListLegGroupsAsync(strategyId);
        // Filled here and read in the leg pass to give each leg its group_key.
        var legGroupIdToKey = new Dictionary<long, string>();
        var legGroupsSpec = new List<object>();

        foreach (var lg in legGroups)
        {
            // Leg group keys are scoped to the strategy id. A group with id 12 and no stored key
            // becomes "leg_group_12".
            var lgKey = await GetOrCreateKeyAsync("leg_group", strategyId, lg.Id, "leg_group");
            legGroupIdToKey[lg.Id] = lgKey;

            JsonElement? legGroupDslExit = null;
            if (!string.IsNullOrWhiteSpace(lg.DslExitJson))
            {
                // An invalid DslExitJson is dropped and exported as a null dsl_json_exit instead
                // of failing the export.
                try { legGroupDslExit = JsonSerializer.Deserialize<JsonElement>(lg.DslExitJson); }
                catch { }
            }

            // early_exit_time reads the millisecond count as time since midnight and formats it as
            // HH:mm with the invariant culture. For example, 34200000 gives "09:30", and 34230000
            // also gives "09:30" because the seconds are cut off. The raw value is still exported
            // as early_exit_ms_legacy.
            legGroupsSpec.Add(new
            {
                key = lgKey,
                name = lg.Name,
                quantity = lg.Quantity,
                contracts_factor = lg.ContractsFactor,
                min_dte_days = lg.MinDteDays,
                max_dte_days = lg.MaxDteDays,
                stop_loss_pct = lg.StopLossPct,
                take_profit_pct = lg.TakeProfitPct,
                stop_loss_use_high = lg.StopLossUseHigh,
                slippage = lg.Slippage,
                dsl_exit_json = legGroupDslExit,
                early_exit_ms_legacy = lg.EarlyExitMs,
                early_exit_time = lg.EarlyExitMs.HasValue
                    ? TimeOnly.FromTimeSpan(TimeSpan.FromMilliseconds(lg.EarlyExitMs.Value)).ToString("HH:mm", CultureInfo.InvariantCulture)
                    : null
            });
        }

        // ------------------------------------------------------------------
        // Legs
        // ------------------------------------------------------------------
        var legsSpec = new List<object>();
        // Holds the key of every leg of the strategy before any leg entry is written.
        var legIdToKey = new Dictionary<long, string>();

        foreach (var lg in legGroups)
        {
            // First pass: this creates keys for all legs in all groups, so that depend_leg_key can
            // name a leg that is listed later, even in another group.
            var legs = await _databaseService.ListLegsAsync(lg.Id);
            foreach (var leg in legs)
            {
                var legKey = await GetOrCreateKeyAsync("leg", strategyId, leg.Id, "leg");
                legIdToKey[leg.Id] = legKey;
            }
        }

        foreach (var lg in legGroups)
        {
            // Second pass: the legs are loaded again per group, so leg entries keep the group
            // order and the order returned by ListLegsAsync.
            var legs = await _databaseService.ListLegsAsync(lg.Id);
            foreach (var leg in legs)
            {
                var legKey = legIdToKey[leg.Id];
                var groupKey = legGroupIdToKey[lg.Id];
                // A dependency whose leg id is not among this strategy's legs is exported as null,
                // the same as no dependency.
                var dependLegKey = leg.DependLegId.HasValue && legIdToKey.TryGetValue(leg.DependLegId.Value, out var dk) ? dk : null;
                
                JsonElement? legDslExit = null;
                if (!string.IsNullOrWhiteSpace(leg.DslExitJson))
                {
                    try { legDslExit = JsonSerializer.Deserialize<JsonElement>(leg.DslExitJson); }
                    catch { }
                }

                // A criterion_value2 of 0 is exported as null. For example, 0 becomes null and
                // 0.25 stays 0.25. An invalid leg DslExitJson becomes null, as it does for groups.
                legsSpec.Add(new
                {
                    key = legKey,
                    group_key = groupKey,
                    execution_type = leg.ExecutionType,
                    option_type = leg.OptionType,
                    criterion_name = leg.CriterionName,
                    criterion_value1 = leg.CriterionValue1,
                    criterion_value2 = leg.CriterionValue2 == 0 ? (decimal?)null : leg.CriterionValue2,
                    depend_leg_key = dependLegKey,
                    stop_loss_pct = leg.StopLossPct,
                    take_profit_pct = leg.TakeProfitPct,
                    stop_loss_use_high = leg.StopLossUseHigh,
                    slippage = leg.Slippage,
                    dsl_exit_json = legDslExit
                });
            }
        }

        // ------------------------------------------------------------------
        // Indikatoren
        // ------------------------------------------------------------------
        var indicators = await _databaseService.ListIndicatorsAsync(strategyId);
        // All indicator keys are created first, because condition triggers can point at any
        // indicator of the strategy, including one listed later.
        var indicatorIdToKey = new Dictionary<long, string>();
        var indicatorsSpec = new List<object>();

        foreach (var ind in indicators)
        {
            var indKey = await GetOrCreateKeyAsync("indicator", strategyId, ind.Id, "indicator");
            indicatorIdToKey[ind.Id] = indKey;
        }

        foreach (var ind in indicators)
        {
            // A missing detail record leaves kind "unknown" and the config null.
            var detail = await _databaseService.GetIndicatorDetailAsync(ind.Id);
            var indKey = indicatorIdToKey[ind.Id];

            // 4.1 Exakte Zuordnung zu den erlaubten Indikator-Typen (DataIndicator, DslIndicator)
            string kind;
            // Only these two exact type names, compared case-insensitively, are mapped. Every
            // other type, including a null one, becomes "unknown".
            if (string.Equals(detail?.Type, "BBT_DataIndicator", StringComparison.OrdinalIgnoreCase))
            {
                kind = "data";
            }
            else if (string.Equals(detail?.Type, "BBT_DslIndicator", StringComparison.OrdinalIgnoreCase))
            {
                kind = "dsl";
            }
            else
            {
                kind = "unknown";
            }

            JsonElement? configElement = null;
            // Config that cannot be parsed is treated as absent, so configElement stays null.
            if (!string.IsNullOrWhiteSpace(detail?.ConfigJson))
            {
                try
                {
                    configElement = JsonSerializer.Deserialize<JsonElement>(detail.ConfigJson);
                }
                catch
                {
                }
            }

            // Data indicators export the three string fields and event_typ_id, and the rest of their config is
            // not included. The other kinds pass the whole parsed config through.
            if (string.Equals(kind, "data", StringComparison.OrdinalIgnoreCase))
            {
                string? dataSource = null;
                string? emaField = null;
                string? smaField = null;
                int? eventTypId = null;

                // A config that is not a JSON object leaves all four fields null. A field with the
                // wrong JSON kind leaves only that field null.
                if (configElement.HasValue && configElement.Value.ValueKind == JsonValueKind.Object)
                {
                    if (configElement.Value.TryGetProperty("data_source", out var ds) && ds.ValueKind == JsonValueKind.String)
                    {
                        dataSource = ds.GetString();
                    }
                    if (configElement.Value.TryGetProperty("ema_field", out var ef) && ef.ValueKind == JsonValueKind.String)
                    {
                        emaField = ef.GetString();
                    }
                    if (configElement.Value.TryGetProperty("sma_field", out var sf) && sf.ValueKind == JsonValueKind.String)
                    {
                        smaField = sf.GetString();
                    }
                    if (configElement.Value.TryGetProperty("event_typ_id", out var et) && et.ValueKind == JsonValueKind.Number)
                    {
                        eventTypId = et.GetInt32();
                    }
                }

                indicatorsSpec.Add(new
                {
                    key = indKey,
                    name = ind.Name,
                    kind,
                    accuracy_ms = ind.AccuracyMs,
                    data_source = dataSource,
                    ema_field = emaField,
                    sma_field = smaField,
                    event_typ_id = eventTypId
                });
            }
            else if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
            {
                // The parsed config is passed through whole as dsl_json, or null when it is
                // missing or invalid.
                indicatorsSpec.Add(new
                {
                    key = indKey,
                    name = ind.Name,
                    kind,
                    accuracy_ms = ind.AccuracyMs,
                    dsl_json = configElement
                });
            }
            else
            {
                // Unknown kinds keep their config under the generic name config, so no data is
                // lost.
                indicatorsSpec.Add(new
                {
                    key = indKey,
                    name = ind.Name,
                    kind,
                    accuracy_ms = ind.AccuracyMs,
                    config = configElement
                });
            }
        }

        // ------------------------------------------------------------------
        // Trigger
        // 4.2 Erlaubte Trigger-Kinds exportieren: weekday, date_range, simple, condition, schedule.
        // DateTimeRangeTrigger -> schedule; DateRangeTrigger -> date_range; WeekDayTrigger -> weekday;
        // SYSAFEN_Trigger (simple) -> simple; DependentTrigger -> condition.
        // ------------------------------------------------------------------
        var triggersSpec = new List<object>();

        // Triggers are loaded per indicator, so their order follows the indicator order. Each
        // trigger is tied to its owning indicator through indicatorIdToKey.
        foreach (var ind in indicators)
        {
            var triggers = await _databaseService.ListTriggersAsync(ind.Id);
            foreach (var trig in triggers)
            {
                // The key is created before any parsing, so a trigger exported as "unknown" still
                // gets a stable key.
                var trigKey = await GetOrCreateKeyAsync("trigger", strategyId, trig.Id, "trigger");
                var indicatorKey = indicatorIdToKey[ind.Id];

                // Every exception in this block, including the InvalidOperationExceptions thrown
                // in the schedule branch and GetString calls on non-string values, is caught
                // below. The trigger then falls through to the "unknown" entry.
                try
                {
                    if (!string.IsNullOrWhiteSpace(trig.TriggerJson))
                    {
                        var json = JsonSerializer.Deserialize<JsonElement>(trig.TriggerJson);
                        // The stored trigger is an outer object whose mainTriggerJson is itself a
                        // JSON string. The string is parsed a second time to get the inner
                        // settings.
                        if (json.ValueKind == JsonValueKind.Object &&
                            json.TryGetProperty("mainTriggerType", out var mt) && mt.ValueKind == JsonValueKind.String &&
                            json.TryGetProperty("mainTriggerJson", out var mj) && mj.ValueKind == JsonValueKind.String)
                        {
                            var mainType = mt.GetString() ?? "";
                            // A null inner string is replaced by "{}", so the inner lookups find
                            // nothing and use their defaults.
                            var innerText = mj.GetString() ?? "{}";
                            var inner = JsonSerializer.Deserialize<JsonElement>(innerText);

                            // A missing or non-numeric fireType becomes 3. The value is copied
                            // unchanged into every typed entry.
                            int fireType = json.TryGetProperty("fireType", out var ft) && ft.ValueKind == JsonValueKind.Number ? ft.GetInt32() : 3;

                            // 1. WeekdayTrigger -> weekday
                            if (string.Equals(mainType, "SYSAFEN_WeekDayTrigger", StringComparison.OrdinalIgnoreCase))
                            {
                                // From and To must be strings when present, because GetString on
                                // any other kind throws and the trigger becomes "unknown".
                                // Non-string entries in TimesOfDay are dropped, and a missing list
                                // gives an empty array.
                                triggersSpec.Add(new
                                {
                                    key = trigKey,
                                    type = "weekday",
                                    name = trig.TriggerName,
                                    indicator_key = indicatorKey,
                                    from_date = inner.TryGetProperty("From", out var f) ? f.GetString() : null,
                                    to_date = inner.TryGetProperty("To", out var t) ? t.GetString() : null,
                                    weekday_bitmask = inner.TryGetProperty("WeekDayBitmask", out var bm) && bm.ValueKind == JsonValueKind.Number ? bm.GetInt32() : (int?)null,
                                    times_of_day = inner.TryGetProperty("TimesOfDay", out var times) && times.ValueKind == JsonValueKind.Array
                                        ? times.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
                                        : Array.Empty<string>(),
                                    fire_type = fireType
                                });
                                // Each recognized branch ends with continue, which skips the
                                // "unknown" entry after the try.
                                continue;
                            }
                            // 2. DateTimeRangeTrigger -> schedule (deterministisch exportieren)
                            else if (string.Equals(mainType, "SYSAFEN_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase))
                            {
                                // From and To count only as strings. Any other kind leaves the raw
                                // value null, which is rejected just below.
                                var fromInclusiveRaw = inner.TryGetProperty("From", out var fi) && fi.ValueKind == JsonValueKind.String
                                    ? fi.GetString()
                                    : null;
                                var toInclusiveRaw = inner.TryGetProperty("To", out var ti) && ti.ValueKind == JsonValueKind.String
                                    ? ti.GetString()
                                    : null;

                                // If the bitmask is missing or not a number, 62 is used. If
                                // MinTimeSinceLastFireMs is missing, 60000 is used, which is one minute.
                                var weekdayBitmask = inner.TryGetProperty("WeekDayBitmask", out var wdb) && wdb.ValueKind == JsonValueKind.Number
                                    ? wdb.GetInt32()
                                    : 62;
                                var intervalMs = inner.TryGetProperty("MinTimeSinceLastFireMs", out var ims) && ims.ValueKind == JsonValueKind.Number
                                    ? ims.GetInt32()
                                    : 60000;

                                // A schedule needs both ends. Throwing here is caught by the
                                // surrounding catch, so the trigger is exported as "unknown" with
                                // its raw JSON.
                                if (string.IsNullOrWhiteSpace(fromInclusiveRaw) ||
                                    string.IsNullOrWhiteSpace(toInclusiveRaw))
                                {
                                    throw new InvalidOperationException(
                                        "export_strategy_spec: DateTimeRangeTrigger ohne fromInclusive/toInclusive.");
                                }

                                // TryParse is called without a format provider, so it parses with
                                // the current culture.
                                if (!DateTime.TryParse(fromInclusiveRaw, out var fromInclusive))
                                {
                                    throw new InvalidOperationException(
                                        "export_strategy_spec: DateTimeRangeTrigger.fromInclusive ungültig: '" + fromInclusiveRaw + "'.");
                                }

                                if (!DateTime.TryParse(toInclusiveRaw, out var toInclusive))
                                {
                                    throw new InvalidOperationException(
                                        "export_strategy_spec: DateTimeRangeTrigger.toInclusive ungültig: '" + toInclusiveRaw + "'.");
                                }

                                // Equal timestamps pass this check, and only a reversed range is
                                // rejected.
                                if (toInclusive < fromInclusive)
                                {
                                    throw new InvalidOperationException(
                                        "export_strategy_spec: DateTimeRangeTrigger.toInclusive liegt vor fromInclusive.");
                                }

                                // The interval must be a whole, positive number of minutes. For
                                // example, 300000 gives 5. 90000 gives 1, but 1 * 60000 is not
                                // 90000, so it throws. 30000 gives 0 and also throws.
                                var intervalMinutes = intervalMs / 60000;
                                if (intervalMinutes <= 0 || intervalMinutes * 60000 != intervalMs)
                                {
                                    throw new InvalidOperationException(
                                        $"export_strategy_spec: DateTimeRangeTrigger.intervalMs={intervalMs} ist nicht als ganze Minuten darstellbar.");
                                }

                                // The range and the session window are both derived from the same
                                // two timestamps. For example, fromInclusive 2024-01-02 09:30 and
                                // toInclusive 2024-03-01 16:00 give from_date 2024-01-02, to_date
                                // 2024-03-01, session_start 09:30 and session_end 16:00, whatever
                                // the server's culture.
                                var fromDate = fromInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                                var toDate = toInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                                var sessionStart = fromInclusive.ToString("HH:mm", CultureInfo.InvariantCulture);
                                var sessionEnd = toInclusive.ToString("HH:mm", CultureInfo.InvariantCulture);

                                // The schedule name is always the same constant. The actual grid
                                // is given by the dates, the session times, the bitmask and
                                // grid_interval_minutes.
                                triggersSpec.Add(new
                                {
                                    key = trigKey,
                                    type = "schedule",
                                    name = trig.TriggerName,
                                    indicator_key = indicatorKey,
                                    schedule = "every_minute_in_backtest_range",
                                    from_date = fromDate,
                                    to_date = toDate,
                                    session_start = sessionStart,
                                    session_end = sessionEnd,
                                    weekday_bitmask = weekdayBitmask,
                                    grid_interval_minutes = intervalMinutes,
                                    fire_type = fireType
                                });
                                continue;
                            }
                            // 3. DateRangeTrigger -> date_range
                            else if (string.Equals(mainType, "SYSAFEN_DateRangeTrigger", StringComparison.OrdinalIgnoreCase))
                            {
                                // From and To are passed through as strings without parsing. A
                                // non-string value throws and turns the trigger into "unknown".
                                triggersSpec.Add(new
                                {
                                    key = trigKey,
                                    type = "date_range",
                                    name = trig.TriggerName,
                                    indicator_key = indicatorKey,
                                    from_date = inner.TryGetProperty("From", out var f) ? f.GetString() : null,
                                    to_date = inner.TryGetProperty("To", out var t) ? t.GetString() : null,
                                    // The builder writes a DateRangeTrigger only for calendar days (weekday time lists become WeekDayTriggers).
                                    include_weekends = true,
                                    times_of_day = inner.TryGetProperty("TimesOfDay", out var times) && times.ValueKind == JsonValueKind.Array
                                        ? times.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
                                        : Array.Empty<string>(),
                                    fire_type = fireType
                                });
                                continue;
                            }
                            // 4. Simple SYSAFEN_Trigger (Timestamps) -> simple
                            else if (string.Equals(mainType, "SYSAFEN_Trigger", StringComparison.OrdinalIgnoreCase))
                            {
                                // Non-string entries in Timestamps are dropped. A missing or
                                // non-array Timestamps gives an empty array.
                                triggersSpec.Add(new
                                {
                                    key = trigKey,
                                    type = "simple",
                                    name = trig.TriggerName,
                                    indicator_key = indicatorKey,
                                    timestamps = inner.TryGetProperty("Timestamps", out var ts) && ts.ValueKind == JsonValueKind.Array
                                        ? ts.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
                                        : Array.Empty<string>(),
                                    fire_type = fireType
                                });
                                continue;
                            }
                            // 5. DependentTrigger -> condition
                            else if (string.Equals(mainType, "SYSAFEN_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                            {
                                // Reads the other indicator's database id, which then has to be
                                // turned into a key.
                                var depId = inner.TryGetProperty("dependentIndicatorId", out var di) && di.ValueKind == JsonValueKind.Number
                                    ? di.GetInt64()
                                    : (long?)null;
                                // The id resolves to a key only when it is an indicator of this
                                // strategy. An id from elsewhere, or a missing one, exports
                                // dependent_indicator_key as null.
                                var depKey = depId.HasValue && indicatorIdToKey.TryGetValue(depId.Value, out var dk) ? dk : null;

                                // compare_to_value is true only when compareTo is the string
                                // "value", in any casing. target_value is read only in that case
                                // and only when it is a number. Otherwise it is null.
                                var compareToValue = inner.TryGetProperty("compareTo", out var ct) && ct.ValueKind == JsonValueKind.String &&
                                                     string.Equals(ct.GetString(), "value", StringComparison.OrdinalIgnoreCase);
                                var targetValue = compareToValue && inner.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number
                                    ? v.GetDecimal()
                                    : (decimal?)null;

                                // A missing or non-numeric intervalMs is exported as 0.
                                var intervalMs = inner.TryGetProperty("intervalMs", out var im) && im.ValueKind == JsonValueKind.Number
                                    ? im.GetInt32()
                                    : 0;

                                var condition = inner.TryGetProperty("condition", out var c) && c.ValueKind == JsonValueKind.String
                                    ? c.GetString()
                                    : null;

                                triggersSpec.Add(new
                                {
                                    key = trigKey,
                                    type = "condition",
                                    name = trig.TriggerName,
                                    indicator_key = indicatorKey,
                                    dependent_indicator_key = depKey,
                                    condition,
                                    interval_ms = intervalMs,
                                    compare_to_value = compareToValue,
                                    target_value = targetValue,
                                    fire_type = fireType
                                });
                                continue;
                            }
                        }
                    }
                }
                catch
                {
                    // 6. Unbekannte/fehlerhafte Trigger -> type = "unknown".
                }

                // This entry is reached when TriggerJson is blank, when the outer shape does not
                // match, when mainTriggerType is not one of the five handled names, or when
                // parsing threw. The raw TriggerJson is passed through unchanged.
                triggersSpec.Add(new
                {
                    key = trigKey,
                    type = "unknown",
                    name = trig.TriggerName,
                    indicator_key = indicatorKey,
                    trigger_json = trig.TriggerJson
                });
            }
        }

        // The arrays keep the order in which their entries were added, and the strategy settings
        // are exported as read, with null for any value that was not found.
        var spec = new
        {
            version = "1",
            strategy = new
            {
                key = strategyKey,
                name = strategy.Name,
                symbol = strategy.OptionSymbol,
                backtest_start_date = backtestStart,
                backtest_end_date = backtestEnd,
                trade_fee = tradeFee,
                use_margin = useMargin,
                margin_value = marginValue,
                scale_contracts_based_on_current_capital = scaleContracts,
                capital_scaling_mode = capitalScalingMode,
                carry_forward_unused_entry_slot_budget = carryForwardUnusedEntrySlotBudget,
                record_timeseries = recordTimeseries
            },
            leg_groups = legGroupsSpec.ToArray(),
            legs = legsSpec.ToArray(),
            indicators = indicatorsSpec.ToArray(),
            triggers = triggersSpec.ToArray()
        };

        // The spec is wrapped in a success result tagged "strategy_spec" for this strategy id.
        return BBT_ToolResult.Ok("strategy_spec", strategyId, null, null, null, null, new { spec = spec });
    }

    /// <summary>
    /// Returns the stored key for the triple of entity type, strategy scope and entity id. A null
    /// or blank key counts as missing.
    /// </summary>
    private async Task<string> GetOrCreateKeyAsync(string entityType, long strategyId, long entityId, string prefix)
    {
        var key = await _databaseService.GetMcpEntityKeyByIdAsync(entityType, strategyId, entityId);
        if (!string.IsNullOrWhiteSpace(key))
        {
            return key;
        }

        // A missing key is built from the prefix and the id, for example "trigger_55", written
        // back with UpsertMcpEntityKeyAsync and then returned.
        var generated = $"{prefix}_{entityId}";
        await _databaseService.UpsertMcpEntityKeyAsync(entityType, strategyId, generated, entityId);
        return generated;
    }
}
