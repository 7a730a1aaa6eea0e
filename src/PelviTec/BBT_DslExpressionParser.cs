/*
 * Turns a JSON expression tree from the strategy JSON into a tree of BBT_Dsl node objects.
 * ParseExpression is the recursive entry point: it reads the node's kind, first tries operator
 * names as shorthand binary or unary nodes, and otherwise dispatches to a per-kind helper. Each
 * helper checks its required properties, parses child nodes by calling ParseExpression again, and
 * builds one node. Option quotes go further, through ParseOptionSelector, ParseExpirySelection and
 * ParseStrikeSelection. The class keeps no state, and bad or unknown input ends in an
 * ArgumentException, or a NotSupportedException for the intraday statistic's data source and
 * metric.
 */
using System;
using System.Text.Json;

namespace PelviTec
{
    /// <summary>
    /// Dünner Parser für die JSON-DSL im Strategy-JSON.
    ///
    /// Unterstützt bewusst mehrere JSON-Varianten, damit weder UI- noch Backend-Vertrag brechen:
    ///
    /// 1) Unified Style (vom Dev-Stil her bevorzugt):
    ///    { "kind": "binary", "op": "add", "left": {...}, "right": {...} }
    ///
    /// 2) Backend/operationsnamen direkt als 'kind' (z.B. aus dem UI oder anderen Stacks):
    ///    { "kind": "add", "left": {...}, "right": {...} }
    ///    { "kind": "gt", "left": {...}, "right": {...} }
    ///    { "kind": "abs", "arg": {...} }
    ///
    /// 3) Alias 'type' statt 'kind' (z.B. frühere UI-Konventionen):
    ///    { "type": "add", "left": {...}, "right": {...} }
    /// </summary>
    internal static class BBT_DslExpressionParser
    {
        /// <summary>
        /// Recursion depth follows the JSON nesting, with one ParseExpression call per nested
        /// object; this method sets no depth limit of its own.
        /// </summary>
        public static BBT_DslExpression ParseExpression(JsonElement element)
        {
            // Arrays, numbers, strings and null are rejected here, so every child slot such as
            // left, arg or expr must hold an object.
            if (element.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("DSL expression muss ein JSON Object sein.");

            // GetString only returns string values, so a non-string "kind" counts as absent and
            // "type" is tried next; for example {"kind":1,"type":"add",...} parses as add. When
            // both are strings, "kind" wins.
            string kind = GetString(element, "kind") ?? GetString(element, "type")
                          ?? throw new ArgumentException("DSL expression benötigt 'kind' (oder Alias 'type').");

            // Trimming and lower-casing make " ADD " and "add" equivalent. The error message in
            // the default case still shows the kind as written.
            var normalizedKind = kind.Trim().ToLowerInvariant();

            // ----------------------------------------------------------
            // 1) Binary-Operationen (unabhängig vom 'kind'-Style):
            //
            //    a) "kind": "binary" + "op": "add"
            //    b) "kind": "add" (ohne 'op')
            //    c) "type": "add"
            //
            // Wir normalisieren alles auf die "kind"-Ebene (z.B. "add", "sub", "gt").
            // ----------------------------------------------------------
            if (normalizedKind is "add" or "sub" or "mul" or "div" or
                                  "gt" or "gte" or "lt" or "lte" or "eq" or "neq" or
                                  "and" or "or")
            {
                // A shorthand operator without both operands falls through the remaining checks.
                // None of these names appears in the switch below, so {"kind":"add","left":{...}}
                // with no "right" ends at the default case with "unknown kind" rather than a
                // missing-operand message.
                if (element.TryGetProperty("left", out var jLeft) &&
                    element.TryGetProperty("right", out var jRight))
                {
                    // The left operand is parsed before the right one, so an error inside left is
                    // reported first.
                    var left = ParseExpression(jLeft);
                    var right = ParseExpression(jRight);

                    // On this path the stored operator is the normalized kind, for example "gt"
                    // for "GT". ParseBinary instead passes its "op" text exactly as written.
                    return new BBT_DslBinaryExpression(normalizedKind, left, right);
                }
            }

            // ----------------------------------------------------------
            // 2) Unary-Operationen (z.B. abs, not, neg):
            // ----------------------------------------------------------
            if (normalizedKind is "abs" or "not" or "neg")
            {
                // As with the binary shorthand, a missing "arg" falls through to the default
                // case's unknown-kind error.
                if (element.TryGetProperty("arg", out var jArg))
                {
                    return new BBT_DslUnaryExpression(normalizedKind, ParseExpression(jArg));
                }
            }

            // ----------------------------------------------------------
            // 3) Explizite Node-Kinds (ohne impliziten Style):
            // ----------------------------------------------------------
            switch (normalizedKind)
            {
                case "const":
                    return ParseConst(element);

                case "source":
                    return ParseSource(element);

                // Both spellings lead to the same parser.
                case "intraday_bucket_stat":
                case "intraday_bucket":
                    return ParseIntradayBucketStat(element);

                case "unary":
                    return ParseUnary(element);

                case "binary":
                    return ParseBinary(element);

                case "if":
                    return ParseIf(element);

                case "shift":
                    return ParseShift(element);

                case "rolling":
                    return ParseRolling(element);

                // rolling_mean and rolling_std become the same node type as "rolling", with the
                // operator fixed instead of read from "op".
                case "rolling_mean":
                    return ParseRollingWithFixedOp(element, "mean");

                case "rolling_std":
                    return ParseRollingWithFixedOp(element, "std");

                case "pct_change":
                    return ParsePctChange(element);

                case "cross_up":
                    return ParseCross(element, isUp: true);

                case "cross_down":
                    return ParseCross(element, isUp: false);

                case "ema":
                    return ParseEma(element);

                case "opening_range":
                    return ParseOpeningRange(element);

                case "session_value":
                    return ParseSessionValue(element);

                // session_ms and ms_of_day take no properties; any other fields on the object are
                // ignored.
                case "session_ms":
                    return new BBT_DslSessionMsExpression();

                case "ms_of_day":
                case "msday":
                    return new BBT_DslMsOfDayExpression();

                case "option_quote":
                    return ParseOptionQuote(element);

                default:
                    // Only names not handled above reach this point, including shorthand operators
                    // that lacked their operands.
                    throw new ArgumentException($"Unbekannter DSL expression kind '{kind}'.");
            }
        }

        // ------------------------------------------------------------

        private static BBT_DslExpression ParseIntradayBucketStat(JsonElement element)
        {
            // Pflicht: Quelle + Messgröße
            var dataSource = GetString(element, "data_source")
                           ?? GetString(element, "dataSource")
                           ?? throw new ArgumentException("intraday_bucket_stat benötigt 'data_source'.");

            // data_source is read first, so a missing data_source is reported before a missing
            // metric.
            var metric = GetString(element, "metric")
                        ?? throw new ArgumentException("intraday_bucket_stat benötigt 'metric'.");

            // --- Zeitraum: ENTWEDER lookback_years ODER explizites Datum von/bis ---
            var lookbackYears = GetInt(element, "lookback_years") ?? GetInt(element, "lookbackYears");

            // For each date the snake_case key wins over the camelCase one when both are strings.
            var fromDateText = GetString(element, "from_date") ?? GetString(element, "fromDate");
            var toDateText = GetString(element, "to_date") ?? GetString(element, "toDate");

            DateOnly? fromDateInclusive = null;
            DateOnly? toDateInclusive = null;

            // Whitespace-only dates count as absent, the same as missing ones.
            var hasFrom = !string.IsNullOrWhiteSpace(fromDateText);
            var hasTo = !string.IsNullOrWhiteSpace(toDateText);

            // Exactly one date given is an error, for example from_date alone. When neither is
            // given, the lookback branch below applies.
            if (hasFrom != hasTo)
                throw new ArgumentException("intraday_bucket_stat benötigt entweder lookback_years ODER (from_date UND to_date).");

            if (hasFrom && hasTo)
            {
                // DateOnly.TryParse without a format or culture argument uses the current culture,
                // so the formats it accepts follow that culture.
                if (!DateOnly.TryParse(fromDateText, out var fromDate) || !DateOnly.TryParse(toDateText, out var toDate))
                    throw new ArgumentException("intraday_bucket_stat.from_date/to_date müssen YYYY-MM-DD sein.");

                // Equal dates are allowed and give a one-day range, since both ends are inclusive.
                if (toDate < fromDate)
                    throw new ArgumentException("intraday_bucket_stat: to_date darf nicht vor from_date liegen.");

                fromDateInclusive = fromDate;
                toDateInclusive = toDate;

                // This check runs after the dates are parsed, so malformed or reversed dates are
                // reported before the "not both" conflict.
                if (lookbackYears != null)
                    throw new ArgumentException("intraday_bucket_stat: nutze entweder lookback_years ODER from_date/to_date (nicht beides).");
            }
            else
            {
                // Without dates, lookback_years must be a positive integer. GetInt also accepts a
                // numeric string, so "3" works like 3.
                if (lookbackYears == null || lookbackYears.Value <= 0)
                    throw new ArgumentException("intraday_bucket_stat.lookback_years muss > 0 sein (wenn kein from/to gesetzt ist).");
            }

            // --- Weekday-Filter (universell): primär ÜBER BITMASKE (1..127) ---
            // Mapping: Sonntag=1, Montag=2, Dienstag=4, Mittwoch=8, Donnerstag=16, Freitag=32, Samstag=64
            // Wir bevorzugen 'weekday_bitmask', akzeptieren aber auch 'weekday' bzw. 'weekday_filter':
            // - Zahl: 0..6 = So..Sa (0=So) ODER 1..7 = Mo..So (7=So)
            // - String: 'Mon'|'Monday'|'Mo' ... 'So'|'Sunday'|'Sonntag'
            var weekdayBitmask = GetInt(element, "weekday_bitmask") ?? GetInt(element, "weekdayBitmask");

            // An explicit weekday_bitmask takes precedence, and the weekday, weekday_filter and
            // weekdayFilter keys are then not read at all.
            if (weekdayBitmask == null)
            {
                // kompatibel: Zahl oder String
                var wdNum = GetInt(element, "weekday") ?? GetInt(element, "weekday_filter") ?? GetInt(element, "weekdayFilter");
                // The numeric lookup runs over all three keys before any text lookup, so a numeric
                // weekday_filter beats a textual weekday. A string such as "3" counts as numeric
                // here because GetInt parses it.
                if (wdNum != null)
                {
                    // The two numbering schemes agree on 1..6 (1 is Monday in both), so the first
                    // range covers them. For example 3 gives 1<<3 = 8 (Wednesday), and 0 gives 1
                    // (Sunday).
                    var num = wdNum.Value;

                    // akzeptiere 0..6 (So..Sa) oder 1..7 (Mo..So)
                    if (num >= 0 && num <= 6)
                        weekdayBitmask = 1 << num;
                    else if (num >= 1 && num <= 7)
                    {
                        // Only 7 gets past the first range into this branch, so dayIndex becomes 0
                        // and the mask 1, which is Sunday, the same bit as 0. Values such as 8 or
                        // -1 fall to the error below.
                        var dayIndex = (num == 7) ? 0 : num; // 7=So -> 0
                        weekdayBitmask = 1 << dayIndex;
                    }
                    else
                        throw new ArgumentException("intraday_bucket_stat.weekday als Zahl muss 0..6 (So..Sa) oder 1..7 (Mo..So) sein.");
                }
                else
                {
                    // This is reached only when none of the keys held an integer. A non-integer
                    // number such as 2.5 is neither an int nor a string, so it leaves the filter
                    // null and no weekday filter applies.
                    var wdText = GetString(element, "weekday") ?? GetString(element, "weekday_filter") ?? GetString(element, "weekdayFilter");
                    if (!string.IsNullOrWhiteSpace(wdText))
                    {
                        // The text match is case-insensitive and trims whitespace. It yields a
                        // single bit in the same Sunday=1 scheme.
                        if (!TryParseWeekdayToBitmask(wdText, out var bit))
                            throw new ArgumentException("intraday_bucket_stat.weekday muss ein gültiger Wochentag sein (z.B. 'Mon', 'Tue', 'Mo', 'Di' oder 'Monday').");
                        weekdayBitmask = bit;
                    }
                }
            }

            // Bitmask validieren
            if (weekdayBitmask != null)
            {
                // Masks derived from weekday are single bits from 1 to 64 and always pass. The
                // check matters for a direct weekday_bitmask: 0 (no days) and values above 127 are
                // rejected. Mon–Fri is 2+4+8+16+32 = 62. A null mask means no filter.
                if (weekdayBitmask.Value < 1 || weekdayBitmask.Value > 127)
                    throw new ArgumentException("intraday_bucket_stat.weekday_bitmask muss zwischen 1 und 127 liegen.");
            }

            // Jetzt: Nur SPX_MINUTE + 'close_minus_open' ist definiert.
            if (!string.Equals(dataSource.Trim(), "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("intraday_bucket_stat unterstützt aktuell nur data_source='SPX_MINUTE'.");

            // The metric is stored trimmed but with its original case. This check runs only after
            // the period and weekday checks, so those errors come before "unsupported".
            var m = metric.Trim();
            // Both spellings are accepted and passed on as given, so the node may carry either
            // one.
            if (!string.Equals(m, "close_minus_open", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(m, "minute_close_minus_open", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("intraday_bucket_stat unterstützt aktuell nur metric='close_minus_open' oder metric='minute_close_minus_open'.");

            // AST erstellen
            return new BBT_DslIntradayBucketStatExpression(
                DataSource: dataSource.Trim(),
                Metric: m,
                LookbackYears: lookbackYears,
                FromDate: fromDateInclusive,
                ToDate: toDateInclusive,
                WeekdayBitmask: weekdayBitmask
            );
        }

        /// <summary>
        /// Recognizes German and English short and long day names, so "do" is Thursday and "so" is
        /// Sunday. For unknown text it returns false and leaves bitmask at 0.
        /// </summary>
        private static bool TryParseWeekdayToBitmask(string text, out int bitmask)
        {
            bitmask = 0;
            var wd = text.Trim().ToLowerInvariant();

            if (wd is "mo" or "montag" or "mon" or "monday") { bitmask = 2; return true; }
            if (wd is "di" or "dienstag" or "tue" or "tuesday") { bitmask = 4; return true; }
            if (wd is "mi" or "mittwoch" or "wed" or "wednesday") { bitmask = 8; return true; }
            if (wd is "do" or "donnerstag" or "thu" or "thursday") { bitmask = 16; return true; }
            if (wd is "fr" or "freitag" or "fri" or "friday") { bitmask = 32; return true; }
            if (wd is "sa" or "samstag" or "sat" or "saturday") { bitmask = 64; return true; }
            if (wd is "so" or "sonntag" or "sun" or "sunday") { bitmask = 1; return true; }

            return false;
        }

        /// <summary>
        /// The result is a decimal constant for numbers and numeric strings, or a boolean constant
        /// for true and false.
        /// </summary>
        private static BBT_DslExpression ParseConst(JsonElement element)
        {
            // The property must exist, but its kind is checked only in the branches below; a JSON
            // null reaches the final error.
            if (!element.TryGetProperty("value", out var jValue))
                throw new ArgumentException("const benötigt 'value'.");

            // optionale Einheit direkt am const (z.B. unit='%')
            string? unit = null;
            // A non-string "unit" is ignored rather than rejected.
            if (element.TryGetProperty("unit", out var jUnit) && jUnit.ValueKind == JsonValueKind.String)
                unit = jUnit.GetString();

            // A number outside the decimal range fails TryGetDecimal and falls through to the
            // final error. Example: value 5 with unit "%" gives 0.05.
            if (jValue.ValueKind == JsonValueKind.Number && jValue.TryGetDecimal(out var dec))
                return new BBT_DslConstantExpression(ApplyUnit(dec, unit));

            if (jValue.ValueKind == JsonValueKind.String)
            {
                // neu: '%'-Notation direkt in String zulassen (z.B. "0.1%")
                var parsed = ParseDecimalStringWithUnit(jValue.GetString(), unit);
                // A null result, from blank text or text that does not parse, becomes the error
                // below.
                if (parsed != null) return new BBT_DslConstantExpression(parsed.Value);

                throw new ArgumentException("const.value als String muss eine Zahl sein (optional mit '%', z.B. '0.1%').");
            }

            // Any "unit" is ignored for boolean values.
            if (jValue.ValueKind == JsonValueKind.True) return new BBT_DslConstantBoolExpression(true);
            if (jValue.ValueKind == JsonValueKind.False) return new BBT_DslConstantBoolExpression(false);

            // Reached for null, arrays, objects and numbers too large for decimal.
            throw new ArgumentException("const.value muss number oder bool sein.");
        }

        /// <summary>
        /// Units are compared trimmed and case-insensitively. Only the four percent spellings
        /// change the value; any other unit returns it unchanged.
        /// </summary>
        private static decimal ApplyUnit(decimal value, string? unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
                return value;

            var u = unit.Trim().ToLowerInvariant();
            // '%' wird als value/100 normalisiert
            if (u is "%" or "percent" or "percentage" or "prozent")
                return value / 100m;

            // bewusst: andere Einheiten aktuell nicht stillschweigend umrechnen
            return value;
        }

        // Hilfsparser für Strings wie "0.1%" oder "0,1" etc.
        private static decimal? ParseDecimalStringWithUnit(string? text, string? unit)
        {
            // Returning null lets ParseConst report the error with its own message.
            if (string.IsNullOrWhiteSpace(text)) return null;

            var t = text.Trim();

            // '%' am Ende sofort als percent erkennen
            var hasPercent = t.EndsWith("%", StringComparison.Ordinal);
            // A trailing '%' replaces the separate unit instead of combining with it. So "5%" with
            // unit "%" gives 0.05, not 0.0005.
            if (hasPercent)
            {
                // Only one '%' is removed; "5%%" leaves "5%", which fails to parse and returns
                // null.
                t = t[..^1].Trim();
                unit = "percent";
            }

            // deutsche Kommas tolerieren
            var normalized = t.Replace(',', '.');

            // Commas become dots before parsing, so "0,5" gives 0.5, but "1,234.5" becomes
            // "1.234.5" and fails. NumberStyles.Any also allows a sign, surrounding whitespace and
            // an exponent, so "-0,5%" gives -0.005 and "1e-3" gives 0.001.
            if (!decimal.TryParse(normalized, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
                return null;

            // The unit applied here is either the "%" found in the text or the one passed from the
            // const's "unit" property.
            return ApplyUnit(value, unit);
        }

        /// <summary>
        /// Only the snake_case key "data_source" is read here; the intraday statistic also accepts
        /// "dataSource".
        /// </summary>
        private static BBT_DslExpression ParseSource(JsonElement element)
        {
            var dataSource = GetString(element, "data_source")
                             ?? throw new ArgumentException("source benötigt 'data_source'.");
            // "field" is optional and may reach the node as null.
            var field = GetString(element, "field");
            return new BBT_DslSourceExpression(dataSource, field);
        }

        private static BBT_DslExpression ParseUnary(JsonElement element)
        {
            // The operator text is passed on as written and is not checked against abs, not or neg
            // here.
            var op = GetString(element, "op") ?? throw new ArgumentException("unary benötigt 'op'.");
            if (!element.TryGetProperty("arg", out var jArg))
                throw new ArgumentException("unary benötigt 'arg'.");

            return new BBT_DslUnaryExpression(op, ParseExpression(jArg));
        }

        private static BBT_DslExpression ParseBinary(JsonElement element)
        {
            // Unlike the shorthand form, "op" is not trimmed, lower-cased or checked against the
            // known operator names.
            var op = GetString(element, "op") ?? throw new ArgumentException("binary benötigt 'op'.");
            if (!element.TryGetProperty("left", out var jLeft)
                || !element.TryGetProperty("right", out var jRight))
                throw new ArgumentException("binary benötigt 'left' und 'right'.");

            return new BBT_DslBinaryExpression(op, ParseExpression(jLeft), ParseExpression(jRight));
        }

        private static BBT_DslExpression ParseIf(JsonElement element)
        {
            // All three branches are required, and they are parsed in the order condition, then,
            // else.
            if (!element.TryGetProperty("condition", out var jCond)
                || !element.TryGetProperty("then", out var jThen)
                || !element.TryGetProperty("else", out var jElse))
                throw new ArgumentException("if benötigt 'condition', 'then', 'else'.");

            return new BBT_DslIfExpression(
                ParseExpression(jCond),
                ParseExpression(jThen),
                ParseExpression(jElse));
        }

        private static BBT_DslExpression ParseShift(JsonElement element)
        {
            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException("shift benötigt 'expr'.");
            // Only a JSON object counts as an offset; an offset given as a plain number is
            // rejected.
            if (!element.TryGetProperty("offset", out var jOffset) || jOffset.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("shift benötigt 'offset' Object.");

            // Unlike GetInt, only JSON numbers that fit an Int32 count here. A string "5" or a
            // value like 1.5 is treated as absent, which can lead to the "needs minutes or
            // sessions" error.
            int? minutes = null;
            if (jOffset.TryGetProperty("minutes", out var jMin)
                && jMin.ValueKind == JsonValueKind.Number
                && jMin.TryGetInt32(out var minVal))
                minutes = minVal;

            int? sessions = null;
            if (jOffset.TryGetProperty("sessions", out var jSess)
                && jSess.ValueKind == JsonValueKind.Number
                && jSess.TryGetInt32(out var sessVal))
                sessions = sessVal;

            // Both minutes and sessions may be set together, and both are passed into the offset.
            if (minutes == null && sessions == null)
                throw new ArgumentException("shift.offset benötigt 'minutes' oder 'sessions'.");

            // Negative Offsets sind bewusst verboten: Sie würden einen Zugriff auf "gleiche oder künftige"
            // Minute/Session erlauben und damit zu Lookahead-Bias und verfälschten Backtests führen.
            if (minutes != null && minutes.Value <= 0)
                throw new ArgumentException("shift.offset.minutes muss > 0 sein. Für 'vorherige Minute' nutze offset: { minutes: 1 }. Negative Werte sind ungültig.");
            // Both shift checks use <= 0, so zero is rejected along with negative values for
            // minutes and sessions alike.
            if (sessions != null && sessions.Value <= 0)
                throw new ArgumentException("shift.offset.sessions muss > 0 sein. Für 'vorherige Session' nutze offset: { sessions: 1 }. 0/negative Werte sind ungültig.");

            // The offset is validated before the inner expression is parsed, so offset errors are
            // reported before errors inside "expr".
            return new BBT_DslShiftExpression(
                ParseExpression(jExpr),
                new BBT_DslShiftOffset(minutes, sessions));
        }

        /// <summary>
        /// The operator text and the window unit are passed on without being checked against any
        /// list.
        /// </summary>
        private static BBT_DslExpression ParseRolling(JsonElement element)
        {
            var op = GetString(element, "op") ?? throw new ArgumentException("rolling benötigt 'op'.");
            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException("rolling benötigt 'expr'.");
            if (!element.TryGetProperty("window", out var jWindow) || jWindow.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("rolling benötigt 'window' Object.");

            // A missing or non-string unit becomes "minute".
            var unit = GetString(jWindow, "unit") ?? "minute";
            int size = 0;
            if (jWindow.TryGetProperty("size", out var jSize)
                && jSize.ValueKind == JsonValueKind.Number
                && jSize.TryGetInt32(out var sizeVal))
                size = sizeVal;

            // A missing size, a non-number or a non-integer all leave size at 0 and end here, as
            // do zero and negative sizes.
            if (size <= 0)
                throw new ArgumentException("rolling.window.size muss > 0 sein.");

            return new BBT_DslRollingExpression(op, ParseExpression(jExpr), new BBT_DslWindow(unit, size));
        }

        // Unterstützt Alias-Operatoren, die implizit auf die generische rolling-Semantik gemappt werden.
        private static BBT_DslExpression ParseRollingWithFixedOp(JsonElement element, string fixedOp)
        {
            // Only the switch in ParseExpression calls this, with "mean" or "std", so the check
            // guards against a blank argument from a future caller.
            if (string.IsNullOrWhiteSpace(fixedOp))
                throw new ArgumentException("rolling_*: interner Fehler (fixedOp leer).");

            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException($"rolling_{fixedOp} benötigt 'expr'.");
            if (!element.TryGetProperty("window", out var jWindow) || jWindow.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"rolling_{fixedOp} benötigt 'window' Object.");

            var unit = GetString(jWindow, "unit") ?? "minute";
            int size = 0;
            if (jWindow.TryGetProperty("size", out var jSize)
                && jSize.ValueKind == JsonValueKind.Number
                && jSize.TryGetInt32(out var sizeVal))
                size = sizeVal;

            if (size <= 0)
                throw new ArgumentException("rolling.window.size muss > 0 sein.");

            // Any "op" in the JSON is ignored, and the size error above says "rolling.window.size"
            // rather than naming the alias.
            return new BBT_DslRollingExpression(fixedOp, ParseExpression(jExpr), new BBT_DslWindow(unit, size));
        }

        /// <summary>
        /// The offset rules match ParseShift, including the rejection of string values and values
        /// of 0 or less, and the same offset type is reused.
        /// </summary>
        private static BBT_DslExpression ParsePctChange(JsonElement element)
        {
            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException("pct_change benötigt 'expr'.");
            if (!element.TryGetProperty("offset", out var jOffset) || jOffset.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("pct_change benötigt 'offset' Object.");

            int? minutes = null;
            if (jOffset.TryGetProperty("minutes", out var jMin)
                && jMin.ValueKind == JsonValueKind.Number
                && jMin.TryGetInt32(out var minVal))
                minutes = minVal;

            int? sessions = null;
            if (jOffset.TryGetProperty("sessions", out var jSess)
                && jSess.ValueKind == JsonValueKind.Number
                && jSess.TryGetInt32(out var sessVal))
                sessions = sessVal;

            if (minutes == null && sessions == null)
                throw new ArgumentException("pct_change.offset benötigt 'minutes' oder 'sessions'.");

            if (minutes != null && minutes.Value <= 0)
                throw new ArgumentException("pct_change.offset.minutes muss > 0 sein. Negative Werte sind ungültig.");
            if (sessions != null && sessions.Value <= 0)
                throw new ArgumentException("pct_change.offset.sessions muss > 0 sein. 0/negative Werte sind ungültig.");

            // The offset is checked before the inner expression is parsed.
            return new BBT_DslPctChangeExpression(ParseExpression(jExpr), new BBT_DslShiftOffset(minutes, sessions));
        }

        /// <summary>
        /// Both operands are required. Left is parsed before right, and isUp chooses between the
        /// two node types.
        /// </summary>
        private static BBT_DslExpression ParseCross(JsonElement element, bool isUp)
        {
            if (!element.TryGetProperty("left", out var jLeft)
                || !element.TryGetProperty("right", out var jRight))
                throw new ArgumentException(isUp ? "cross_up benötigt 'left' und 'right'." : "cross_down benötigt 'left' und 'right'.");

            var left = ParseExpression(jLeft);
            var right = ParseExpression(jRight);

            return isUp
                ? new BBT_DslCrossUpExpression(left, right)
                : new BBT_DslCrossDownExpression(left, right);
        }

        private static BBT_DslExpression ParseEma(JsonElement element)
        {
            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException("ema benötigt 'expr'.");

            // The period must be a JSON integer; a string such as "10" is rejected here, unlike
            // fields read with GetInt.
            if (!element.TryGetProperty("period", out var jPeriod)
                || jPeriod.ValueKind != JsonValueKind.Number
                || !jPeriod.TryGetInt32(out var period))
                throw new ArgumentException("ema benötigt 'period' (int>0).");

            if (period <= 0)
                throw new ArgumentException("ema.period muss > 0 sein.");

            return new BBT_DslEmaExpression(ParseExpression(jExpr), period);
        }

        /// <summary>
        /// Validation runs in the order expr present, minutes, then mode, and the inner expression
        /// is parsed last.
        /// </summary>
        private static BBT_DslExpression ParseOpeningRange(JsonElement element)
        {
            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException("opening_range benötigt 'expr'.");

            if (!element.TryGetProperty("minutes", out var jMin)
                || jMin.ValueKind != JsonValueKind.Number
                || !jMin.TryGetInt32(out var minutes))
                throw new ArgumentException("opening_range benötigt 'minutes' (int>0).");

            if (minutes <= 0)
                throw new ArgumentException("opening_range.minutes muss > 0 sein.");

            // Punkte-Range vs Prozent-Range
            var mode = GetString(element, "mode") ?? "points";
            // The node receives the trimmed, lower-cased mode, so "Points" is stored as "points".
            var normalized = mode.Trim().ToLowerInvariant();

            if (normalized is not ("points" or "percent_of_open"))
                throw new ArgumentException($"opening_range.mode unbekannt: '{mode}'. Erlaubt: 'points'|'percent_of_open'.");

            var innerExpr = ParseExpression(jExpr);

            return new BBT_DslOpeningRangeExpression(innerExpr, minutes, normalized);
        }

        /// <summary>
        /// The mode must be a string but is not checked against any list here.
        /// </summary>
        private static BBT_DslExpression ParseSessionValue(JsonElement element)
        {
            var mode = GetString(element, "mode") ?? throw new ArgumentException("session_value benötigt 'mode'.");
            if (!element.TryGetProperty("expr", out var jExpr))
                throw new ArgumentException("session_value benötigt 'expr'.");

            return new BBT_DslSessionValueExpression(mode, ParseExpression(jExpr));
        }

        /// <summary>
        /// The three properties are type-checked before the selector is parsed, so a missing field
        /// or granularity is reported before any selector error.
        /// </summary>
        private static BBT_DslExpression ParseOptionQuote(JsonElement element)
        {
            if (!element.TryGetProperty("selector", out var jSelector) || jSelector.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("option_quote benötigt 'selector' Object.");

            if (!element.TryGetProperty("field", out var jField) || jField.ValueKind != JsonValueKind.String)
                throw new ArgumentException("option_quote benötigt 'field' String.");

            if (!element.TryGetProperty("granularity", out var jGran) || jGran.ValueKind != JsonValueKind.String)
                throw new ArgumentException("option_quote benötigt 'granularity' String.");

            var selector = ParseOptionSelector(jSelector);
            var fieldText = jField.GetString() ?? string.Empty;
            // Matching is case-insensitive. Enum.TryParse also accepts numeric strings, including
            // ones that match no named member.
            if (!Enum.TryParse<BBT_DslOptionQuoteField>(fieldText, ignoreCase: true, out var field))
                throw new ArgumentException($"option_quote.field unbekannt: '{fieldText}'.");

            var granularityText = jGran.GetString() ?? string.Empty;
            // Only minute and day produce a value. Second, ten-minute and hour get their own
            // messages, and everything else gets the generic one. Input is upper-cased, so
            // "minute" and "d" work.
            var gran = granularityText.Trim().ToUpperInvariant() switch
            {
                "M" or "MINUTE" => DataGranularity.Minute,
                "D" or "DAY" => DataGranularity.Day,
                "S" or "SECOND" => throw new ArgumentException("option_quote.granularity='SECOND' wird aktuell NICHT unterstützt. Verwende 'MINUTE' oder 'DAY'."),
                "10M" or "TENMINUTE" => throw new ArgumentException("option_quote.granularity='TENMINUTE' wird aktuell NICHT unterstützt. Verwende 'MINUTE' oder 'DAY'."),
                "H" or "HOUR" => throw new ArgumentException("option_quote.granularity='HOUR' wird aktuell NICHT unterstützt. Verwende 'MINUTE' oder 'DAY'."),
                _ => throw new ArgumentException($"option_quote.granularity unbekannt: '{granularityText}'. Verwende 'MINUTE' oder 'DAY'.")
            };

            return new BBT_DslOptionQuoteExpression(selector, field, gran);
        }

        private static BBT_DslOptionSelector ParseOptionSelector(JsonElement selectorElement)
        {
            // As at the top level, a non-string "kind" falls back to "type".
            var kind = GetString(selectorElement, "kind") ?? GetString(selectorElement, "type")
                       ?? throw new ArgumentException("option_quote.selector benötigt 'kind' (oder Alias 'type').");

            switch (kind.Trim().ToLowerInvariant())
            {
                case "contract_id":
                case "bycontractid":
                {
                    // The contract id must be a JSON number that fits an Int64; a numeric string
                    // is rejected.
                    if (!selectorElement.TryGetProperty("contract_id", out var jContractId)
                        || jContractId.ValueKind != JsonValueKind.Number
                        || !jContractId.TryGetInt64(out var contractId))
                        throw new ArgumentException("selector kind=contract_id benötigt 'contract_id' Number.");

                    return new BBT_DslOptionSelectorByContractId(contractId);
                }

                case "rule":
                case "byrule":
                {
                    // The rule object supplies defaults for everything it omits: symbol SPXW,
                    // underlying SPX_MINUTE, put, minute granularity and the Mid quote field.
                    if (!selectorElement.TryGetProperty("rule", out var jRule) || jRule.ValueKind != JsonValueKind.Object)
                        throw new ArgumentException("selector kind=rule benötigt 'rule' Object.");

                    var symbol = GetString(jRule, "symbol") ?? "SPXW";
                    // The underlying source accepts both snake_case and camelCase, while
                    // option_type below is read only in snake_case.
                    var underlyingDataSource = GetString(jRule, "underlying_data_source")
                                               ?? GetString(jRule, "underlyingDataSource")
                                               ?? "SPX_MINUTE";

                    var rightText = GetString(jRule, "option_type") ?? "P";
                    var right = rightText.Trim().ToUpperInvariant() switch
                    {
                        "C" or "CALL" => BBT_DslOptionType.Call,
                        "P" or "PUT" => BBT_DslOptionType.Put,
                        _ => throw new ArgumentException($"rule.option_type unbekannt: '{rightText}'.")
                    };

                    var granularity = DataGranularity.Minute;

                    // A non-string or missing granularity keeps the minute default. Here it is
                    // optional, while option_quote's own granularity is required.
                    if (jRule.TryGetProperty("granularity", out var jGran) && jGran.ValueKind == JsonValueKind.String)
                    {
                        var granText = jGran.GetString() ?? string.Empty;
                        granularity = granText.Trim().ToUpperInvariant() switch
                        {
                            "M" or "MINUTE" => DataGranularity.Minute,
                            "D" or "DAY" => DataGranularity.Day,
                            "S" or "SECOND" => throw new ArgumentException("rule.granularity='SECOND' wird aktuell NICHT unterstützt. Verwende 'MINUTE' oder 'DAY'."),
                            "10M" or "TENMINUTE" => throw new ArgumentException("rule.granularity='TENMINUTE' wird aktuell NICHT unterstützt. Verwende 'MINUTE' oder 'DAY'."),
                            "H" or "HOUR" => throw new ArgumentException("rule.granularity='HOUR' wird aktuell NICHT unterstützt. Verwende 'MINUTE' oder 'DAY'."),
                            _ => throw new ArgumentException($"rule.granularity unbekannt: '{granText}'. Verwende 'MINUTE' oder 'DAY'.")
                        };
                    }

                    var quoteField = BBT_DslOptionQuoteField.Mid;
                    if (jRule.TryGetProperty("quote_field", out var jQF) && jQF.ValueKind == JsonValueKind.String)
                    {
                        var qfText = jQF.GetString() ?? string.Empty;
                        // Matching is case-insensitive, as for option_quote.field. On failure,
                        // quoteField is overwritten by TryParse, but the throw follows.
                        if (!Enum.TryParse(qfText, ignoreCase: true, out quoteField))
                            throw new ArgumentException($"rule.quote_field unbekannt: '{qfText}'.");
                    }

                    // Expiry and strike each decide their own mode, so a fixed date can be
                    // combined with ATM, and a DTE range with a fixed strike.
                    var expirySel = ParseExpirySelection(jRule);
                    var strikeSel = ParseStrikeSelection(jRule);

                    var rule = new BBT_DslOptionRule(
                        Symbol: symbol,
                        UnderlyingDataSource: underlyingDataSource,
                        OptionType: right,
                        ExpirySelection: expirySel,
                        StrikeSelection: strikeSel,
                        QuoteField: quoteField,
                        Granularity: granularity
                    );

                    return new BBT_DslOptionSelectorByRule(rule);
                }

                default:
                    throw new ArgumentException($"option_quote.selector.kind unbekannt: '{kind}'.");
            }
        }

        /// <summary>
        /// A string expiry_date takes precedence over any DTE fields. A non-string expiry_date is
        /// ignored and the DTE rules apply.
        /// </summary>
        private static BBT_DslOptionExpirySelection ParseExpirySelection(JsonElement ruleElement)
        {
            // 1) explizites Verfallsdatum (exakter Expiry-Tag)
            if (ruleElement.TryGetProperty("expiry_date", out var jExpiryDate) && jExpiryDate.ValueKind == JsonValueKind.String)
            {
                var text = jExpiryDate.GetString() ?? string.Empty;
                // DateOnly.TryParse without a culture argument uses the current culture, as for
                // the intraday dates.
                if (!DateOnly.TryParse(text, out var d))
                    throw new ArgumentException($"rule.expiry_date ungültig: '{text}'.");
                return new BBT_DslOptionExpiryFixed(d);
            }

            // 2) DTE-Bereich
            int minDte = 0;
            // GetInt32 throws instead of returning false when the number does not fit an Int32,
            // for example 1.5, so such input surfaces as that library exception rather than
            // ArgumentException.
            if (ruleElement.TryGetProperty("min_dte_days", out var jMin) && jMin.ValueKind == JsonValueKind.Number)
                minDte = jMin.GetInt32();
            int maxDte = minDte;
            if (ruleElement.TryGetProperty("max_dte_days", out var jMax) && jMax.ValueKind == JsonValueKind.Number)
                maxDte = jMax.GetInt32();

            // A missing min_dte_days defaults to 0 and a missing max_dte_days to the minimum. So
            // min 3 on its own gives the range 3..3, and max 3 on its own 0..3. Min 5 with max 2
            // becomes 2..5. If both values are zero or negative, this branch is skipped and the
            // 0DTE fallback applies.
            if (maxDte > 0 || minDte > 0)
            {
                // Swapping turns a reversed range such as min 5 and max 2 into 2..5 instead of
                // rejecting it.
                if (maxDte < minDte)
                {
                    // normalisieren
                    (minDte, maxDte) = (maxDte, minDte);
                }
                return new BBT_DslOptionExpiryDteRange(minDte, maxDte);
            }

            // 3) Fallback: 0DTE
            return new BBT_DslOptionExpiryDteRange(0, 0);
        }

        /// <summary>
        /// A numeric "strike" takes precedence. A strike given as a string is not read as a fixed
        /// strike, and selection falls through to strike_mode.
        /// </summary>
        private static BBT_DslOptionStrikeSelection ParseStrikeSelection(JsonElement ruleElement)
        {
            // 1) Fester Strike (absoluter Strike-Preis)
            if (ruleElement.TryGetProperty("strike", out var jStrike) && jStrike.ValueKind == JsonValueKind.Number && jStrike.TryGetDecimal(out var strike))
                return new BBT_DslOptionStrikeFixed(strike);

            // 2) ATM (bestehend)
            var mode = GetString(ruleElement, "strike_mode") ?? "ATM";
            // ATM is the only strike_mode; any other value is rejected like an unknown quote_field.
            return mode.Trim().ToUpperInvariant() switch
            {
                "ATM" => new BBT_DslOptionStrikeAtTheMoney(),
                _ => throw new ArgumentException($"rule.strike_mode unbekannt: '{mode}'.")
            };
        }

        // ------------------------------------------------------------
        // Kleine Helfer für das Lesen von Properties aus dem JSON
        // ------------------------------------------------------------

        private static string? GetString(JsonElement element, string propertyName)
        {
            // Any non-string value, such as a number or null, is reported as missing, so callers
            // treat it as absent.
            if (element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
            return null;
        }

        /// <summary>
        /// Returns null for absent properties and for values that are neither an Int32 number nor
        /// an integer string.
        /// </summary>
        private static int? GetInt(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
                return null;

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                return number;

            // int.TryParse without a culture argument uses the current culture and integer style,
            // so "12" parses but "1.5" and "abc" give null.
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
                return parsed;

            return null;
        }
    }
}
