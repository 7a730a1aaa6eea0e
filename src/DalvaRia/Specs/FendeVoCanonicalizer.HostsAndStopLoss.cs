/*
 * Rewrites a FendeVo spec JSON string to fix four wiring patterns. It moves schedule triggers from
 * an always-1 DSL clock host onto an IntradayBucketStat DSL indicator, and moves the single time
 * trigger of a DATA time host onto that indicator. It drops a redundant condition trigger and the
 * pulse_01 series on always-1 indicators, and sets StopLoss/TakeProfit factors from the user's
 * message. Each public method parses the text into a JsonNode tree and runs a chain of checks; any
 * failed check returns false and leaves the output equal to the input text. On success it edits
 * the indicators, triggers or leg arrays in place and writes the tree back as compact JSON.
 * Indicators and triggers are linked by case-insensitive matching of trimmed keys against
 * indicator_key and dependent_indicator_key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelviTec;

namespace DalvaRia.Specs
{
    /// <summary>
    /// Best-effort canonicalizer for FendeVo JSON.
    /// Goal: fix deterministic structural mistakes before semantic validation.
    ///
    /// IMPORTANT: This class must never change user intent. It only corrects structural wiring.
    /// </summary>
    public static partial class FendeVoCanonicalizer
    {
        /// <summary>
        /// Canonicalizes IntradayBucketStat debug wiring by:
        /// - removing a duplicate "clock-host" DSL indicator (e.g., 'CurrentOurTime' / 'EntryLimitTimeReached')
        /// - moving schedule triggers to the IntradayBucketStat DSL indicator
        ///
        /// This is a structural normalization only (no intent change).
        /// </summary>
        public static bool TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl(
            string specJson,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            // Seed the out values so every early return hands back the untouched input and an
            // empty warnings list.
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            // Null, empty or whitespace-only input is treated as nothing to canonicalize rather
            // than an error.
            if (string.IsNullOrWhiteSpace(specJson)) return false;

            JsonNode root;
            // Malformed JSON is swallowed and reported as "no change", so callers can run this on
            // any text.
            try { root = JsonNode.Parse(specJson); }
            catch { return false; }

            // Only an object root can carry the indicators and triggers arrays the rest of the
            // method edits.
            if (root is not JsonObject rootObj) return false;

            // Enterprise policy: allow disabling canonicalization by user/admin policy.
            try
            {
                // The policy opt-out is checked before any structural work. Any exception while
                // reading it is swallowed, and the method then carries on as if no policy were
                // set.
                if (rootObj["enterprise_policy"] is JsonObject ep)
                {
                    // A missing or null disable_canonicalizer value counts as false through the
                    // null-conditional and the ?? fallback.
                    bool disabled = ep["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disabled)
                    {
                        // This is the only early exit in the method that also leaves a warning, so
                        // callers can see why nothing changed.
                        canonicalizationWarnings.Add("Canonicalizer: Skipped intraday clock-host removal due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }
                }
            }
            catch { }

            // Both arrays must exist and be non-empty: the method needs an indicator to move
            // triggers onto and triggers to move.
            var indsNode = rootObj["indicators"] as JsonArray;
            if (indsNode == null || indsNode.Count == 0) return false;

            var trigsNode = rootObj["triggers"] as JsonArray;
            if (trigsNode == null || trigsNode.Count == 0) return false;

            // Find IntradayBucketStat DSL indicator.
            string intradayKey = null;
            bool intradayHasDebugOutputs = false;

            // First pass: pick the IntradayBucketStat target by fully parsing each DSL indicator's
            // dsl_json through the shared normalizer and spec parser.
            foreach (var node in indsNode)
            {
                if (node is not JsonObject io) continue;
                string kind = (io["kind"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase)) continue;

                string key = (io["key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (io["dsl_json"] == null) continue;

                try
                {
                    // dsl_json is round-tripped to text and back into a JsonElement so the
                    // normalizer receives an element it can read independently of the mutable
                    // tree.
                    var cfg = JsonSerializer.Deserialize<JsonElement>(io["dsl_json"].ToJsonString());
                    string cfgNorm = BBT_DslConfigNormalizer.NormalizeDslConfigJson(cfg);
                    var spec = BBT_DslSpec.ParseFromConfigJson(cfgNorm);

                    // Only an expression of the IntradayBucketStat type can be the target. Other
                    // DSL indicators, and any whose config fails to parse, are skipped.
                    if (!(spec.Expression is BBT_DslIntradayBucketStatExpression)) continue;

                    // Selection rule: the first match wins unless a later one has debug outputs
                    // and the current pick has none. Example: A (no debug), B (debug), C (debug)
                    // picks B. C cannot replace B, because the current pick already has debug
                    // outputs.
                    bool hasDbg = spec.DebugOutputs != null && spec.DebugOutputs.Count > 0;

                    // Prefer an IntradayBucketStat that has debug_outputs.
                    if (intradayKey == null || (hasDbg && !intradayHasDebugOutputs))
                    {
                        intradayKey = key;
                        intradayHasDebugOutputs = hasDbg;
                    }
                }
                catch
                {
                    // ignore parse errors
                }
            }

            // Without an IntradayBucketStat indicator there is nowhere to move triggers, so
            // nothing is changed.
            if (string.IsNullOrWhiteSpace(intradayKey)) return false;

            // Find candidate clock-host DSL indicators (always-1 constants).
            var clockCandidates = new List<string>();

            // Second pass: collect clock-host candidates. These are DSL indicators other than the
            // target whose value is constantly 1 and which own at least one schedule trigger.
            foreach (var node in indsNode)
            {
                if (node is not JsonObject io) continue;
                string kind = (io["kind"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase)) continue;

                string key = (io["key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key)) continue;

                // The target itself is excluded, so the same indicator can never be both the host
                // to remove and the destination.
                if (string.Equals(key, intradayKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (io["dsl_json"] == null) continue;

                // An indicator counts as always-1 if the raw config passes the
                // LooksLikeAlways1Constant check, or if the parsed expression is the decimal
                // constant 1 or the boolean constant true. Parse errors leave it false.
                bool always1 = false;

                try
                {
                    var cfg = JsonSerializer.Deserialize<JsonElement>(io["dsl_json"].ToJsonString());
                    if (LooksLikeAlways1Constant(cfg))
                    {
                        always1 = true;
                    }
                    else
                    {
                        string cfgNorm = BBT_DslConfigNormalizer.NormalizeDslConfigJson(cfg);
                        var spec = BBT_DslSpec.ParseFromConfigJson(cfgNorm);

                        // The comparison uses the decimal literal 1m, so a numeric constant such
                        // as 1.0 also matches, while 2 or 0.5 do not.
                        if (spec.Expression is BBT_DslConstantExpression ce && ce.Value == 1m) always1 = true;
                        if (spec.Expression is BBT_DslConstantBoolExpression cb && cb.Value) always1 = true;
                    }
                }
                catch
                {
                    // ignore parse errors
                }

                if (!always1) continue;

                // A constant indicator is only a clock host if some schedule-type trigger names it
                // through indicator_key. Constants without such a trigger are left alone.
                bool hasSchedule = false;
                foreach (var tnode in trigsNode)
                {
                    if (tnode is not JsonObject to) continue;
                    string type = (to["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                    if (!IsScheduleTriggerType(type)) continue;

                    string dep = (to["indicator_key"]?.GetValue<string>() ?? "").Trim();
                    if (string.Equals(dep, key, StringComparison.OrdinalIgnoreCase))
                    {
                        hasSchedule = true;
                        break;
                    }
                }

                if (hasSchedule)
                {
                    clockCandidates.Add(key);
                }
            }

            // Require exactly one clock-host candidate for safety.
            if (clockCandidates.Count != 1) return false;

            // With exactly one candidate there is no choice to make. Zero or several candidates
            // abort above, so the spec stays as given.
            string clockKey = clockCandidates[0];

            // Safety: never remove an indicator referenced as dependent_indicator_key.
            foreach (var tnode in trigsNode)
            {
                // An indicator another trigger depends on through dependent_indicator_key must
                // keep its identity, so the whole rewrite is abandoned rather than partly applied.
                if (tnode is not JsonObject to) continue;
                string dep = (to["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (string.Equals(dep, clockKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Move schedule triggers from clockKey to intradayKey.
            int moved = 0;
            // Retarget every schedule-type trigger on the clock host to the IntradayBucketStat
            // key. The trigger objects keep their positions and other fields; only indicator_key
            // changes.
            for (int ti = 0; ti < trigsNode.Count; ti++)
            {
                if (trigsNode[ti] is not JsonObject to) continue;

                string type = (to["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                if (!IsScheduleTriggerType(type)) continue;

                string dep = (to["indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(dep, clockKey, StringComparison.OrdinalIgnoreCase)) continue;

                to["indicator_key"] = intradayKey;
                moved++;
            }

            // Defensive exit: nothing was moved, so nothing is serialized.
            if (moved == 0) return false;

            // Keep exactly one schedule trigger on the intraday indicator,
            // preferring 'every_minute_in_backtest_range' if present.
            {
                // After the move the target may own several schedule-type triggers, its original
                // ones plus the moved ones. Collect their indexes to reduce them to one.
                var idxs = new List<int>();

                for (int i = 0; i < trigsNode.Count; i++)
                {
                    if (trigsNode[i] is not JsonObject tt) continue;

                    string type = (tt["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                    if (!IsScheduleTriggerType(type)) continue;

                    // Only consider schedule triggers on the target indicator.
                    string dep = (tt["indicator_key"]?.GetValue<string>() ?? "").Trim();
                    if (string.Equals(dep, intradayKey, StringComparison.OrdinalIgnoreCase))
                    {
                        idxs.Add(i);
                    }
                }

                // With one or zero such triggers there is nothing to deduplicate, and no warning
                // is added for this step.
                if (idxs.Count > 1)
                {
                    // Preference: the first trigger whose type is exactly "schedule" and whose
                    // schedule is every_minute_in_backtest_range. Otherwise the lowest index is
                    // kept.
                    int? keep = null;
                    foreach (int idx in idxs)
                    {
                        if (trigsNode[idx] is not JsonObject tt) continue;

                        string type = (tt["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                        if (type != "schedule") continue;

                        string sched = (tt["schedule"]?.GetValue<string>() ?? "").Trim();
                        if (string.Equals(sched, "every_minute_in_backtest_range", StringComparison.OrdinalIgnoreCase))
                        {
                            keep = idx;
                            break;
                        }
                    }

                    if (!keep.HasValue) keep = idxs[0];

                    // Removing in descending index order keeps the remaining indexes valid.
                    // Example: idxs [2, 5, 7] keeping 5 removes 7, then 2, and the trigger at
                    // index 5 is never shifted before its turn.
                    foreach (int ii in idxs.OrderByDescending(x => x))
                    {
                        if (ii == keep.Value) continue;
                        trigsNode.RemoveAt(ii);
                    }

                    canonicalizationWarnings.Add($"Canonicalization: Kept exactly one schedule trigger on '{intradayKey}' (prefer every_minute_in_backtest_range) after removing clock-host '{clockKey}'.");
                }
            }


            // Optional: remove the clock-host indicator if it is now unreferenced.
            bool refByTriggers = false;
            // The clock host may still be referenced by non-schedule triggers, such as a condition
            // on indicator_key, or as a dependent target. In that case its indicator entry is
            // kept.
            foreach (var tnode in trigsNode)
            {
                if (tnode is not JsonObject to) continue;
                string dep = (to["indicator_key"]?.GetValue<string>() ?? "").Trim();
                string tgt = (to["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (string.Equals(dep, clockKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tgt, clockKey, StringComparison.OrdinalIgnoreCase))
                {
                    refByTriggers = true;
                    break;
                }
            }

            // Reports how many indicator entries were actually removed. It stays 0 when references
            // remain, and the final warning shows that count.
            int removedClockInd = 0;
            if (!refByTriggers)
            {
                // The scan runs from the end and stops after the first match, so at most one entry
                // is removed: the last one whose key matches.
                for (int ii = indsNode.Count - 1; ii >= 0; ii--)
                {
                    if (indsNode[ii] is not JsonObject io) continue;
                    string key = (io["key"]?.GetValue<string>() ?? "").Trim();
                    if (string.Equals(key, clockKey, StringComparison.OrdinalIgnoreCase))
                    {
                        indsNode.RemoveAt(ii);
                        removedClockInd++;
                        break;
                    }
                }
            }

            canonicalizationWarnings.Add($"Canonicalization: Removed redundant clock-host DSL indicator '{clockKey}' and moved {moved} schedule trigger(s) to '{intradayKey}'. Removed indicators: {removedClockInd}.");
            // Output is compact JSON of the edited tree. The returned true means at least one
            // trigger was retargeted.
            canonicalSpecJson = rootObj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }

        /// <summary>
        /// Canonicalizes a specific anti-pattern that happens when a user asks to use
        /// <c>IntradayBucketStat(CurrentOurTime, ...)</c> for intraday-range filtering.
        ///
        /// The intended wiring is:
        /// - compute <c>IntradayBucketStat(...)</c> on the SAME indicator that has the entry schedule.
        /// - remove the separate DATA "time-host" indicator once its schedule trigger has been moved.
        ///
        /// This is a structural normalization only (no intent change beyond removing redundant wiring).
        ///
        /// Notes:
        /// - Uses the first IntradayBucketStat DSL indicator and the first DATA indicator.
        /// - Only applies when the DATA indicator has exactly one schedule trigger.
        /// </summary>
        public static bool TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost(
            string specJson,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            // Seed the out values so each early return yields the input unchanged and an empty
            // warnings list.
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson)) return false;

            JsonNode root;
            try { root = JsonNode.Parse(specJson); }
            catch { return false; }

            if (root is not JsonObject rootObj) return false;

            // This method does not consult enterprise_policy; only the presence of both arrays
            // gates it.
            var indsNode = rootObj["indicators"] as JsonArray;
            if (indsNode == null || indsNode.Count == 0) return false;

            var trigsNode = rootObj["triggers"] as JsonArray;
            if (trigsNode == null || trigsNode.Count == 0) return false;

            // 1) Identify the IntradayBucketStat DSL indicator and the DATA time-host indicator.
            string intradayKey = null;
            string nowKey = null;

            // Single pass: the first DSL indicator parsing to IntradayBucketStat becomes the
            // target, and the first indicator of kind "data" becomes the host to remove. Later
            // matches of either kind are ignored.
            foreach (var node in indsNode)
            {
                if (node is not JsonObject o) continue;

                string key = (o["key"]?.GetValue<string>() ?? "").Trim();
                string kind = (o["kind"]?.GetValue<string>() ?? "").Trim();

                if (string.IsNullOrWhiteSpace(key)) continue;

                if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        if (o["dsl_json"] == null) continue;
                        var cfg = JsonSerializer.Deserialize<JsonElement>(o["dsl_json"].ToJsonString());
                        string cfgNorm = BBT_DslConfigNormalizer.NormalizeDslConfigJson(cfg);
                        var spec = BBT_DslSpec.ParseFromConfigJson(cfgNorm);

                        if (spec.Expression is BBT_DslIntradayBucketStatExpression)
                        {
                            // Once set, the target is never replaced. Unlike the clock-host
                            // method, debug outputs play no part here.
                            if (intradayKey == null) intradayKey = key;
                        }
                    }
                    catch
                    {
                        // ignore parse errors
                    }
                }
                else if (string.Equals(kind, "data", StringComparison.OrdinalIgnoreCase))
                {
                    // Capture the first DATA indicator as the time host to remove.
                    if (nowKey == null) nowKey = key;
                }
            }

            // Both roles must be filled; otherwise the pattern is absent and nothing changes.
            if (string.IsNullOrWhiteSpace(intradayKey) || string.IsNullOrWhiteSpace(nowKey))
            {
                return false;
            }

            // Safety: do not remove an indicator that is currently referenced as a dependent target.
            foreach (var tnode in trigsNode)
            {
                // A host used as a dependent_indicator_key target cannot be removed safely, so the
                // rewrite aborts before any edits.
                if (tnode is not JsonObject t) continue;

                string depKey = (t["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (string.Equals(depKey, nowKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // 2) Partition triggers by indicator key.
            var scheduleIdxs = new List<int>();
            // scheduleIdxs collects time-type triggers on the DATA host. intradaySchedIdxs
            // collects time-type triggers already on the target. nonScheduleIdxs is the subset of
            // the target's triggers that would make the move ambiguous.
            var intradaySchedIdxs = new List<int>();
            var nonScheduleIdxs = new List<int>();

            for (int i = 0; i < trigsNode.Count; i++)
            {
                if (trigsNode[i] is not JsonObject t) continue;

                string type = (t["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                // Only trigger types that IsTimeTriggerType accepts take part. Condition and other
                // triggers are ignored by the partition.
                if (!IsTimeTriggerType(type)) continue;

                string dep = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();

                // Both key checks run independently, so a trigger is tested against the host and
                // the target in the same iteration.
                if (string.Equals(dep, nowKey, StringComparison.OrdinalIgnoreCase))
                {
                    scheduleIdxs.Add(i);
                }

                if (string.Equals(dep, intradayKey, StringComparison.OrdinalIgnoreCase))
                {
                    intradaySchedIdxs.Add(i);

                    // On the target, weekday, date_range and simple triggers block the move, and
                    // so does any "schedule" other than every_minute_in_backtest_range. Accepted
                    // time types outside these names do not block.
                    if (type == "weekday" || type == "date_range" || type == "simple")
                    {
                        nonScheduleIdxs.Add(i);
                    }
                    else if (type == "schedule")
                    {
                        string sched = (t["schedule"]?.GetValue<string>() ?? "").Trim();
                        if (!string.Equals(sched, "every_minute_in_backtest_range", StringComparison.OrdinalIgnoreCase))
                        {
                            nonScheduleIdxs.Add(i);
                        }
                    }
                }
            }

            // The host must own exactly one time trigger. With none there is nothing to move, and
            // with several the correct one is unclear.
            if (scheduleIdxs.Count != 1) return false;

            // Avoid ambiguous wiring when the intraday host already has other non-compute triggers.
            if (nonScheduleIdxs.Count > 0) return false;

            // 3) Look for an existing compute-forcing schedule on the intraday indicator.
            int? everyMinuteIdx = null;
            // Find the target's every-minute compute schedule, if any; it becomes redundant once
            // the entry schedule lives on the target.
            foreach (int idx in intradaySchedIdxs)
            {
                if (trigsNode[idx] is not JsonObject t) continue;
                string type = (t["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                if (type != "schedule") continue;

                string sched = (t["schedule"]?.GetValue<string>() ?? "").Trim();
                if (string.Equals(sched, "every_minute_in_backtest_range", StringComparison.OrdinalIgnoreCase))
                {
                    everyMinuteIdx = idx;
                    break;
                }
            }

            // Capture the trigger object before any removal. Removing another index later does not
            // affect this reference.
            int entryIdx = scheduleIdxs[0];

            // Apply move.
            if (trigsNode[entryIdx] is not JsonObject entryObj) return false;

            // Retargeting in place keeps the entry trigger at its position with all its other
            // fields intact.
            entryObj["indicator_key"] = intradayKey;

            // If the intraday indicator already had an every-minute compute schedule,
            // remove it; the moved entry schedule now drives computation.
            if (everyMinuteIdx.HasValue)
            {
                // The every-minute index was taken from the target's triggers and the entry index
                // from the host's, so this guard only prevents removing the trigger that was just
                // moved.
                int ei = everyMinuteIdx.Value;
                if (ei != entryIdx)
                {
                    trigsNode.RemoveAt(ei);
                    canonicalizationWarnings.Add($"Canonicalization: Removed redundant compute schedule trigger (every_minute_in_backtest_range) from '{intradayKey}' after moving entry schedule.");
                }
            }


            // 4) Remove the time-host indicator if it is now unreferenced.
            bool refByTriggers = false;
            // Non-time triggers on the host, or a host referenced as a dependent target, keep the
            // indicator in place.
            foreach (var tnode in trigsNode)
            {
                if (tnode is not JsonObject t) continue;

                string depKeyT = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();
                string tgtKeyT = (t["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();

                if (string.Equals(depKeyT, nowKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tgtKeyT, nowKey, StringComparison.OrdinalIgnoreCase))
                {
                    refByTriggers = true;
                    break;
                }
            }

            if (!refByTriggers)
            {
                // Remove matching indicator entry.
                for (int ii = indsNode.Count - 1; ii >= 0; ii--)
                {
                    // Scanning from the end removes only the last indicator entry whose key
                    // matches the host, then stops.
                    if (indsNode[ii] is not JsonObject o) continue;
                    string key = (o["key"]?.GetValue<string>() ?? "").Trim();
                    if (!string.Equals(key, nowKey, StringComparison.OrdinalIgnoreCase)) continue;
                    indsNode.RemoveAt(ii);
                    canonicalizationWarnings.Add($"Canonicalization: Removed redundant time-host indicator '{nowKey}' (entry schedule moved to '{intradayKey}').");
                    break;
                }
            }

            // True is returned even when no indicator or compute trigger was removed.
            canonicalSpecJson = rootObj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            // The entry schedule was moved, so the spec changed even when nothing was removed.
            return true;
        }
        /// <summary>
        /// Removes redundant condition triggers for always-1 indicators whose expect.series is 'pulse_01',
        /// and clears expect.series='pulse_01' on those indicators.
        /// Returns true if anything was changed.
        ///
        /// Safety: only applies when:
        /// - The indicator is recognized as always 1.0.
        /// - Exactly one condition trigger references that indicator.
        /// - That condition trigger is recognized as redundant.
        /// </summary>
        public static bool TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition(
            string specJson,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            // Seed the out values so every early exit returns the input text and an empty warnings
            // list.
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson)) return false;

            JsonNode root;
            try { root = JsonNode.Parse(specJson); }
            catch { return false; }

            JsonObject rootObj = root as JsonObject;
            if (rootObj == null) return false;

            var indsNode = rootObj["indicators"] as JsonArray;
            if (indsNode == null || indsNode.Count == 0) return false;

            var trigsNode = rootObj["triggers"] as JsonArray;
            if (trigsNode == null || trigsNode.Count == 0) return false;

            // 1) Collect indicator keys declared as pulse_01 series.
            var always1Keys = new List<string>();
            // Step 1 selects indicators by their declared expect.series, trimmed and
            // case-insensitive. Whether each really is constantly 1 is checked later per key.
            foreach (var node in indsNode)
            {
                if (node is not JsonObject io) continue;
                // Unlike the other methods, keys here are not trimmed, so later comparisons use
                // the raw key text.
                string key = io["key"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(key)) continue;

                var exp = io["expect"] as JsonObject;
                if (exp == null) continue;

                string series = exp["series"]?.GetValue<string>();
                // A series value that is not a JSON string makes GetValue throw; this read sits
                // outside any try block.
                if (string.Equals(series?.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                {
                    always1Keys.Add(key);
                }
            }

            if (always1Keys.Count == 0) return false;

            bool removedAny = false;
            int removedCount = 0;

            // Track whether we also cleared expect.series on always-1 indicators.
            int clearedSeriesCount = 0;

            // Each key is handled on its own, and a skipped key does not stop the others.
            // Duplicate keys resolve to the first matching indicator; by their second turn its
            // condition trigger is already gone, so the count check skips them.
            foreach (string key in always1Keys)
            {
                // Find the indicator object.
                JsonObject ind = null;
                // Lookup is case-insensitive and takes the first indicator whose key matches.
                foreach (var node in indsNode)
                {
                    if (node is not JsonObject io) continue;
                    string k = io["key"]?.GetValue<string>();
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    {
                        ind = io;
                        break;
                    }
                }
                // The pulse_01 declaration alone is not enough; the indicator must also pass
                // IsAlways1Indicator before any trigger is touched.
                if (ind == null) continue;

                // Only consider indicators that are always 1.0.
                if (!IsAlways1Indicator(ind)) continue;

                // Find all condition triggers referencing this indicator.
                var conditionIdxs = new List<int>();
                // Collect all "condition" triggers aimed at this indicator. The type is trimmed
                // for comparison, but indicator_key is compared untrimmed.
                for (int i = 0; i < trigsNode.Count; i++)
                {
                    if (trigsNode[i] is not JsonObject to) continue;
                    string type = to["type"]?.GetValue<string>();
                    if (!string.Equals(type?.Trim(), "condition", StringComparison.OrdinalIgnoreCase)) continue;
                    string condKey = to["indicator_key"]?.GetValue<string>();
                    if (!string.Equals(condKey, key, StringComparison.OrdinalIgnoreCase)) continue;
                    conditionIdxs.Add(i);
                }
                // Exactly one condition trigger is required. With two or more it is unclear which
                // is redundant; with none there is nothing to remove.
                if (conditionIdxs.Count != 1) continue;

                int condIdx = conditionIdxs[0];
                var condObj = trigsNode[condIdx] as JsonObject;
                if (condObj == null) continue;

                // Only remove when the condition trigger is redundant.
                if (!IsRedundantConditionTrigger(condObj, key)) continue;

                // Remove the trigger.
                trigsNode.RemoveAt(condIdx);
                // The trigger is removed before the series is cleared, so a series is cleared only
                // for an indicator that lost its trigger.
                removedCount++;
                removedAny = true;

                // Clear expect.series='pulse_01' (and an emptied expect object) on the indicator.
                var expect = ind["expect"] as JsonObject;
                if (expect != null)
                {
                    bool clearedSeries = false;
                    try
                    {
                        // Only a string value equal to pulse_01 (trimmed, case-insensitive) is
                        // removed. A non-string series fails TryGetValue and is left in place.
                        var sv = expect["series"] as JsonValue;
                        string raw;
                        if (sv != null && sv.TryGetValue<string>(out raw) &&
                            string.Equals((raw ?? "").Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                        {
                            expect.Remove("series");
                            clearedSeries = true;
                        }
                    }
                    catch
                    {
                        // ignore invalid/unsupported series JSON types
                    }

                    if (clearedSeries)
                    {
                        // An expect object left empty by the removal is dropped too, so no bare
                        // "expect": {} remains on the indicator.
                        try { if (expect.Count == 0) ind.Remove("expect"); } catch { }
                        clearedSeriesCount++;
                        removedAny = true;
                    }
                }
            }

            // Nothing was removed or cleared, so the input text is returned as it was.
            if (!removedAny) return false;

            // The tree is serialized before warnings are added, and the series warning only
            // appears when at least one series was cleared.
            canonicalSpecJson = rootObj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            canonicalizationWarnings.Add($"Canonicalization: Removed {removedCount} redundant pulse_01 condition trigger(s) (schedule-only always-1).");
            if (clearedSeriesCount > 0)
            {
                canonicalizationWarnings.Add($"Canonicalization: Cleared expect.series='pulse_01' for {clearedSeriesCount} always-1 indicator(s) to avoid unnecessary entry wiring.");
            }
            return true;
        }

        /// <summary>
        /// Canonicalizes Option-side StopLoss/TakeProfit direction from explicit user wording.
        ///
        /// This canonicalizer is intentionally conservative:
        /// - It only changes factors inside <c>leg_groups</c>/<c>legs</c> where stop_condition.type is StopLoss|TakeProfit.
        /// - It only applies when the user message mentions stop loss (SL/STOPLOSS) or take profit (TP/TAKEPROFIT).
        ///
        /// Returns true if any factors were changed.
        /// </summary>
        public static bool TryCanonicalizeStopLossTakeProfitFromUserMessage(
            string specJson,
            string userMessage,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            // Seed the out values so each early exit returns the input unchanged with an empty
            // warnings list.
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();
            // A local copy is needed because the local function below cannot use an out parameter;
            // it adds to the same list object instead.
            var warnings = canonicalizationWarnings;

            // Without a message there is no wording to read factors from, so nothing changes.
            if (string.IsNullOrWhiteSpace(specJson) || string.IsNullOrWhiteSpace(userMessage))
            {
                return false;
            }

            // Each search scans the message for its markers and, when found, yields the factor to
            // apply and the matched phrase; the phrase is only used in warning text.
            bool hasSl = TryFindFactorFromUser(
                userMessage,
                markers: new string[] { "stop loss", "stoploss", "sl" },
                out int slFactor,
                matchedPhrase: out string slMatch);
            bool hasTp = TryFindFactorFromUser(
                userMessage,
                markers: new string[] { "take profit", "takeprofit", "tp" },
                out int tpFactor,
                matchedPhrase: out string tpMatch);

            // The JSON is only parsed once the message mentions at least one of the two markers.
            if (!hasSl && !hasTp)
            {
                return false;
            }

            JsonNode root;
            try { root = JsonNode.Parse(specJson); }
            catch { return false; }

            JsonObject rootObj = root as JsonObject;
            if (rootObj == null) return false;

            bool changed = false;
            int changedCount = 0;

            // The local function shares rootObj, the message, both factor results and the change
            // counters with the enclosing method. Each array it processes adds to the same totals.
            void TryFixArray(string arrayName)
            {
                // A missing array, or one that is not a JSON array, is skipped quietly, so specs
                // with only legs or only leg_groups still work.
                var arr = rootObj[arrayName] as JsonArray;
                if (arr == null) return;

                foreach (var node in arr)
                {
                    if (node is not JsonObject o) continue;

                    // Only entries with a stop_condition object whose normalized type is stoploss
                    // or takeprofit qualify; other stop types are left untouched.
                    JsonObject sc = o["stop_condition"] as JsonObject;
                    if (sc == null) continue;

                    string type = sc["type"]?.GetValue<string>();
                    string typeNorm = NormalizeUserWording(type);

                    if (typeNorm != "stoploss" && typeNorm != "takeprofit")
                    {
                        continue;
                    }

                    // Use the best key token present in the message (longest wins).
                    if (!TryResolveCanonicalKeyFromMessage(
                            userMessage,
                            allowSlTpKeys: true,
                            out string matchedKeyToken))
                    {
                        continue;
                    }

                    // Also ensure the entity key appears in the message (sanity).
                    string keyNode = o["key"]?.GetValue<string>();
                    // Only the entity whose normalized key equals the token from the message is
                    // changed, so a message naming one leg never alters another.
                    if (!string.Equals(NormalizeUserWording(keyNode), NormalizeUserWording(matchedKeyToken), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A StopLoss entry is changed only if the message had a stop-loss marker, and
                    // a TakeProfit entry only if it had a take-profit marker.
                    if (typeNorm == "stoploss")
                    {
                        if (!hasSl) continue;

                        // The factor is written only when it differs from the current value, so a
                        // spec that already matches counts as unchanged and returns false.
                        int cur = PeekFactor(sc);
                        if (cur != slFactor)
                        {
                            SetFactor(sc, slFactor);
                            changed = true;
                            changedCount++;
                            warnings.Add($"Canonicalization: Set stop_condition.factor={slFactor} for {arrayName} key '{keyNode}' (from user_message: {matchedKeyToken}; direction hint: {slMatch}).");
                        }
                    }
                    else if (typeNorm == "takeprofit")
                    {
                        if (!hasTp) continue;

                        int cur = PeekFactor(sc);
                        if (cur != tpFactor)
                        {
                            SetFactor(sc, tpFactor);
                            changed = true;
                            changedCount++;
                            warnings.Add($"Canonicalization: Set stop_condition.factor={tpFactor} for {arrayName} key '{keyNode}' (from user_message: {matchedKeyToken}; direction hint: {tpMatch}).");
                        }
                    }
                }
            }

            // leg_groups is processed before legs, so when both match, the warnings list group
            // entries first.
            TryFixArray("leg_groups");
            TryFixArray("legs");

            // No differing factor was found, so the original text and an empty warnings list are
            // returned.
            if (!changed)
            {
                return false;
            }

            warnings.Add($"Canonicalization: Normalized StopLoss/TakeProfit factors for {changedCount} entity(s) from user_message.");

            // Compact JSON of the edited tree is returned only after at least one factor was
            // changed.
            canonicalSpecJson = rootObj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }
    }
}
