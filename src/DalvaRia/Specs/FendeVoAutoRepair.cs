/*
 * Repairs a strategy spec by reading fix suggestions from a preflight result and appending the
 * trigger objects they require to the spec's top-level triggers array. TryApplyFixSuggestions
 * first reads enterprise_policy from the raw spec. That policy can cancel the repair, or limit it
 * to triggers that reference the indicator whose expect.series is pulse_01. It then turns the
 * preflight error details into JSON, gathers every required_triggers entry, and appends each one
 * whose signature is not already present, giving it a fresh key when its own key is blank or
 * taken. It returns true with compact JSON only when at least one trigger was appended; otherwise
 * the output keeps the unchanged raw text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

/// <summary>
/// Safe deterministic repair for triggers-only strategy spec failures.
/// Uses preflight.ErrorDetails (schema-independent) to read:
/// - error_details.fix_suggestions[].required_triggers[]
/// and appends missing trigger objects into spec.json.triggers[] (dedupe by signature + key),
/// ensuring every appended trigger has a unique key.
/// </summary>
public static class FendeVoAutoRepair
{
    /// <summary>
    /// Returns false when the policy, missing details, an empty suggestion list, filtering or
    /// deduplication leaves nothing to add; some of these exits also record a warning.
    /// </summary>
    public static bool TryApplyFixSuggestions(
        FendeVoV1 spec,
        FendeVoPreflightValidator.BBT_PreflightResult preflight,
        out string repairedSpecJson,
        out List<string> repairWarnings)
    {
        // This default means every early return hands back the spec text exactly as it came in.
        repairedSpecJson = spec.RootRaw.GetRawText();
        repairWarnings = new List<string>();

        // Single-entry indicator policy:
        // If enabled, the "entry engine" must use exactly one indicator (the one whose expect.series is pulse_01),
        // and any auto-added/repaired required_triggers must reference that indicator.
        string? allowedEntryIndicatorKey = null;
        bool disableAutorepair = false;
        bool singleEntryIndicator = false;

        try
        {
            var policyEl = FendeVoJsonReader.ReadObject(spec.RootRaw, "enterprise_policy");
            if (policyEl != null)
            {
                // A null result counts as false, so only an explicit true turns either flag on.
                disableAutorepair = FendeVoJsonReader.ReadBool(policyEl.Value, "disable_autorepair") == true;
                singleEntryIndicator = FendeVoJsonReader.ReadBool(policyEl.Value, "single_entry_indicator") == true;
            }

            // The scan stops at the first indicator with a non-blank key whose trimmed
            // expect.series equals pulse_01, ignoring case. For example, an indicator with key " a
            // " and series "PULSE_01" makes the allowed key "a".
            if (singleEntryIndicator)
            {
                foreach (var indEl in FendeVoJsonReader.EnumerateArray(spec.RootRaw, "indicators"))
                {
                    var key = FendeVoJsonReader.ReadString(indEl, "key");
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    var exObj = FendeVoJsonReader.ReadObject(indEl, "expect");
                    if (exObj == null)
                        continue;

                    var series = FendeVoJsonReader.ReadString(exObj.Value, "series");
                    if (string.Equals(series?.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                    {
                        allowedEntryIndicatorKey = key.Trim();
                        break;
                    }
                }
            }
        }
        catch
        {
            // best-effort policy detection; never block repair
        }

        if (disableAutorepair)
        {
            repairWarnings.Add("AutoRepair: Skipped due to enterprise_policy.disable_autorepair=true.");
            return false;
        }

        // 1) Pull error_details as JSON
        JsonElement? detailsEl = TryGetErrorDetailsAsJson(preflight);
        // Anything other than a JSON object ends the repair, and that includes a failed
        // conversion.
        if (detailsEl == null || detailsEl.Value.ValueKind != JsonValueKind.Object)
            return false;

        // 2) Extract fix_suggestions -> required_triggers
        if (!detailsEl.Value.TryGetProperty("fix_suggestions", out var fixSuggestionsEl) ||
            fixSuggestionsEl.ValueKind != JsonValueKind.Array)
            return false;

        var requiredTriggers = ExtractRequiredTriggers(fixSuggestionsEl);
        if (requiredTriggers.Count == 0)
            return false;

        // 2.5) Single-entry filter: only allow triggers that reference the single entry indicator
        if (singleEntryIndicator)
        {
            // With the single-entry policy on but no pulse_01 indicator found, nothing may be
            // added.
            if (string.IsNullOrWhiteSpace(allowedEntryIndicatorKey))
            {
                repairWarnings.Add("AutoRepair: single_entry_indicator=true but no pulse_01 indicator found; skipping repairs.");
                return false;
            }

            var filtered = new List<JsonNode>();
            foreach (var node in requiredTriggers)
            {
                if (node is not JsonObject t)
                    continue;

                // The comparison trims and ignores case; non-object nodes and triggers without
                // indicator_key are dropped.
                var k = t["indicator_key"]?.GetValue<string>();
                if (string.Equals(k?.Trim(), allowedEntryIndicatorKey, StringComparison.OrdinalIgnoreCase))
                    filtered.Add(node);
            }

            requiredTriggers = filtered;

            if (requiredTriggers.Count == 0)
            {
                repairWarnings.Add("AutoRepair: single_entry_indicator=true; no allowed required_triggers after filtering.");
                return false;
            }
        }


        // 3) Parse original spec root into mutable node
        var root = JsonNode.Parse(repairedSpecJson) as JsonObject;
        if (root == null)
            return false;

        var triggersArr = root["triggers"] as JsonArray;
        // A missing or non-array triggers value is replaced by a new empty array.
        if (triggersArr == null)
        {
            triggersArr = new JsonArray();
            root["triggers"] = triggersArr;
            repairWarnings.Add("AutoRepair: Added missing top-level 'triggers' array.");
        }

        // 4) Dedupe existing triggers by key + signature
        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var existingSigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in triggersArr)
        {
            if (node is not JsonObject t) continue;

            var key = t["key"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(key)) existingKeys.Add(key!);

            var sig = BuildTriggerSignature(t);
            if (sig.Length > 0) existingSigs.Add(sig);
        }

        // 5) Append missing required triggers
        bool anyAppended = false;

        foreach (var node in requiredTriggers)
        {
            if (node is not JsonObject t)
                continue;

            // Runs before the duplicate check, and the key it picks is reserved only if the
            // trigger is appended.
            EnsureTriggerKey(t, existingKeys);

            var sig = BuildTriggerSignature(t);
            // A trigger with an empty signature, meaning its type or indicator_key is missing, is
            // never treated as a duplicate and is always appended.
            if (sig.Length > 0 && existingSigs.Contains(sig))
                continue;

            triggersArr.Add(t);
            // Reserving the key here makes a later required trigger with the same key receive a
            // generated one.
            existingKeys.Add(t["key"]!.GetValue<string>());
            if (sig.Length > 0) existingSigs.Add(sig);
            anyAppended = true;
        }

        if (!anyAppended)
            return false;

        repairedSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        repairWarnings.Add($"AutoRepair: Added {requiredTriggers.Count} trigger(s) from fix_suggestions (deduped by signature).");
        return true;
    }

    /// <summary>
    /// Round-tripping ErrorDetails through JsonSerializer lets its properties be read by name
    /// whatever its runtime type is; any serialization failure yields null.
    /// </summary>
    private static JsonElement? TryGetErrorDetailsAsJson(FendeVoPreflightValidator.BBT_PreflightResult preflight)
    {
        if (preflight.ErrorDetails == null)
            return null;

        try
        {
            var json = JsonSerializer.Serialize(preflight.ErrorDetails);
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Flattens required_triggers from all suggestions in order, skipping non-object suggestions,
    /// missing or non-array lists and non-object entries. Each trigger is parsed into its own
    /// JsonNode so that it can be changed and attached to the spec's triggers array.
    /// </summary>
    private static List<JsonNode> ExtractRequiredTriggers(JsonElement fixSuggestionsEl)
    {
        var outList = new List<JsonNode>();

        foreach (var sug in fixSuggestionsEl.EnumerateArray())
        {
            if (sug.ValueKind != JsonValueKind.Object)
                continue;

            if (!sug.TryGetProperty("required_triggers", out var reqEl) ||
                reqEl.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var trg in reqEl.EnumerateArray())
            {
                if (trg.ValueKind != JsonValueKind.Object)
                    continue;

                var node = JsonNode.Parse(trg.GetRawText());
                if (node != null)
                    outList.Add(node);
            }
        }

        return outList;
    }

    /// <summary>
    /// Keeps an existing key only if it is non-blank and not yet used, with case ignored through
    /// the set's comparer. Otherwise it builds auto_{indicator}_{type}, defaulting to ind and
    /// trigger. For example, with indicator_key "rsi 14", type "condition" and auto_rsi14_condition
    /// already taken, the result is auto_rsi14_condition_2. The first candidate has no suffix, so
    /// numbering starts at _2.
    /// </summary>
    private static void EnsureTriggerKey(JsonObject trigger, HashSet<string> existingKeys)
    {
        var key = trigger["key"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(key) && !existingKeys.Contains(key!))
            return;

        var indicator = trigger["indicator_key"]?.GetValue<string>() ?? "ind";
        var type = trigger["type"]?.GetValue<string>() ?? "trigger";
        var baseKey = $"auto_{SanitizeKey(indicator)}_{SanitizeKey(type)}";

        var suffix = 1;
        var candidate = baseKey;
        while (existingKeys.Contains(candidate))
        {
            suffix++;
            candidate = $"{baseKey}_{suffix}";
        }

        trigger["key"] = candidate;
    }

    /// <summary>
    /// All parts are trimmed and lowercased, and the result is empty when type or indicator_key is
    /// missing. Condition signatures hold the raw JSON of compare_to_value and target_value, so 5
    /// and "5" differ. Types other than schedule and condition compare only type and indicator, so
    /// two of them on one indicator match. For example, type "Condition", indicator_key "A",
    /// condition "gt" and target_value 5 give "condition|a|dep=|gt||5".
    /// </summary>
    private static string BuildTriggerSignature(JsonObject trigger)
    {
        var type = (trigger["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        var indicator = (trigger["indicator_key"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();

        if (type.Length == 0 || indicator.Length == 0)
            return "";

        if (type == "schedule")
        {
            var schedule = (trigger["schedule"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            return $"schedule|{indicator}|{schedule}";
        }

        if (type == "condition")
        {
            var cond = (trigger["condition"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            var dep = (trigger["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            var cmp = (trigger["compare_to_value"]?.ToJsonString() ?? "").Trim().ToLowerInvariant();
            var val = (trigger["target_value"]?.ToJsonString() ?? "").Trim().ToLowerInvariant();
            return $"condition|{indicator}|dep={dep}|{cond}|{cmp}|{val}";
        }

        return $"{type}|{indicator}";
    }

    /// <summary>
    /// Keeps only letters, digits, underscores and hyphens, so "rsi 14" becomes "rsi14" and "%%"
    /// becomes "x".
    /// </summary>
    private static string SanitizeKey(string value)
    {
        var chars = value.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray();
        var sanitized = new string(chars);
        return sanitized.Length == 0 ? "x" : sanitized;
    }
}
