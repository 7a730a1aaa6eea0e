using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalvaRia.Specs
{
    /// <summary>
    /// Deterministic "best-effort" repair pass for Strategy Spec JSON before strict deserialization.
    ///
    /// Design rules:
    /// - MUST be deterministic and idempotent (safe to run multiple times)
    /// - MUST be conservative: only repair known low-risk shape/type issues
    /// - MUST emit warnings for every repair so the AI can learn and self-correct
    /// - MUST respect enterprise policy toggles when present
    /// </summary>
    public static partial class FendeVoCanonicalizer
    {
        /// <summary>
        /// Coerces common numeric-string fields into JSON numbers.
        ///
        /// Targets:
        /// - legs[].criterion_value1
        /// - legs[].criterion_value2
        /// - leg_groups[].quantity
        /// - leg_groups[].min_dte_days
        /// - leg_groups[].max_dte_days
        /// - triggers[].weekday_bitmask
        /// - triggers[].fire_type
        ///
        /// Rationale:
        /// Strict model binding will fail if a field expects an int but receives "2" (JSON string).
        /// Many LLM providers will occasionally emit numeric-as-string JSON unless explicitly constrained.
        /// This repair makes parsing resilient while still being deterministic.
        ///
        /// Enterprise policy:
        /// - If enterprise_policy.disable_canonicalizer == true, the function returns false without modifying anything.
        /// </summary>
        public static bool TryCanonicalizeCoerceNumericStringFields(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
        {
            // Outputs are set before the first return, so every false result hands back the
            // unchanged input text and a non-null warning list.
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson)) return false;

            // Attempt to parse. If the top-level is malformed, we do NOT attempt to repair it here.
            JsonNode? rootNode;
            try
            {
                rootNode = JsonNode.Parse(specJson);
            }
            catch
            {
                return false;
            }

            // A top-level array, a scalar or a JSON null is left to the strict parser.
            if (rootNode is not JsonObject root) return false;

            // -----------------------------
            // Enterprise policy kill-switch
            // -----------------------------
            try
            {
                if (root["enterprise_policy"] is JsonObject policy)
                {
                    // GetValue<bool> throws when the flag is a string such as "true" or a number.
                    // The catch below then treats the policy as not set, so only a real JSON true
                    // disables the pass.
                    var disable = policy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disable)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped numeric string coercion due to enterprise_policy.disable_canonicalizer=true.");
                        // The skip warning is returned together with false, so a caller that
                        // checks only the return value will not see it.
                        return false;
                    }
                }
            }
            catch
            {
                // Conservative: treat as not-present / not-boolean and continue.
            }

            var changed = false;
            var coerced = 0;
            var fields = new List<string>();

            void CoerceParentNode(JsonObject parent, string key, string fieldPath)
            {
                if (!parent.TryGetPropertyValue(key, out var node) || node is null) return;

                // Only touch scalar JSON strings (not objects/arrays)
                if (node is not JsonValue jv) return;

                // TryGetValue<string> fails on JSON numbers, so values that are already numeric
                // are left alone. This is what makes a second run change nothing.
                if (!jv.TryGetValue<string>(out var raw) || raw is null) return;

                // Surrounding whitespace is dropped first, so " 2 " becomes 2. A blank string
                // stays untouched.
                var s = raw.Trim();
                if (s.Length == 0) return;

                // Accept signed ints (for future-proofing). Reject decimals by design.
                if (!Regex.IsMatch(s, @"^[+-]?\d+$")) return;

                // The pattern above admits only an optional sign and digits. "+3" becomes 3 and
                // "-1" becomes -1, while "1.5" and "1e3" stay strings. Values past Int32 such as
                // "3000000000" match the pattern but fail here and also stay strings.
                if (!int.TryParse(s, out var n))
                {
                    // Large ints could overflow Int32; stay conservative and do not coerce.
                    return;
                }

                parent[key] = JsonValue.Create(n);
                changed = true;
                coerced++;
                fields.Add(fieldPath);
            }

            // legs[]
            if (root["legs"] is JsonArray legs)
            {
                for (var i = 0; i < legs.Count; i++)
                {
                    if (legs[i] is not JsonObject leg) continue;

                    var key = "<unknown>";
                    // GetValue<string?> throws when key is a number or an object, so the label
                    // falls back to "<unknown>". The label only feeds the warning text, not the
                    // repair.
                    try { key = leg["key"]?.GetValue<string?>() ?? "<unknown>"; } catch { }

                    CoerceParentNode(leg, "criterion_value1", $"legs[{key}].criterion_value1");
                    CoerceParentNode(leg, "criterion_value2", $"legs[{key}].criterion_value2");
                }
            }

            // leg_groups[]
            if (root["leg_groups"] is JsonArray groups)
            {
                for (var i = 0; i < groups.Count; i++)
                {
                    if (groups[i] is not JsonObject g) continue;

                    var key = "<unknown>";
                    try { key = g["key"]?.GetValue<string?>() ?? "<unknown>"; } catch { }

                    CoerceParentNode(g, "quantity", $"leg_groups[{key}].quantity");
                    CoerceParentNode(g, "min_dte_days", $"leg_groups[{key}].min_dte_days");
                    CoerceParentNode(g, "max_dte_days", $"leg_groups[{key}].max_dte_days");
                }
            }

            // triggers[]
            if (root["triggers"] is JsonArray triggers)
            {
                for (var i = 0; i < triggers.Count; i++)
                {
                    if (triggers[i] is not JsonObject t) continue;

                    var key = "<unknown>";
                    try { key = t["key"]?.GetValue<string?>() ?? "<unknown>"; } catch { }

                    CoerceParentNode(t, "weekday_bitmask", $"triggers[{key}].weekday_bitmask");
                    CoerceParentNode(t, "fire_type", $"triggers[{key}].fire_type");
                }
            }

            // When nothing was coerced, the caller gets no warning and the original text, not a
            // reserialized copy.
            if (!changed) return false;

            // At most 8 paths are listed. With 10 coercions the text reads "Coerced 10" followed
            // by 8 paths and ", ...".
            var fieldsPreview = fields.Count <= 8 ? string.Join(", ", fields) : string.Join(", ", fields.Take(8)) + ", ...";
            canonicalizationWarnings.Add($"Canonicalization: Coerced {coerced} numeric field(s) from JSON string to number: {fieldsPreview}.");

            // The output is reserialized compactly, so after any repair the layout of untouched
            // parts also differs from the input.
            canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }
        
        /// <summary>
        /// Canonicalizes PULSE indicator definitions to emit EMA debug outputs for UI visualization.
        ///
        /// What we do (safe + deterministic):
        /// - Find DSL indicators whose outputType is Int AND whose expression is a basic Conditional chart spec
        ///   (i.e., expression.type == "Conditional").
        /// - If there is no EMA debug output already present, inject:
        ///     emaPeriod -> Decimal debug output using the condition indicator's EMA period
        ///     spx_close -> Decimal debug output (underlying close), when an Underlying stream can be found
        ///
        /// Why we do this:
        /// - The UI chart renderer (plotly or equivalent) is best-effort in showing EMA lines and underlying close when debugOutputs exist.
        /// - Backtest persistence can store these outputs in ind_ symbol series, making charting deterministic.
        ///
        /// Enterprise policy:
        /// - If enterprise_policy.disable_canonicalizer == true, no repairs are made.
        /// </summary>
        public static bool TryCanonicalizePulseIndicators_AddEmaDebugOutputs(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
        {
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson)) return false;

            JsonNode? rootNode;
            try
            {
                rootNode = JsonNode.Parse(specJson);
            }
            catch
            {
                return false;
            }

            if (rootNode is not JsonObject spec) return false;

            // Enterprise policy override: honor kill-switch.
            try
            {
                if (spec["enterprise_policy"] is JsonObject policy)
                {
                    var disable = policy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disable)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped EMA debugOutputs injection due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }
                }
            }
            catch
            {
                // Conservative: treat policy parsing errors as "not disabled" but skip this repair if we cannot parse indicators.
            }

            // With no indicators array, or an empty one, the pass returns false with no warning.
            if (spec["indicators"] is not JsonArray indicators || indicators.Count == 0) return false;

            var changed = false;
            var repairedCount = 0;

            foreach (var node in indicators)
            {
                if (node is not JsonObject indObj) continue;

                // Kind is trimmed and compared case-insensitively, so " DSL " also qualifies.
                var kind = ReadTrimmedString(indObj, "kind");
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var dslNode = indObj["dsl_json"];
                if (dslNode is null) continue;

                var keyForWarning = ReadTrimmedString(indObj, "key", "<missing>");

                // Deserialize to JsonElement for normalization, matching other canonicalizer helpers.
                JsonElement dslEl;
                try
                {
                    // The normalizer takes a JsonElement, so the node is round-tripped through
                    // text. A failure in this step or the next two skips only this indicator.
                    dslEl = JsonSerializer.Deserialize<JsonElement>(dslNode.ToJsonString());
                }
                catch
                {
                    continue;
                }

                string normalizedDslJson;
                try
                {
                    normalizedDslJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslEl);
                }
                catch
                {
                    continue;
                }

                JsonNode? normalizedNode;
                try
                {
                    normalizedNode = JsonNode.Parse(normalizedDslJson);
                }
                catch
                {
                    continue;
                }

                if (normalizedNode is not JsonObject normObj) continue;

                // Accept both wrapped and unwrapped shapes:
                // - { "dslSpec": { ... } }
                // - { "outputType": ..., "expression": ..., ... }
                var dslSpec = (normObj["dslSpec"] as JsonObject) ?? normObj;

                var outputType = (dslSpec["outputType"]?.GetValue<string?>() ?? "").Trim();
                if (!string.Equals(outputType, "Int", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (dslSpec["expression"] is not JsonObject expr) continue;

                if (!IsConditionalExpressionNode(expr)) continue;

                var condNode = expr["condition"];
                if (condNode is null) continue;

                var emaNode = TryFindEmaPeriodSpec(condNode);
                if (emaNode is null) continue;

                var emaPeriod = 0;
                try
                {
                    if (emaNode["period"] is JsonValue periodValue)
                    {
                        // An integer period is used as is. A non-integral number is truncated:
                        // 20.7 becomes 20, and 0.5 becomes 0, which the check below rejects. A
                        // string such as "20" fits neither read and counts as missing.
                        if (periodValue.TryGetValue<int>(out var intPeriod)) emaPeriod = intPeriod;
                        else if (periodValue.TryGetValue<decimal>(out var decimalPeriod)) emaPeriod = (int)decimalPeriod;
                    }
                }
                catch
                {
                    // Treat unreadable period as missing.
                }

                // Zero, negative and unreadable periods skip the indicator.
                if (emaPeriod <= 0) continue;

                // Build debugOutputs if missing/empty
                var debugOutputs = dslSpec["debugOutputs"] as JsonArray;
                if (debugOutputs is null)
                {
                    debugOutputs = new JsonArray();
                }

                // Track whether we actually add anything for THIS indicator.
                var addedForThis = false;

                // This reads dslSpec again rather than the local, so it is false when the key is
                // absent or holds a non-array. In both cases the new array is attached below and
                // replaces whatever was there. An existing array is filled in place.
                var debugOutputsExistedBefore = dslSpec["debugOutputs"] is JsonArray;


                // Inject EMA debug output using the exact condition indicator period.
                var emaName = $"ema_{emaPeriod}";
                
                // The name check keeps reruns from adding a second copy. Period 20 gives "ema_20".
                // Changing the format would break the check on specs repaired earlier.
                if (!HasDebugOutput(debugOutputs, emaName))
                {
                    JsonNode? emaCloneNode = null;
                    try
                    {
                        // The copy is needed because a System.Text.Json node can belong to only
                        // one parent. emaNode still sits inside the condition tree, so adding it
                        // to debugOutputs directly would throw. Serializing and reparsing it gives
                        // a detached copy.
                        emaCloneNode = JsonNode.Parse(emaNode.ToJsonString());
                    }
                    catch
                    {
                        // ignore clone failure
                    }

                    if (emaCloneNode is JsonObject emaExprObj)
                    {
                        debugOutputs.Add(new JsonObject
                        {
                            ["name"] = emaName,
                            ["outputType"] = "Decimal",
                            ["expression"] = emaExprObj
                        });
                        addedForThis = true;
                    }
                }
                
                // Inject spx_close (underlying close) debug output so the UI can overlay the underlying close series.
                if (!HasDebugOutput(debugOutputs, "spx_close"))
                {
                    var spxDecimal = TryBuildUnderlyingCloseExpression(condNode);
                    if (spxDecimal is not null)
                    {
                        JsonNode? spxCloneNode = null;
                        try
                        {
                            spxCloneNode = JsonNode.Parse(spxDecimal.ToJsonString());
                        }
                        catch
                        {
                            // ignore clone failure
                        }

                        if (spxCloneNode is JsonObject spxExprObj)
                        {
                            debugOutputs.Add(new JsonObject
                            {
                                ["name"] = "spx_close",
                                ["outputType"] = "Decimal",
                                ["expression"] = spxExprObj
                            });
                            addedForThis = true;
                        }
                    }
                }

                // When nothing was added, the indicator keeps its dsl_json exactly as authored.
                // The normalized form is written back only together with a real repair, so
                // normalization alone never counts as a change.
                if (!addedForThis)
                {
                    continue;
                }

                // Persist back onto the DSL spec (wrapped form if original was wrapped)
                if (!debugOutputsExistedBefore)
                {
                    dslSpec["debugOutputs"] = debugOutputs;
                }
                
                // Stores the whole normalized object, including the dslSpec wrapper when there was
                // one. dslSpec points into normObj, so the new debugOutputs are carried along with
                // it.
                indObj["dsl_json"] = normObj;

                changed = true;
                repairedCount++;

                // spx_close is listed whenever the array holds it afterwards, including one that
                // was present before this run.
                canonicalizationWarnings.Add($"Canonicalization: Added debugOutputs to pulse DSL indicator '{keyForWarning}' for visualization ({emaName}{(HasDebugOutput(debugOutputs, "spx_close") ? ", spx_close" : "")}).");
            }

            // Returns false only when no indicator was repaired. Indicators that were skipped do
            // not count.
            if (!changed) return false;

            // The caller gets one warning per repaired indicator plus this summary.
            canonicalizationWarnings.Add($"Canonicalization: Added EMA debugOutputs for {repairedCount} pulse indicator(s) (UI visualization).");
            canonicalSpecJson = spec.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }
        
        /// <summary>
        /// Canonicalizes (repairs) Pulse SMA-based indicators to ensure chart-ready debug outputs exist.
        ///
        /// Problem this solves:
        /// Several UI specs describe BB upper/lower limit bands as:
        ///   SMA(close,20) + (StdDev(...) * k)
        /// and replace close with spx_close for comparisons.
        ///
        /// The actual DSL sometimes hardcodes EvaluatedExpression.parameter to "Open",
        /// which means the SMA indicator does not compute from the underlying close.
        /// In that case, the UI can only plot "spx_close", and the band lines (sma20, etc.) appear missing.
        ///
        /// This canonicalizer performs a conservative repair:
        /// - Only affects DSL indicators
        /// - Only when outputType == Int and expression.type == Conditional
        /// - Only when the embedded condition includes an SMA indicator with a readable period
        /// - Adds debugOutputs to that pulse indicator:
        ///     sma{N}      (Decimal)  : copy of the SMA indicator expression found in the condition
        ///     spx_close   (Decimal)  : Underlying chart expression built from the matched condition
        ///
        /// Why:
        /// - Backtest persistence stores pulse debug outputs into ind_ symbols (stable, no runtime recompute needed)
        /// - UI can chart from the same standardized series set used by other indicators/strategies
        ///
        /// Enterprise policy:
        /// - If enterprise_policy.disable_canonicalizer == true, no repairs are made.
        /// </summary>
        public static bool TryCanonicalizePulseIndicators_AddRollingMeanDebugOutputs(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
        {
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson)) return false;

            JsonNode? rootNode;
            try
            {
                rootNode = JsonNode.Parse(specJson);
            }
            catch
            {
                return false;
            }

            if (rootNode is not JsonObject spec) return false;

            // Enterprise policy override: honor kill-switch.
            try
            {
                if (spec["enterprise_policy"] is JsonObject policy)
                {
                    var disable = policy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disable)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped SMA debugOutputs injection due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }
                }
            }
            catch
            {
                // Conservative: treat policy parsing errors as "not disabled" but skip this repair if we cannot parse indicators.
            }

            if (spec["indicators"] is not JsonArray indicators || indicators.Count == 0) return false;

            var changed = false;
            var repairedCount = 0;

            foreach (var node in indicators)
            {
                if (node is not JsonObject indObj) continue;

                var kind = ReadTrimmedString(indObj, "kind");
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var dslNode = indObj["dsl_json"];
                if (dslNode is null) continue;

                var keyForWarning = ReadTrimmedString(indObj, "key", "<missing>");

                // Deserialize to JsonElement for normalization (matches other canonicalizer helpers).
                JsonElement dslEl;
                try
                {
                    dslEl = JsonSerializer.Deserialize<JsonElement>(dslNode.ToJsonString());
                }
                catch
                {
                    continue;
                }

                string normalizedDslJson;
                try
                {
                    normalizedDslJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslEl);
                }
                catch
                {
                    continue;
                }

                JsonNode? normalizedNode;
                try
                {
                    normalizedNode = JsonNode.Parse(normalizedDslJson);
                }
                catch
                {
                    continue;
                }

                if (normalizedNode is not JsonObject normObj) continue;

                // Accept both wrapped and unwrapped shapes:
                // - { "dslSpec": { ... } }
                // - { "outputType": ..., "expression": ..., ... }
                var dslSpec = (normObj["dslSpec"] as JsonObject) ?? normObj;

                var outputType = (dslSpec["outputType"]?.GetValue<string?>() ?? "").Trim();
                if (!string.Equals(outputType, "Int", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (dslSpec["expression"] is not JsonObject expr) continue;

                if (!IsConditionalExpressionNode(expr)) continue;

                var condNode = expr["condition"];
                if (condNode is null) continue;

                // Find SMA indicator chain with period in the condition tree.
                var smaChains = new List<JsonObject>();
                CollectSmaParameterIndicators(condNode, smaChains);

                // A condition with no SMA node gets no repair for this indicator.
                if (smaChains.Count == 0) continue;

                // Build debugOutputs if missing/empty
                var debugOutputs = dslSpec["debugOutputs"] as JsonArray;
                if (debugOutputs is null)
                {
                    debugOutputs = new JsonArray();
                }

                // Same rule as the EMA pass: a missing or non-array debugOutputs is replaced by
                // the new array only if something is added.
                var debugOutputsExistedBefore = dslSpec["debugOutputs"] is JsonArray;
                var addedForThis = false;

                // Inject smaN debug outputs (unique periods), using exact condition SMA period.
                var injectedPeriods = new HashSet<int>();

                foreach (var smaObj in smaChains)
                {
                    // A node whose period cannot be read is skipped without stopping the others.
                    if (!TryGetBollingerSmaPeriod(smaObj, out var period)) continue;

                    // Allow multiple SMA periods (e.g., sma5 + sma20) if present.
                    if (!injectedPeriods.Add(period))
                    {
                        continue;
                    }

                    // This name is also the repeat check on later runs, so changing the format
                    // would add a second output for the same period. For example, period 20 gives
                    // "sma20".
                    var smaName = $"sma{period}";
                    if (HasDebugOutput(debugOutputs, smaName))
                    {
                        continue;
                    }

                    JsonNode? clone = null;
                    try
                    {
                        // Same single-parent rule as the EMA pass: smaObj still belongs to the
                        // condition tree, so only a reparsed copy can be added to debugOutputs.
                        clone = JsonNode.Parse(smaObj.ToJsonString());
                    }
                    catch
                    {
                        // ignore clone failure
                    }

                    if (clone is not JsonObject cloneObj)
                    {
                        continue;
                    }

                    debugOutputs.Add(new JsonObject
                    {
                        ["name"] = smaName,
                        ["outputType"] = "Decimal",
                        ["expression"] = cloneObj
                    });

                    addedForThis = true;
                }

                // Inject spx_close (underlying close) debug output so the UI can overlay the underlying close series.
                if (!HasDebugOutput(debugOutputs, "spx_close"))
                {
                    var underlyingExpr = TryBuildUnderlyingCloseExpression(condNode);
                    if (underlyingExpr is not null)
                    {
                        JsonNode? underlyingClone = null;
                        try
                        {
                            underlyingClone = JsonNode.Parse(underlyingExpr.ToJsonString());
                        }
                        catch
                        {
                            // ignore clone failure
                        }

                        if (underlyingClone is JsonObject underlyingCloneObj)
                        {
                            debugOutputs.Add(new JsonObject
                            {
                                ["name"] = "spx_close",
                                ["outputType"] = "Decimal",
                                ["expression"] = underlyingCloneObj
                            });
                            addedForThis = true;
                        }
                    }
                }

                if (!addedForThis)
                {
                    continue;
                }

                // Persist back onto the DSL spec (wrapped form if original was wrapped)
                if (!debugOutputsExistedBefore)
                {
                    dslSpec["debugOutputs"] = debugOutputs;
                }

                // Writes the normalized object back, wrapper included, so the added outputs are
                // stored with it.
                indObj["dsl_json"] = normObj;

                changed = true;
                repairedCount++;

                // Unlike the EMA warning, this one does not list the added output names.
                canonicalizationWarnings.Add($"Canonicalization: Added SMA debugOutputs to pulse DSL indicator '{keyForWarning}' for visualization/persistence.");
            }

            // Returns false only when no indicator was repaired. Indicators that were skipped do
            // not count.
            if (!changed) return false;

            canonicalizationWarnings.Add($"Canonicalization: Added SMA debugOutputs for {repairedCount} pulse indicator(s) (UI visualization).");
            canonicalSpecJson = spec.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }

        /// <summary>
        /// Repairs a common authoring anti-pattern where an "exit" indicator is modeled as:
        ///   indicators-only + trigger + leg_group presence (but no leg_group.dsl_exit_json)
        ///
        /// Why this is repaired:
        /// - SYSAFEN runtime (legacy-safe) still supports indicator+trigger exit detection.
        /// - However, the canonical/preferred exit-authoring mode is leg_group.dsl_exit_json.
        /// - Providers (especially Gemini) may emit the legacy-safe shape even after prompt updates.
        ///
        /// Repair rules (very conservative):
        /// - Exactly 1 leg_group (multi-leg repairs are ambiguous)
        /// - leg_group.dsl_exit_json == null
        /// - The first DSL indicator with dsl_json that is a "pulse_indicator" candidate (key/name) is used
        /// - At least one trigger with:
        ///     indicator_key == candidate key
        ///
        /// Repairs applied:
        /// - Move indicator into leg_group.dsl_exit_json (normalized indicator.dsl_json), forcing:
        ///     outputType = "Bool"
        ///     persistValuesToDatabase = false
        /// - Remove that indicator from top-level indicators[]
        /// - Remove matching trigger(s): indicator_key == candidate key
        /// - If delete_indicators / delete_triggers exist, remove any references to moved key
        ///
        /// Warnings are emitted for each repair so the AI can learn and self-correct.
        /// </summary>
        public static bool TryCanonicalizeExitIndicatorToLegGroupDslExitJson(string specJson, out string canonicalSpecJson, out List<string> canonicalizationWarnings)
        {
            canonicalSpecJson = specJson;
            canonicalizationWarnings = new List<string>();

            if (string.IsNullOrWhiteSpace(specJson)) return false;

            // Attempt to parse. If the top-level is malformed, we do NOT attempt to repair it here.
            JsonNode? rootNode;
            try
            {
                rootNode = JsonNode.Parse(specJson);
            }
            catch
            {
                return false;
            }

            if (rootNode is not JsonObject root) return false;

            // -----------------------------
            // Enterprise policy kill-switch
            // -----------------------------
            try
            {
                if (root["enterprise_policy"] is JsonObject policy)
                {
                    var disable = policy["disable_canonicalizer"]?.GetValue<bool>() ?? false;
                    if (disable)
                    {
                        canonicalizationWarnings.Add("Canonicalizer: Skipped exit-indicator auto-repair due to enterprise_policy.disable_canonicalizer=true.");
                        return false;
                    }
                }
            }
            catch
            {
                // Conservative: treat parsing issues as "not disabled" and continue with normal repair gating.
            }

            // -----------------------------
            // Hard gates
            // -----------------------------
            if (root["leg_groups"] is not JsonArray legGroups || legGroups.Count != 1)
            {
                return false;
            }

            var legGroup = legGroups[0] as JsonObject;
            if (legGroup is null) return false;

            // Must not already have explicit leg_group exit DSL.
            if (legGroup["dsl_exit_json"] is not null) return false;

            if (root["indicators"] is not JsonArray indicators || indicators.Count == 0)
            {
                return false;
            }

            if (root["triggers"] is not JsonArray triggers || triggers.Count == 0)
            {
                return false;
            }

            // -----------------------------
            // Find candidate exit indicator
            // -----------------------------
            JsonObject? candidateIndicatorObj = null;

            // Only the first matching indicator is moved, so order in indicators[] decides the
            // candidate. Later pulse indicators stay in indicators[] even if triggers point at
            // them.
            foreach (var node in indicators)
            {
                if (node is not JsonObject indObj) continue;

                var kind = (indObj["kind"]?.GetValue<string?>() ?? "").Trim();
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (indObj["dsl_json"] is null)
                {
                    continue;
                }

                var key = (indObj["key"]?.GetValue<string?>() ?? "").Trim();
                var name = (indObj["name"]?.GetValue<string?>() ?? "").Trim();

                // Intentionally simple matching to avoid brittle normalization in the repair path.
                // The prompt already teaches canonical keys like pulse_indicator / pulse_indicator_date.
                if (IsPulseIndicatorName(key) || IsPulseIndicatorName(name))
                {
                    candidateIndicatorObj = indObj;
                    break;
                }
            }

            if (candidateIndicatorObj is null)
            {
                return false;
            }

            var indicatorKey = (candidateIndicatorObj["key"]?.GetValue<string?>() ?? "").Trim();
            // A candidate matched only by name but lacking a key cannot be tied to triggers, so
            // nothing is repaired.
            if (string.IsNullOrWhiteSpace(indicatorKey))
            {
                return false;
            }

            // -----------------------------
            // Find matching trigger(s)
            // -----------------------------
            var matchingExitTriggerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in triggers)
            {
                if (node is not JsonObject t) continue;

                var triggerIndicatorKey = (t["indicator_key"]?.GetValue<string?>() ?? "").Trim();
                if (!string.Equals(triggerIndicatorKey, indicatorKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var triggerKey = (t["key"]?.GetValue<string?>() ?? "").Trim();
                // A matching trigger without its own key is not recorded, so the rebuild below
                // also keeps it. If every matching trigger lacks a key, no repair happens.
                if (!string.IsNullOrWhiteSpace(triggerKey))
                {
                    matchingExitTriggerKeys.Add(triggerKey);
                }
            }

            if (matchingExitTriggerKeys.Count == 0)
            {
                // Not the bad pattern -> no repair
                return false;
            }

            // -----------------------------
            // Normalize candidate indicator DSL
            // -----------------------------
            JsonElement dslEl;
            // Each failure from here to the repair block returns false with no warning, and the
            // caller keeps the original text.
            try
            {
                // dsl_json was checked to be non-null during the candidate search, so the
                // null-forgiving access holds.
                dslEl = JsonSerializer.Deserialize<JsonElement>(candidateIndicatorObj["dsl_json"]!.ToJsonString());
            }
            catch
            {
                return false;
            }

            string normalizedDslJson;
            try
            {
                normalizedDslJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslEl);
            }
            catch
            {
                return false;
            }

            JsonNode? normalizedNode;
            try
            {
                normalizedNode = JsonNode.Parse(normalizedDslJson);
            }
            catch
            {
                return false;
            }

            if (normalizedNode is not JsonObject normalizedObj)
            {
                return false;
            }

            var dslSpecNode = (normalizedObj["dslSpec"] as JsonObject) ?? normalizedObj;

            // -----------------------------
            // Apply repair
            // -----------------------------
            dslSpecNode["outputType"] = "Bool";
            dslSpecNode["persistValuesToDatabase"] = false;
            
            // normalizedObj comes from a fresh parse and has no parent, so it can be attached
            // directly. The candidate's own dsl_json is not reused.
            legGroup["dsl_exit_json"] = normalizedObj;

            var rebuiltIndicators = new JsonArray();
            foreach (var node in indicators)
            {
                if (node is not JsonObject indObj)
                {
                    rebuiltIndicators.Add(node?.DeepClone());
                    continue;
                }

                var key = (indObj["key"]?.GetValue<string?>() ?? "").Trim();
                // Every indicator carrying the moved key is dropped, not only the candidate
                // object. Keys are trimmed and compared case-insensitively. Non-object entries are
                // kept as they are.
                if (string.Equals(key, indicatorKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                rebuiltIndicators.Add(indObj.DeepClone());
            }

            root["indicators"] = rebuiltIndicators;

            var rebuiltTriggers = new JsonArray();
            foreach (var node in triggers)
            {
                if (node is not JsonObject t)
                {
                    rebuiltTriggers.Add(node?.DeepClone());
                    continue;
                }

                var triggerKey = (t["key"]?.GetValue<string?>() ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(triggerKey) && matchingExitTriggerKeys.Contains(triggerKey))
                {
                    continue;
                }

                rebuiltTriggers.Add(t.DeepClone());
            }

            root["triggers"] = rebuiltTriggers;

            if (root["delete_indicators"] is JsonArray deleteIndicators)
            {
                // Keeps the delete list from naming the moved indicator, which is no longer a
                // top-level indicator.
                root["delete_indicators"] = RemoveStringFromArray(deleteIndicators, indicatorKey);
            }

            if (root["delete_triggers"] is JsonArray deleteTriggers)
            {
                var updatedDeleteTriggers = deleteTriggers;
                foreach (var triggerKey in matchingExitTriggerKeys)
                {
                    updatedDeleteTriggers = RemoveStringFromArray(updatedDeleteTriggers, triggerKey);
                }
                root["delete_triggers"] = updatedDeleteTriggers;
            }

            // The count is of distinct trigger keys, compared case-insensitively.
            canonicalizationWarnings.Add(
                $"Canonicalization: Auto-repaired exit modeled as indicator+trigger. " +
                $"Moved '{indicatorKey}' to leg_groups[0].dsl_exit_json and removed {matchingExitTriggerKeys.Count} trigger(s)."
            );

            canonicalSpecJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            return true;
        }
    }
}
