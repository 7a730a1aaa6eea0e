using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaRia.Specs;

// Tolerant reader for strategy spec JSON sent by MCP clients.
//
// This file provides
// - ReadAny, ReadObject, ReadString, ReadInt, TryReadMsOfDay, ReadLong, ReadDecimal, ReadBool, EnumerateArray, ReadStringArray, ReadDecimalWithOptionalUnit
// - StripOptionalMarkdownJsonFences
// - MergeMissingSpecFieldsFromSiblingArguments (FendeVoEnvelopeMerger): when spec_json is missing a known key and the same key
//   is sent as a sibling argument of the MCP call, merge it into the spec_json JSON.

public static class FendeVoJsonReader
{
    /// <summary>
    /// One full day in milliseconds; valid ms-of-day values are 0..MsPerDay-1.
    /// </summary>
    private const int MsPerDay = 24 * 60 * 60 * 1000; // 86400000

    // ------ Tolerant property accessors (return null on any type mismatch / missing prop) ------

    /// Returns the JSON property value as-is (any kind - string/number/true/false/null/array/object).
    public static JsonElement? ReadAny(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(name, out var p))
            return null;
        return p;
    }

    public static JsonElement? ReadObject(JsonElement obj, string name)
    {
        // Unlike the other accessors, a property that is present but not an object yields null
        // instead of being returned as-is.
        var p = obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Object ? v : (JsonElement?)null;
        return p;
    }

    public static string? ReadString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    }

    public static int? ReadInt(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(name, out var v))
            return null;
        // Numbers with a fraction or outside Int32 range, such as 1.5 or 3000000000, yield null
        // rather than an error. Numeric strings are not accepted here.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    }

    /// Millisekunden seit Mitternacht (0..86399999).
    /// Kompatibilitaet: msField (Int32, Millisekunden) ODER timeField (String 'HH:mm' / 'HH:mm:ss') sind zulaessig.
    /// Konflikt (beide gesetzt aber nicht konsistent) - Fehler.
    public static bool TryReadMsOfDay(
        JsonElement obj,
        string msFieldName,
        string timeFieldName,
        out int? msOfDay,
        out string? error)
    {
        msOfDay = null;
        error = null;
        // A non-object input is treated as "nothing set": success with msOfDay null.
        if (obj.ValueKind != JsonValueKind.Object)
            return true;

        // The ms field is read leniently (number or numeric string) before the time string, so a
        // malformed ms value is reported first.
        if (!TryReadIntFlexible(obj, msFieldName, out var ms, out var msErr))
        {
            error = msErr;
            return false;
        }

        var timeStr = ReadString(obj, timeFieldName);
        int? fromTime = null;
        if (!string.IsNullOrWhiteSpace(timeStr))
        {
            if (!TryParseTimeOnly(timeStr!, out var tod))
            {
                error = $"{timeFieldName} muss eine Uhrzeit im Format 'HH:mm' oder 'HH:mm:ss' sein (z.B. '15:55').";
                return false;
            }
            // For example, "15:55" gives 15*3600000 + 55*60000 = 57300000 ms.
            fromTime = (int)tod.ToTimeSpan().TotalMilliseconds;
        }

        // ms muss der Engine-Domaene entsprechen: 0..86399999.
        if (ms.HasValue && (ms.Value < 0 || !(ms.Value < MsPerDay)))
        {
            error = $"{msFieldName} ist außerhalb des gültigen Bereichs (0..{MsPerDay - 1}).";
            return false;
        }

        // When both fields are set they must agree exactly. A time string has no millisecond part,
        // so an ms value like 57300001 conflicts with "15:55".
        if (ms.HasValue && fromTime.HasValue && ms.Value != fromTime.Value)
        {
            error = $"Konflikt: {msFieldName}={ms.Value} passt nicht zu {timeFieldName}='{timeStr}' (wäre {fromTime.Value}). "
                  + $"Entferne eines der Felder oder mache sie konsistent.";
            return false;
        }

        // When both fields are present they are equal here, so preferring fromTime makes no
        // difference.
        msOfDay = fromTime ?? ms;
        return true;
    }

    /// Akzeptiert "09:30", "9:30", "09:30:00", "23:59:59".
    private static bool TryParseTimeOnly(string input, out TimeOnly time)
    {
        time = default;
        var s = input.Trim();
        var formats = new[] { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" };
        // The format strings carry no fractional seconds, so "09:30:00.5" is rejected; the "H"
        // forms allow single-digit hours.
        return TimeOnly.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }

    /// numerisch (int) UND als zahlengebundene Zeichenkette. Punkte/Unterstriche/Leerzeichen werden als Trennzeichen akzeptiert
    /// ("34.200.000" - int.TryParse mit NumberStyles.Integer auf der separator-bereinigten Rohform).
    private static bool TryReadIntFlexible(JsonElement obj, string name, out int? value, out string? error)
    {
        value = null;
        error = null;
        if (!obj.TryGetProperty(name, out var v))
            return true; // Optional = OK, fehlend = null
        // JSON null and a blank string both count as absent, not as zero.
        if (v.ValueKind == JsonValueKind.Null)
            return true;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt32(out var iv)) { value = iv; return true; }
            error = $"{name} muss ein Int32 sein.";
            return false;
        }
        if (v.ValueKind == JsonValueKind.String)
        {
            var str = (v.GetString() ?? "").Trim();
            if (str.Length == 0) return true;
            // Separator removal turns "34.200.000" into 34200000. It also turns "1.5" into 15,
            // because dots are never treated as decimals here.
            var normalized = str.Replace(".", "", StringComparison.Ordinal)
                                .Replace("_", "", StringComparison.Ordinal)
                                .Replace(" ", "", StringComparison.Ordinal);
            // NumberStyles.Integer allows a leading sign, so "-1.000" becomes -1000, which the
            // caller then rejects as out of range.
            if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv)) { value = iv; return true; }
            error = $"{name} ist keine gültige Zahl: '{str}'.";
            return false;
        }
        error = $"{name} muss eine Zahl (int) oder ein numerischer String sein.";
        return false;
    }

    public static long? ReadLong(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(name, out var v))
            return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    }

    public static decimal? ReadDecimal(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(name, out var v))
            return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n) ? n : null;
    }

    public static bool? ReadBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(name, out var v))
            return null;
        return v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : null;
    }

    /// Liefert die Elemente eines Array-Property; fehlt das Property oder ist es kein Array, eine leere Folge.
    public static IEnumerable<JsonElement> EnumerateArray(JsonElement root, string propertyName)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return Array.Empty<JsonElement>();
        if (!root.TryGetProperty(propertyName, out var v))
            return Array.Empty<JsonElement>();
        if (v.ValueKind != JsonValueKind.Array)
            return Array.Empty<JsonElement>();
        return v.EnumerateArray();
    }

    /// Reads a string array; also coerces a single string by splitting on commas. Empty entries are filtered out, duplicates left untouched.
    public static string[]? ReadStringArray(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.String)
        {
            var str = v.GetString();
            if (string.IsNullOrWhiteSpace(str))
                return Array.Empty<string>();
            // For a single string like "a, b,,c", the result is ["a","b","c"]; blank pieces are
            // dropped.
            return str.Split(',')
                      .Select(value => value.Trim())
                      .Where(value => value.Length > 0)
                      .ToArray();
        }
        // In the array case, non-string items are dropped silently but empty strings are kept,
        // unlike the comma-split path.
        return v.ValueKind != JsonValueKind.Array
            ? null
            : v.EnumerateArray()
                 .Where(item => item.ValueKind == JsonValueKind.String)
                 .Select(item => item.GetString()!)
                 .ToArray();
    }

    /// Reads a numeric property (number or numeric string), optionally scaled by a unit suffix
    /// specified as a sibling property of the same object (e.g. unit="percent"/"%" -> divide by 100).
    /// Returns null on missing property, null value, or non-parseable string.
    public static decimal? ReadDecimalWithOptionalUnit(JsonElement obj, string valueFieldName, string? unitFieldName)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (!obj.TryGetProperty(valueFieldName, out var valueEl))
            return null;
        string? unit = null;
        if (!string.IsNullOrWhiteSpace(unitFieldName))
        {
            // unit field is optional - missing property is OK, value will be read as-is.
            unit = ReadString(obj, unitFieldName);
        }

        // If a number does not fit in decimal, TryGetDecimal fails and the result is null instead
        // of an error.
        if (valueEl.ValueKind == JsonValueKind.Number && valueEl.TryGetDecimal(out var n))
            return ApplyUnit(n, unit);
        if (valueEl.ValueKind == JsonValueKind.String)
            return ParseDecimalStringWithUnit(valueEl.GetString(), unit);
        return null;
    }

    /// Strips leading/trailing ```json / ``` markdown code fences often coming from LLM output.
    /// Returns the original string unchanged if no fences are present.
    public static string? StripOptionalMarkdownJsonFences(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;
        var trimmed = input.Trim();
        // When no fence is present, the untrimmed original is returned, not the trimmed copy.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
            return input;
        // The opening fence runs to the first newline, so any language tag such as "json" is
        // dropped along with it.
        var nl = trimmed.IndexOf('\n');
        if (nl < 0)
            return input;
        var lastFence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
        // A closing fence is required after the first line; a lone "```json" with no closing fence
        // leaves the input unchanged.
        if (lastFence <= nl)
            return input;
        var body = trimmed.Substring(nl + 1, lastFence - (nl + 1));
        return body.Trim();
    }

    /// Scales the value by the unit: percent units divide by 100, anything else leaves it unchanged.
    private static decimal ApplyUnit(decimal value, string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
            return value;
        // Unknown units such as "bp" pass the value through unscaled rather than failing.
        return unit.Trim().ToLowerInvariant() switch
        {
            "%" or "percent" or "percentage" or "prozent" => value / 100m,
            _ => value
        };
    }

    private static decimal? ParseDecimalStringWithUnit(string? text, string? unit)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var s = text!.Trim();
        // A trailing "%" overrides the unit field: "12.5%" gives 0.125 even if the unit says
        // something else.
        var isPercentSuffix = s.EndsWith("%", StringComparison.Ordinal);
        if (isPercentSuffix)
        {
            s = s.Substring(0, s.Length - 1).Trim();
            unit = "percent";
        }
        // A comma is taken as the decimal point, so "1,5" gives 1.5. With NumberStyles.Any, a
        // comma-grouped "1,000" becomes 1.000, which is 1.
        var normalized = s.Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
            return null;
        return ApplyUnit(n, unit);
    }
}

public static class FendeVoEnvelopeMerger
{
    // Some MCP clients send spec properties as SIBLINGS of spec_json instead of INSIDE it.
    // Known spec keys that are missing in spec_json but present as sibling arguments are merged into spec_json,
    // and a warning points the caller at the wrong shape.
    public static string? MergeMissingSpecFieldsFromSiblingArguments(
        string? specJson,
        IReadOnlyDictionary<string, JsonElement> args,
        out List<string> warnings)
    {
        warnings = new List<string>();
        // Blank or unparseable spec_json, or spec_json whose root is not an object, is returned
        // unchanged and produces no warning.
        if (string.IsNullOrWhiteSpace(specJson))
            return specJson;

        JsonNode? specNode;
        try
        {
            specNode = JsonNode.Parse(specJson!);
        }
        catch
        {
            return specJson;
        }
        JsonObject? specRoot = specNode as JsonObject;
        if (specRoot == null)
            return specJson;

        // Only these keys are pulled in from siblings; any other sibling argument is ignored.
        var specKeys = new[]
        {
            "apply_mode", "leg_groups", "legs", "indicators", "triggers",
            "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs",
        };

        var mergedFromSibling = new List<string>();
        foreach (var key in specKeys)
        {
            // already inside spec_json.
            if (specRoot.ContainsKey(key))
                continue;
            if (!args.TryGetValue(key, out var element))
                continue;
            if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
                continue;

            try
            {
                // Round-tripping through raw text produces an independent node that does not
                // depend on the source document's lifetime.
                specRoot[key] = JsonNode.Parse(element.GetRawText());
                mergedFromSibling.Add(key);
            }
            catch
            {
                // Malformed sibling values are skipped.
            }
        }

        // When nothing is merged, the original text is returned as-is instead of being
        // re-serialised.
        if (mergedFromSibling.Count == 0)
            return specJson;

        warnings.Add(
            "Enterprise Envelope Repair: Detected spec fields outside spec_json and merged them into spec_json. "
            + "Fix your client/AI: send ONLY arguments.spec_json with all fields nested inside it. "
            + $"Merged keys=[{string.Join(",", mergedFromSibling)}].");
        // Once anything is merged, the spec is re-serialised compactly, so the original formatting
        // and whitespace are lost.
        return specRoot.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }
}
