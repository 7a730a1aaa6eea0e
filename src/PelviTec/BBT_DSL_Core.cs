/*
 * Turns a JSON configuration string into an immutable BBT_DslSpec. ParseFromConfigJson first
 * unwraps an optional dslSpec or dsl_spec wrapper, which may itself hold the spec as embedded JSON
 * text. It then reads each setting by trying the camelCase name, then the snake_case name, then a
 * fixed default. Session times, sources and the expression tree are handed to
 * BBT_DslSessionSpec.Parse, BBT_DslSourceSpec.Parse and BBT_DslExpressionParser.ParseExpression,
 * and debug outputs go through BBT_DslDebugOutputSpec.Parse, which repeats the same lookup
 * helpers. In this file, only empty input, a non-object spec or a missing expression raise errors;
 * optional values of the wrong JSON kind fall back without notice.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;


namespace PelviTec
{
    public sealed record BBT_DslBacktestContext(DateOnly BacktestStartDate, DateOnly BacktestEndDate);

    /// <summary>
    /// Built by ParseFromConfigJson or by an object initializer; the properties are init-only, so a
    /// spec does not change once built.
    /// </summary>
    public sealed class BBT_DslSpec
    {
        /// <summary>
        /// Parse a JSON spec and accept either:
        /// 1) legacy DSL root object {engineVersion, outputType, expression, sources}
        /// 2) new root object {name, dslSpec:{ ... }} (dslSpec may be an object or a JSON string)
        /// </summary>
        public static BBT_DslSpec ParseFromConfigJson(string configJson)
        {
            // Null, empty and whitespace-only input are rejected before JsonDocument.Parse, which
            // throws a JsonException on text that is not valid JSON.
            if(string.IsNullOrWhiteSpace(configJson))
                throw new ArgumentException("DSL config_json darf nicht leer sein.", nameof(configJson));

            using JsonDocument doc = JsonDocument.Parse(configJson);
            JsonElement root = doc.RootElement;

            // Unwrap root.dslSpec / root.dsl_spec if present
            if(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out JsonElement nestedSpec))
            {
                root = nestedSpec;
            }
            else if(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out JsonElement nestedSpecSnake))
            {
                root = nestedSpecSnake;
            }

            // Allow dslSpec to be a JSON string
            if(root.ValueKind == JsonValueKind.String)
            {
                var nestedJson = root.GetString();
                if(!string.IsNullOrWhiteSpace(nestedJson))
                {
                    using var nestedDoc = JsonDocument.Parse(nestedJson);
                    // Clone detaches the element from nestedDoc, which is disposed when this block
                    // ends; without it every later read of root would touch a disposed document.
                    root = nestedDoc.RootElement.Clone();
                }
            }

            // Reached with an array, number or other non-object root, whether at top level or
            // after unwrapping.
            if(root.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("DSL Spec muss ein JSON Object sein.");

            // A non-string value such as engineVersion: 2 counts as absent, so the result is "1"
            // unless engine_version holds a string.
            var engineVersion = GetString(root, "engineVersion", null)
                                ?? GetString(root, "engine_version", null)
                                ?? "1";

            // Names match case-insensitively, so "decimal" works; an unknown name yields null and
            // moves on to the snake_case key, then to Decimal.
            var outputType = ParseEnum<BBT_DslOutputType>(root, "outputType", null)
                             ?? ParseEnum<BBT_DslOutputType>(root, "output_type", null)
                             ?? BBT_DslOutputType.Decimal;

            var nullHandling = ParseEnum<BBT_DslNullHandling>(root, "nullHandling", null)
                               ?? ParseEnum<BBT_DslNullHandling>(root, "null_handling", null)
                               ?? BBT_DslNullHandling.PropagateNulls;

            // The snake_case value is the default for the camelCase lookup, so camelCase wins only
            // when it is JSON true or false; forceRecompute: "true" with force_recompute: true
            // gives true from the snake_case key.
            var forceRecompute = GetBool(root, "forceRecompute", GetBool(root, "force_recompute", false));
            var persistValuesToDatabase = GetBool(root, "persistValuesToDatabase", GetBool(root, "persist_values_to_database", true));

            var session = BBT_DslSessionSpec.DefaultUsEquitiesSession;
            // Only the camelCase key session is read; a missing or non-object value keeps the 9:30
            // to 16:00 default.
            if(root.TryGetProperty("session", out JsonElement sessionElement) && sessionElement.ValueKind == JsonValueKind.Object)
            {
                session = BBT_DslSessionSpec.Parse(sessionElement);
            }

            IReadOnlyList<BBT_DslSourceSpec> sources = Array.Empty<BBT_DslSourceSpec>();
            if(root.TryGetProperty("sources", out JsonElement sourcesElement) && sourcesElement.ValueKind == JsonValueKind.Array)
            {
                var list = new List<BBT_DslSourceSpec>();
                // Non-object entries are skipped without error, so an array of a number and one
                // object yields one source.
                foreach(var sourceElement in sourcesElement.EnumerateArray())
                {
                    if(sourceElement.ValueKind != JsonValueKind.Object)
                        continue;
                    list.Add(BBT_DslSourceSpec.Parse(sourceElement));
                }
                sources = list;
            }

            IReadOnlyList<BBT_DslDebugOutputSpec> debugOutputs = Array.Empty<BBT_DslDebugOutputSpec>();
            // If debugOutputs exists but is not an array, debug_outputs is tried instead; when
            // both are arrays only debugOutputs is read.
            if(root.TryGetProperty("debugOutputs", out JsonElement debugElement) && debugElement.ValueKind == JsonValueKind.Array)
            {
                var list = new List<BBT_DslDebugOutputSpec>();
                foreach(var el in debugElement.EnumerateArray())
                {
                    if(el.ValueKind != JsonValueKind.Object)
                        continue;
                    list.Add(BBT_DslDebugOutputSpec.Parse(el));
                }
                debugOutputs = list;
            }
            else if(root.TryGetProperty("debug_outputs", out JsonElement debugElementSnake) && debugElementSnake.ValueKind == JsonValueKind.Array)
            {
                var list = new List<BBT_DslDebugOutputSpec>();
                foreach(var el in debugElementSnake.EnumerateArray())
                {
                    if(el.ValueKind != JsonValueKind.Object)
                        continue;
                    list.Add(BBT_DslDebugOutputSpec.Parse(el));
                }
                debugOutputs = list;
            }

            // Only the exact key expression is accepted here; whether its value is a valid
            // expression is left to ParseExpression.
            if(!root.TryGetProperty("expression", out JsonElement expressionElement))
                throw new ArgumentException("DSL Spec benötigt property 'expression'.");

            var expression = BBT_DslExpressionParser.ParseExpression(expressionElement);

            return new BBT_DslSpec
            {
                EngineVersion = engineVersion,
                OutputType = outputType,
                NullHandling = nullHandling,
                ForceRecompute = forceRecompute,
                PersistValuesToDatabase = persistValuesToDatabase,
                Session = session,
                Sources = sources,
                DebugOutputs = debugOutputs,
                Expression = expression
            };
        }

        /// <summary>
        /// Returns defaultValue when the property is missing or not a JSON string; an empty string
        /// is returned as is.
        /// </summary>
        private static string? GetString(JsonElement root, string propertyName, string? defaultValue)
        {
            if(root.TryGetProperty(propertyName, out JsonElement el) && el.ValueKind == JsonValueKind.String)
                return el.GetString() ?? defaultValue;
            return defaultValue;
        }

        /// <summary>
        /// Only JSON true and false count; strings, numbers and null all give defaultValue.
        /// </summary>
        private static bool GetBool(JsonElement root, string propertyName, bool defaultValue)
        {
            if(!root.TryGetProperty(propertyName, out JsonElement el))
                return defaultValue;
            if(el.ValueKind == JsonValueKind.True)
                return true;
            if(el.ValueKind == JsonValueKind.False)
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Returns null instead of throwing for absent, blank or unknown values so callers can
        /// chain ?? fallbacks; Enum.TryParse also accepts numeric text, so "1" yields the value
        /// with underlying number 1.
        /// </summary>
        private static TEnum? ParseEnum<TEnum>(JsonElement root, string propertyName, TEnum? defaultValue) where TEnum : struct
        {
            if(root.TryGetProperty(propertyName, out JsonElement el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if(!string.IsNullOrWhiteSpace(s) && Enum.TryParse<TEnum>(s, ignoreCase: true, out var parsed))
                    return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// These initializers match the parser's fallbacks and take effect only when a spec is
        /// built directly with an object initializer that leaves them out.
        /// </summary>
        public string EngineVersion { get; init; } = "1";
        public BBT_DslOutputType OutputType { get; init; } = BBT_DslOutputType.Decimal;
        public BBT_DslSessionSpec Session { get; init; } = BBT_DslSessionSpec.DefaultUsEquitiesSession;
        public BBT_DslNullHandling NullHandling { get; init; } = BBT_DslNullHandling.PropagateNulls;
        public bool ForceRecompute { get; init; } = false;
        public bool PersistValuesToDatabase { get; init; } = true;
        public BBT_DslExpression Expression { get; init; } = new BBT_DslConstantExpression(0m);
        public IReadOnlyList<BBT_DslSourceSpec> Sources { get; init; } = Array.Empty<BBT_DslSourceSpec>();
        public IReadOnlyList<BBT_DslDebugOutputSpec> DebugOutputs { get; init; } = Array.Empty<BBT_DslDebugOutputSpec>();
    }

    /// <summary>
    /// One named debug output with its own output type and expression; Parse trims the name, so "
    /// ma20 " becomes "ma20".
    /// </summary>
    public sealed record BBT_DslDebugOutputSpec(string Name, BBT_DslOutputType OutputType, BBT_DslExpression Expression)
    {
        public static BBT_DslDebugOutputSpec Parse(JsonElement element)
        {
            // The name is read before the expression so the missing-expression error can include
            // it; an empty string passes this check.
            var name = GetString(element, "name", null) ?? throw new ArgumentException("debugOutputs[].name ist Pflicht.");
            var outputType = ParseEnum<BBT_DslOutputType>(element, "outputType", null)
                             ?? ParseEnum<BBT_DslOutputType>(element, "output_type", null)
                             ?? BBT_DslOutputType.Decimal;

            // expr is looked up only when expression is absent, not when expression is present but
            // fails to parse.
            if(!element.TryGetProperty("expression", out JsonElement exprElement))
            {
                if(!element.TryGetProperty("expr", out exprElement))
                    throw new ArgumentException($"debugOutputs['{name}'] benötigt 'expression' (oder 'expr').");
            }

            var expression = BBT_DslExpressionParser.ParseExpression(exprElement);
            return new BBT_DslDebugOutputSpec(name.Trim(), outputType, expression);
        }

        /// <summary>
        /// Same lookup rules as the GetString and ParseEnum helpers in BBT_DslSpec.
        /// </summary>
        private static string? GetString(JsonElement root, string propertyName, string? defaultValue)
        {
            if(root.TryGetProperty(propertyName, out JsonElement el) && el.ValueKind == JsonValueKind.String)
                return el.GetString() ?? defaultValue;
            return defaultValue;
        }

        private static TEnum? ParseEnum<TEnum>(JsonElement root, string propertyName, TEnum? defaultValue) where TEnum : struct
        {
            if(root.TryGetProperty(propertyName, out JsonElement el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if(!string.IsNullOrWhiteSpace(s) && Enum.TryParse<TEnum>(s, ignoreCase: true, out var parsed))
                    return parsed;
            }
            return defaultValue;
        }
    }
}
