/*
 * Turns a spec JSON string into a FendeVoV1 object, or into an error code, message and optional
 * details when the text cannot be used. TryParseV1 runs its checks in a fixed order: empty input,
 * fence stripping, U+FEFF, JSON syntax, version, apply_mode, strategy, then each item list. It
 * returns false at the first failure, so a caller sees one error at a time. Field reads go through
 * FendeVoJsonReader helpers, and each parsed item keeps its source element as Raw beside the
 * extracted fields. Delete lists are collected separately through ReadDeleteKeyList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalvaRia.Specs;

public sealed class FendeVoParser
{
    public bool TryParseV1(string specJson, out FendeVoV1 spec, out string errorCode, out string errorMessage, out object errorDetails)
    {
        // Every out parameter gets a default first so each early return compiles; errorDetails
        // stays null on failures that set no details, and the error fields stay null on success.
        spec = null!;
        errorCode = null!;
        errorMessage = null!;
        errorDetails = null!;

        // Null, empty and whitespace-only input are rejected before any fence stripping or
        // parsing.
        if (string.IsNullOrWhiteSpace(specJson))
        {
            errorCode = "VALIDATION_ERROR";
            errorMessage = "spec_json darf nicht leer sein.";
            return false;
        }

        // Supports:
        // - raw JSON text
        // - JSON wrapped into ```json ... ``` or ``` ... ```
        var jsonText = FendeVoJsonReader.StripOptionalMarkdownJsonFences(specJson).Trim();

        // Common copy/paste corruption: Byte Order Mark / zero-width markers at file start.
        if (jsonText.Contains('\uFEFF'))
        {
            // Contains checks the whole text, so a U+FEFF inside a JSON string value is rejected
            // too, not only one at the start.
            errorCode = "JSON_PARSE_ERROR";
            errorMessage = "spec_json enthält einen BOM/Zero-Width Marker (U+FEFF). Entferne unsichtbare Zeichen und sende reines JSON.";
            return false;
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(jsonText);
            // The root is cloned because the using declaration disposes the JsonDocument at the
            // end of this block; without Clone, root and every Raw element taken from it would
            // point into a disposed document.
            root = doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            errorCode = "JSON_PARSE_ERROR";
            errorMessage = "spec_json ist kein gültiges JSON.";
            // Only the parser's message is passed on, wrapped in an anonymous object, not the
            // exception itself.
            errorDetails = new { ex.Message };
            return false;
        }

        // When ReadString yields null the version counts as "1"; any other value, such as "2" or
        // "1.0", fails the check below.
        var version = FendeVoJsonReader.ReadString(root, "version") ?? "1";
        if (!string.Equals(version, "1", StringComparison.OrdinalIgnoreCase))
        {
            errorCode = "VALIDATION_ERROR";
            errorMessage = "Unsupported spec version. Aktuell unterstützt: '1'.";
            errorDetails = new { version };
            return false;
        }

        // Null becomes "merge", and the value is trimmed and lowercased before the check, so "
        // Desired_State " passes as "desired_state"; this normalized form is what gets stored in
        // the spec.
        var applyMode = (FendeVoJsonReader.ReadString(root, "apply_mode") ?? "merge").Trim().ToLowerInvariant();
        if (applyMode is not ("merge" or "desired_state"))
        {
            errorCode = "VALIDATION_ERROR";
            errorMessage = "apply_mode ist ungültig. Erlaubt: 'merge' | 'desired_state'.";
            errorDetails = new { applyMode };
            return false;
        }

        var strategyEl = FendeVoJsonReader.ReadObject(root, "strategy");
        if (!strategyEl.HasValue)
        {
            errorCode = "VALIDATION_ERROR";
            errorMessage = "spec.strategy fehlt oder ist kein Objekt.";
            return false;
        }

        // Only key is required in the strategy; every other strategy field is nullable and may
        // stay null.
        var strategyKey = FendeVoJsonReader.ReadString(strategyEl.Value, "key");
        if (string.IsNullOrWhiteSpace(strategyKey))
        {
            errorCode = "VALIDATION_ERROR";
            errorMessage = "strategy.key ist Pflicht.";
            return false;
        }

        // The key is stored trimmed, while Name, Symbol and the other string fields are stored
        // exactly as read.
        var strategy = new FendeVoStrategy
        {
            Key = strategyKey!.Trim(),
            Name = FendeVoJsonReader.ReadString(strategyEl.Value, "name"),
            Symbol = FendeVoJsonReader.ReadString(strategyEl.Value, "symbol"),
            BacktestStartDate = FendeVoJsonReader.ReadString(strategyEl.Value, "backtest_start_date"),
            BacktestEndDate = FendeVoJsonReader.ReadString(strategyEl.Value, "backtest_end_date"),
            TradeFee = FendeVoJsonReader.ReadDecimal(strategyEl.Value, "trade_fee"),
            UseMargin = FendeVoJsonReader.ReadBool(strategyEl.Value, "use_margin"),
            MarginValue = FendeVoJsonReader.ReadDecimal(strategyEl.Value, "margin_value"),
            ScaleContractsBasedOnCurrentCapital = FendeVoJsonReader.ReadBool(strategyEl.Value, "scale_contracts_based_on_current_capital"),
            CapitalScalingMode = FendeVoJsonReader.ReadString(strategyEl.Value, "capital_scaling_mode"),
            CarryForwardUnusedEntrySlotBudget = FendeVoJsonReader.ReadBool(strategyEl.Value, "carry_forward_unused_entry_slot_budget"),
            RecordTimeseries = FendeVoJsonReader.ReadBool(strategyEl.Value, "record_timeseries"),
            RequireExit = FendeVoJsonReader.ReadBool(strategyEl.Value, "require_exit") ?? FendeVoJsonReader.ReadBool(strategyEl.Value, "require_dsl_exit"),
            Raw = strategyEl.Value
        };

        // Each list stops the whole parse at its first entry lacking a required key, and entries
        // already read are dropped because spec stays null. Duplicate keys are not detected here.
        var legGroups = new List<FendeVoLegGroup>();
        foreach (var g in FendeVoJsonReader.EnumerateArray(root, "leg_groups"))
        {
            var key = FendeVoJsonReader.ReadString(g, "key");
            if (string.IsNullOrWhiteSpace(key))
            {
                errorCode = "VALIDATION_ERROR";
                errorMessage = "leg_groups[].key ist Pflicht.";
                return false;
            }

            legGroups.Add(new FendeVoLegGroup
            {
                Key = key!.Trim(),
                Name = FendeVoJsonReader.ReadString(g, "name"),
                Raw = g
            });
        }

        var legs = new List<FendeVoLeg>();
        foreach (var l in FendeVoJsonReader.EnumerateArray(root, "legs"))
        {
            // Only the presence of key and group_key is checked; group_key is not matched against
            // leg_groups, and depend_leg_key is neither trimmed nor resolved.
            var key = FendeVoJsonReader.ReadString(l, "key");
            var groupKey = FendeVoJsonReader.ReadString(l, "group_key");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(groupKey))
            {
                errorCode = "VALIDATION_ERROR";
                errorMessage = "legs[].key und legs[].group_key sind Pflicht.";
                return false;
            }

            legs.Add(new FendeVoLeg
            {
                Key = key!.Trim(),
                GroupKey = groupKey!.Trim(),
                DependLegKey = FendeVoJsonReader.ReadString(l, "depend_leg_key"),
                Raw = l
            });
        }

        var indicators = new List<FendeVoIndicator>();
        foreach (var i in FendeVoJsonReader.EnumerateArray(root, "indicators"))
        {
            var key = FendeVoJsonReader.ReadString(i, "key");
            if (string.IsNullOrWhiteSpace(key))
            {
                errorCode = "VALIDATION_ERROR";
                errorMessage = "indicators[].key ist Pflicht.";
                return false;
            }

            indicators.Add(new FendeVoIndicator
            {
                Key = key!.Trim(),
                Name = FendeVoJsonReader.ReadString(i, "name"),
                Kind = FendeVoJsonReader.ReadString(i, "kind"),
                Raw = i
            });
        }

        var triggers = new List<FendeVoTrigger>();
        foreach (var t in FendeVoJsonReader.EnumerateArray(root, "triggers"))
        {
            // type is required but kept as trimmed free text; indicator_key is not checked against
            // the indicators list.
            var key = FendeVoJsonReader.ReadString(t, "key");
            var type = FendeVoJsonReader.ReadString(t, "type");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(type))
            {
                errorCode = "VALIDATION_ERROR";
                errorMessage = "triggers[].key und triggers[].type sind Pflicht.";
                return false;
            }

            triggers.Add(new FendeVoTrigger
            {
                Key = key!.Trim(),
                Type = type!.Trim(),
                Name = FendeVoJsonReader.ReadString(t, "name"),
                IndicatorKey = FendeVoJsonReader.ReadString(t, "indicator_key"),
                Raw = t
            });
        }

        // Delete lists cannot cause a false return; unusable entries are skipped inside
        // ReadDeleteKeyList.
        var deleteIndicators = ReadDeleteKeyList(root, "delete_indicators");
        var deleteTriggers = ReadDeleteKeyList(root, "delete_triggers");
        var deleteLegGroups = ReadDeleteKeyList(root, "delete_leg_groups");
        var deleteLegs = ReadDeleteKeyList(root, "delete_legs");

        // The spec is assigned only after every check above has passed.
        spec = new FendeVoV1
        {
            RootRaw = root,
            Version = version,
            ApplyMode = applyMode,
            Strategy = strategy,
            LegGroups = legGroups,
            Legs = legs,
            Indicators = indicators,
            Triggers = triggers,
            DeleteIndicators = deleteIndicators,
            DeleteTriggers = deleteTriggers,
            DeleteLegGroups = deleteLegGroups,
            DeleteLegs = deleteLegs
        };

        return true;
    }

    /// <summary>
    /// Collects a delete list by skipping non-string entries, trimming the rest and dropping empty
    /// results, then removing case-insensitive duplicates while keeping the first spelling.
    /// Example: ["Ema", " ema ", 5, ""] yields ["Ema"].
    /// </summary>
    private static IReadOnlyList<string> ReadDeleteKeyList(JsonElement root, string propertyName)
    {
        var list = new List<string>();
        foreach (var el in FendeVoJsonReader.EnumerateArray(root, propertyName))
        {
            if (el.ValueKind != JsonValueKind.String)
                continue;
            var k = (el.GetString() ?? string.Empty).Trim();
            if (k.Length == 0)
                continue;
            list.Add(k);
        }

        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
