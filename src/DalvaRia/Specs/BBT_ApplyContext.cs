/*
 * Turns an optional JSON context string into an immutable set of caller data and permission flags
 * that the backend can check before it applies changes. TryParse is the only way the shown code
 * builds one. It reads each snake_case key only when the JSON value has the expected kind and
 * otherwise leaves null or false. It returns null instead of throwing when the input is blank, is
 * not an object or cannot be read.
 */
using System;
using System.Text.Json;

namespace DalvaRia.Specs
{
    /// <summary>
    /// Kontext-Daten aus dem MCP-Server (insb. user_id), damit das Backend Berechtigungen erzwingen kann.
    /// </summary>
    public sealed class BBT_ApplyContext
    {
        public string? RequestId { get; init; }
        public long? UserId { get; init; }

        /// <summary>
        /// Wenn false: Delete-Aktionen werden verhindert/ignoriert.
        /// </summary>
        public bool AllowDeletes { get; init; } = false;

        /// <summary>
        /// Wenn false: Run/Execution-Aktionen (z.B. StartBacktest) werden verhindert/ignoriert.
        /// </summary>
        public bool AllowRunExecutionTools { get; init; } = false;

        /// <summary>
        /// Optional: Intent-Text des Aufrufers (z.B. "bots" oder "bot").
        /// </summary>
        public string? StrategyApplyIntent { get; init; }

        /// <summary>
        /// Wenn gesetzt: darf nur diese StrategyId modifiziert werden.
        /// </summary>
        public long? EnforcedStrategyId { get; init; }

        /// <summary>
        /// Optional: Original-Nutzerprompt (Kontext für Fehlermeldungen).
        /// </summary>
        public string? UserMessage { get; init; }

        /// <summary>
        /// On any parse problem the whole context is null, never a partial one, so callers see a
        /// malformed context the same way as an absent one.
        /// </summary>
        public static BBT_ApplyContext? TryParse(string? contextJson)
        {
            if (string.IsNullOrWhiteSpace(contextJson)) return null;

            try
            {
                using var doc = JsonDocument.Parse(contextJson);
                // A JSON array or scalar at the root, for example "[1]", yields null rather than
                // an empty context.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

                var candidate = doc.RootElement;

                var requestId = candidate.TryGetProperty("request_id", out var rid) && rid.ValueKind == JsonValueKind.String
                    ? rid.GetString()
                    : null;

                // Only the Number kind is checked. A number that does not fit a long, such as 1.5,
                // makes GetInt64 throw, and the catch below turns that into a null result for the
                // entire context.
                long? userId = candidate.TryGetProperty("user_id", out var uid) && uid.ValueKind == JsonValueKind.Number
                    ? uid.GetInt64()
                    : null;

                // Only a real JSON true enables deletes. A string "true", a number or a missing
                // key all leave it false, the same as the property default.
                var allowDeletes = candidate.TryGetProperty("allow_deletes", out var ad) && (ad.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? ad.GetBoolean()
                    : false;

                var allowRunTools = candidate.TryGetProperty("allow_run_execution_tools", out var ar) && (ar.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? ar.GetBoolean()
                    : false;

                var intent = candidate.TryGetProperty("strategy_apply_intent", out var it) && it.ValueKind == JsonValueKind.String
                    ? it.GetString()
                    : null;

                long? enforcedStrategyId = candidate.TryGetProperty("enforced_strategy_id", out var esid) && esid.ValueKind == JsonValueKind.Number
                    ? esid.GetInt64()
                    : null;

                var userMessage = candidate.TryGetProperty("user_message", out var umsg) && umsg.ValueKind == JsonValueKind.String
                    ? umsg.GetString()
                    : null;

                return new BBT_ApplyContext
                {
                    RequestId = requestId,
                    UserId = userId,
                    AllowDeletes = allowDeletes,
                    AllowRunExecutionTools = allowRunTools,
                    StrategyApplyIntent = intent,
                    EnforcedStrategyId = enforcedStrategyId,
                    UserMessage = userMessage
                };
            }
            catch
            {
                // Every exception ends here, including a JsonException from malformed text.
                return null;
            }
        }
    }
}
