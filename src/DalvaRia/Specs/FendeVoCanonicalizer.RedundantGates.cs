using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelviTec;

namespace DalvaRia.Specs
{
    /// <summary>
    /// Canonicalizes redundant gating patterns in a BBT strategy spec to remove an unnecessary minute gate indicator
    /// whenever a trigger already restricts execution to an aligned event/pulse.
    ///
    /// Pure JSON transform; does not touch backtester engine.
    /// </summary>
    public static partial class FendeVoCanonicalizer
    {
        /// <summary>
        /// Attempts to remove an unnecessary "gate" indicator whose DSL expression only restates a pulse:
        /// - EQ(INDICATOR:pulseKey, 1) / EQ(1, INDICATOR:pulseKey) (bool gate)
        /// - IF(EQ(INDICATOR:pulseKey, 1), 1, 0) (int gate)
        ///
        /// Mutation:
        /// - Remove the gate indicator from indicators[]
        /// - Remove condition triggers on the gate whose pulse is already gated
        /// - Rewire any trigger keys that referenced the gate indicator (indicator_key / dependent_indicator_key) to reference the pulse directly
        /// </summary>
        public static bool TryCanonicalizeRedundantGateIndicators(
            string specJson,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            // On every false return the output is the unmodified input. The warnings may still
            // hold a skip notice.
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson))
                return false;

            JsonNode root;
            try
            {
                // A literal "null" document parses to null. The type check below then rejects it.
                root = JsonNode.Parse(specJson)!;
            }
            catch
            {
                return false;
            }

            if (root is not JsonObject obj)
                return false;

            // Respect enterprise policy (do not override explicit strategy policy settings).
            try
            {
                // A malformed policy value, for example a non-bool disable_canonicalizer, throws
                // inside this block. The empty catch then swallows it and canonicalization
                // proceeds as if no policy were set.
                if (obj["enterprise_policy"] is JsonObject pol)
                {
                    bool disable = pol["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disable)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }

                    if (pol["allow_gate_canonicalization"] is JsonValue gj)
                    {
                        bool allow = true;
                        // A non-bool allow_gate_canonicalization falls back to allowing
                        // canonicalization. Only an explicit false blocks it.
                        try { allow = gj.GetValue<bool>(); } catch { allow = true; }
                        if (!allow)
                        {
                            canonicalizationWarnings.Add("Canonicalizer: Skipped due to enterprise_policy.allow_gate_canonicalization=false.");
                            return false;
                        }
                    }
                }
            }
            catch { }

            // Both arrays must exist. Triggers may be empty here, but indicators may not.
            if (obj["indicators"] is not JsonArray ind || ind.Count == 0)
                return false;

            if (obj["triggers"] is not JsonArray trs)
                return false;

            // 1) Identify gate indicator keys via BOTH shapes:
            // (a) expect pattern: expect.series == "pulse_01"
            // (b) DSL output pattern: EQ(INDICATOR:pulseKey, 1) / EQ(1, INDICATOR:pulseKey) => bool gate,
            //     and IF(EQ(INDICATOR:pulseKey,1), 1, 0) => int gate.
            var gateKeysFromExpect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gateKeysFromDsl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gatePulseByGateKeyFromDsl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in ind)
            {
                if (n is not JsonObject o) continue;

                // GetValue<string> throws on a non-string key. That throw escapes the method,
                // because only the DSL loop catches.
                string key = o["key"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(key)) continue;

                if (o["expect"] is JsonObject expect)
                {
                    string series = expect["series"]?.GetValue<string>();

                    // Keep this pattern narrow (only series=pulse_01) to avoid false positives.
                    if (string.Equals(series?.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                    {
                        gateKeysFromExpect.Add(key);
                    }
                }
            }

            // Indicator DSL gate detection: kind=dsl
            foreach (var n in ind)
            {
                if (n is not JsonObject o) continue;

                string kind = o["kind"]?.GetValue<string>();
                if (!string.Equals(kind?.Trim(), "dsl", StringComparison.OrdinalIgnoreCase))
                    continue;

                string key = o["key"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                var dslJson = o["dsl_json"];
                if (dslJson == null)
                    continue;

                try
                {
                    // The node is round-tripped to a JsonElement because the normalizer takes
                    // JsonElement, not JsonNode.
                    var dslElem = JsonSerializer.Deserialize<JsonElement>(dslJson.ToJsonString());
                    string normalized = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslElem);

                    // Parse into validated DSL spec to avoid brittle string-token parsing.
                    var dslSpec = BBT_DslSpec.ParseFromConfigJson(normalized);

                    // Int gate pattern: IF(..., 1, 0)
                    if (dslSpec.OutputType == BBT_DslOutputType.Int && TryGetIfThenConst1ElseConst0(dslSpec.Expression))
                    {
                        // An int gate is recorded even when its condition is not a pulse equality.
                        // It only serves as a possible pulse target below, not as something to
                        // remove.
                        gateKeysFromDsl.Add(key);
                    }

                    // Bool gate pattern: EQ(INDICATOR:pulse,1) OR EQ(1,INDICATOR:pulse)
                    if (dslSpec.OutputType == BBT_DslOutputType.Bool &&
                        TryGetEqIndicatorSourceToConstOne(dslSpec.Expression, out string refPulseKeyBool))
                    {
                        if (!string.IsNullOrWhiteSpace(refPulseKeyBool))
                            gatePulseByGateKeyFromDsl[key] = refPulseKeyBool;
                    }
                    else if (dslSpec.OutputType == BBT_DslOutputType.Int &&
                        TryGetIfEqIndicatorSourceToConstOneThen1Else0(dslSpec.Expression, out string refPulseKeyInt))
                    {
                        if (!string.IsNullOrWhiteSpace(refPulseKeyInt))
                            gatePulseByGateKeyFromDsl[key] = refPulseKeyInt;
                    }
                }
                catch
                {
                    // If parsing fails, skip DSL gate detection for this indicator, but continue with others.
                }
            }

            // Also treat any DSL int gate as a gate key even if we can't identify the pulse.
            foreach (var k in gateKeysFromDsl)
                gateKeysFromExpect.Add(k);

            // Keep only gates whose referenced pulse is itself a known gate key.
            var finalGatePulses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in gatePulseByGateKeyFromDsl)
            {
                // A DSL gate survives only if the pulse it reads is itself a gate key (expect
                // series pulse_01 or an int IF(...,1,0) indicator). So a gate over an arbitrary
                // indicator is never removed, and an int gate without an identifiable pulse is
                // never rewired.
                if (gateKeysFromExpect.Contains(kvp.Value))
                {
                   finalGatePulses[kvp.Key] = kvp.Value;
                }
            }

            if (finalGatePulses.Count == 0)
                return false;

            // 2) Rewire triggers and collect redundant gating triggers.
            var triggers = trs;
            var gateTriggerKeysToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var n in trs)
            {
                if (n is not JsonObject o) continue;

                string tKey = o["key"]?.GetValue<string>();
                string iKey = o["indicator_key"]?.GetValue<string>();
                string dKey = o["dependent_indicator_key"]?.GetValue<string>();

                // Rewire usage of gate identity with exact pulse key.
                if (!string.IsNullOrWhiteSpace(iKey) && finalGatePulses.TryGetValue(iKey, out string pulseForIKey))
                {
                    string t = o["type"]?.GetValue<string>();
                    if (string.Equals(t?.Trim(), "condition", StringComparison.OrdinalIgnoreCase))
                    {
                        // When the pulse already has its own condition gate (per
                        // PulseHasGateTrigger), this condition is redundant and is queued for
                        // removal rather than rewired. Triggers without a key cannot be removed
                        // this way and are rewired like the others.
                        if (!string.IsNullOrWhiteSpace(pulseForIKey) && !string.IsNullOrWhiteSpace(tKey) && PulseHasGateTrigger(pulseForIKey, triggers))
                        {
                            gateTriggerKeysToRemove.Add(tKey);
                        }
                        else
                        {
                            // Turn the condition into a pulse == true gate on the pulse itself.
                            o["indicator_key"] = pulseForIKey;
                            // A dependent key that differs from the gate key is kept as is; one
                            // that was the gate itself becomes the pulse. This avoids a
                            // self-reference to an indicator that is about to be deleted.
                            if (!string.IsNullOrWhiteSpace(dKey) && !string.Equals(dKey, iKey, StringComparison.OrdinalIgnoreCase))
                                o["dependent_indicator_key"] = dKey;
                            else
                                o["dependent_indicator_key"] = pulseForIKey;
                            // These four fields together encode "pulse equals 1, compared as a
                            // value". They overwrite any prior condition settings on this trigger.
                            o["condition"] = "Equals";
                            o["compare_to_value"] = true;
                            o["target_value"] = 1;
                            o["fire_type"] = 1;
                        }
                    }
                    else
                    {
                        o["indicator_key"] = pulseForIKey;
                    }
                }

                // This runs independently of the indicator_key branch. A trigger whose dependent
                // key is a gate is rewired even when its own indicator_key is not a gate, and even
                // when it is also queued for removal.
                if (!string.IsNullOrWhiteSpace(dKey) && finalGatePulses.TryGetValue(dKey, out string pulseForDKey))
                {
                    o["dependent_indicator_key"] = pulseForDKey;
                }
            }

            // Remove the redundant gating triggers by trigger key.
            if (gateTriggerKeysToRemove.Count > 0)
            {
                // Iterating backwards keeps the remaining indices valid after RemoveAt. Every
                // trigger sharing a removed key is dropped, since keys match case-insensitively.
                for (int ti = triggers.Count - 1; ti >= 0; ti--)
                {
                    if (triggers[ti] is not JsonObject o) continue;

                    string tKey = o["key"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(tKey) && gateTriggerKeysToRemove.Contains(tKey))
                    {
                        triggers.RemoveAt(ti);
                    }
                }
            }

            int removedCount = 0;
            // Remove ONLY the specific gate indicators that we found in finalGatePulses
            for (int i = ind.Count - 1; i >= 0; i--)
            {
                if (ind[i] is not JsonObject o) continue;
                string key = o["key"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(key) && finalGatePulses.ContainsKey(key))
                {
                    ind.RemoveAt(i);
                    removedCount++;
                }
            }

            // In practice finalGatePulses is non-empty here, so this only returns false when none
            // of its keys matched an indicator object.
            if (removedCount == 0 && gateTriggerKeysToRemove.Count == 0)
                return false;

            // The output is re-serialized compactly. Original formatting and whitespace of the
            // input are not preserved.
            canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });

            foreach (var kvp in finalGatePulses)
                canonicalizationWarnings.Add($"Canonicalization: Removed redundant gate indicator '{kvp.Key}' and rewired triggers to pulse '{kvp.Value}'.");

            if (gateTriggerKeysToRemove.Count > 0)
                canonicalizationWarnings.Add($"Canonicalization: Removed {gateTriggerKeysToRemove.Count} redundant condition trigger(s) that were attached to gate indicators.");

            return true;
        }

        /// <summary>
        /// Detects a pulse==1 gate expression:
        /// - EQ(INDICATOR:pulse, 1)
        /// - EQ(1, INDICATOR:pulse)
        ///
        /// Returns true if expression is exactly that shape (no extra logic).
        /// referencedIndicatorKey is set only when it is an INDICATOR source.
        /// </summary>
        private static bool TryGetEqIndicatorSourceToConstOne(BBT_DslExpression expression, out string referencedIndicatorKey)
        {
            referencedIndicatorKey = null;
            if (expression is not BBT_DslBinaryExpression b) return false;

            // Both "eq" and "==" are accepted. Any other operator, including "!=", makes this not
            // a gate.
            string op = (b.Operator ?? "").Trim();
            if (!string.Equals(op, "eq", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(op, "==", StringComparison.OrdinalIgnoreCase))
                return false;

            // Left side = indicator, right = const 1
            if (TryGetIndicatorSourceKey(b.Left, out string k) && IsConstOne(b.Right))
            {
                referencedIndicatorKey = k;
                return true;
            }

            // Right side = indicator, left = const 1
            if (TryGetIndicatorSourceKey(b.Right, out string k2) && IsConstOne(b.Left))
            {
                referencedIndicatorKey = k2;
                return true;
            }

            referencedIndicatorKey = null;
            return false;
        }

        /// <summary>
        /// Detects an int gate:
        /// IF(EQ(INDICATOR:pulse,1), 1, 0)
        /// </summary>
        private static bool TryGetIfEqIndicatorSourceToConstOneThen1Else0(BBT_DslExpression expression, out string referencedIndicatorKey)
        {
            referencedIndicatorKey = null;

            if (expression is not BBT_DslIfExpression ifx) return false;

            // Then=1, Else=0
            if (!IsConstOne(ifx.ThenExpression) || !IsConstZero(ifx.ElseExpression)) return false;

            // The IF condition must be exactly the EQ(INDICATOR, 1) shape. Nested logic or another
            // comparison rejects it.
            return TryGetEqIndicatorSourceToConstOne(ifx.Condition, out referencedIndicatorKey);
        }

        private static bool TryGetIfThenConst1ElseConst0(BBT_DslExpression expression)
        {
            if (expression is not BBT_DslIfExpression ifx) return false;
            return IsConstOne(ifx.ThenExpression) && IsConstZero(ifx.ElseExpression);
        }

        private static bool TryGetIndicatorSourceKey(BBT_DslExpression expression, out string key)
        {
            key = null;
            if (expression is not BBT_DslSourceExpression s) return false;

            string ds = (s.DataSource ?? "").Trim();
            if (!string.Equals(ds, "INDICATOR", StringComparison.OrdinalIgnoreCase)) return false;

            string f = s.Field;
            if (string.IsNullOrWhiteSpace(f)) return false;

            // Returns the trimmed field. Later lookups are case-insensitive, so casing differences
            // still match.
            key = f.Trim();
            return true;
        }

        private static bool IsConstOne(BBT_DslExpression expression)
        {
            if (expression is not BBT_DslConstantExpression c) return false;
            // The comparison is exact on decimal, so 1.0m matches but 0.999m does not.
            return c.Value == 1m;
        }

        private static bool IsConstZero(BBT_DslExpression expression)
        {
            if (expression is not BBT_DslConstantExpression c) return false;
            return c.Value == 0m;
        }

        /// <summary>
        /// Removes a redundant every-minute schedule host indicator when exactly one dsl pulse_01
        /// indicator exists. The gate condition is rewired so it depends on the pulse itself.
        /// Unlike the gate pass, enterprise_policy is not consulted here.
        /// </summary>
        public static bool TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost(
            string specJson,
            out string canonicalSpecJson,
            out List<string> canonicalizationWarnings)
        {
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson))
                return false;

            JsonNode root;
            try
            {
                root = JsonNode.Parse(specJson)!;
            }
            catch
            {
                return false;
            }

            if (root is not JsonObject obj)
                return false;

            if (obj["indicators"] is not JsonArray indArr || indArr.Count == 0)
                return false;

            // Unlike the gate pass, empty triggers return false, since a host and a gating
            // condition are both required.
            if (obj["triggers"] is not JsonArray trArr || trArr.Count == 0)
                return false;

            // 1) Identify single-entry gate indicator pulse keys via expect series == pulse_01.
            var pulseKeys = new List<string>();
            foreach (var n in indArr)
            {
                if (n is not JsonObject o) continue;

                string kind = (o["kind"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                    continue;

                string key = (o["key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                if (o["expect"] is JsonObject expect)
                {
                    string series = (expect["series"]?.GetValue<string>() ?? "").Trim();
                    if (string.Equals(series, "pulse_01", StringComparison.OrdinalIgnoreCase))
                    {
                        pulseKeys.Add(key);
                    }
                }
            }

            // This pass is intended for a single entry pulse only.
            if (pulseKeys.Count != 1)
                return false;

            string pulseKey = pulseKeys[0];

            // 2) Find every-minute schedule triggers that compute an indicator key (minute host candidates).
            var minuteHostCandidates = new List<(int Index, JsonObject Trigger, string Key)>();
            for (int ti = 0; ti < trArr.Count; ti++)
            {
                if (trArr[ti] is not JsonObject t) continue;

                string typ = (t["type"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(typ, "schedule", StringComparison.OrdinalIgnoreCase))
                    continue;

                string schedule = (t["schedule"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(schedule, "every_minute_in_backtest_range", StringComparison.OrdinalIgnoreCase))
                    continue;

                string key = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                minuteHostCandidates.Add((ti, t, key));
            }

            if (minuteHostCandidates.Count == 0)
                return false;

            // Pick the first candidate (other than the pulse) that is referenced in the explicit minute gating condition:
            //   condition(indicator_key=pulse, dependent_indicator_key=minute, condition=Equals, compare_to_value=true, target_value=1)
            string removeMinuteKey = null;
            int? removeTriggerIndex = null;

            // Records whether the pulse already has its own every-minute host. That decides below
            // whether the minute host trigger is deleted or repurposed.
            bool pulseIsScheduleHost = minuteHostCandidates.Any(x =>
                string.Equals(x.Key, pulseKey, StringComparison.OrdinalIgnoreCase));

            foreach (var c in minuteHostCandidates)
            {
                // The pulse's own host is never a removal candidate.
                if (string.Equals(c.Key, pulseKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Find a condition trigger that uses this candidate as dependent_indicator_key and pulse as indicator_key.
                bool isGate = false;
                foreach (var node in trArr)
                {
                    if (node is not JsonObject t) continue;

                    string typ = (t["type"]?.GetValue<string>() ?? "").Trim();
                    if (!string.Equals(typ, "condition", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string iKey = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();
                    string dKey = (t["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();

                    if (!string.Equals(iKey, pulseKey, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!string.Equals(dKey, c.Key, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string cond = (t["condition"]?.GetValue<string>() ?? "").Trim();
                    bool ctv = false;
                    // A non-bool compare_to_value counts as false, so the condition is not treated
                    // as a gate.
                    try { ctv = t["compare_to_value"]?.GetValue<bool>() ?? false; } catch { ctv = false; }

                    int? tv = null;
                    try
                    {
                        // TryGetValue<int> fails for values like 1.5 or "1", so only an integer 1
                        // qualifies.
                        if (t["target_value"] is JsonValue jv && jv.TryGetValue<int>(out int ival))
                            tv = ival;
                    }
                    catch { tv = null; }

                    if ((string.Equals(cond, "Equals", StringComparison.OrdinalIgnoreCase)) && ctv && tv == 1)
                    {
                        isGate = true;
                        break;
                    }
                }

                if (isGate)
                {
                    removeMinuteKey = c.Key;
                    removeTriggerIndex = c.Index;
                    // Only the first qualifying candidate, in trigger order, is removed per call.
                    // Additional minute hosts need another call.
                    break;
                }
            }

            // If we couldn't identify a gate, do not remove anything (tightened behavior).
            if (string.IsNullOrWhiteSpace(removeMinuteKey) || removeTriggerIndex == null)
                return false;

            // 3) Ensure the candidate indicator is not referenced elsewhere.
            // Specifically, it must not appear in:
            // - any trigger indicator_key / dependent_indicator_key (except the schedule host trigger and the gating condition)
            foreach (var node in trArr)
            {
                if (node is not JsonObject t) continue;

                string typ = (t["type"]?.GetValue<string>() ?? "").Trim();
                string iKey = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();
                string dKey = (t["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();

                // Ignore self host schedule trigger that computes the minute indicator.
                if (string.Equals(typ, "schedule", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(iKey, removeMinuteKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Ignore the gating condition trigger that references minute as dependent.
                if (string.Equals(typ, "condition", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(dKey, removeMinuteKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Allow the gate only if it also includes indicator_key == pulseKey.
                    // If it includes something else, bail (tight behavior).
                    string otherI = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();
                    // A condition that depends on the minute indicator but reads some other
                    // indicator means the minute value is genuinely used. The whole pass is
                    // aborted with no changes.
                    if (!string.Equals(otherI, pulseKey, StringComparison.OrdinalIgnoreCase))
                        return false;

                    continue;
                }

                // Any other reference, for example a minute key used by an action trigger, aborts
                // without mutating anything.
                if (string.Equals(iKey, removeMinuteKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dKey, removeMinuteKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // 4) Apply deterministic mutations.

            // 4.1) Rewire gating conditions to be self-dependent on the pulse:
            //   condition(indicator_key=pulseKey, dependent_indicator_key=minuteKey) -> dependent_indicator_key=pulseKey
            int rewired = 0;
            // Rewiring runs before the RemoveAt below because that removal shifts trigger indices.
            // removeTriggerIndex was captured against the unmodified array and stays valid because
            // this loop never inserts or removes.
            for (int i = 0; i < trArr.Count; i++)
            {
                if (trArr[i] is not JsonObject t) continue;

                string typ = (t["type"]?.GetValue<string>() ?? "").Trim();
                if (!string.Equals(typ, "condition", StringComparison.OrdinalIgnoreCase))
                    continue;

                string iKey = (t["indicator_key"]?.GetValue<string>() ?? "").Trim();
                string dKey = (t["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim();

                if (string.Equals(iKey, pulseKey, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(dKey, removeMinuteKey, StringComparison.OrdinalIgnoreCase))
                {
                    t["dependent_indicator_key"] = pulseKey;
                    rewired++;
                }
            }

            // Remove the minute host schedule trigger if the pulse already has its own host;
            // otherwise let that trigger host the pulse instead.
            if (pulseIsScheduleHost)
            {
                // RemoveAt uses the index captured in step 2. It is valid because no trigger has
                // been removed before this point.
                trArr.RemoveAt(removeTriggerIndex.Value);
            }
            else
            {
                // Without its own host the pulse would stop being computed. The minute trigger is
                // therefore kept and pointed at the pulse instead of being deleted.
                if (trArr[removeTriggerIndex.Value] is JsonObject host)
                    host["indicator_key"] = pulseKey;
            }

            // 4.2) Remove the minute indicator from indicators[].
            int indRemoved = 0;
            // Backward iteration keeps indices valid. Every indicator whose trimmed key matches
            // case-insensitively is removed, including duplicates.
            for (int i = indArr.Count - 1; i >= 0; i--)
            {
                if (indArr[i] is not JsonObject o) continue;
                string key = (o["key"]?.GetValue<string>() ?? "").Trim();
                if (string.Equals(key, removeMinuteKey, StringComparison.OrdinalIgnoreCase))
                {
                    indArr.RemoveAt(i);
                    indRemoved++;
                }
            }

            // Reaching this point implies a gating condition exists, so rewired is at least 1. The
            // host trigger may already have been mutated even if this returned false.
            if (indRemoved == 0 && rewired == 0)
                return false;

            canonicalizationWarnings.Add($"Canonicalization: Removed redundant minute-host indicator '{removeMinuteKey}' and rewired {rewired} condition trigger(s) to be self-dependent on '{pulseKey}' (single-entry default).");
            canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }
    }
}
