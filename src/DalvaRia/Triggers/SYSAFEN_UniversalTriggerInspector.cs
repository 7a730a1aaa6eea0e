/*
 * Reads string fields from a wrapper trigger JSON object, where mainTriggerJson holds nested JSON
 * as text. The interval reader checks the main type and then parses that nested text a second
 * time. Each reader returns null on blank input, malformed JSON, a non-object root, a missing
 * property or a non-string value.
 */
using System;
using System.Text.Json;

namespace DalvaRia.Triggers;

/// <summary>
/// SYSAFEN_UniversalTrigger JSON를 분석해 mainTriggerType을 추출합니다.
/// </summary>
public static class SYSAFEN_UniversalTriggerInspector
{
    /// <summary>
    /// `mainTriggerType` 값을 반환합니다. 누락/형식 오류면 null.
    /// </summary>
    public static string? TryGetMainTriggerType(string? universalTriggerJson)
    {
        if (string.IsNullOrWhiteSpace(universalTriggerJson))
            return null;

        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(universalTriggerJson);
            if (doc.ValueKind != JsonValueKind.Object)
                return null;

            // Property lookup is case-sensitive, so "MainTriggerType" does not match.
            if (!doc.TryGetProperty("mainTriggerType", out var typeEl))
                return null;

            // A non-string value yields null, e.g. {"mainTriggerType": 5} returns null.
            return typeEl.ValueKind == JsonValueKind.String ? typeEl.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// `mainTriggerJson` 원문을 반환합니다. 누락/형식 오류면 null.
    /// </summary>
    public static string? TryGetMainTriggerJson(string? universalTriggerJson)
    {
        if (string.IsNullOrWhiteSpace(universalTriggerJson))
            return null;

        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(universalTriggerJson);
            if (doc.ValueKind != JsonValueKind.Object)
                return null;

            if (!doc.TryGetProperty("mainTriggerJson", out var jsonEl))
                return null;

            // Returned as raw text, not parsed; the interval reader parses it.
            return jsonEl.ValueKind == JsonValueKind.String ? jsonEl.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// SYSAFEN_IntervalTrigger의 `innerTriggerType`을 추출합니다.
    /// </summary>
    public static string? TryGetIntervalInnerTriggerType(string? universalTriggerJson)
    {
        var mainType = TryGetMainTriggerType(universalTriggerJson);
        // The type name is compared ignoring case, unlike the property names.
        if (!string.Equals(mainType, "SYSAFEN_IntervalTrigger", StringComparison.OrdinalIgnoreCase))
            return null;

        var mainJson = TryGetMainTriggerJson(universalTriggerJson);
        if (string.IsNullOrWhiteSpace(mainJson))
            return null;

        try
        {
            // Example: mainTriggerJson "{\"InnerTriggerType\":\"X\"}" with main type
            // "SYSAFEN_IntervalTrigger" yields "X".
            var innerDoc = JsonSerializer.Deserialize<JsonElement>(mainJson);
            if (innerDoc.ValueKind != JsonValueKind.Object)
                return null;

            // Capitalised key, looked up case-sensitively, so "innerTriggerType" yields null.
            if (!innerDoc.TryGetProperty("InnerTriggerType", out var innerTypeEl))
                return null;

            return innerTypeEl.ValueKind == JsonValueKind.String ? innerTypeEl.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
