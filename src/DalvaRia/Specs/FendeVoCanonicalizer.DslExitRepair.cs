/*
 * Repairs DSL exit expressions stored in the entries of a JSON array, parsing string-encoded ones
 * first. RepairDslExitExpressions walks the array, finds each entry's spec and passes it to
 * TryNormalizeMirroredComparisonOps. That method sets the two sides of a binary "and" to "gt" and
 * "lte" when the clone checks pair them. Repairs are tallied through the caller's ref counters,
 * which are only incremented or set to true.
 */
using System;
using System.Text.Json.Nodes;

namespace DalvaRia.Specs;

public static partial class FendeVoCanonicalizer
{
    // Repairs a binary "and" expression whose two sides form a mirrored comparison pair:
    // the matching side becomes "gt", its mirror "lte".
    internal static bool TryNormalizeMirroredComparisonOps(JsonObject wrapperDslSpec)
    {
        JsonObject? expression = wrapperDslSpec["expression"] as JsonObject;
        if (expression == null) return false;

        // Both "kind" and "op" compare case-insensitively, so "Binary" and "AND" also qualify, and
        // a missing property gives null and returns false.
        if (!string.Equals(expression["kind"]?.GetValue<string>(), "binary", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.Equals(expression["op"]?.GetValue<string>(), "and", StringComparison.OrdinalIgnoreCase))
            return false;

        var leftObj = expression["left"] as JsonObject;
        var rightObj = expression["right"] as JsonObject;
        if (leftObj == null || rightObj == null) return false;

        // The left-first order is checked before the right-first one, so when both orders pass,
        // only this branch runs and the left side gets "gt".
        if (TryGetCurrentPositionClone(leftObj, out var currentLeft) && MatchesCurrentPositionClone(rightObj, currentLeft))
        {
            leftObj["op"] = "gt";
            rightObj["op"] = "lte";
            expression["left"] = leftObj;
            expression["right"] = rightObj;
            wrapperDslSpec["expression"] = expression;
            return true;
        }

        // In this mirrored order the right side is the matched one, so it takes "gt" and the left
        // takes "lte".
        if (TryGetCurrentPositionClone(rightObj, out var currentRight) && MatchesCurrentPositionClone(leftObj, currentRight))
        {
            rightObj["op"] = "gt";
            leftObj["op"] = "lte";
            expression["left"] = leftObj;
            expression["right"] = rightObj;
            wrapperDslSpec["expression"] = expression;
            return true;
        }

        return false;
    }

    // Walks the entries of root[collectionKey], parses string-encoded "dsl_exit_json" values in place
    // and repairs mirrored comparison pairs in their DSL spec (either nested "dslSpec" or the bare spec).
    private static void RepairDslExitExpressions(
        JsonObject root,
        string collectionKey,
        ref int fixedCount,
        ref bool changed)
    {
        // A missing or non-array collection leaves fixedCount and changed untouched.
        JsonArray? items = root[collectionKey] as JsonArray;
        if (items == null)
            return;

        foreach (JsonNode? item in items)
        {
            JsonObject? entry = item as JsonObject;
            if (entry == null) continue;

            JsonNode? dslExit = entry["dsl_exit_json"];
            if (dslExit == null) continue;

            // A string value is replaced by its parsed node, so the entry holds a node afterwards
            // even if no repair follows, and changed is not set for that.
            if (dslExit is JsonValue textValue && textValue.TryGetValue<string>(out var text))
            {
                try
                {
                    dslExit = JsonNode.Parse(text);
                    entry["dsl_exit_json"] = dslExit;
                }
                catch
                {
                    // Unparseable text stays as the original string and the entry is skipped.
                    continue;
                }
            }

            JsonObject? dslExitObj = dslExit as JsonObject;
            if (dslExitObj == null) continue;

            JsonObject? spec = null;
            // A nested dslSpec wins; otherwise the object itself counts as a spec only if it has
            // engineVersion or expression.
            if (dslExitObj["dslSpec"] is JsonObject nestedSpec)
                spec = nestedSpec;
            else if (dslExitObj.ContainsKey("engineVersion") || dslExitObj.ContainsKey("expression"))
                spec = dslExitObj;

            if (spec == null) continue;

            if (TryNormalizeMirroredComparisonOps(spec))
            {
                // One count per repaired entry; because changed is only ever set to true, callers
                // can accumulate across several collections.
                fixedCount++;
                changed = true;
            }
        }
    }
}
