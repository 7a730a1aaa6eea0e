/*
 * Validates DSL spec JSON sent by a client and rewrites it into a single {"dslSpec": {...}}
 * envelope string. NormalizeDslConfigJson is strict: it unwraps at most one dslSpec layer and
 * rejects graph-shaped input, unless TryConvertTrivialConstGraphToAst can turn a lone constant
 * node into an expression. It throws ArgumentException for forbidden or snake_case keys and
 * otherwise passes the spec through unchanged. NormalizeDslExitConfigJson is lenient instead: it
 * accepts camelCase or snake_case keys, fills defaults, forces a Bool output and runs the result
 * through BBT_DslSpec.ParseFromConfigJson before returning it. Both accept either a JSON object or
 * a string holding one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelviTec;

namespace DalvaRia.Specs
{
    public static class BBT_DslConfigNormalizer
    {
        /// <summary>
        /// The returned string keeps every key of the spec as received, and no defaults are added,
        /// so a spec without outputType stays without one. Input that cannot be accepted raises
        /// ArgumentException rather than returning a null result.
        /// </summary>
        public static string NormalizeDslConfigJson(JsonElement dslAny)
        {
            // Defensive: falls dsl_json als String kam, erneut parsen.
            if (dslAny.ValueKind == JsonValueKind.String)
            {
                var s = dslAny.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    using var doc = JsonDocument.Parse(s);
                    // Clone is needed because the parsed document is disposed at the end of this
                    // block, and elements of a disposed document can no longer be read. A blank
                    // string stays a String and fails the object check below. Malformed text makes
                    // JsonDocument.Parse throw, and that is not caught here.
                    dslAny = doc.RootElement.Clone();
                }
            }

            if (dslAny.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("dsl_json muss ein JSON Object sein.");
            }

            // Wichtig: "dsl_spec" wäre ein weiterer Wrapper-Layer und wird nicht unterstützt.
            if (dslAny.TryGetProperty("dsl_spec", out _))
            {
                // This runs before unwrapping, so {dsl_spec: {...}} is refused with this message
                // instead of being treated as a spec whose expression is missing.
                throw new ArgumentException("dsl_json darf NICHT 'dsl_spec' verwenden. Verwende 'dslSpec' oder gib das Spec-Objekt direkt an.");
            }

            var specElement = dslAny;
            // Either {dslSpec: {...}} or the bare spec is accepted. From here on specElement is
            // the inner spec in both cases, and keys on an outer wrapper are not inspected
            // further.
            if (dslAny.TryGetProperty("dslSpec", out var nested))
            {
                if (nested.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("dsl_json.dslSpec muss ein JSON Object sein.");
                }

                // Wenn jemand doppelt gewrappt hat: { dslSpec: { dslSpec: ... } }
                if (nested.TryGetProperty("dslSpec", out _) || nested.TryGetProperty("dsl_spec", out _))
                {
                    throw new ArgumentException("dsl_json ist mehrfach gewrappt. Erlaubt ist höchstens { dslSpec: { ... } }.");
                }

                specElement = nested;
            }

            // Edge-case: GPT kann versehentlich ein Bot-Graph (nodes/edges/roots) senden.
            // Das BBT DSL erwartet ein AST-Objekt im Format: { outputType, expression: {...} } oder { dslSpec: { outputType, expression: {...} } }.
            // Wenn wir nichts tun, endet das in einer sekundenlangen Evaluate-Runde und "0 results".
            if (specElement.TryGetProperty("nodes", out var nodesEl) && nodesEl.ValueKind == JsonValueKind.Array)
            {
                // The graph check runs only when nodes is an array. Edges or root alone, without
                // nodes, fall through to the later checks.
                var hasEdges = specElement.TryGetProperty("edges", out _);
                var hasRoot = specElement.TryGetProperty("root", out _);
                // Any of these keys counts as a hint to the root node. The conversion below reads
                // only rootNodeKey, outputNodeKey and outputNode, in that order.
                var hasRootNodeRef =
                    specElement.TryGetProperty("rootNodeKey", out _) ||
                    specElement.TryGetProperty("rootNodeKey", out _) ||
                    specElement.TryGetProperty("rootNodeId", out _) ||
                    specElement.TryGetProperty("outputNodeId", out _) ||
                    specElement.TryGetProperty("outputNodeKey", out _) ||
                    specElement.TryGetProperty("outputNode", out _);

                // Sonderfall: Manche Clients liefern ein "Graph" mit Nodes/Edges, obwohl der finale Ausdruck trivial ist (z.B. const/1).
                // In diesem Fall konvertieren wir eine einfache const/constant-Root-Node in ein AST-Objekt.
                if (!hasEdges && !hasRoot && hasRootNodeRef)
                {
                    // On success the converted element has nodes, edges and every root-hint key
                    // removed and carries an expression, so the check below no longer throws. On
                    // failure the original graph is kept and rejected. Example:
                    // {nodes:[{key:'a',type:'const',value:1}], rootNodeKey:'a',
                    // outputType:'Decimal'} becomes {outputType:'Decimal',
                    // expression:{kind:'const', value:1}}.
                    if (TryConvertTrivialConstGraphToAst(specElement, out var converted))
                    {
                        specElement = converted;
                    }
                }

                // Falls wir noch Graph-Felder sehen, blocken wir.
                var hasNodesEdges =
                    specElement.TryGetProperty("nodes", out _) ||
                    specElement.TryGetProperty("edges", out _);

                // hasRoot still describes the original input. That is consistent, because
                // conversion only runs when root was absent.
                if (hasNodesEdges || hasRoot)
                {
                    throw new ArgumentException(
                        "DSL_GRAPH_NOT_SUPPORTED: dsl_json verwendet ein Graph-Format (nodes/edges/root). " +
                        "BBT DSL erwartet ein AST-Format: { dslSpec: { outputType:'Decimal', expression:{ kind:'...', ... } } }. " +
                        "Beispiel: { dslSpec:{ outputType:'Decimal', expression:{ kind:'const', value:1 } } }"
                    );
                }
            }

            // DebugValueSeries wird von der Engine NICHT akzeptiert (das wurde mehrfach halluziniert).
            // Hartes Nein mit klarer Fehlermeldung, statt stiller Drift.
            if (specElement.TryGetProperty("debugValueSeries", out _)
                || specElement.TryGetProperty("debug_value_series", out _))
            {
                // This check runs after unwrapping, so the key is refused only inside the spec
                // itself.
                throw new ArgumentException(
                    "DSL Spec: 'debugValueSeries' wird nicht unterstützt. " +
                    "Nutze stattdessen 'debugOutputs': ein Array von Objekten { name, outputType, expression }. " +
                    "Beispiel: debugOutputs:[{name:'dbg_mo', outputType:'Decimal', expression:{kind:'intraday_bucket_stat', ..., weekday_bitmask:2}}, ...]."
                );
            }

            // Minimalvalidierung: expression muss existieren
            if (!specElement.TryGetProperty("expression", out _))
            {
                // Only the key's presence is checked. The content and kind of the expression are
                // not inspected here.
                throw new ArgumentException("DSL Spec benötigt property 'expression'.");
            }

            // outputType muss, wenn als String gesetzt, einer der erlaubten Typen sein
            if (specElement.TryGetProperty("outputType", out var ot))
            {
                if (ot.ValueKind == JsonValueKind.String)
                {
                    var raw = ot.GetString() ?? "";
                    raw = raw.Trim();
                    // The comparison ignores case and surrounding spaces, so " bool " passes. An
                    // empty or whitespace-only string is not rejected, and neither is a non-string
                    // value such as a number, because it skips this branch.
                    if (raw.Length > 0 && !AllowedOutputTypes.Contains(raw))
                    {
                        throw new ArgumentException($"DSL Spec: outputType muss 'Decimal', 'Bool' oder 'Int' sein. Gefunden: '{raw}'.");
                    }
                }
            }

            // snake_case Aliase sind NICHT erlaubt (z.B. output_type/null_handling/engine_version/force_recompute/persist_values_to_database).
            // Das Backend SOLL nichts silently normalisieren; sonst entstehen unreproduzierbare Diffs.
            if (specElement.TryGetProperty("output_type", out _)
                || specElement.TryGetProperty("null_handling", out _)
                || specElement.TryGetProperty("engine_version", out _)
                || specElement.TryGetProperty("force_recompute", out _)
                || specElement.TryGetProperty("persist_values_to_database", out _))
            {
                throw new ArgumentException(
                    "DSL Spec darf keine snake_case Keys verwenden (output_type/null_handling/engine_version/force_recompute/persist_values_to_database). " +
                    "Verwende outputType/nullHandling/engineVersion/forceRecompute/persistValuesToDatabase."
                );
            }

            // WICHTIG: hier KEIN outputType/nullHandling setzen (kein silent default).
            // Diese Keys kommen AUSSCHLIESSLICH aus dem dsl_json Input.

            return JsonSerializer.Serialize(new { dslSpec = specElement });
        }

        /// <summary>
        /// Konvertiert ein triviales Graph-Format (nodes/edges/root) in ein AST-Objekt (expression + outputType).
        /// Aktuell unterstützt: const/constant ohne Inputs.
        /// </summary>
        private static bool TryConvertTrivialConstGraphToAst(JsonElement specElement, out JsonElement convertedSpecElement)
        {
            // Every failure path, including exceptions from the JSON calls, returns false with a
            // default element instead of throwing.
            convertedSpecElement = default;
            try
            {
                if (!specElement.TryGetProperty("nodes", out var nodesEl) || nodesEl.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                string? rootNodeRef = null;
                if (specElement.TryGetProperty("rootNodeKey", out var rnk) && rnk.ValueKind == JsonValueKind.String)
                {
                    rootNodeRef = rnk.GetString();
                }
                // Later keys are consulted only while the reference is still null or blank, which
                // gives rootNodeKey priority over outputNodeKey and outputNode.
                if (string.IsNullOrWhiteSpace(rootNodeRef)
                    && specElement.TryGetProperty("outputNodeKey", out var onk)
                    && onk.ValueKind == JsonValueKind.String)
                {
                    rootNodeRef = onk.GetString();
                }
                if (string.IsNullOrWhiteSpace(rootNodeRef)
                    && specElement.TryGetProperty("outputNode", out var on)
                    && on.ValueKind == JsonValueKind.String)
                {
                    rootNodeRef = on.GetString();
                }

                JsonElement? rootNode = null;
                foreach (var n in nodesEl.EnumerateArray())
                {
                    if (n.ValueKind != JsonValueKind.Object) continue;
                    // A node is identified by a string key, falling back to a string id. A node
                    // with a numeric id is treated as having no key and cannot match a reference.
                    var key =
                        (n.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String) ? k.GetString() :
                        (n.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String) ? i.GetString() : null;

                    // Wenn kein Root-Hinweis vorhanden ist, nehmen wir den ersten Node (best-effort).
                    if (string.IsNullOrWhiteSpace(rootNodeRef))
                    {
                        // Without any usable reference the first object node is taken even if it
                        // is not a constant. The type check below then decides.
                        rootNode = n;
                        break;
                    }

                    // Keys match case-insensitively, so rootNodeKey 'Root' finds a node with key
                    // 'root'. If no node matches, rootNode stays null and the method returns
                    // false.
                    if (!string.IsNullOrWhiteSpace(key) && string.Equals(key, rootNodeRef, StringComparison.OrdinalIgnoreCase))
                    {
                        rootNode = n;
                        break;
                    }
                }

                if (rootNode == null)
                {
                    return false;
                }

                var rn = rootNode.Value;
                if (!rn.TryGetProperty("type", out var rt) || rt.ValueKind != JsonValueKind.String) return false;
                var t = (rt.GetString() ?? "").Trim();
                // Only the const or constant types qualify. Any other node type makes the
                // conversion fail, so the caller rejects the graph.
                if (!t.Equals("const", StringComparison.OrdinalIgnoreCase) && !t.Equals("constant", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!rn.TryGetProperty("value", out var val)) return false;

                // Baue ein AST-Objekt, aber entferne das graph-only-Zeug.
                var spec = JsonNode.Parse(specElement.GetRawText()) as JsonObject;
                if (spec == null) return false;

                // The whole spec was copied into a mutable object, so keys such as outputType or
                // nullHandling survive. Only the graph and root-hint keys are stripped.
                spec.Remove("nodes");
                spec.Remove("edges");
                spec.Remove("root");
                spec.Remove("rootNodeKey");
                spec.Remove("rootNodeId");
                spec.Remove("outputNodeId");
                spec.Remove("outputNodeKey");
                spec.Remove("outputNode");

                // expression setzen
                spec["expression"] = new JsonObject
                {
                    ["kind"] = "const",
                    ["value"] = JsonNode.Parse(val.GetRawText())
                };

                // The new expression replaces any existing one and holds a copy of the node's
                // value, whatever its JSON kind. The object is serialized, reparsed and cloned
                // because the caller needs a JsonElement that outlives the disposed document.
                var raw = spec.ToJsonString();
                using var doc = JsonDocument.Parse(raw);
                convertedSpecElement = doc.RootElement.Clone();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Normalisiert/validiert einen optionalen Exit-DSL-Block.
        /// Erwartet entweder ein DSL-Spec-Objekt (mit expression) oder { dslSpec: {...} }.
        ///
        /// Regeln (BBT-spezifisch):
        /// - outputType MUSS 'Bool' sein
        /// - forceRecompute wird auf true, persistValuesToDatabase auf false gesetzt
        /// - wenn eine session mit open/close gesetzt ist: fehlende Werte werden mit open=09:30 bzw. close=16:00 ergänzt
        /// </summary>
        public static string NormalizeDslExitConfigJson(JsonElement dslAny, string contextLabel)
        {
            // Defensive: falls dsl_exit_json als String kam, erneut parsen.
            if (dslAny.ValueKind == JsonValueKind.String)
            {
                var s = dslAny.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    using var doc = JsonDocument.Parse(s);
                    dslAny = doc.RootElement.Clone();
                }
            }

            if (dslAny.ValueKind != JsonValueKind.Object)
            {
                // contextLabel is used only in error messages, to show which exit block failed.
                throw new ArgumentException($"dsl_exit_json ({contextLabel}) muss ein JSON Object sein (oder String mit JSON Object).");
            }

            var specElement = dslAny;
            // Unlike NormalizeDslConfigJson, both the dslSpec and dsl_spec wrappers are accepted
            // here, with dslSpec taking priority. Deeper nesting is not checked.
            if (dslAny.TryGetProperty("dslSpec", out var nested))
            {
                specElement = nested;
            }
            else if (dslAny.TryGetProperty("dsl_spec", out var nested2))
            {
                specElement = nested2;
            }

            // Needed because the wrapper value may be any kind, for example {dslSpec: 5}.
            if (specElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException($"dsl_exit_json ({contextLabel}): dslSpec muss ein JSON Object sein.");
            }

            if (!specElement.TryGetProperty("expression", out var exprEl))
            {
                throw new ArgumentException($"dsl_exit_json ({contextLabel}) benötigt property 'expression'.");
            }

            // Erzwinge Bool-Output
            var outputType = FendeVoJsonReader.ReadString(specElement, "outputType")
                             ?? FendeVoJsonReader.ReadString(specElement, "output_type");
            // A missing or blank outputType is accepted and becomes Bool. Any other value is
            // compared after trimming and ignoring case, so 'bool' passes and 'Decimal' throws.
            if (!string.IsNullOrWhiteSpace(outputType) && !string.Equals(outputType.Trim(), "Bool", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"dsl_exit_json ({contextLabel}): outputType muss 'Bool' sein (0/1). Gefunden: '{outputType}'.");
            }

            // Pack: verhindert "unused property" Fehlmeldungen serverseitig.
            // IMPORTANT: Mappe nach BBT_DslSpecEnvelope (JSON property names exakt wie der Loader sie erwartet).
            var pack = new Dictionary<string, object?>();
            // Each setting is looked up camelCase first, then snake_case, then a default:
            // engineVersion falls back to "1" and nullHandling to "PropagateNulls".
            pack["engineVersion"] = FendeVoJsonReader.ReadString(specElement, "engineVersion")
                                    ?? FendeVoJsonReader.ReadString(specElement, "engine_version")
                                    ?? "1";
            pack["outputType"] = "Bool";
            pack["nullHandling"] = FendeVoJsonReader.ReadString(specElement, "nullHandling")
                                   ?? FendeVoJsonReader.ReadString(specElement, "null_handling")
                                   ?? "PropagateNulls";

            // Determinismus-Standards
            pack["forceRecompute"] = true;
            // forceRecompute and persistValuesToDatabase are set to these values whatever the
            // input contained.
            pack["persistValuesToDatabase"] = false;

            // Only the keys placed in the pack reach the output. Any other key of the input spec
            // is dropped.
            pack["expression"] = exprEl;

            // Optional: session mapping (snake_case) -> erwarteter Block
            if (specElement.TryGetProperty("session", out var sessEl) && sessEl.ValueKind == JsonValueKind.Object)
            {
                var open = FendeVoJsonReader.ReadString(sessEl, "open")
                           ?? FendeVoJsonReader.ReadString(sessEl, "sessionOpen")
                           ?? FendeVoJsonReader.ReadString(sessEl, "session_open");
                var close = FendeVoJsonReader.ReadString(sessEl, "close")
                            ?? FendeVoJsonReader.ReadString(sessEl, "sessionClose")
                            ?? FendeVoJsonReader.ReadString(sessEl, "session_close");

                if (!string.IsNullOrWhiteSpace(open) || !string.IsNullOrWhiteSpace(close))
                {
                    // A missing side gets its default. Example: session {session_open:'10:00'}
                    // becomes {open:'10:00', close:'16:00'}.
                    pack["session"] = new { open = string.IsNullOrWhiteSpace(open) ? "09:30" : open, close = string.IsNullOrWhiteSpace(close) ? "16:00" : close };
                }
                else
                {
                    // When neither an open nor a close value is found, the session object is
                    // passed through unchanged with whatever keys it had.
                    pack["session"] = sessEl;
                }
            }

            var normalized = JsonSerializer.Serialize(new { dslSpec = pack });
            // Harte Validierung: Parser muss den Normalized-Config akzeptieren
            var parsed = BBT_DslSpec.ParseFromConfigJson(normalized);
            // ParseFromConfigJson runs on the exact string that is returned, and its exceptions
            // propagate to the caller. This check then rejects any result whose parsed output type
            // is not Bool.
            if (parsed.OutputType != BBT_DslOutputType.Bool)
            {
                throw new ArgumentException($"dsl_exit_json ({contextLabel}): outputType muss 'Bool' sein (0/1). Aktuell: {parsed.OutputType}");
            }

            return normalized;
        }

        /// <summary>
        /// Used only by NormalizeDslConfigJson. Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> AllowedOutputTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Decimal",
            "Bool",
            "Int"
        };
    }
}
