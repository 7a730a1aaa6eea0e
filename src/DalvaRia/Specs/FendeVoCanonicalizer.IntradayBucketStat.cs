using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelviTec;

namespace DalvaRia.Specs
{
    /// <summary>
    /// Canonicalizer rewrites that target invariant simulation runtime.
    ///
    /// Canonicalizers are responsible for:
    /// - rewriting known non-canonical spec payloads into canonical IR/UCR form, or
    /// - mapping opportunistic patterns to canonical intent/form;
    /// - emitting a deterministic canonicalizationWarnings list.
    ///
    /// This canonicalizer handles consolidation of multiple single-weekday
    /// intraday_bucket_stat indicators into one host indicator using debugOutputs.
    /// </summary>
    public static partial class FendeVoCanonicalizer
    {


        /// <summary>
        /// Consolidates multiple single-weekday DSL indicators of type intraday_bucket_stat into one
        /// host indicator with debugOutputs for Mon..Fri.
        ///
        /// Legacy example shape:
        /// - __DSL__Intraday_DH_v8_Mon_DistVWAP_PriceTo26IntraEMA_20Mult
        /// - ...
        /// - __DSL__Intraday_DH_v8_Fri_DistVWAP_PriceTo26IntraEMA_20Mult
        ///
        /// Canonical shape produced:
        /// - 1 host indicator (chosen from original 'Mon' item, else first match)
        /// - host indicator has debugOutputs: Mon, Tue, Wed, Thu, Fri
        /// - all other original single-weekday indicators removed
        /// - triggers that referenced removed indicators are removed
        ///
        /// This is a best-effort safety: if any of the indicators to be removed is referenced by a
        /// trigger's dependent_indicator_key, we skip consolidation to avoid breaking behavior.
        /// </summary>
        public static bool TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(
            string specJson,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson))
            {
                return false;
            }

            JsonNode? root;
            try
            {
                root = JsonNode.Parse(specJson);
            }
            catch
            {
                return false;
            }

            if (root is not JsonObject obj)
            {
                return false;
            }

            // Enterprise opt-out
            try
            {
                var ep = obj["enterprise_policy"] as JsonObject;
                if (ep != null)
                {
                    // If disable_canonicalizer exists but is not a boolean, GetValue throws. The
                    // catch below then treats the policy as not disabled, and canonicalization
                    // proceeds.
                    bool disabled = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disabled)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped weekday intraday debug consolidation due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }
                }
            }
            catch
            {
                // ignore malformed enterprise_policy for canonicalizer optimization purposes
            }

            JsonArray? indicators = obj["indicators"] as JsonArray;
            if (indicators == null || indicators.Count == 0)
            {
                return false;
            }

            JsonArray? triggers = obj["triggers"] as JsonArray;
            // A spec without triggers is left untouched, even if its indicators could be merged.
            if (triggers == null || triggers.Count == 0)
            {
                return false;
            }

            // Collect eligible weekday-specific intraday_bucket_stat indicators.
            var candidates = new List<(JsonObject IndObj, string Key, string NormalizedConfigJson, BBT_DslSpec DslSpec, BBT_DslIntradayBucketStatExpression IB)>();

            foreach (JsonNode? iNode in indicators)
            {
                if (iNode is not JsonObject iObj)
                {
                    continue;
                }

                string kind = (iObj["kind"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string key = (iObj["key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                JsonNode? dslNode = iObj["dsl_json"];
                if (dslNode == null)
                {
                    continue;
                }

                try
                {
                    // dsl_json may be any JSON node. It is converted to a JsonElement because the
                    // normalizer takes an element.
                    JsonElement dslJsonEl = JsonSerializer.Deserialize<JsonElement>(dslNode.ToJsonString());
                    string configJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslJsonEl);

                    BBT_DslSpec dslSpec = BBT_DslSpec.ParseFromConfigJson(configJson);

                    if (dslSpec.Expression is not BBT_DslIntradayBucketStatExpression ib)
                    {
                        continue;
                    }

                    if (!TryGetSingleWeekdayBit(ib.WeekdayBitmask))
                    {
                        continue;
                    }

                    candidates.Add((iObj, key, configJson, dslSpec, ib));
                }
                catch
                {
                    // Ignore un-parseable DSL.
                }
            }

            // At least two eligible indicators are needed before merging is considered. The later
            // check for five outputs is stricter still.
            if (candidates.Count < 2)
            {
                return false;
            }

            // Build a signature to ensure we only consolidate compatible indicator definitions.
            // We ignore the specific weekday bit and the label, but require the rest to match.
            string sig0 = BuildIntradayBucketSignature(candidates[0].DslSpec, candidates[0].IB);
            // Every candidate must produce the same signature as the first, so one incompatible
            // indicator blocks the whole consolidation. No subset is merged. For example, Mon..Fri
            // with the same field and window but one Thu on a different timeframe returns false.
            if (candidates.Any(c => BuildIntradayBucketSignature(c.DslSpec, c.IB) != sig0))
            {
                return false;
            }

            var candidateKeys = new HashSet<string>(candidates.Select(c => c.Key), StringComparer.OrdinalIgnoreCase);

            // Prefer Mon as host indicator if present; else first candidate.
            var hostCandidate = candidates.OrderBy(c => c.IB.WeekdayBitmask ?? int.MaxValue).ThenBy(c => c.Key, StringComparer.OrdinalIgnoreCase).ToList();
            // Bit 2 is Mon in this weekday mask (Tue=4 .. Fri=32). When no candidate has it, the
            // default tuple has a null IndObj, and the next line falls back to the first candidate
            // in bitmask-then-key order.
            var host = hostCandidate.FirstOrDefault(c => c.IB.WeekdayBitmask == 2); // Mon bit
            host = host.IndObj == null ? hostCandidate[0] : host;

            string hostKey = host.Key;

            // Non-host candidate indicators are to be removed.
            var removedKeys = new HashSet<string>(candidateKeys, StringComparer.OrdinalIgnoreCase);
            // The host key is excluded from removal. A non-candidate indicator that shares the
            // host key, ignoring case, is also kept, while one that shares a removed key would be
            // deleted too.
            removedKeys.Remove(hostKey);

            // If any indicator to be removed is referenced by a trigger as its dependent indicator,
            // skip consolidation (to avoid changing execution semantics).
            foreach (JsonNode? tNode in triggers)
            {
                if (tNode is not JsonObject tObj)
                {
                    continue;
                }

                string indRef = (tObj["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(indRef))
                {
                    continue;
                }

                if (removedKeys.Contains(indRef))
                {
                    // Non-removable reference.
                    return false;
                }
            }

            // Build the host debugOutputs for Mon..Fri (stable order Mon->Fri).
            var debugOutputs = new JsonArray();
            foreach (var c in hostCandidate.OrderBy(c => c.IB.WeekdayBitmask ?? int.MaxValue))
            {
                if (!TryGetSingleWeekdayBit(c.IB.WeekdayBitmask))
                {
                    continue;
                }

                // Re-emit only the fields required by DSL: name + outputType + expression.
                // We rebuild from the normalized DslSpec to avoid including unrelated wrapper fields.
                JsonNode? specNode = JsonNode.Parse(c.NormalizedConfigJson);
                JsonObject? specObj = specNode as JsonObject;
                if (specObj == null)
                {
                    continue;
                }

                // Normalized config may wrap the spec under "dslSpec" or be the spec itself, so
                // both shapes are handled.
                JsonObject? dslSpec = specObj["dslSpec"] as JsonObject ?? specObj;
                JsonObject? expr = dslSpec["expression"] as JsonObject;
                if (expr == null)
                {
                    continue;
                }

                string label = LabelForWeekdayBit(c.IB.WeekdayBitmask);

                string itemName = label;

                debugOutputs.Add(new JsonObject
                {
                    ["name"] = itemName,
                    ["outputType"] = dslSpec["outputType"]?.GetValue<string>() ?? "Decimal",
                    ["expression"] = JsonNode.Parse(expr.ToJsonString())
                });
            }

            // Consolidation runs only when each of the five weekdays Mon..Fri produced exactly one
            // output. With four weekday indicators, with one whose expression fails to parse, or
            // with two candidates on the same weekday, nothing is rewritten.
            if (debugOutputs.Count != 5 || debugOutputs.Select(o => o!["name"]!.GetValue<string>()).Distinct().Count() != 5)
            {
                return false;
            }

            // Mutate host DSL JSON: add debugOutputs.
            JsonNode? hostDslNode = JsonNode.Parse(host.NormalizedConfigJson);
            JsonObject? hostDslObj = hostDslNode as JsonObject;
            if (hostDslObj == null)
            {
                return false;
            }

            JsonObject? hostDslSpec = hostDslObj["dslSpec"] as JsonObject ?? hostDslObj;
            hostDslSpec["debugOutputs"] = debugOutputs;

            // Write back to host indicator.
            // We mutate only the JSON embedded under host.IndObj["dsl_json"].
            host.IndObj["dsl_json"] = hostDslObj;

            // Remove triggers referencing removed indicator keys.
            int removedTriggers = 0;
            // Iteration runs backwards so that RemoveAt does not shift the elements still to be
            // visited. A forward loop would skip the element after each removed trigger.
            for (int ti = triggers.Count - 1; ti >= 0; ti--)
            {
                if (triggers[ti] is not JsonObject tObj)
                {
                    continue;
                }

                string ik = (tObj["indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(ik))
                {
                    continue;
                }

                if (removedKeys.Contains(ik))
                {
                    triggers.RemoveAt(ti);
                    removedTriggers++;
                }
            }

            // Remove indicators.
            int removedIndicators = 0;
            // Iteration runs backwards for the same reason as the trigger loop. Keys are matched
            // case-insensitively and after trimming, like the candidate keys.
            for (int ii = indicators.Count - 1; ii >= 0; ii--)
            {
                if (indicators[ii] is not JsonObject iObj)
                {
                    continue;
                }

                string key = (iObj["key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (removedKeys.Contains(key))
                {
                    indicators.RemoveAt(ii);
                    removedIndicators++;
                }
            }

            // The reported count of merged indicators is removedIndicators + 1, which counts every
            // removed entry, including any duplicate-key entry that was not a candidate. The '5
            // debugOutputs' wording holds only because fewer than five outputs returns false
            // earlier.
            canonicalizationWarnings.Add(
                $"Canonicalization: Consolidated {removedIndicators + 1} intraday_bucket_stat weekday indicators into 1 host indicator '{hostKey}' with 5 debugOutputs (Mon..Fri). Removed {removedIndicators} indicator(s) and {removedTriggers} trigger(s).");

            canonicalSpecJson = obj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
            #region helpers

            static bool TryGetSingleWeekdayBit(int? bitmask)
            {
                if (bitmask == null)
                {
                    return false;
                }

                int m = bitmask.Value;
                if (m <= 0)
                {
                    return false;
                }

                // Power of two and within known weekday range.
                bool powerOfTwo = (m & (m - 1)) == 0;
                if (!powerOfTwo)
                {
                    return false;
                }

                // Allowed weekday bits: Mon=2, Tue=4, Wed=8, Thu=16, Fri=32
                return m == 2 || m == 4 || m == 8 || m == 16 || m == 32;
            }

            static string LabelForWeekdayBit(int? bitmask)
            {
                switch (bitmask ?? 0)
                {
                    case 2: return "Mon";
                    case 4: return "Tue";
                    case 8: return "Wed";
                    case 16: return "Thu";
                    case 32: return "Fri";
                    // Only unreachable from the callers above, because they filter through
                    // TryGetSingleWeekdayBit first.
                    default: return "";
                }
            }

            static string BuildIntradayBucketSignature(BBT_DslSpec spec, BBT_DslIntradayBucketStatExpression ib)
            {
                // Normalize enough to safely compare "compatible" indicators.
                // Note: we intentionally do NOT include the weekday bit.
                var sb = new StringBuilder();

                sb.Append(spec.Session.SessionOpen.ToString("HH:mm"));
                sb.Append('-');
                sb.Append(spec.Session.SessionClose.ToString("HH:mm"));
                sb.Append('|');

                sb.Append((ib.DataSource ?? "").Trim().ToLowerInvariant());
                sb.Append('|');

                sb.Append((ib.Metric ?? "").Trim().ToLowerInvariant());
                sb.Append('|');

                sb.Append(ib.LookbackYears?.ToString() ?? "<null>");
                sb.Append('|');

                sb.Append(ib.FromDate?.ToString("yyyy-MM-dd") ?? "<null>");
                sb.Append('|');

                sb.Append(ib.ToDate?.ToString("yyyy-MM-dd") ?? "<null>");
                sb.Append('|');

                return sb.ToString();
            }
            #endregion
        }

        /// <summary>
        /// Removes the weekday filter from a single-weekday intraday_bucket_stat indicator whose
        /// debugOutputs already name Mon..Fri. Each indicator is rewritten independently, and a
        /// failure in one is skipped without affecting the others.
        /// </summary>
        public static bool TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday(
                string specJson,
                out string canonicalSpecJson,
                out List<string> canonicalizationWarnings)
        {
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();
            if (string.IsNullOrWhiteSpace(specJson))
            {
                return false;
            }
            JsonNode? root;
            try
            {
                root = JsonNode.Parse(specJson);
            }
            catch
            {
                return false;
            }
            if (root is not JsonObject obj)
            {
                return false;
            }
            try
            {
                var ep = obj["enterprise_policy"] as JsonObject;
                if (ep != null)
                {
                    bool disabled = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disabled)
                    {
                        canonicalizationWarnings.Add(
                            "Canonicalizer: Skipped intraday debugOutputs main-weekday rewrite due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }
                }
            }
            catch
            {
                // ignore malformed enterprise_policy for canonicalizer optimization purposes
            }
            JsonArray? indicators = obj["indicators"] as JsonArray;
            if (indicators == null || indicators.Count == 0)
            {
                return false;
            }
            int rewrittenCount = 0;

            foreach (JsonNode? iNode in indicators)
            {
                if (iNode is not JsonObject iObj)
                {
                    continue;
                }
                string kind = (iObj["kind"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (iObj["dsl_json"] == null)
                {
                    continue;
                }
                string key = (iObj["key"]?.GetValue<string>() ?? "<missing>").Trim();
                try
                {
                    JsonElement dslJsonEl = JsonSerializer.Deserialize<JsonElement>(iObj["dsl_json"]!.ToJsonString());
                    string configJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslJsonEl);
                    BBT_DslSpec dslSpec = BBT_DslSpec.ParseFromConfigJson(configJson);
                    if (dslSpec.Expression is not BBT_DslIntradayBucketStatExpression ib)
                    {
                        continue;
                    }
                    if (!TryGetSingleWeekdayBit(ib.WeekdayBitmask))
                    {
                        continue;
                    }
                    // Do not eliminate the main weekday unless the debug outputs already cover Mon..Fri.
                    if (dslSpec.DebugOutputs == null || dslSpec.DebugOutputs.Count < 5)
                    {
                        continue;
                    }
                    var dbgNames = new HashSet<string>(dslSpec.DebugOutputs.Select(d => (d.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
                    bool hasMon = dbgNames.Contains("Mon");
                    bool hasTue = dbgNames.Contains("Tue");
                    bool hasWed = dbgNames.Contains("Wed");
                    bool hasThu = dbgNames.Contains("Thu");
                    bool hasFri = dbgNames.Contains("Fri");
                    if (!(hasMon && hasTue && hasWed && hasThu && hasFri))
                    {
                        continue;
                    }

                    JsonNode? dslNode = JsonNode.Parse(configJson);
                    JsonObject? dslObj = dslNode as JsonObject;
                    if (dslObj == null)
                    {
                        continue;
                    }
                    JsonObject? dslSpecNode = dslObj["dslSpec"] as JsonObject ?? dslObj;
                    JsonObject? exprObj = dslSpecNode["expression"] as JsonObject;
                    if (exprObj == null)
                    {
                        continue;
                    }
                    // The raw expression kind is re-checked because the removal below operates on
                    // the JSON object, not on the parsed expression.
                    string exprKind = (exprObj["kind"]?.GetValue<string>() ?? "").Trim();
                    if (!string.Equals(exprKind, "intraday_bucket_stat", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // All three spellings of the weekday field are removed, since the JSON may
                    // carry any of them. If none is present, the indicator is not counted as
                    // rewritten.
                    bool removedAny = false;
                    if (exprObj.Remove("weekday")) removedAny = true;
                    if (exprObj.Remove("weekday_bitmask")) removedAny = true;
                    if (exprObj.Remove("weekdayBitmask")) removedAny = true;
                    if (!removedAny)
                    {
                        continue;
                    }
                    // Like the consolidation rewrite, this stores the normalized config rather
                    // than the original dsl_json.
                    iObj["dsl_json"] = dslNode;
                    canonicalizationWarnings.Add(
                        $"Canonicalization: Removed main intraday_bucket_stat weekday filter from DSL indicator '{key}' because debugOutputs already contain Mon..Fri.");
                    rewrittenCount++;
                }
                catch
                {
                }
            }
            if (rewrittenCount == 0)
            {
                return false;
            }

            // A per-indicator warning has already been added for each rewrite. This summary is
            // appended last, so the list order is per-indicator entries first and then the
            // summary.
            canonicalizationWarnings.Add(
                $"Canonicalization: Rewrote main intraday_bucket_stat expression for {rewrittenCount} indicator(s) to remove redundant weekday filter (debugOutputs Mon..Fri present).");

            canonicalSpecJson = obj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;

            static bool TryGetSingleWeekdayBit(int? bitmask)
            {
                if (bitmask == null)
                {
                    return false;
                }

                int m = bitmask.Value;
                if (m <= 0)
                {
                    return false;
                }

                // Power of two and within known weekday range.
                bool powerOfTwo = (m & (m - 1)) == 0;
                if (!powerOfTwo)
                {
                    return false;
                }

                // Allowed weekday bits: Mon=2, Tue=4, Wed=8, Thu=16, Fri=32
                return m == 2 || m == 4 || m == 8 || m == 16 || m == 32;
            }
        }

    }
}
