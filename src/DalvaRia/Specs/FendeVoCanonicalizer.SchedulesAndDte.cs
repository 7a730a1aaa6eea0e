/*
 * Rewrites a strategy spec given as JSON text into canonical form through five independent passes:
 * DTE completion from the user message, weekday arrays to a bitmask, exit-time triggers moved onto
 * the single leg group, fixed-time every-minute schedules turned into weekday triggers, and
 * redundant schedule-host indicators folded away. Each pass parses the text into a fresh JsonNode
 * tree, checks its own enterprise_policy gates, edits the tree in place and serializes it
 * compactly. A pass returns true only when it wrote something; on false the output is the input
 * string untouched. No state is shared, so passes are chained by feeding one pass's output text
 * into the next.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

public static partial class FendeVoCanonicalizer
{
    /// <summary>
    /// Fills in missing min_dte_days and max_dte_days on every leg group using the single DTE range
    /// the extraction helper finds in the user message. The same parsed range goes to every leg
    /// group, and each group is judged on its own.
    /// </summary>
    public static bool TryCanonicalizeLegGroupDteFromUserMessage(string specJson, string userMessage, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        // The output starts as the input, so every early false return hands back the spec
        // unchanged, with a fresh warnings list for this call.
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        // A blank spec or a blank user message is a no-op, and so is a message with no DTE
        // pattern.
        if (string.IsNullOrWhiteSpace(specJson) || string.IsNullOrWhiteSpace(userMessage))
            return false;

        // Detect "NN DTE" patterns in the USER message (no hardcoded defaults).
        if (!TryExtractDteRange(userMessage, out var minDte, out var maxDte, out var pattern))
            return false;

        JsonNode? node;
        try
        {
            // Any parse exception is swallowed into a false return.
            node = JsonNode.Parse(specJson);
        }
        catch
        {
            return false;
        }

        if (node is not JsonObject root)
            return false;

        // If leg_groups is missing, is not an array, or is empty, there is nothing to complete.
        var legGroups = root["leg_groups"] as JsonArray;
        if (legGroups is null || legGroups.Count == 0)
            return false;

        var changed = false;
        foreach (var g in legGroups)
        {
            if (g is not JsonObject lg)
                continue;

            // Respect explicit clear_* flags as user intent.
            var clearMin = false;
            var clearMax = false;
            // GetValue<bool> throws on a non-boolean value, such as the string "true". The catch
            // leaves the flag false, so that group is handled as not cleared.
            try { clearMin = lg["clear_min_dte"]?.GetValue<bool>() ?? false; } catch { }
            try { clearMax = lg["clear_max_dte"]?.GetValue<bool>() ?? false; } catch { }
            if (clearMin || clearMax)
                continue;

            int? existingMin = null;
            int? existingMax = null;
            // A JSON null reads as null. A value the typed read throws on also ends up null
            // through the catch, so it counts as missing and may be overwritten below.
            try { existingMin = lg["min_dte_days"]?.GetValue<int?>(); } catch { }
            try { existingMax = lg["max_dte_days"]?.GetValue<int?>(); } catch { }

            // Only *complete* when at least one is missing.
            if (existingMin is not null && existingMax is not null)
                continue;

            var key = "<missing>";
            // The key is only used in warning text.
            try { key = lg["key"]?.GetValue<string>() ?? "<missing>"; } catch { }

            // Worked example: the message gives 30 to 45 and the group has only max_dte_days=40.
            // Since 30 <= 40, min becomes 30. If the existing max were 20, the group stays as it
            // is and only a skip warning is added.
            if (existingMin is null && existingMax is not null)
            {
                // Only fill min when parsed min is consistent with the user window.
                if (minDte <= existingMax.Value)
                {
                    lg["min_dte_days"] = minDte;
                    changed = true;
                    canonicalizationWarnings.Add($"Canonicalization: Set leg_groups[].min_dte_days={minDte} for '{key}' from user_message pattern '{pattern}'.");
                }
                else
                {
                    canonicalizationWarnings.Add($"Canonicalization: Skipped DTE auto-fill for '{key}' because parsed min_dte_days={minDte} > existing max_dte_days={existingMax} (pattern '{pattern}').");
                }
                continue;
            }

            // Worked example: the group has min_dte_days=50 and the parsed range is 30 to 45.
            // Since 45 < 50, nothing is written and a skip warning is added.
            if (existingMin is not null && existingMax is null)
            {
                // Only fill max when parsed max is consistent with the user window.
                if (maxDte >= existingMin.Value)
                {
                    lg["max_dte_days"] = maxDte;
                    changed = true;
                    canonicalizationWarnings.Add($"Canonicalization: Set leg_groups[].max_dte_days={maxDte} for '{key}' from user_message pattern '{pattern}'.");
                }
                else
                {
                    canonicalizationWarnings.Add($"Canonicalization: Skipped DTE auto-fill for '{key}' because parsed max_dte_days={maxDte} < existing min_dte_days={existingMin} (pattern '{pattern}').");
                }
                continue;
            }

            // Neither bound is present, so both come from the parsed range.
            lg["min_dte_days"] = minDte;
            lg["max_dte_days"] = maxDte;
            changed = true;
            canonicalizationWarnings.Add($"Canonicalization: Set leg_groups[].min_dte_days={minDte}, max_dte_days={maxDte} for '{key}' from user_message pattern '{pattern}'.");
        }

        // Skip warnings can still be in the list when this returns false; the spec itself is
        // unchanged in that case.
        if (!changed)
            return false;

        // Serialization is compact, so the input's original layout and whitespace are not kept.
        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// For every trigger of type weekday that carries a weekdays array, ORs the mapped bit for each
    /// valid integer index into a mask. It writes that mask as weekday_bitmask only when none
    /// exists, and then removes the weekdays array.
    /// </summary>
    public static bool TryCanonicalizeWeekdaysArrayToWeekdayBitmask(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson))
            return false;

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(specJson);
        }
        catch
        {
            return false;
        }

        if (node is not JsonObject root)
            return false;

        // Enterprise policy kill-switch (optional)
        try
        {
            // A disable_canonicalizer value that is not a boolean throws. The catch swallows it
            // and the rewrite goes ahead.
            if (root["enterprise_policy"] is JsonObject ep)
            {
                var disableCanon = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disableCanon)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped weekdays->weekday_bitmask rewrite due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }
            }
        }
        catch { }

        var triggers = root["triggers"] as JsonArray;
        if (triggers is null || triggers.Count == 0)
            return false;

        var changed = false;
        foreach (var t in triggers)
        {
            if (t is not JsonObject o)
                continue;

            // The type comparison trims and ignores case, so " Weekday " qualifies.
            var type = o["type"]?.GetValue<string>();
            if (!string.Equals((type ?? string.Empty).Trim(), "weekday", StringComparison.OrdinalIgnoreCase))
                continue;

            var weekdaysNode = o["weekdays"];
            if (weekdaysNode is not JsonArray weekdaysArr)
                continue;

            int? existingMask = null;
            try
            {
                // TryGetValue leaves existingMask null for a non-integer value, so such a mask is
                // handled as absent.
                if (o["weekday_bitmask"] is JsonValue jvMask && jvMask.TryGetValue<int>(out var mv))
                    existingMask = mv;
            }
            catch { }

            var computedMask = 0;
            var invalid = new List<int>();

            // Entries that are not integers are skipped without being recorded. Only integers that
            // the mapper rejects go into the invalid list.
            foreach (var item in weekdaysArr)
            {
                int iv;
                try
                {
                    if (item is JsonValue jv && jv.TryGetValue<int>(out var v))
                        iv = v;
                    else
                        continue;
                }
                catch
                {
                    continue;
                }

                if (!TryMapWeekdayIndexToBitmask(iv, out var bit))
                {
                    invalid.Add(iv);
                    continue;
                }

                // Because OR is idempotent, a repeated index such as [2,2] sets its bit only once.
                computedMask |= bit;
            }

            // Only a non-zero computed mask is written. An array with no valid indices and no
            // weekday_bitmask is kept, so the trigger does not lose its day selection.
            if (computedMask == 0 && existingMask is null)
                continue;

            // No mask existed, so the computed one becomes the trigger's weekday_bitmask.
            if (computedMask != 0 && existingMask is null)
            {
                // Set the computed mask from weekdays.
                o["weekday_bitmask"] = computedMask;
                canonicalizationWarnings.Add($"Canonicalization: Converted triggers[].weekdays to weekday_bitmask={computedMask} for trigger '{o["key"]?.GetValue<string>() ?? "<missing>"}'.");
                changed = true;
            }
            else if (computedMask != 0 && existingMask is not null && existingMask.Value != computedMask)
            {
                // An existing weekday_bitmask is authoritative; weekdays are dropped, not merged.
                canonicalizationWarnings.Add($"Canonicalization: Dropped triggers[].weekdays for trigger '{o["key"]?.GetValue<string>() ?? "<missing>"}' because weekday_bitmask was already set (weekday_bitmask={existingMask.Value}, weekdays->computed={computedMask}).");
                // The existing mask stays untouched. The change is counted because the weekdays
                // array is removed below.
                changed = true;
            }
            else if (invalid.Count > 0)
            {
                // This is reached when the computed mask equals the existing one, or is zero while
                // a mask exists. Invalid indices are reported only here, so the two branches above
                // drop them without a warning.
                canonicalizationWarnings.Add($"Canonicalization: Ignored invalid weekday indices [{string.Join(",", invalid)}] in triggers[].weekdays for trigger '{o["key"]?.GetValue<string>() ?? "<missing>"}'.");
            }

            // Every other weekday trigger that has a weekdays array loses it here, whatever the
            // branch. The rewrite therefore counts as a change even when the mask is left untouched.
            o.Remove("weekdays");
            changed = true;
        }

        // Because the removal above marks a change, this returns false only when no weekday
        // trigger had an array to rewrite, or when every such array had no valid index and no mask
        // existed.
        if (!changed)
            return false;

        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Moves one shared exit time from legacy weekday or date_range exit triggers into
    /// leg_groups[0].early_exit_time, and deletes those triggers. An enterprise_policy object must
    /// opt in explicitly, and the spec must have exactly one leg group with no exit already set.
    /// </summary>
    public static bool TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(
        string specJson,
        out string canonicalSpecJson,
        out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson))
            return false;

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(specJson);
        }
        catch
        {
            return false;
        }

        if (node is not JsonObject root)
            return false;

        try
        {
            // The rewrite needs an enterprise_policy object that opts in. Without one, or when a
            // policy read throws, the spec is left as it is.
            if (root["enterprise_policy"] is JsonObject ep)
            {
                var disableCanon = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disableCanon)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped exit-time canonicalization due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }

                // The rewrite needs an explicit true here.
                var allow = ep["canonicalize_exit_time_triggers_to_early_exit"]?.GetValue<bool>() ?? false;
                if (!allow)
                    return false;

                // If exit-time triggers are explicitly allowed, never rewrite.
                if (ep["allow_exit_time_triggers"] is JsonValue jvAllow)
                {
                    // A value that is not a boolean is treated as true through the catch, so it
                    // also blocks the rewrite. Only an explicit false, or leaving the field out,
                    // lets the rewrite proceed.
                    var allowExitTimeTriggers = true;
                    try { allowExitTimeTriggers = jvAllow.GetValue<bool>(); } catch { allowExitTimeTriggers = true; }
                    if (allowExitTimeTriggers)
                        return false;
                }
            }
            else
            {
                return false;
            }
        }
        catch { return false; }

        var legGroups = root["leg_groups"] as JsonArray;
        // There must be exactly one leg group, because the moved time has a single destination.
        // Zero groups or several groups both return false.
        if (legGroups is null || legGroups.Count != 1)
            return false;

        if (legGroups[0] is not JsonObject lg0)
            return false;

        // If early_exit_time already exists, refuse.
        if (lg0.ContainsKey("early_exit_time") && lg0["early_exit_time"] is not null)
        {
            // A blank early_exit_time does not block the rewrite and is overwritten below.
            var exit = lg0["early_exit_time"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(exit))
                return false;
        }

        if (lg0.ContainsKey("early_exit_ms") && lg0["early_exit_ms"] is not null)
        {
            // Do not attempt to convert ms here; treat as already set.
            try
            {
                if (lg0["early_exit_ms"] is JsonValue jv)
                {
                    // An integer or a non-blank string counts as an exit that is already set.
                    // Other shapes, such as a blank string, do not block.
                    if (jv.TryGetValue<int>(out _))
                        return false;
                    if (jv.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
                        return false;
                }
            }
            catch { }
        }

        var triggers = root["triggers"] as JsonArray;
        if (triggers is null || triggers.Count == 0)
            return false;

        // Find weekday/date_range triggers that look like legacy exit-time triggers.
        // We only move to leg_groups[0].early_exit_time if all found exit triggers agree on the same time.
        var moved = 0;
        string? found = null;

        // Walking backwards lets RemoveAt(i) run without shifting the entries that are still to be
        // visited.
        for (var i = triggers.Count - 1; i >= 0; i--)
        {
            if (triggers[i] is not JsonObject tObj)
                continue;

            var type = tObj["type"]?.GetValue<string>();
            // The flag is true for both weekday and date_range triggers, compared after trimming
            // and ignoring case.
            var wdRequired = string.Equals(type?.Trim(), "weekday", StringComparison.OrdinalIgnoreCase) || string.Equals(type?.Trim(), "date_range", StringComparison.OrdinalIgnoreCase);
            if (!wdRequired)
                continue;

            var key = tObj["key"]?.GetValue<string>();
            var name = tObj["name"]?.GetValue<string>();
            // A match on either the key or the name is enough to treat the trigger as an exit
            // trigger.
            if (!LooksLikeExitTime(key) && !LooksLikeExitTime(name))
                continue;

            if (tObj["times_of_day"] is not JsonArray tod)
                continue;

            // If the helper does not yield exactly one time, the trigger is skipped and stays in
            // the spec.
            if (!TryGetSingleTimeOfDay(tod, out var tStr))
                continue;

            // Worked example: two exit triggers at "15:45" give moved=2. With "15:45" and "15:30"
            // the method returns here. Earlier removals only touched the parsed tree, and it is
            // never serialized, so the input text is untouched.
            if (found is not null && !string.Equals(found, tStr, StringComparison.OrdinalIgnoreCase))
            {
                // Conflicting exit times => ambiguous.
                return false;
            }

            found = tStr;

            // Remove this exit trigger.
            triggers.RemoveAt(i);
            moved++;
        }

        // If no exit trigger qualified, nothing is moved.
        if (moved == 0 || string.IsNullOrWhiteSpace(found))
            return false;

        // Apply to leg_group early_exit_time.
        lg0["early_exit_time"] = found;

        canonicalizationWarnings.Add($"Canonicalization: Moved exit time '{found}' from {moved} trigger(s) into leg_group.early_exit_time (removed exit triggers).");

        // Removed triggers and the new early_exit_time land in the output together, so the exit
        // time is never duplicated or lost.
        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Turns an ungated every-minute schedule trigger whose name or key reads as a clock time into
    /// a weekday trigger at that time. The new trigger covers Monday to Friday across the
    /// strategy's backtest date range.
    /// </summary>
    public static bool TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson))
            return false;

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(specJson);
        }
        catch
        {
            return false;
        }

        if (node is not JsonObject root)
            return false;

        // Enterprise policy gate (rewrite must be explicitly enabled)
        var disableCanon = false;
        var allowEveryMinute = false;
        var allowRewrite = false;
        // The three reads run in order. A throw from any of them leaves allowRewrite false,
        // because it is either the failing read or never reached, so a malformed policy ends in a
        // quiet false.
        try
        {
            if (root["enterprise_policy"] is JsonObject ep)
            {
                disableCanon = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                allowEveryMinute = ep["allow_every_minute_schedule"]?.GetValue<bool>() ?? false;
                allowRewrite = ep["canonicalize_every_minute_named_like_time_to_weekday"]?.GetValue<bool>() ?? false;
            }
        }
        catch { }

        if (disableCanon)
        {
            canonicalizationWarnings.Add("Canonicalizer: Skipped every_minute->weekday rewrite due to enterprise_policy.disable_canonicalizer=true.");
            return false;
        }

        if (!allowRewrite)
            return false;

        // When every-minute schedules are allowed by policy, they are kept as they are.
        if (allowEveryMinute)
            return false;

        var strategy = root["strategy"] as JsonObject;
        if (strategy is null)
            return false;

        // Both dates are copied into every rewritten trigger, so a missing or blank date blocks
        // the whole pass.
        var start = strategy["backtest_start_date"]?.GetValue<string>();
        var end = strategy["backtest_end_date"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
            return false;

        var triggers = root["triggers"] as JsonArray;
        if (triggers is null || triggers.Count == 0)
            return false;

        var changed = false;

        foreach (var t in triggers)
        {
            if (t is not JsonObject o)
                continue;

            var type = o["type"]?.GetValue<string>();
            if (!string.Equals(type?.Trim(), "schedule", StringComparison.OrdinalIgnoreCase))
                continue;

            // The schedule name is trimmed and lowercased before matching. That normalized form is
            // what the warning quotes.
            var schedule = (o["schedule"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            var isEveryMinute = schedule switch
            {
                "every_minute_in_backtest_range" => true,
                "every_minute_when_true" => true,
                "every_minute" => true,
                _ => false,
            };
            if (!isEveryMinute)
                continue;

            // Only rewrite when no gating is present.
            var minGap = 0;
            var maxHits = 0;
            // A non-integer gap or hit limit reads as 0 through the catch, so it does not count as
            // gating.
            try { minGap = o["min_gap_minutes"]?.GetValue<int>() ?? 0; } catch { }
            try { maxHits = o["max_hits_per_day"]?.GetValue<int>() ?? 0; } catch { }
            if (minGap > 0 || maxHits > 0)
                continue;

            // Derive a candidate clock time from name/key.
            var name = o["name"]?.GetValue<string>();
            var key = o["key"]?.GetValue<string>();
            // The name is tried first, and the key only when the name does not parse. If neither
            // yields a non-blank time, the trigger is left alone.
            if (!FendeVoPreflightValidator.TryParseReadableTime(name ?? "", out var timeStr))
                FendeVoPreflightValidator.TryParseReadableTime(key ?? "", out timeStr);
            if (string.IsNullOrWhiteSpace(timeStr))
                continue;

            // Rewrite as weekday trigger at that clock time.
            o["type"] = "weekday";
            o["from_date"] = start;
            o["to_date"] = end;
            o["weekday_bitmask"] = 62; // Mon-Fri
            o["times_of_day"] = new JsonArray(timeStr);

            // Remove schedule-specific fields (both forms) to avoid validator "unknown schedule" or allowlist failures.
            o.Remove("schedule");
            o.Remove("schedule_type");
            o.Remove("session_start");
            o.Remove("session_end");
            o.Remove("min_gap_minutes");
            o.Remove("max_hits_per_day");

            canonicalizationWarnings.Add($"Canonicalization: Rewrote schedule '{schedule}' trigger '{key ?? "<missing>"}' to weekday point @ {timeStr} (because name/key looked like a fixed time).");
            changed = true;
        }

        if (!changed)
            return false;

        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Finds schedule-host indicators that condition triggers compare against a single other
    /// indicator. It then points schedule and value-compared condition references at that
    /// indicator, and deletes each host that nothing still references.
    /// </summary>
    public static bool TryCanonicalizeRedundantScheduleHosts(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();

        if (string.IsNullOrWhiteSpace(specJson))
            return false;

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(specJson);
        }
        catch
        {
            return false;
        }

        if (node is not JsonObject root)
            return false;

        // Optional enterprise policy gate: if present and explicitly disables canonicalization, skip.
        try
        {
            if (root["enterprise_policy"] is JsonObject ep)
            {
                var disableCanon = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                if (disableCanon)
                {
                    canonicalizationWarnings.Add("Canonicalizer: Skipped schedule-host canonicalization due to enterprise_policy.disable_canonicalizer=true.");
                    return false;
                }

                // Only an explicit false blocks the pass. A value that is not a boolean is treated
                // as true through the catch.
                if (ep["allow_schedule_host_canonicalization"] is JsonValue jvAllow)
                {
                    var allowScheduleHost = true;
                    try { allowScheduleHost = jvAllow.GetValue<bool>(); } catch { allowScheduleHost = true; }
                    if (!allowScheduleHost)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped schedule-host canonicalization due to enterprise_policy.allow_schedule_host_canonicalization=false.");
                        return false;
                    }
                }
            }
        }
        catch { }

        // Hosts are found among the indicators, and their uses among the triggers, so both arrays
        // must be non-empty.
        var indicators = root["indicators"] as JsonArray;
        if (indicators is null || indicators.Count == 0)
            return false;

        var triggers = root["triggers"] as JsonArray;
        if (triggers is null || triggers.Count == 0)
            return false;

        // Collect the keys of schedule-host indicators.
        var scheduleHostKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are compared ignoring case, so "Host" and "host" count as one host.
        foreach (var ii in indicators)
        {
            if (ii is not JsonObject io)
                continue;
            var key = io["key"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(key))
                continue;

            if (IsScheduleHostIndicator(io))
                scheduleHostKeys.Add(key);
        }

        if (scheduleHostKeys.Count == 0)
            return false;

        // Map each schedule host to the indicator that its condition triggers compare against.
        // Hosts with conflicting targets are dropped from the map.
        var replaceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var conflictingHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in triggers)
        {
            if (t is not JsonObject to)
                continue;

            var type = to["type"]?.GetValue<string>();
            if (!string.Equals(type?.Trim(), "condition", StringComparison.OrdinalIgnoreCase))
                continue;

            var dependentKey = to["dependent_indicator_key"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(dependentKey) || !scheduleHostKeys.Contains(dependentKey))
                continue;

            // Only condition triggers with compare_to_value true set up a host-to-target mapping.
            var compareToValue = to["compare_to_value"]?.GetValue<bool>() ?? false;
            if (!compareToValue)
                continue;

            var ikey = to["indicator_key"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(ikey))
                continue;

            // A host seen with two different targets is removed from the map and stays out of it,
            // even when a later trigger repeats one of those targets.
            if (replaceMap.TryGetValue(dependentKey, out var existing))
            {
                // Worked example: the host H is seen with targets A, A, B, A. The third trigger
                // removes H and marks it as conflicting. The fourth is then ignored, so H is never
                // rewired.
                if (!string.Equals(existing, ikey, StringComparison.OrdinalIgnoreCase))
                {
                    replaceMap.Remove(dependentKey);
                    conflictingHosts.Add(dependentKey);
                }
            }
            else if (!conflictingHosts.Contains(dependentKey))
            {
                replaceMap[dependentKey] = ikey;
            }
        }

        if (replaceMap.Count == 0)
            return false;

        // Rewire schedule (non-condition) references and value-compared condition references.
        var changed = false;
        // For each mapped host, every trigger is scanned. A non-condition trigger whose
        // indicator_key names the host is pointed at the target. A dependent_indicator_key naming
        // the host is repointed only when compare_to_value is true. A condition trigger whose
        // indicator_key names the host is left as it is.
        foreach (var (hostKey, target) in replaceMap)
        {
            foreach (var t in triggers)
            {
                if (t is not JsonObject to)
                    continue;

                var type = to["type"]?.GetValue<string>();
                var ikey = to["indicator_key"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(ikey) && string.Equals(ikey, hostKey, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(type?.Trim(), "condition", StringComparison.OrdinalIgnoreCase))
                    {
                        to["indicator_key"] = target;
                        changed = true;
                    }
                }

                var dependentKey = to["dependent_indicator_key"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(dependentKey) && string.Equals(dependentKey, hostKey, StringComparison.OrdinalIgnoreCase))
                {
                    var compareToValue = to["compare_to_value"]?.GetValue<bool>() ?? false;
                    if (compareToValue)
                    {
                        to["dependent_indicator_key"] = target;
                        changed = true;
                    }
                }
            }
        }

        if (!changed)
            return false;

        // Collect indicator keys still referenced by any trigger.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in triggers)
        {
            if (t is not JsonObject to)
                continue;

            var ikey = to["indicator_key"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(ikey))
                referenced.Add(ikey);

            var dependentKey = to["dependent_indicator_key"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(dependentKey))
                referenced.Add(dependentKey);
        }

        // Remove rewired hosts that are no longer referenced.
        // Walks backwards so RemoveAt(i) keeps the remaining indices valid. Only hosts in
        // replaceMap are candidates, and only when no trigger still names them after rewiring.
        for (var i = indicators.Count - 1; i >= 0; i--)
        {
            if (indicators[i] is not JsonObject io)
                continue;

            var key = io["key"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(key))
                continue;
            if (!replaceMap.ContainsKey(key))
                continue;
            if (referenced.Contains(key))
                continue;

            indicators.RemoveAt(i);
        }

        foreach (var kv in replaceMap)
        {
            // A host is reported as removed only when no trigger still names it.
            if (!referenced.Contains(kv.Key))
                canonicalizationWarnings.Add($"Canonicalization: Removed redundant schedule-host '{kv.Key}' and rewired schedule/condition to '{kv.Value}'.");
            else
                canonicalizationWarnings.Add($"Canonicalization: Rewired schedule/condition from host '{kv.Key}' to '{kv.Value}' (host could not be removed because it is still referenced).");
        }

        // The output holds the rewired triggers and the pruned indicators. Hosts that were kept
        // still appear in the indicators array.
        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }
}
