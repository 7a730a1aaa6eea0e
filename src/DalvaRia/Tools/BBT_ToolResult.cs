/*
 * Builds indented JSON strings that report a tool call's outcome. The success forms set ok to true
 * and carry either an entity summary or a typed data payload, and their warning and follow-up
 * lists are always arrays. The failure form sets ok to false and nests a code, message and
 * details. Every form goes through Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalvaRia.Tools;

public static class BBT_ToolResult
{
    public static string Json(object payload)
    {
        // Property names are kept exactly as the anonymous types declare them, because no naming
        // policy is set.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    public static string Ok(
        string? entityType = null,
        long? entityId = null,
        string? entityName = null,
        object? created = null,
        IEnumerable<string>? warnings = null,
        IEnumerable<string>? nextActions = null,
        object? details = null)
    {
        // Entity is null only when all three fields are null. If only entityId 5 is given, entity
        // still holds all three fields, with the other two null.
        return Json(new
        {
            ok = true,
            entity = entityType == null && entityId == null && entityName == null
                ? null
                : new
                {
                    entityType,
                    entityId,
                    entityName
                },
            created,
            warnings = (warnings ?? Array.Empty<string>()).ToArray(),
            nextActions = (nextActions ?? Array.Empty<string>()).ToArray(),
            details
        });
    }

    /// <summary>
    /// Typed result form: the result type names what data holds; context carries the caller's
    /// bookkeeping (mapped keys, policies, repairs).
    /// </summary>
    public static string Ok(
        string resultType,
        object? data,
        IEnumerable<string>? warnings = null,
        IEnumerable<string>? suggested_next_tools = null,
        object? context = null)
    {
        // Null lists become empty arrays, so readers never see null there.
        return Json(new
        {
            ok = true,
            type = resultType,
            data,
            warnings = (warnings ?? Array.Empty<string>()).ToArray(),
            suggested_next_tools = (suggested_next_tools ?? Array.Empty<string>()).ToArray(),
            context
        });
    }

    public static string Error(string code, string message, object? details = null)
    {
        // Details is written even when it is null.
        return Json(new
        {
            ok = false,
            error = new
            {
                code,
                message,
                details
            }
        });
    }
}
