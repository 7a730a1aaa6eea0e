using System;
using System.Text.Json;

namespace PelviTec
{
    /// <summary>
    /// Times of day only, with no date or time zone attached.
    /// </summary>
    public sealed record BBT_DslSessionSpec(TimeOnly SessionOpen, TimeOnly SessionClose)
    {
        public static BBT_DslSessionSpec DefaultUsEquitiesSession { get; } = new(new TimeOnly(9, 30), new TimeOnly(16, 0));

        public static BBT_DslSessionSpec Parse(JsonElement sessionElement)
        {
            // Accept both "open"/"close" (legacy) and "sessionOpen"/"sessionClose" (used by config_json)
            var sessionOpen = new TimeOnly(9, 30);
            var sessionClose = new TimeOnly(16, 0);

            // Keys are applied in order: open/close, then sessionOpen/sessionClose, then
            // session_open/session_close. The last valid key present wins.
            if(sessionElement.TryGetProperty("open", out JsonElement openElement) && openElement.ValueKind == JsonValueKind.String)
            {
                // On failure TryParse writes midnight into the variable, overwriting the earlier
                // value unless a later key sets it again.
                TimeOnly.TryParse(openElement.GetString(), out sessionOpen);
            }
            if(sessionElement.TryGetProperty("close", out JsonElement closeElement) && closeElement.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(closeElement.GetString(), out sessionClose);
            }
            if(sessionElement.TryGetProperty("sessionOpen", out JsonElement sessionOpenElement) && sessionOpenElement.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(sessionOpenElement.GetString(), out sessionOpen);
            }
            if(sessionElement.TryGetProperty("sessionClose", out JsonElement sessionCloseElement) && sessionCloseElement.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(sessionCloseElement.GetString(), out sessionClose);
            }

            if(sessionElement.TryGetProperty("session_open", out JsonElement sessionOpenSnake) && sessionOpenSnake.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(sessionOpenSnake.GetString(), out sessionOpen);
            }
            if(sessionElement.TryGetProperty("session_close", out JsonElement sessionCloseSnake) && sessionCloseSnake.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(sessionCloseSnake.GetString(), out sessionClose);
            }

            return new BBT_DslSessionSpec(sessionOpen, sessionClose);
        }
    }
}
