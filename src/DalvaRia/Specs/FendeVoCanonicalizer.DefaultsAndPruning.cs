/*
 * Holds a set of independent rewrite rules for a JSON backtest spec, each taking the spec text and
 * reporting whether it changed anything. Every rule follows the same path: it rejects blank or
 * unparsable text or a non-object root, honours the enterprise_policy.disable_canonicalizer
 * switch, edits the parsed JsonObject in place, and only on a real change reserializes it
 * compactly and adds human-readable warnings. On a false return the output string is the untouched
 * input, so rules can be chained by feeding each output into the next. The two date-migration
 * rules write strategy.backtest_start_date/backtest_end_date, which the schedule-fill rule reads.
 */
namespace DalvaRia.Specs;

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

// [AX-AUDIT-IGNORE] BACKEND-CSHARP: Local SYSAFEN backtest-studio canonicalization utilities (not Mtm.Api).

/// <summary>
/// AX self-heal: Canonicalization rules.
/// 
/// Goal: reduce brittleness from LLM-emitted specs while keeping schema+semantic validation strict.
/// Each helper is deterministic, documented, and emits warnings that the MCP tool surfaces back to AX.
/// </summary>
public static partial class FendeVoCanonicalizer
{
    /// <summary>
    /// Rule: indicators_default_name_from_key
    /// If an indicator object has a non-empty key but missing/empty name, set name based on a stable convention.
    /// This reduces false-negative "strict schema" failures where the AI omits name but provides a valid key.
    /// </summary>
    public static bool TryCanonicalizeIndicators_DefaultNameFromKey(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        // Both outputs are set before any early return, so a false result always hands back the
        // original text and an empty or skip-warning-only list, never null.
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        // Any parse exception makes the rule do nothing instead of failing; a JSON array or scalar
        // root is rejected on the next check.
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                // GetValue<bool> throws when the flag is a string such as "true" or a number; the
                // empty catch swallows that and canonicalization proceeds as if the switch were
                // off, so only a JSON boolean true disables the rule.
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped default indicator.name due to enterprise_policy.disable_canonicalizer=true.");
                    // The skip still returns false, so the caller gets the skip warning while the
                    // spec stays unchanged.
                    return false;
                }
            }
        }
        catch { }

        var indicators = obj["indicators"] as JsonArray;
        // An absent, non-array or empty indicators member ends the rule without a change.
        if (indicators == null || indicators.Count == 0) return false;

        var changed = 0;
        var changedKeys = new List<string>();

        foreach (var item in indicators)
        {
            if (item is not JsonObject ind) continue;

            string? key = null;
            // GetValue<string?> throws for a non-string value such as a numeric key; the catch
            // leaves key null, so such indicators are skipped.
            try { key = ind["key"]?.GetValue<string?>(); } catch { }
            if (string.IsNullOrWhiteSpace(key)) continue;

            string? name = null;
            // A non-string name, say a number, also ends up null here, so it is treated as missing
            // and overwritten, as is a whitespace-only name.
            try { name = ind["name"]?.GetValue<string?>(); } catch { }
            if (!string.IsNullOrWhiteSpace(name)) continue;

            // The synthesizer receives the untrimmed key, while the warning records the trimmed
            // one.
            var synthesized = SynthesizeIndicatorNameFromKey(key!);
            ind["name"] = synthesized;
            changed++;
            changedKeys.Add(key!.Trim());
        }

        // False here means every indicator either already had a name or had no usable key.
        if (changed == 0) return false;

        canonicalizationWarnings.Add($"Canonicalization: Filled missing indicator.name for {changed} indicator(s): {string.Join(", ", changedKeys)}.");
        // Serialization happens only after a change, so an untouched spec keeps its original
        // formatting exactly.
        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rule: remove_untriggered_data_indicators
    /// Remove indicators that are not referenced by any trigger and are not referenced as dependent_indicator_key.
    /// This prevents unnecessary compute and reduces retry-loop pain (e.g., ind_rsi_5m left in indicators but unused).
    /// </summary>
    public static bool TryCanonicalizeRemoveUntriggeredDataIndicators(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped pruning untriggered data indicators due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        var indicators = obj["indicators"] as JsonArray;
        if (indicators == null || indicators.Count == 0) return false;

        var triggers = obj["triggers"] as JsonArray;
        // With no triggers at all the rule leaves every indicator in place instead of pruning all
        // of them.
        if (triggers == null || triggers.Count == 0) return false;

        // Collect referenced indicator keys:
        // - trigger.indicator_key (may be null/empty)
        // - trigger.dependent_indicator_key
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed and matched case-insensitively, so a trigger naming "IND_RSI" keeps an
        // indicator keyed " ind_rsi ". Each field is read in its own try, so a non-string
        // indicator_key does not stop dependent_indicator_key on the same trigger from counting.
        foreach (var tItem in triggers)
        {
            if (tItem is not JsonObject t) continue;

            try
            {
                var k = t["indicator_key"]?.GetValue<string?>();
                if (!string.IsNullOrWhiteSpace(k)) referenced.Add(k.Trim());
            }
            catch { }

            try
            {
                var dep = t["dependent_indicator_key"]?.GetValue<string?>();
                if (!string.IsNullOrWhiteSpace(dep)) referenced.Add(dep.Trim());
            }
            catch { }
        }

        // Remove any indicator that has a key and kind and is not referenced by any trigger.
        var removed = 0;
        var removedKeys = new List<string>();

        // Walking backwards lets RemoveAt drop an element without shifting the indexes still to be
        // visited.
        for (var i = indicators.Count - 1; i >= 0; i--)
        {
            if (indicators[i] is not JsonObject ind) continue;

            string? key = null;
            string? kind = null;
            try { key = ind["key"]?.GetValue<string?>(); } catch { }
            try { kind = ind["kind"]?.GetValue<string?>(); } catch { }

            // Indicators lacking a string key or a string kind are never removed, whatever the
            // triggers reference.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(kind)) continue;

            var kDot = key.Trim();
            if (referenced.Contains(kDot)) continue;

            indicators.RemoveAt(i);
            removed++;
            // Each removal is logged as the trimmed key followed by the trimmed kind in
            // parentheses.
            removedKeys.Add($"{kDot} ({kind.Trim()})");
        }

        if (removed == 0) return false;

        canonicalizationWarnings.Add($"Canonicalization: Removed {removed} untriggered, unreferenced indicator(s): {string.Join(", ", removedKeys)}.");
        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rule: strategy_from_to_dates_to_backtest_dates
    /// Migrates legacy strategy.from_date/to_date into required strategy.backtest_start_date/backtest_end_date.
    /// </summary>
    public static bool TryCanonicalizeStrategyFromToDatesToBacktestDates(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        var strategy = obj["strategy"] as JsonObject;
        // strategy is checked before the kill switch, so a spec without a strategy object returns
        // false with no skip warning even when the switch is on.
        if (strategy == null) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped from_date/to_date -> backtest_* rewrite due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        string? startBt = null;
        string? endBt = null;
        string? fromDate = null;
        string? toDate = null;

        try { startBt = strategy["backtest_start_date"]?.GetValue<string?>(); } catch { }
        try { endBt = strategy["backtest_end_date"]?.GetValue<string?>(); } catch { }
        try { fromDate = strategy["from_date"]?.GetValue<string?>(); } catch { }
        try { toDate = strategy["to_date"]?.GetValue<string?>(); } catch { }

        var startMissing = string.IsNullOrWhiteSpace(startBt);
        var endMissing = string.IsNullOrWhiteSpace(endBt);
        var fromMissing = string.IsNullOrWhiteSpace(fromDate);
        var toMissing = string.IsNullOrWhiteSpace(toDate);

        // Migration runs only when both backtest fields are missing: a spec with
        // backtest_start_date set but backtest_end_date empty is left alone, as is one with only
        // from_date. If a spec carries both from_date/to_date and start_date/end_date, whichever
        // migration rule runs first fills the backtest fields and the other then stops at this
        // check.
        if (!(startMissing && endMissing)) return false;
        if (fromMissing || toMissing) return false;
        // DateOnly.TryParse uses the current culture, so which strings count as dates depends on
        // it; the parsed value is discarded and the original text, trimmed, is what gets written.
        if (!DateOnly.TryParse(fromDate!, out _)) return false;
        if (!DateOnly.TryParse(toDate!, out _)) return false;

        // Migrate
        strategy["backtest_start_date"] = fromDate?.Trim();
        strategy["backtest_end_date"] = toDate?.Trim();

        // Remove legacy keys only after successful migration.
        strategy.Remove("from_date");
        strategy.Remove("to_date");

        // The warning shows the legacy values as they were read, untrimmed.
        canonicalizationWarnings.Add($"Canonicalization: Rewrote strategy.from_date/to_date -> strategy.backtest_start_date/backtest_end_date ({fromDate}..{toDate}).");
        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rule: remove_qty0_legs_and_prune_empty_groups
    /// Removes invalid legs entries where kind=="leg" and quantity==0, then prunes leg_groups[*] that now have
    /// zero matching legs (no leg has leg.group_key == group.key).
    /// </summary>
    public static bool TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped removing quantity=0 legs due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        var legs = obj["legs"] as JsonArray;
        // Without a non-empty legs array nothing happens, including no pruning of leg_groups.
        if (legs == null || legs.Count == 0) return false;

        // 1) Remove invalid qty=0 legs (ignore only for kind=="leg")
        var removedLegs = 0;
        var removedLegKeys = new List<string>();

        for (var i = legs.Count - 1; i >= 0; i--)
        {
            if (legs[i] is not JsonObject leg) continue;
            // IsZeroQuantityLeg alone decides which legs go; this loop only removes them back to
            // front and records their keys.
            if (!IsZeroQuantityLeg(leg)) continue;

            string? legKey = null;
            try { legKey = leg["key"]?.GetValue<string?>(); } catch { }
            legs.RemoveAt(i);
            removedLegs++;

            // Legs without a string key are still removed and counted but not named, so
            // removedLegKeys can be shorter than removedLegs.
            if (!string.IsNullOrWhiteSpace(legKey))
                removedLegKeys.Add(legKey!.Trim());
        }

        // If no leg was removed the rule stops here, so leg_groups that were already empty before
        // this call are not pruned by it.
        if (removedLegs == 0) return false;

        // 2) Prune empty leg_groups (those with zero matching legs, excluding legs that we removed for qty=0)
        // "Empty" means there exists no leg with leg.group_key == group.key
        var retainedGroupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set is built from the legs that survived removal, so a group whose only legs had
        // quantity 0 drops out of it and is pruned below.
        foreach (var legItem in legs)
        {
            if (legItem is not JsonObject leg) continue;

            try
            {
                var gk = leg["group_key"]?.GetValue<string?>();
                if (!string.IsNullOrWhiteSpace(gk))
                    retainedGroupKeys.Add(gk.Trim());
            }
            catch { }
        }

        var removedGroups = 0;
        var removedGroupKeys = new List<string>();

        var groups = obj["leg_groups"] as JsonArray;
        if (groups != null && groups.Count > 0)
        {
            for (var i = groups.Count - 1; i >= 0; i--)
            {
                if (groups[i] is not JsonObject group) continue;

                string? gKey = null;
                try { gKey = group["key"]?.GetValue<string?>(); } catch { }
                // Groups without a string key are always kept.
                if (string.IsNullOrWhiteSpace(gKey)) continue;

                // Like the leg group_key values, the group key is trimmed and compared
                // case-insensitively.
                if (retainedGroupKeys.Contains(gKey.Trim())) continue;

                groups.RemoveAt(i);
                removedGroups++;
                removedGroupKeys.Add(gKey.Trim());
            }
        }

        // When none of the removed legs had a key the list falls back to a count, e.g. two keyless
        // legs give "keys: 2 leg(s)".
        var legKeyList = removedLegKeys.Count > 0
            ? string.Join(",", removedLegKeys)
            : $"{removedLegs} leg(s)";

        if (removedGroups > 0)
        {
            canonicalizationWarnings.Add($"Canonicalization: Removed {removedLegs} leg(s) with quantity=0 (keys: {legKeyList}) and pruned {removedGroups} empty leg_group(s) (keys: {string.Join(",", removedGroupKeys)}).");
        }
        else
        {
            canonicalizationWarnings.Add($"Canonicalization: Removed {removedLegs} leg(s) with quantity=0 (keys: {legKeyList}).");
        }

        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rule: strategy_start_end_dates_to_backtest_dates
    /// Migrates common (but unsupported) strategy.start_date/end_date keys into required strategy.backtest_start_date/backtest_end_date.
    /// </summary>
    public static bool TryCanonicalizeStrategyStartEndDatesToBacktestDates(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        var strategy = obj["strategy"] as JsonObject;
        if (strategy == null) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped start_date/end_date -> backtest_* rewrite due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        string? startBt = null;
        string? endBt = null;
        string? startDate = null;
        string? endDate = null;

        try { startBt = strategy["backtest_start_date"]?.GetValue<string?>(); } catch { }
        try { endBt = strategy["backtest_end_date"]?.GetValue<string?>(); } catch { }
        try { startDate = strategy["start_date"]?.GetValue<string?>(); } catch { }
        try { endDate = strategy["end_date"]?.GetValue<string?>(); } catch { }

        var startMissing = string.IsNullOrWhiteSpace(startBt);
        var endMissing = string.IsNullOrWhiteSpace(endBt);
        var startDateMissing = string.IsNullOrWhiteSpace(startDate);
        var endDateMissing = string.IsNullOrWhiteSpace(endDate);

        // Same guards as the from_date/to_date rule: both backtest fields empty, and both
        // start_date and end_date present and accepted by DateOnly.TryParse.
        if (!(startMissing && endMissing)) return false;
        if (startDateMissing || endDateMissing) return false;
        if (!DateOnly.TryParse(startDate!, out _)) return false;
        if (!DateOnly.TryParse(endDate!, out _)) return false;

        // Migrate
        strategy["backtest_start_date"] = startDate?.Trim();
        strategy["backtest_end_date"] = endDate?.Trim();

        // Remove legacy keys only after successful migration.
        strategy.Remove("start_date");
        strategy.Remove("end_date");

        // As in the other date rule, the warning shows the values before trimming.
        canonicalizationWarnings.Add($"Canonicalization: Rewrote strategy.start_date/end_date -> strategy.backtest_start_date/backtest_end_date ({startDate}..{endDate}).");
        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rule: fill_missing_schedule_date_range_from_strategy_range
    /// For triggers that are:
    ///   type=="schedule" AND schedule=="every_minute_in_backtest_range"
    /// ensure missing/empty leaf dates are populated from the matching strategy backtest scope.
    /// </summary>
    public static bool TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped schedule range fill due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        // Unlike the date rules, strategy is looked up after the kill switch, so the skip warning
        // appears even when there is no strategy object.
        var strategy = obj["strategy"] as JsonObject;
        if (strategy == null) return false;

        string? bt = null;
        string? et = null;
        try { bt = strategy["backtest_start_date"]?.GetValue<string?>(); } catch { }
        try { et = strategy["backtest_end_date"]?.GetValue<string?>(); } catch { }

        // Both strategy bounds must be present; a half-set range fills nothing.
        if (string.IsNullOrWhiteSpace(bt) || string.IsNullOrWhiteSpace(et))
            return false;

        var triggers = obj["triggers"] as JsonArray;
        if (triggers == null || triggers.Count == 0) return false;

        var any = false;
        var filled = 0;

        for (var i = 0; i < triggers.Count; i++)
        {
            if (triggers[i] is not JsonObject trig) continue;

            // Type and schedule are compared after lower-casing, so "Schedule" and
            // "EVERY_MINUTE_IN_BACKTEST_RANGE" also match.
            var type = ReadTrimmedString(trig, "type").ToLowerInvariant();
            if (type != "schedule") continue;

            var sched = ReadTrimmedString(trig, "schedule").ToLowerInvariant();
            if (sched != "every_minute_in_backtest_range") continue;

            string? fromD = null;
            string? toD = null;
            // A non-string from_date or to_date makes GetValue throw, stays null, and is then
            // overwritten with the strategy date.
            try { fromD = trig["from_date"]?.GetValue<string?>(); } catch { }
            try { toD = trig["to_date"]?.GetValue<string?>(); } catch { }

            var needsFrom = string.IsNullOrWhiteSpace(fromD);
            var needsTo = string.IsNullOrWhiteSpace(toD);

            // Each side is filled independently: a trigger with to_date set but from_date empty
            // receives only from_date, and its to_date stays as written.
            if (!needsFrom && !needsTo) continue;

            if (needsFrom) trig["from_date"] = bt!.Trim();
            if (needsTo) trig["to_date"] = et!.Trim();

            var key = ReadTrimmedString(trig, "key", "<missing>");
            // Each filled trigger gets its own warning, followed after the loop by one summary
            // line, so n filled triggers yield n+1 warnings.
            canonicalizationWarnings.Add($"Canonicalization: Filled schedule trigger '{key}' from_date/to_date from strategy backtest range ({bt}..{et}).");

            any = true;
            filled++;
        }

        // any is true exactly when filled is above zero.
        if (!any) return false;

        canonicalizationWarnings.Add($"Canonicalization: Filled backtest date range for {filled} schedule trigger(s) (every_minute_in_backtest_range).");
        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rule: default_condition_fire_type_to_must_when_missing_or_0
    /// For triggers.where type=="condition": if fire_type missing or 0 => set fire_type=1 (MUST).
    /// </summary>
    public static bool TryCanonicalizeConditionTriggers_DefaultFireTypeMust(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson)) return false;

        JsonNode? root;
        try { root = JsonNode.Parse(specJson); }
        catch { return false; }

        if (root is not JsonObject obj) return false;

        // Compiler-like policy kill switch:
        // If enterprise_policy.disable_canonicalizer=true, skip canonicalization and let strict validation fail-fast.
        try
        {
            var entPolicy = obj["enterprise_policy"] as JsonObject;
            if (entPolicy != null)
            {
                var disable = entPolicy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disable)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped condition fire_type default due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        var triggers = obj["triggers"] as JsonArray;
        if (triggers == null || triggers.Count == 0) return false;

        var any = false;
        var changed = 0;

        foreach (var item in triggers)
        {
            if (item is not JsonObject trig) continue;

            var type = ReadTrimmedString(trig, "type");
            // Matching on "condition" ignores case.
            if (!string.Equals(type, "condition", StringComparison.OrdinalIgnoreCase)) continue;

            int? ft = null;
            try
            {
                // TryGetValue<int> fails for a string such as "2", a fractional number or an
                // out-of-range value, and JSON null is not a JsonValue at all; in each case ft
                // stays null and the trigger is defaulted.
                if (trig["fire_type"] is JsonValue jv && jv.TryGetValue<int>(out var v))
                    ft = v;
            }
            catch { }

            // Only a missing, unreadable or zero fire_type is rewritten: fire_type 2 or -1 is
            // kept, fire_type 0 becomes 1.
            if (ft.HasValue && ft.Value != 0) continue;

            // The value is written as a JSON integer, replacing whatever value or type was there
            // before.
            trig["fire_type"] = 1; // MUST
            var key = ReadTrimmedString(trig, "key", "<missing>");
            canonicalizationWarnings.Add($"Canonicalization: Defaulted condition trigger '{key}'.fire_type to MUST (1).");

            any = true;
            changed++;
        }

        if (!any) return false;

        canonicalizationWarnings.Add($"Canonicalization: Defaulted fire_type to MUST (1) for {changed} condition trigger(s) where missing/0.");
        canonicalSpecJson = obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        return true;
    }
}
