/*
 * Holds a trading session's open and close times of day and builds one from a JSON object, keeping
 * 9:30 and 16:00 for any time not given or not parsable.
 */
using System;
using System.Text.Json;

namespace PelviTec
{
    public sealed record BBT_DslSessionSpec(TimeOnly SessionOpen, TimeOnly SessionClose)
    {
        /// <summary>
        /// One instance is shared by every spec that uses the default; positional record properties
        /// are init-only, so it cannot be altered.
        /// </summary>
        public static BBT_DslSessionSpec DefaultUsEquitiesSession { get; } = new(new TimeOnly(9, 30), new TimeOnly(16, 0));

        public static BBT_DslSessionSpec Parse(JsonElement sessionElement)
        {
            // Accept both "open"/"close" (legacy) and "sessionOpen"/"sessionClose" (used by config_json)
            var sessionOpen = new TimeOnly(9, 30);
            var sessionClose = new TimeOnly(16, 0);

            // Keys are applied in a fixed order, open/close, then sessionOpen/sessionClose, then
            // session_open/session_close, so the last valid one wins: open "09:00" with
            // session_open "10:00" gives 10:00.
            if(sessionElement.TryGetProperty("open", out JsonElement openElement) && openElement.ValueKind == JsonValueKind.String)
            {
                // A value that does not parse leaves the earlier one in place.
                if (TimeOnly.TryParse(openElement.GetString(), out var parsedOpen)) sessionOpen = parsedOpen;
            }
            if(sessionElement.TryGetProperty("close", out JsonElement closeElement) && closeElement.ValueKind == JsonValueKind.String)
            {
                // TryParse here uses the current culture's time formats, and non-string values are
                // ignored like missing keys.
                if (TimeOnly.TryParse(closeElement.GetString(), out var parsedClose)) sessionClose = parsedClose;
            }
            if(sessionElement.TryGetProperty("sessionOpen", out JsonElement sessionOpenElement) && sessionOpenElement.ValueKind == JsonValueKind.String)
            {
                if (TimeOnly.TryParse(sessionOpenElement.GetString(), out var parsedOpen)) sessionOpen = parsedOpen;
            }
            if(sessionElement.TryGetProperty("sessionClose", out JsonElement sessionCloseElement) && sessionCloseElement.ValueKind == JsonValueKind.String)
            {
                if (TimeOnly.TryParse(sessionCloseElement.GetString(), out var parsedClose)) sessionClose = parsedClose;
            }

            if(sessionElement.TryGetProperty("session_open", out JsonElement sessionOpenSnake) && sessionOpenSnake.ValueKind == JsonValueKind.String)
            {
                if (TimeOnly.TryParse(sessionOpenSnake.GetString(), out var parsedOpen)) sessionOpen = parsedOpen;
            }
            if(sessionElement.TryGetProperty("session_close", out JsonElement sessionCloseSnake) && sessionCloseSnake.ValueKind == JsonValueKind.String)
            {
                if (TimeOnly.TryParse(sessionCloseSnake.GetString(), out var parsedClose)) sessionClose = parsedClose;
            }

            return new BBT_DslSessionSpec(sessionOpen, sessionClose);
        }
    }
}
