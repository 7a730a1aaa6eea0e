/*
 * Holds three standalone canonicalizer passes over spec JSON, plus the predicates, readers and
 * node builders that the other passes of this partial class share. Each pass opens the spec
 * through TryParseCanonicalizableRoot, which also honours enterprise_policy.disable_canonicalizer,
 * then edits the parsed JsonObject in place and appends a warning describing each change. It
 * re-serializes compact JSON only when something changed; on false the out JSON is the untouched
 * input. The helpers read JSON leniently (trimmed strings, numbers or numeric strings), walk
 * expression trees depth-first, and scan the user's message for DTE ranges, direction words and
 * key-like tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PelviTec;

namespace DalvaRia.Specs;

/// <summary>
/// Shared helpers of the canonicalizer passes, and the passes for minute-grid triggers, the
/// default stop-loss basis and mirrored cross-down exits.
/// </summary>
public static partial class FendeVoCanonicalizer
{
    /// <summary>
    /// Compared case-insensitively; the rewrite target every_minute_when_true is not in this list,
    /// so a rewritten trigger is left alone when the pass runs again.
    /// </summary>
    private static readonly string[] AlwaysWhenIndicatorTrueSpellings =
    {
        "always", "always_when_true", "always_when_indicator_true", "when_indicator_true", "while_true", "whenever_true"
    };

    /// <summary>
    /// Rewrites triggers that fire "always while the indicator is true" (type or schedule spelled
    /// always / always_when_indicator_true / while_true ...) to the minute grid
    /// schedule='every_minute_when_true', which the trigger builder resolves.
    /// </summary>
    public static bool TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        // The input is the out value up front, so any false return leaves the caller with the
        // original JSON.
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();
        if (!TryParseCanonicalizableRoot(specJson, "always-when-true -> minute grid rewrite", canonicalizationWarnings, out var root)) return false;
        // A spec without a triggers array, or with triggers that is not an array, is reported as
        // unchanged.
        if (root["triggers"] is not JsonArray triggers) return false;

        var changed = false;
        foreach (var node in triggers)
        {
            if (node is not JsonObject t) continue;
            var type = ReadTrimmedString(t, "type");
            // For schedule-type triggers the spelling lives in schedule, otherwise in type: type
            // while_true is rewritten, and so is type schedule with schedule always. Type
            // condition with schedule always is not rewritten.
            var spelled = IsScheduleTriggerType(type.ToLowerInvariant()) ? ReadTrimmedString(t, "schedule") : type;
            if (!AlwaysWhenIndicatorTrueSpellings.Contains(spelled, StringComparer.OrdinalIgnoreCase)) continue;

            t["type"] = "schedule";
            t["schedule"] = "every_minute_when_true";
            // Any old schedule_type is dropped so that only type and schedule describe the
            // rewritten trigger.
            t.Remove("schedule_type");
            canonicalizationWarnings.Add($"Canonicalization: Rewrote trigger '{ReadTrimmedString(t, "key")}' '{spelled}' to schedule='every_minute_when_true' (minute grid while the indicator is true).");
            changed = true;
        }

        if (!changed) return false;
        // Serialization happens only after at least one rewrite, so an unchanged spec keeps its
        // original formatting.
        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// A stop loss without an explicit stop_loss_use_high is measured against the high of the
    /// option price: sets stop_loss_use_high=true on leg groups and legs that have stop_loss_pct.
    /// </summary>
    public static bool TryCanonicalizeDefaultStopLossUseHigh(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();
        if (!TryParseCanonicalizableRoot(specJson, "default stop_loss_use_high", canonicalizationWarnings, out var root)) return false;

        var changed = false;
        foreach (var arrayName in new[] { "leg_groups", "legs" })
        {
            if (root[arrayName] is not JsonArray items) continue;
            foreach (var node in items)
            {
                if (node is not JsonObject o) continue;
                // Any existing stop_loss_use_high key wins, even false or JSON null, and a missing
                // or null stop_loss_pct means there is no stop loss to default.
                if (o["stop_loss_pct"] is not JsonValue || o.ContainsKey("stop_loss_use_high")) continue;
                // Only a boolean true in clear_stop_loss_use_high opts out; a string "true" does
                // not.
                if (o["clear_stop_loss_use_high"] is JsonValue clear && clear.TryGetValue<bool>(out var c) && c) continue;

                o["stop_loss_use_high"] = true;
                canonicalizationWarnings.Add($"Canonicalization: Set {arrayName}[].stop_loss_use_high=true for '{ReadTrimmedString(o, "key")}' (stop_loss_pct without explicit basis).");
                changed = true;
            }
        }

        if (!changed) return false;
        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Repairs cross-down exits in leg group and leg dsl_exit_json: and(previous-minute comparison,
    /// current comparison) gets op gt on the shifted side and lte on its mirror.
    /// </summary>
    public static bool TryCanonicalizeFixExitCrossDown(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
    {
        canonicalSpecJson = specJson;
        canonicalizationWarnings = new List<string>();
        if (!TryParseCanonicalizableRoot(specJson, "exit cross-down repair", canonicalizationWarnings, out var root)) return false;

        var changed = false;
        foreach (var collectionKey in new[] { "leg_groups", "legs" })
        {
            // The counter restarts for each collection, so leg_groups and legs each get their own
            // warning with their own count. The changed flag is shared across both.
            var fixedCount = 0;
            // The helper raises fixedCount and sets changed through the ref parameters; this pass
            // reads nothing else from it.
            RepairDslExitExpressions(root, collectionKey, ref fixedCount, ref changed);
            if (fixedCount > 0)
                canonicalizationWarnings.Add($"Canonicalization: Fixed cross-down comparison ops in {fixedCount} {collectionKey}[].dsl_exit_json (previous minute gt, current minute lte).");
        }

        if (!changed) return false;
        canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Returns false without a warning for blank input, invalid JSON or a non-object root. Only the
    /// disable switch adds a warning.
    /// </summary>
    private static bool TryParseCanonicalizableRoot(string specJson, string passLabel, List<string> warnings, out JsonObject root)
    {
        root = null!;
        if (string.IsNullOrWhiteSpace(specJson)) return false;
        try
        {
            if (JsonNode.Parse(specJson) is not JsonObject obj) return false;
            root = obj;
        }
        catch
        {
            return false;
        }

        try
        {
            // A disable_canonicalizer that is not a boolean makes GetValue throw, and the empty
            // catch then lets the pass run.
            if (root["enterprise_policy"] is JsonObject policy && (policy["disable_canonicalizer"]?.GetValue<bool>() ?? false))
            {
                warnings.Add($"Canonicalizer: Skipped {passLabel} due to enterprise_policy.disable_canonicalizer=true.");
                return false;
            }
        }
        catch { }

        return true;
    }

    /// <summary>The trimmed string value, or <paramref name="missing"/> when the field is absent or not a string.</summary>
    private static string ReadTrimmedString(JsonObject o, string propertyName, string missing = "")
    {
        // Only JSON strings count; a number such as 5 yields the missing value, not "5".
        return (o[propertyName] is JsonValue v && v.TryGetValue<string>(out var s) ? s : missing).Trim();
    }

    private static string ReadKind(JsonObject o)
    {
        var kind = ReadTrimmedString(o, "kind");
        // Expression nodes may name their kind under kind or type; kind wins when non-empty.
        return kind.Length > 0 ? kind : ReadTrimmedString(o, "type");
    }

    private static IEnumerable<JsonObject> EnumerateObjects(JsonNode? node)
    {
        // A pre-order, depth-first walk: an object is yielded before its descendants, and arrays
        // are only traversed, never yielded. Each level's children are copied into a list before
        // recursing, so the walk does not iterate the live collection.
        if (node is JsonObject o)
        {
            yield return o;
            foreach (var child in o.Select(p => p.Value).ToList())
                foreach (var nested in EnumerateObjects(child)) yield return nested;
        }
        else if (node is JsonArray a)
        {
            foreach (var child in a.ToList())
                foreach (var nested in EnumerateObjects(child)) yield return nested;
        }
    }

    /// <summary>
    /// Accepts 7, 7.0 and " 7 "; 7.5 fails because it is not integral and is not a string.
    /// </summary>
    private static bool TryReadInt(JsonNode? node, out int value)
    {
        value = 0;
        if (node is not JsonValue v) return false;
        if (v.TryGetValue<int>(out value)) return true;
        if (v.TryGetValue<decimal>(out var d) && d == decimal.Truncate(d)) { value = (int)d; return true; }
        return v.TryGetValue<string>(out var s) && int.TryParse(s.Trim(), out value);
    }

    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts strings such as " 1,000.5 " (giving
    /// 1000.5). Booleans and other non-numeric values give null.
    /// </summary>
    private static decimal? ReadDecimalValue(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<decimal>(out var d)) return d;
        return v.TryGetValue<string>(out var s) && decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null;
    }

    // ---------- indicators ----------

    private static string SynthesizeIndicatorNameFromKey(string key) => key.Trim();

    private static bool IsPulseIndicatorName(string? keyOrName)
    {
        // Prefix test after trimming, case-insensitive: pulse_indicator_2 matches.
        return (keyOrName ?? "").Trim().StartsWith("pulse_indicator", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A schedule host as the preflight defines one: a data indicator on SPX_MINUTE/SPX_SECOND or
    /// the constant-1 DSL indicator.
    /// </summary>
    private static bool IsScheduleHostIndicator(JsonObject indicator)
    {
        // A data indicator on any other source is rejected outright, without the always-1 check.
        if (string.Equals(ReadTrimmedString(indicator, "kind"), "data", StringComparison.OrdinalIgnoreCase))
            return ReadTrimmedString(indicator, "data_source").ToUpperInvariant() is "SPX_MINUTE" or "SPX_SECOND";
        return IsAlways1Indicator(indicator);
    }

    /// <summary>
    /// Needs kind dsl and a non-null dsl_json. A cheap structural check runs first. Otherwise the
    /// config is normalized and parsed like a real DSL spec, and the parsed expression must be the
    /// constant 1 or true. Any exception along the way yields false.
    /// </summary>
    private static bool IsAlways1Indicator(JsonObject indicator)
    {
        if (!string.Equals(ReadTrimmedString(indicator, "kind"), "dsl", StringComparison.OrdinalIgnoreCase)) return false;
        if (indicator["dsl_json"] is not JsonNode dslNode) return false;
        try
        {
            var cfg = JsonSerializer.Deserialize<JsonElement>(dslNode.ToJsonString());
            if (LooksLikeAlways1Constant(cfg)) return true;
            var expression = BBT_DslSpec.ParseFromConfigJson(BBT_DslConfigNormalizer.NormalizeDslConfigJson(cfg)).Expression;
            return expression is BBT_DslConstantExpression { Value: 1m } or BBT_DslConstantBoolExpression { Value: true };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cheap structural check of a raw dsl_json (bare, dslSpec-wrapped or as a JSON string) whose
    /// expression is the constant 1 or true.
    /// </summary>
    private static bool LooksLikeAlways1Constant(JsonElement cfg)
    {
        try
        {
            // A string-valued dsl_json is parsed a second time, so double-encoded JSON is accepted
            // too.
            var node = cfg.ValueKind == JsonValueKind.String ? JsonNode.Parse(cfg.GetString() ?? "") : JsonNode.Parse(cfg.GetRawText());
            if (node is not JsonObject o) return false;
            // Falls back to the object itself when neither wrapper key holds an object.
            var spec = (o["dslSpec"] as JsonObject) ?? (o["dsl_spec"] as JsonObject) ?? o;
            if (spec["expression"] is not JsonObject expr) return false;
            var kind = ReadKind(expr);
            if (!kind.Equals("const", StringComparison.OrdinalIgnoreCase) && !kind.Equals("constant", StringComparison.OrdinalIgnoreCase)) return false;
            if (expr["value"] is not JsonValue value) return false;
            // A boolean value decides directly; otherwise 1, 1.0 and "1" all count through
            // ReadDecimalValue.
            if (value.TryGetValue<bool>(out var b)) return b;
            return ReadDecimalValue(value) == 1m;
        }
        catch
        {
            return false;
        }
    }

    // ---------- DSL expression trees (pulse debug outputs) ----------

    private static bool IsConditionalExpressionNode(JsonObject expr)
    {
        // Requires kind if or conditional with an object condition; a missing or non-object
        // condition rejects the node.
        var kind = ReadKind(expr);
        return (kind.Equals("if", StringComparison.OrdinalIgnoreCase) || kind.Equals("conditional", StringComparison.OrdinalIgnoreCase))
               && expr["condition"] is JsonObject;
    }

    private static JsonObject? TryFindEmaPeriodSpec(JsonNode condition)
    {
        // Returns the first ema node in pre-order that has a period key, whatever that key's value
        // is.
        return EnumerateObjects(condition).FirstOrDefault(o => ReadKind(o).Equals("ema", StringComparison.OrdinalIgnoreCase) && o.ContainsKey("period"));
    }

    private static void CollectSmaParameterIndicators(JsonNode condition, List<JsonObject> smaNodes)
    {
        // Appends to the caller's list without clearing it. A node matches as rolling_mean, as
        // rolling with op mean, or as a source on SPX_SMA.
        foreach (var o in EnumerateObjects(condition))
        {
            var kind = ReadKind(o);
            if (kind.Equals("rolling_mean", StringComparison.OrdinalIgnoreCase)
                || (kind.Equals("rolling", StringComparison.OrdinalIgnoreCase) && ReadTrimmedString(o, "op").Equals("mean", StringComparison.OrdinalIgnoreCase))
                || (kind.Equals("source", StringComparison.OrdinalIgnoreCase) && ReadTrimmedString(o, "data_source").Equals("SPX_SMA", StringComparison.OrdinalIgnoreCase)))
            {
                smaNodes.Add(o);
            }
        }
    }

    /// <summary>
    /// The SMA period: window.size of a rolling mean, or the number in an SPX_SMA field (sma_20).
    /// </summary>
    private static bool TryGetBollingerSmaPeriod(JsonObject smaNode, out int period)
    {
        // When a window object is present only window.size counts, even if a field also holds
        // digits.
        period = 0;
        if (smaNode["window"] is JsonObject window)
            return TryReadInt(window["size"], out period) && period > 0;

        // All digits of field are joined in order: sma_20 gives 20. A field without digits parses
        // an empty string, which fails.
        var digits = new string(ReadTrimmedString(smaNode, "field").Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out period) && period > 0;
    }

    private static bool HasDebugOutput(JsonArray debugOutputs, string name)
    {
        // Names are trimmed and compared case-insensitively, so SMA_Period matches sma_period.
        return debugOutputs.OfType<JsonObject>().Any(o => string.Equals(ReadTrimmedString(o, "name"), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The close of the first minute/second underlying source in the condition, as a new node.
    /// </summary>
    private static JsonObject? TryBuildUnderlyingCloseExpression(JsonNode condition)
    {
        // Takes the first matching source in pre-order, so in a nested condition the outermost,
        // leftmost source wins.
        var source = EnumerateObjects(condition).FirstOrDefault(o =>
            ReadKind(o).Equals("source", StringComparison.OrdinalIgnoreCase)
            && (ReadTrimmedString(o, "data_source").Equals("SPX_MINUTE", StringComparison.OrdinalIgnoreCase)
                || ReadTrimmedString(o, "data_source").Equals("SPX_SECOND", StringComparison.OrdinalIgnoreCase)));
        if (source is null) return null;

        // A fresh node is built because a JsonNode can have only one parent; reusing the found
        // source would throw when it is inserted elsewhere.
        return new JsonObject
        {
            ["kind"] = "source",
            ["data_source"] = ReadTrimmedString(source, "data_source"),
            ["field"] = "close"
        };
    }

    /// <summary>
    /// Returns a new array of deep clones, since the original items still belong to the input
    /// array. Every matching string is removed, trimmed and compared case-insensitively;
    /// non-strings and nulls are kept.
    /// </summary>
    private static JsonArray RemoveStringFromArray(JsonArray array, string value)
    {
        var result = new JsonArray();
        foreach (var item in array)
        {
            if (item is JsonValue v && v.TryGetValue<string>(out var s) && string.Equals(s.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            result.Add(item?.DeepClone());
        }
        return result;
    }

    // ---------- triggers ----------

    private static bool IsScheduleTriggerType(string typeLower) => typeLower is "schedule" or "universal_schedule";

    /// <summary>
    /// Expects an already lower-cased type, as IsScheduleTriggerType does.
    /// </summary>
    private static bool IsTimeTriggerType(string typeLower) => typeLower is "weekday" or "date_range" or "simple" || IsScheduleTriggerType(typeLower);

    /// <summary>
    /// A condition trigger on an always-1 indicator that the value 1 always satisfies: it
    /// compares against a target value (or, without one, against the indicator itself).
    /// </summary>
    private static bool IsRedundantConditionTrigger(JsonObject condition, string indicatorKey)
    {
        // A dependent key that names another indicator cannot be judged from this indicator's
        // constant 1.
        var dependentKey = ReadTrimmedString(condition, "dependent_indicator_key");
        if (dependentKey.Length > 0 && !dependentKey.Equals(indicatorKey.Trim(), StringComparison.OrdinalIgnoreCase)) return false;

        // target_value is preferred over value; either may be a number or a numeric string.
        var target = ReadDecimalValue(condition["target_value"]) ?? ReadDecimalValue(condition["value"]);
        if (target is null && dependentKey.Length == 0) return false;
        // Without a target, the dependent key names the indicator itself, so 1 is compared with 1.
        var compareTo = target ?? 1m;

        var op = ReadTrimmedString(condition, "condition");
        // The value 1 is checked against the operator: target 0 with GreaterThan gives 1 > 0,
        // which is redundant. Target 1 with Equals is redundant, while LessThan 1 gives 1 < 1,
        // which is not. An empty operator counts as GreaterThan, and an unknown one is never
        // redundant.
        return (op.Length == 0 ? "GreaterThan" : op).ToLowerInvariant() switch
        {
            "greaterthan" => 1m > compareTo,
            "greaterequalthan" => 1m >= compareTo,
            "equals" => compareTo == 1m,
            "lessequalthan" => 1m <= compareTo,
            "lessthan" => 1m < compareTo,
            _ => false
        };
    }

    /// <summary>
    /// True when a condition trigger already gates the pulse itself: pulse Equals 1 as a value.
    /// </summary>
    private static bool PulseHasGateTrigger(string pulseKey, JsonArray triggers)
    {
        // All four checks are needed: type condition, indicator_key equal to the pulse key,
        // operator Equals, and a target of 1 (also "1" or 1.0).
        return triggers.OfType<JsonObject>().Any(t =>
            ReadTrimmedString(t, "type").Equals("condition", StringComparison.OrdinalIgnoreCase)
            && ReadTrimmedString(t, "indicator_key").Equals(pulseKey.Trim(), StringComparison.OrdinalIgnoreCase)
            && ReadTrimmedString(t, "condition").Equals("Equals", StringComparison.OrdinalIgnoreCase)
            && (ReadDecimalValue(t["target_value"]) ?? ReadDecimalValue(t["value"])) == 1m);
    }

    /// <summary>
    /// Maps a weekday index (0 = Sunday ... 6 = Saturday) to its bit in weekday_bitmask
    /// (Sunday = 1, Monday = 2, ... Saturday = 64).
    /// </summary>
    private static bool TryMapWeekdayIndexToBitmask(int weekdayIndex, out int bit)
    {
        // Example: index 3 gives 1 << 3 = 8. An index outside 0 to 6 gives bit 0 and false.
        bit = weekdayIndex is >= 0 and <= 6 ? 1 << weekdayIndex : 0;
        return bit != 0;
    }

    private static bool LooksLikeExitTime(string? keyOrName)
    {
        var s = (keyOrName ?? "").ToLowerInvariant();
        // This is a substring test, so early_exit_time matches as well as exit, and a second
        // wording is also accepted.
        return s.Contains("exit") || s.Contains("ausstieg");
    }

    private static bool TryGetSingleTimeOfDay(JsonArray timesOfDay, out string time)
    {
        time = "";
        // Only an array with exactly one string that TimeOnly can parse in the invariant culture
        // qualifies.
        if (timesOfDay.Count != 1 || timesOfDay[0] is not JsonValue v || !v.TryGetValue<string>(out var s)) return false;
        if (!TimeOnly.TryParse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture, out _)) return false;
        // Returns the trimmed original text, not a normalized time, so "9:30" stays "9:30".
        time = s.Trim();
        return true;
    }

    // ---------- user message (DTE, stop loss / take profit) ----------

    private static readonly Regex DteRangeRegex = new Regex(@"(\d{1,3})\s*(?:-|–|to|bis)\s*(\d{1,3})\s*-?\s*dte\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind rejects a number preceded by a digit or a hyphen, so the 60 of "45-60 dte" is
    /// never read alone; the range regex is tried first anyway.
    /// </summary>
    private static readonly Regex DteSingleRegex = new Regex(@"(?<![\d-])(\d{1,3})\s*-?\s*dte\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads "NN DTE" or "NN-MM DTE" (also "to"/"bis") from the user's message.
    /// </summary>
    private static bool TryExtractDteRange(string userMessage, out int minDte, out int maxDte, out string pattern)
    {
        var range = DteRangeRegex.Match(userMessage);
        if (range.Success)
        {
            // At most three digits per group, so int.Parse cannot overflow here.
            var a = int.Parse(range.Groups[1].Value);
            var b = int.Parse(range.Groups[2].Value);
            // The bounds are ordered whichever way they are written: "60-45 DTE" gives min 45 and
            // max 60, and the pattern is the matched text.
            minDte = Math.Min(a, b);
            maxDte = Math.Max(a, b);
            pattern = range.Value;
            return true;
        }

        var single = DteSingleRegex.Match(userMessage);
        // A single value sets both bounds: "7 DTE" gives 7 to 7. With no match, both bounds are 0,
        // the pattern is empty and the result is false.
        minDte = maxDte = single.Success ? int.Parse(single.Groups[1].Value) : 0;
        pattern = single.Success ? single.Value : "";
        return single.Success;
    }

    /// <summary>
    /// Compared as whole split words, so up does not match upper.
    /// </summary>
    private static readonly string[] UpwardWords = { "above", "rises", "rise", "up", "higher", "increase", "über", "steigt", "höher" };
    private static readonly string[] DownwardWords = { "below", "falls", "fall", "down", "lower", "decrease", "unter", "fällt", "sinkt", "tiefer" };

    /// <summary>
    /// Finds a marker (e.g. "stop loss") in the message and the direction word after it:
    /// upward wording gives factor 1, downward wording -1.
    /// </summary>
    private static bool TryFindFactorFromUser(string userMessage, string[] markers, out int factor, out string matchedPhrase)
    {
        factor = 0;
        matchedPhrase = "";
        var text = userMessage.ToLowerInvariant();
        foreach (var marker in markers)
        {
            // The marker must stand alone, bounded by non-letters and non-digits. The text is
            // lower-cased but the regex has no IgnoreCase, so only lower-case markers can match.
            // Only the first occurrence of each marker is examined.
            var m = Regex.Match(text, $@"(?<![\p{{L}}\d]){Regex.Escape(marker)}(?![\p{{L}}\d])");
            if (!m.Success) continue;

            // Looks at most 60 characters past the marker, or fewer near the end of the text.
            var tail = text.Substring(m.Index + m.Length, Math.Min(60, text.Length - m.Index - m.Length));
            foreach (var word in tail.Split(new[] { ' ', ',', '.', ';', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The first direction word in the tail decides: "stop loss if price falls below"
                // gives -1 from falls. A marker whose tail has no direction word hands over to the
                // next marker.
                if (UpwardWords.Contains(word)) factor = 1;
                else if (DownwardWords.Contains(word)) factor = -1;
                else continue;
                matchedPhrase = $"{marker} ... {word}";
                return true;
            }
        }
        return false;
    }

    private static string NormalizeUserWording(string? text)
    {
        // Keeps only letters and digits after lower-casing: Stop-Loss becomes stoploss.
        return new string((text ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Needs at least one underscore or hyphen segment and must start with a letter: exit_ema_20
    /// matches, stoploss does not.
    /// </summary>
    private static readonly Regex KeyTokenRegex = new Regex(@"[A-Za-z][A-Za-z0-9]*(?:[_-][A-Za-z0-9]+)+", RegexOptions.Compiled);

    /// <summary>
    /// The longest key-like token (snake_case / kebab-case) in the message. Without
    /// allowSlTpKeys, tokens that only spell stop loss / take profit do not count.
    /// </summary>
    private static bool TryResolveCanonicalKeyFromMessage(string userMessage, bool allowSlTpKeys, out string matchedKeyToken)
    {
        // The longest token wins, and a tie keeps message order because the sort is stable.
        // Example: "use exit_ema_20 and stop_loss" without allowSlTpKeys drops stop_loss and picks
        // exit_ema_20.
        matchedKeyToken = KeyTokenRegex.Matches(userMessage)
            .Select(m => m.Value)
            .Where(token => allowSlTpKeys || NormalizeUserWording(token) is not ("stoploss" or "takeprofit"))
            .OrderByDescending(token => token.Length)
            .FirstOrDefault() ?? "";
        return matchedKeyToken.Length > 0;
    }

    /// <summary>
    /// A missing or non-integral factor reads as 0.
    /// </summary>
    private static int PeekFactor(JsonObject stopCondition) => TryReadInt(stopCondition["factor"], out var factor) ? factor : 0;

    private static void SetFactor(JsonObject stopCondition, int factor) => stopCondition["factor"] = factor;

    // ---------- legs ----------

    private static bool IsZeroQuantityLeg(JsonObject leg)
    {
        // A leg without kind still counts as a leg. Quantities of 0, 0.0 and "0" all count as
        // zero.
        var kind = ReadTrimmedString(leg, "kind");
        if (kind.Length > 0 && !kind.Equals("leg", StringComparison.OrdinalIgnoreCase)) return false;
        return TryReadInt(leg["quantity"], out var quantity) && quantity == 0;
    }

    // ---------- mirrored cross-down comparisons (dsl_exit_json) ----------

    private static bool IsComparisonNode(JsonObject node)
    {
        // The kind may be given as kind or type. Only the four ordering operators qualify, and
        // both operands must be objects.
        return ReadKind(node).Equals("binary", StringComparison.OrdinalIgnoreCase)
               && ReadTrimmedString(node, "op").ToLowerInvariant() is "gt" or "gte" or "lt" or "lte"
               && node["left"] is JsonObject && node["right"] is JsonObject;
    }

    private static JsonNode Unshift(JsonObject operand)
    {
        // Strips only one outermost shift and always returns a clone, so the input tree is never
        // modified. A shift without expr is cloned unchanged.
        return ReadKind(operand).Equals("shift", StringComparison.OrdinalIgnoreCase) && operand["expr"] is JsonNode inner
            ? inner.DeepClone()
            : operand.DeepClone();
    }

    /// <summary>
    /// A comparison whose left operand is the previous position (a shift) yields a clone of the
    /// same comparison at the current position (shifts removed). Only with the shift on the left
    /// does "previous gt, current lte" read as a cross-down.
    /// </summary>
    private static bool TryGetCurrentPositionClone(JsonObject comparison, out JsonObject currentPositionClone)
    {
        // The right operand is unshifted too. Example: gt(shift(X), Y) yields left X and right Y.
        currentPositionClone = null!;
        if (!IsComparisonNode(comparison)) return false;
        var left = (JsonObject)comparison["left"]!;
        var right = (JsonObject)comparison["right"]!;
        if (!ReadKind(left).Equals("shift", StringComparison.OrdinalIgnoreCase))
            return false;

        // The clone holds only the operands, with no kind or op, because it is only meant for
        // MatchesCurrentPositionClone.
        currentPositionClone = new JsonObject { ["left"] = Unshift(left), ["right"] = Unshift(right) };
        return true;
    }

    private static bool MatchesCurrentPositionClone(JsonObject comparison, JsonObject currentPositionClone)
    {
        // The operator is not compared, so any of gt, gte, lt or lte over the same operands
        // matches. JsonNode.DeepEquals compares the operands structurally.
        return IsComparisonNode(comparison)
               && JsonNode.DeepEquals(comparison["left"], currentPositionClone["left"])
               && JsonNode.DeepEquals(comparison["right"], currentPositionClone["right"]);
    }
}
