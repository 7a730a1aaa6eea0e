/*
 * Turns one trigger specification, read from a JsonElement, into a serialized trigger envelope: a
 * JSON object with fireType, useClosest, useFloating, allowedTimeSpanMs, mainTriggerType and
 * mainTriggerJson, where mainTriggerJson is itself a serialized JSON string. The builder first
 * reads the envelope flags. It then routes by a trimmed, lowercased type or schedule name through
 * two schedule branches, and after that by the raw triggerType through the weekday, date_range,
 * simple, condition and interval branches. Missing or invalid fields raise
 * InvalidOperationException. Several branches finish through a local helper that adds
 * floating-retry fields, using the static resolvers at the end to read those limits and their
 * aliases.
 */
using System.Text.Json;
using DalvaRia.Specs;

namespace DalvaRia.Triggers;

/// <summary>
/// Stateless static builder; everything a call needs lives in the locals of that single call.
/// </summary>
public static class SYSAFEN_UniversalTriggerJsonBuilder
{
    /// <summary>
    /// indicatorKeyToId maps dependent_indicator_key values to numeric ids for condition triggers,
    /// and the backtest dates are fallbacks only for the schedule branches. Every return is a JSON
    /// string, and every rejection is an InvalidOperationException.
    /// </summary>
    public static string BuildUniversalTriggerJson(
        string triggerType,
        JsonElement triggerSpecElement,
        Dictionary<string, long> indicatorKeyToId,
        string backtestStartDate,
        string backtestEndDate)
    {
        // fire_type from the spec wins; otherwise a triggerType of 'condition' (any case) gives 1
        // and every other type gives 3. These four values are read once and captured by
        // MaybeWrapInterval below, so they apply to every branch that returns through it.
        int fireType = FendeVoJsonReader.ReadInt(triggerSpecElement, "fire_type")
            ?? (string.Equals(triggerType, "condition", StringComparison.OrdinalIgnoreCase) ? 1 : 3);
        bool useClosest = FendeVoJsonReader.ReadBool(triggerSpecElement, "use_closest") ?? false;
        bool useFloating = FendeVoJsonReader.ReadBool(triggerSpecElement, "use_floating") ?? false;
        // Missing keys give false, false and 0; only the every-minute schedule branch rejects
        // values other than these defaults.
        int allowedTimeSpanMs = FendeVoJsonReader.ReadInt(triggerSpecElement, "allowed_time_span_ms") ?? 0;

        // 2b) schedule-based triggers (resolved into concrete triggers)
        var t = (triggerType ?? string.Empty).Trim().ToLowerInvariant();
        string? schedule = null;
        // For 'schedule' or 'universal_schedule', the schedule name (from schedule, else
        // schedule_type) replaces t. A name that matches neither schedule branch falls through to
        // the later checks, which test triggerType itself, so it ends in the unknown-type
        // exception. Without this wrapper, t is the trimmed lowercase triggerType, so a type such
        // as 'daily_at_time' is accepted directly.
        if (t is "schedule" or "universal_schedule")
        {
            schedule = (FendeVoJsonReader.ReadString(triggerSpecElement, "schedule")
                        ?? FendeVoJsonReader.ReadString(triggerSpecElement, "schedule_type")
                        ?? "").Trim();
            t = schedule.ToLowerInvariant();
        }

        // All four names produce the same SYSAFEN_WeekDayTrigger, and nothing here tells them
        // apart. A spec date that is present but empty is kept and then rejected by the check
        // below, because ?? only replaces null.
        if (t is "weekday_at_times" or "daily_at_times" or "weekday_at_time" or "daily_at_time")
        {
            var fromDate = FendeVoJsonReader.ReadString(triggerSpecElement, "from_date") ?? backtestStartDate ?? "";
            var toDate = FendeVoJsonReader.ReadString(triggerSpecElement, "to_date") ?? backtestEndDate ?? "";
            int weekMask = FendeVoJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask") ?? 62;
            var times = FendeVoJsonReader.ReadStringArray(triggerSpecElement, "times_of_day") ?? Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate) || times.Length == 0)
                throw new InvalidOperationException("schedule 'weekday_at_times' benötigt times_of_day und (from_date/to_date oder strategy.backtest_start_date/backtest_end_date).");

            // Execute directly via SYSAFEN_WeekDayTrigger.
            var mainJson = JsonSerializer.Serialize(new
            {
                From = fromDate,
                To = toDate,
                WeekDayBitmask = weekMask,
                TimesOfDay = times
            });

            // mainJson keeps the PascalCase property names as declared, since default serializer
            // options apply no naming policy. Because it goes through MaybeWrapInterval, the
            // spec's closest, floating and time-span settings are kept on this path.
            return JsonSerializer.Serialize(MaybeWrapInterval("SYSAFEN_WeekDayTrigger", mainJson));
        }

        // 2c) Minutenraster im Zeitraum — als SYSAFEN_DateTimeRangeTrigger
        if (t is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
        {
            // The three point-in-time options are rejected up front because this branch builds its
            // envelope directly, with them fixed to false and 0.
            if (useFloating)
                throw new InvalidOperationException("use_floating=true ist für schedule='every_minute*' nicht erlaubt. Floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').");
            if (useClosest)
                throw new InvalidOperationException("use_closest=true ist für schedule='every_minute*' nicht erlaubt. Closest ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').");
            if (allowedTimeSpanMs != 0)
                throw new InvalidOperationException("allowed_time_span_ms ist für schedule='every_minute*' nicht erlaubt. Dieses Feld ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').");

            var oFrom = (FendeVoJsonReader.ReadString(triggerSpecElement, "from_date") ?? "").Trim();
            var oTo = (FendeVoJsonReader.ReadString(triggerSpecElement, "to_date") ?? "").Trim();
            // Unlike the branch above, from_date and to_date are trimmed here, and a blank value
            // falls back to the backtest date.
            var fromDate = string.IsNullOrWhiteSpace(oFrom) ? (backtestStartDate ?? "") : oFrom;
            var toDate = string.IsNullOrWhiteSpace(oTo) ? (backtestEndDate ?? "") : oTo;
            if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate))
                throw new InvalidOperationException("schedule 'every_minute_in_backtest_range' benötigt from_date/to_date oder strategy.backtest_start_date/backtest_end_date (YYYY-MM-DD).");

            // Without a format provider, DateOnly.TryParse and TimeOnly.TryParse parse using the
            // current culture.
            if (!DateOnly.TryParse(fromDate, out var start) || !DateOnly.TryParse(toDate, out var end))
                throw new InvalidOperationException("from_date/to_date oder strategy.backtest_start_date/backtest_end_date sind ungültig. Erwartet: YYYY-MM-DD.");

            var sStart = (FendeVoJsonReader.ReadString(triggerSpecElement, "session_start") ?? "09:30").Trim();
            var sEnd = (FendeVoJsonReader.ReadString(triggerSpecElement, "session_end") ?? "16:00").Trim();
            if (!TimeOnly.TryParse(sStart, out var ts0)) throw new InvalidOperationException("session_start muss HH:mm sein.");
            if (!TimeOnly.TryParse(sEnd, out var ts1)) throw new InvalidOperationException("session_end muss HH:mm sein.");

            // The start date is combined with the session start and the end date with the session
            // end. With the defaults, From is the first day at 09:30 and To is the last day at
            // 16:00. A single-day range whose session_end is before its session_start fails the
            // check below.
            var fromDt = start.ToDateTime(ts0);
            var toDt = end.ToDateTime(ts1);
            if (toDt < fromDt)
                throw new InvalidOperationException("Backtest-Ende liegt vor Backtest-Start (mit Session-Zeiten).");

            // min_gap_minutes, else interval_minutes, is read only to be validated. Any positive
            // value, like any positive max_hits_per_day, leads to the exception at the end of this
            // branch.
            var minGap = FendeVoJsonReader.ReadInt(triggerSpecElement, "min_gap_minutes")
                         ?? FendeVoJsonReader.ReadInt(triggerSpecElement, "interval_minutes")
                         ?? 0;
            if (minGap < 0) throw new InvalidOperationException("min_gap_minutes muss >= 0 sein.");
            var maxHits = FendeVoJsonReader.ReadInt(triggerSpecElement, "max_hits_per_day") ?? 0;
            if (maxHits < 0) throw new InvalidOperationException("max_hits_per_day muss >= 0 sein.");

            // Grid step in minutes (grid_interval_minutes); 30 = half-hourly on each trading day in session.
            var gridM = FendeVoJsonReader.ReadInt(triggerSpecElement, "grid_interval_minutes") ?? 1;
            if (gridM <= 0) throw new InvalidOperationException("grid_interval_minutes muss >= 1 sein.");
            // Example: grid_interval_minutes 30 gives 1_800_000 ms, which becomes
            // MinTimeSinceLastFireMs, so fires are spaced at least one grid step apart.
            var gridMs = gridM * 60_000;

            // The camelCase key weekDayBitmask is checked before the snake_case one.
            int weekMaskGrid = FendeVoJsonReader.ReadInt(triggerSpecElement, "weekDayBitmask")
                               ?? FendeVoJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask")
                               ?? 62;
            // The range trigger always uses GreaterEqualThan against the fixed CompareToThis
            // constant. Spacing comes from MinTimeSinceLastFireMs and the day filter from
            // WeekDayBitmask.
            var dtRangeTrigger = new
            {
                From = fromDt.ToString("yyyy-MM-ddTHH:mm:ss"),
                To = toDt.ToString("yyyy-MM-ddTHH:mm:ss"),
                Operation = "GreaterEqualThan",
                CompareToThis = -1_000_000_000_000_000_000m,
                MinTimeSinceLastFireMs = gridMs,
                WeekDayBitmask = weekMaskGrid
            };

            // Only the unthrottled case returns. The envelope is built directly rather than
            // through MaybeWrapInterval, so no floating fields are added.
            if (minGap <= 0 && maxHits <= 0)
            {
                var dtJson = JsonSerializer.Serialize(dtRangeTrigger);
                return JsonSerializer.Serialize(new
                {
                    fireType,
                    useClosest = false,
                    useFloating = false,
                    allowedTimeSpanMs = 0,
                    mainTriggerType = "SYSAFEN_DateTimeRangeTrigger",
                    mainTriggerJson = dtJson
                });
            }

            throw new InvalidOperationException("schedule='every_minute_in_backtest_range' unterstützt aktuell kein Throttling via min_gap_minutes/max_hits_per_day, weil dies einen IntervalTrigger Wrapper erzeugen würde (UI inkompatibel). Nutze grid_interval_minutes für ein grobes Raster oder entferne Throttle-Felder."); 
        }

        {
            // No backtest date fallback on this path. Checks run in the order range string, dense
            // minute list, then plain SYSAFEN_WeekDayTrigger.
            if (string.Equals(triggerType, "weekday", StringComparison.OrdinalIgnoreCase))
            {
                var fromDate = FendeVoJsonReader.ReadString(triggerSpecElement, "from_date") ?? "";
                var toDate = FendeVoJsonReader.ReadString(triggerSpecElement, "to_date") ?? "";
                int weekMask = FendeVoJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask") ?? 62;
                var times = FendeVoJsonReader.ReadStringArray(triggerSpecElement, "times_of_day") ?? Array.Empty<string>();
                if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate) || times.Length == 0)
                    throw new InvalidOperationException("weekday trigger benötigt from_date, to_date und times_of_day.");

                // Here interval_minutes is the grid step and wins over grid_interval_minutes. The
                // step only matters for the two SYSAFEN_DateTimeRangeTrigger outputs below; for
                // example, 5 gives 300_000 ms.
                int gridM = FendeVoJsonReader.ReadInt(triggerSpecElement, "interval_minutes")
                            ?? FendeVoJsonReader.ReadInt(triggerSpecElement, "grid_interval_minutes")
                            ?? 1;
                if (gridM <= 0) throw new InvalidOperationException("interval_minutes muss >= 1 sein.");
                int gridMs = gridM * 60_000;

                // Compact: a time range entry (HH:mm-HH:mm) → single SYSAFEN_DateTimeRangeTrigger.
                var rangeStr = times.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t) && t.Contains('-'));
                if (!string.IsNullOrWhiteSpace(rangeStr))
                {
                    // Only the first entry containing '-' is used. TrimEntries and
                    // RemoveEmptyEntries turn '09:30 - 16:00' into exactly two parts, while
                    // '09:30-' yields one part and skips this path.
                    var parts = rangeStr.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    // If any part fails to parse, nothing is thrown. The list falls through to the
                    // minute-grid check and then to SYSAFEN_WeekDayTrigger, with the range string
                    // still in TimesOfDay.
                    if (parts.Length == 2
                        && DateOnly.TryParse(fromDate, out var d0)
                        && DateOnly.TryParse(toDate, out var d1)
                        && TimeOnly.TryParse(parts[0], out var t0)
                        && TimeOnly.TryParse(parts[1], out var t1))
                    {
                        // From is the first date at the range start and To is the last date at the
                        // range end. Every other times_of_day entry is dropped on this path.
                        var fromDt = d0.ToDateTime(t0);
                        var toDt = d1.ToDateTime(t1);
                        if (toDt < fromDt)
                            throw new InvalidOperationException("weekday trigger (range): to_date/session_end liegt vor from_date/session_start.");
                        var trigger = new
                        {
                            From = fromDt.ToString("yyyy-MM-ddTHH:mm:ss"),
                            To = toDt.ToString("yyyy-MM-ddTHH:mm:ss"),
                            Operation = "GreaterEqualThan",
                            CompareToThis = -1_000_000_000_000_000_000m,
                            MinTimeSinceLastFireMs = gridMs,
                            WeekDayBitmask = weekMask
                        };
                        var mainJson = JsonSerializer.Serialize(trigger);
                        // The envelope is built directly, so the spec's use_closest, use_floating
                        // and allowed_time_span_ms are replaced by false and 0, and no floating
                        // fields appear.
                        return JsonSerializer.Serialize(new
                        {
                            fireType,
                            useClosest = false,
                            useFloating = false,
                            allowedTimeSpanMs = 0,
                            mainTriggerType = "SYSAFEN_DateTimeRangeTrigger",
                            mainTriggerJson = mainJson
                        });
                    }
                }
                // Dense contiguous minute list (at least 30 entries): one wide DateTimeRange
                // with min-gap = grid step instead of point-by-point triggers.
                if (DateOnly.TryParse(fromDate, out var wd0) && DateOnly.TryParse(toDate, out var wd1))
                {
                    // Every entry must parse as a time and there must be at least 30 entries, so a
                    // list containing any range string skips this path.
                    if (times.All(static t => TimeOnly.TryParse(t, out _)) && times.Length >= 30)
                    {
                        var minuteSet = new HashSet<int>();
                        foreach (var ts in times)
                        {
                            if (!TimeOnly.TryParse(ts, out var tp)) { minuteSet.Clear(); break; }
                            // Seconds are dropped and duplicates collapse. The set can therefore
                            // hold fewer than 30 minutes even when 30 strings passed the check
                            // above.
                            minuteSet.Add(tp.Hour * 60 + tp.Minute);
                        }
                        if (minuteSet.Count >= 30)
                        {
                            int lo = minuteSet.Min();
                            int hi = minuteSet.Max();
                            int span = hi - lo;
                            // Contiguous means every minute from lo to hi is present. Example:
                            // '09:30' through '09:59' gives minutes 570 to 599, a span of 29 and
                            // 30 entries, so the list qualifies. A single gap makes Count smaller
                            // than span + 1, and the list falls through.
                            bool contiguous = span > 0 && minuteSet.Count == span + 1;
                            if (contiguous)
                            {
                                // lo and hi come from TimeOnly hours and minutes, so they stay
                                // below 1440 and these constructors always receive valid hour and
                                // minute values.
                                var tLo = new TimeOnly(lo / 60, lo % 60);
                                var tHi = new TimeOnly(hi / 60, hi % 60);
                                var fromDt = wd0.ToDateTime(tLo);
                                var toDt = wd1.ToDateTime(tHi);
                                if (toDt < fromDt)
                                    throw new InvalidOperationException("weekday trigger (minute-grid): to_date/session_end liegt vor from_date/session_start.");
                                var trigger = new
                                {
                                    From = fromDt.ToString("yyyy-MM-ddTHH:mm:ss"),
                                    To = toDt.ToString("yyyy-MM-ddTHH:mm:ss"),
                                    Operation = "GreaterEqualThan",
                                    CompareToThis = -1_000_000_000_000_000_000m,
                                    MinTimeSinceLastFireMs = gridMs,
                                    WeekDayBitmask = weekMask
                                };
                                var mainJson = JsonSerializer.Serialize(trigger);
                                // Same directly built envelope as the range case: the spec's
                                // closest, floating and time-span settings are not carried over.
                                return JsonSerializer.Serialize(new
                                {
                                    fireType,
                                    useClosest = false,
                                    useFloating = false,
                                    allowedTimeSpanMs = 0,
                                    mainTriggerType = "SYSAFEN_DateTimeRangeTrigger",
                                    mainTriggerJson = mainJson
                                });
                            }
                        }
                    }
                }
                // The fallback keeps the original strings, including any range entry that failed
                // to parse, and goes through MaybeWrapInterval.
                var w = new
                {
                    From = fromDate,
                    To = toDate,
                    WeekDayBitmask = weekMask,
                    TimesOfDay = times
                };
                string w_main = JsonSerializer.Serialize(w);
                return JsonSerializer.Serialize(MaybeWrapInterval("SYSAFEN_WeekDayTrigger", w_main));
            }

            if (string.Equals(triggerType, "date_range", StringComparison.OrdinalIgnoreCase))
            {
                var fromDate = FendeVoJsonReader.ReadString(triggerSpecElement, "from_date") ?? "";
                var toDate = FendeVoJsonReader.ReadString(triggerSpecElement, "to_date") ?? "";
                var times = FendeVoJsonReader.ReadStringArray(triggerSpecElement, "times_of_day") ?? Array.Empty<string>();
                if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate) || times.Length == 0)
                    throw new InvalidOperationException("date_range trigger benötigt from_date, to_date und times_of_day.");

                // calendar_days is an alias that is read only when include_weekends is absent.
                bool includeWeekends = FendeVoJsonReader.ReadBool(triggerSpecElement, "include_weekends")
                                      ?? FendeVoJsonReader.ReadBool(triggerSpecElement, "calendar_days")
                                      ?? false;
                bool timeStrings = times.All(static t => TimeOnly.TryParse(t, out _));
                // Without weekends and with all entries valid times, the weekday trigger is used
                // with its mask. Otherwise SYSAFEN_DateRangeTrigger gets no mask at all.
                if (!includeWeekends && timeStrings)
                {
                    int weekMask = FendeVoJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask") ?? 62;
                    var w = new
                    {
                        From = fromDate,
                        To = toDate,
                        WeekDayBitmask = weekMask,
                        TimesOfDay = times
                    };
                    string w_main = JsonSerializer.Serialize(w);
                    return JsonSerializer.Serialize(MaybeWrapInterval("SYSAFEN_WeekDayTrigger", w_main));
                }

                // Only From, To and the time strings are written; weekday_bitmask is not read on
                // this path.
                var d = new
                {
                    From = fromDate,
                    To = toDate,
                    TimesOfDay = times
                };
                string d_main = JsonSerializer.Serialize(d);
                return JsonSerializer.Serialize(MaybeWrapInterval("SYSAFEN_DateRangeTrigger", d_main));
            }

            if (string.Equals(triggerType, "simple", StringComparison.OrdinalIgnoreCase))
            {
                var timestamps = FendeVoJsonReader.ReadStringArray(triggerSpecElement, "timestamps") ?? Array.Empty<string>();
                if (timestamps.Length == 0)
                    throw new InvalidOperationException("simple trigger benötigt timestamps.");

                var s = new { Timestamps = timestamps };
                string s_main = JsonSerializer.Serialize(s);
                // Timestamps pass through as strings without parsing; their format is left to
                // SYSAFEN_Trigger.
                return JsonSerializer.Serialize(MaybeWrapInterval("SYSAFEN_Trigger", s_main));
            }

            if (string.Equals(triggerType, "condition", StringComparison.OrdinalIgnoreCase))
            {
                var depKey = FendeVoJsonReader.ReadString(triggerSpecElement, "dependent_indicator_key");
                // The key must be present and found in indicatorKeyToId. The lookup uses the
                // dictionary's own comparer, so how the caller built the dictionary decides case
                // matching.
                if (string.IsNullOrWhiteSpace(depKey) || !indicatorKeyToId.TryGetValue(depKey, out var depId))
                    throw new InvalidOperationException("condition trigger benötigt gültige dependent_indicator_key (Timestamp-Quelle).");

                var cond = FendeVoJsonReader.ReadString(triggerSpecElement, "condition") ?? "GreaterThan";
                int intervalMs = FendeVoJsonReader.ReadInt(triggerSpecElement, "interval_ms") ?? 0;
                bool? compareToValue = FendeVoJsonReader.ReadBool(triggerSpecElement, "compare_to_value");
                string? compareToRaw = FendeVoJsonReader.ReadString(triggerSpecElement, "compare_to");
                decimal? targetValue = FendeVoJsonReader.ReadDecimalWithOptionalUnit(triggerSpecElement, "target_value", "target_value_unit")
                                      ?? FendeVoJsonReader.ReadDecimalWithOptionalUnit(triggerSpecElement, "value", "value_unit");
                // Any of compare_to_value true, compare_to 'value' (trimmed, any case) or a
                // readable target_value/value switches to value comparison. The first two without
                // a value throw below. When none of the three applies, compareTo and value are
                // left out of the JSON.
                bool hasValue = (compareToValue == true) ||
                                (!string.IsNullOrWhiteSpace(compareToRaw) && string.Equals(compareToRaw.Trim(), "value", StringComparison.OrdinalIgnoreCase)) ||
                                targetValue is not null;

                // A dictionary rather than an anonymous type, so compareTo and value can be left
                // out entirely. The keys are written in this camelCase form.
                var condTrigger = new Dictionary<string, object?>
                {
                    ["condition"] = cond,
                    ["intervalMs"] = intervalMs,
                    ["dependentIndicatorId"] = depId
                };
                if (hasValue)
                {
                    condTrigger["compareTo"] = "value";
                    if (targetValue is null)
                        throw new InvalidOperationException("condition trigger: compare_to_value=true benötigt target_value (oder alias: value).");
                    condTrigger["value"] = targetValue.Value;
                }
                string condMainJson = JsonSerializer.Serialize(condTrigger);

                // This envelope bypasses MaybeWrapInterval, fixes the closest and floating flags
                // to false and the time span to 0, and repeats dependentIndicatorId beside
                // mainTriggerJson.
                var cond_main = new
                {
                    fireType = fireType,
                    useClosest = false,
                    useFloating = false,
                    allowedTimeSpanMs = 0,
                    mainTriggerType = "SYSAFEN_DependentTrigger",
                    mainTriggerJson = condMainJson,
                    dependentIndicatorId = depId
                };
                return JsonSerializer.Serialize(cond_main);
            }

            if (string.Equals(triggerType, "interval", StringComparison.OrdinalIgnoreCase))
            {
                // Allow interval_minutes as human-friendly alias for interval_ms
                int intervalMs = FendeVoJsonReader.ReadInt(triggerSpecElement, "interval_ms") ?? 0;
                // interval_minutes is consulted only when interval_ms is missing or not positive.
                // Example: with interval_ms absent and interval_minutes 15, intervalMs becomes
                // 900_000.
                if (intervalMs <= 0)
                {
                    int miInt = FendeVoJsonReader.ReadInt(triggerSpecElement, "interval_minutes") ?? 0;
                    if (miInt > 0) intervalMs = miInt * 60_000;
                }
                if (intervalMs <= 0) throw new InvalidOperationException("interval trigger benötigt interval_ms oder interval_minutes > 0.");
                int maxHitsPerDay = FendeVoJsonReader.ReadInt(triggerSpecElement, "max_hits_per_day") ?? 0;
                if (maxHitsPerDay < 0) throw new InvalidOperationException("max_hits_per_day muss >= 0 sein.");

                var innerType = FendeVoJsonReader.ReadString(triggerSpecElement, "inner_type")
                                ?? FendeVoJsonReader.ReadString(triggerSpecElement, "inner_trigger_type");
                if (string.IsNullOrWhiteSpace(innerType))
                    throw new InvalidOperationException("interval trigger benötigt inner_type (weekday|date_range|simple|condition).");

                // inner wins when it is an object. A missing or non-object inner falls back to
                // inner_trigger, and the second TryGetProperty reassigns innerEl.
                if (!triggerSpecElement.TryGetProperty("inner", out var innerEl) || innerEl.ValueKind != JsonValueKind.Object)
                {
                    if (!triggerSpecElement.TryGetProperty("inner_trigger", out innerEl) || innerEl.ValueKind != JsonValueKind.Object)
                        throw new InvalidOperationException("interval trigger benötigt inner (object) oder inner_trigger (object).");
                }

                string mainTriggerType;
                string mainTriggerJson;

                // The inner kinds mirror the top-level ones with several differences: no backtest
                // fallbacks, no range or dense-minute compaction, no floating fields and no
                // date_range switch to the weekday trigger.
                if (string.Equals(innerType, "weekday", StringComparison.OrdinalIgnoreCase))
                {
                    var fromDate = FendeVoJsonReader.ReadString(innerEl, "from_date") ?? "";
                    var toDate = FendeVoJsonReader.ReadString(innerEl, "to_date") ?? "";
                    int weekMask = FendeVoJsonReader.ReadInt(innerEl, "weekday_bitmask") ?? 62;
                    var times = FendeVoJsonReader.ReadStringArray(innerEl, "times_of_day") ?? Array.Empty<string>();
                    if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate) || times.Length == 0)
                        throw new InvalidOperationException("interval.inner weekday benötigt from_date, to_date, times_of_day.");

                    mainTriggerType = "SYSAFEN_WeekDayTrigger";
                    var w = new { From = fromDate, To = toDate, WeekDayBitmask = weekMask, TimesOfDay = times };
                    mainTriggerJson = JsonSerializer.Serialize(w);
                }
                else if (string.Equals(innerType, "date_range", StringComparison.OrdinalIgnoreCase))
                {
                    var fromDate = FendeVoJsonReader.ReadString(innerEl, "from_date") ?? "";
                    var toDate = FendeVoJsonReader.ReadString(innerEl, "to_date") ?? "";
                    var times = FendeVoJsonReader.ReadStringArray(innerEl, "times_of_day") ?? Array.Empty<string>();
                    if (string.IsNullOrWhiteSpace(fromDate) || string.IsNullOrWhiteSpace(toDate) || times.Length == 0)
                        throw new InvalidOperationException("interval.inner date_range benötigt from_date, to_date, times_of_day.");

                    mainTriggerType = "SYSAFEN_DateRangeTrigger";
                    var d = new { From = fromDate, To = toDate, TimesOfDay = times };
                    mainTriggerJson = JsonSerializer.Serialize(d);
                }
                else if (string.Equals(innerType, "simple", StringComparison.OrdinalIgnoreCase))
                {
                    var timestamps = FendeVoJsonReader.ReadStringArray(innerEl, "timestamps") ?? Array.Empty<string>();
                    if (timestamps.Length == 0) throw new InvalidOperationException("interval.inner simple benötigt timestamps.");
                    mainTriggerType = "SYSAFEN_Trigger";
                    var s = new { Timestamps = timestamps };
                    mainTriggerJson = JsonSerializer.Serialize(s);
                }
                else if (string.Equals(innerType, "condition", StringComparison.OrdinalIgnoreCase))
                {
                    var depKey = FendeVoJsonReader.ReadString(innerEl, "dependent_indicator_key");
                    if (string.IsNullOrWhiteSpace(depKey) || !indicatorKeyToId.TryGetValue(depKey, out var depId))
                        throw new InvalidOperationException("interval.inner condition benötigt gültige dependent_indicator_key.");
                    var cond = FendeVoJsonReader.ReadString(innerEl, "condition") ?? "GreaterThan";
                    int innerIntervalMs = FendeVoJsonReader.ReadInt(innerEl, "interval_ms") ?? 0;
                    bool? compareToValue = FendeVoJsonReader.ReadBool(innerEl, "compare_to_value");
                    string? compareToRaw = FendeVoJsonReader.ReadString(innerEl, "compare_to");
                    decimal? targetValue = FendeVoJsonReader.ReadDecimalWithOptionalUnit(innerEl, "target_value", "target_value_unit")
                                          ?? FendeVoJsonReader.ReadDecimalWithOptionalUnit(innerEl, "value", "value_unit");
                    bool hasValue = (compareToValue == true) ||
                                    (!string.IsNullOrWhiteSpace(compareToRaw) && string.Equals(compareToRaw.Trim(), "value", StringComparison.OrdinalIgnoreCase)) ||
                                    targetValue is not null;

                    mainTriggerType = "SYSAFEN_DependentTrigger";
                    var condInner = new Dictionary<string, object?>
                    {
                        ["condition"] = cond,
                        ["intervalMs"] = innerIntervalMs,
                        ["dependentIndicatorId"] = depId
                    };
                    if (hasValue)
                    {
                        condInner["compareTo"] = "value";
                        if (targetValue is null)
                            throw new InvalidOperationException("interval.inner condition: compare_to_value=true benötigt target_value (oder alias: value).");
                        condInner["value"] = targetValue.Value;
                    }
                    mainTriggerJson = JsonSerializer.Serialize(condInner);
                }
                else
                {
                    throw new InvalidOperationException($"interval.inner_type '{innerType}' ist unbekannt.");
                }

                // The inner trigger is embedded as a JSON string in InnerTrigger, so the final
                // result nests string-encoded JSON two levels deep.
                var wrapped = new
                {
                    IntervalMs = intervalMs,
                    MaxHitsPerDay = maxHitsPerDay,
                    InnerTriggerType = mainTriggerType,
                    InnerTrigger = mainTriggerJson
                };
                string wrappedJson = JsonSerializer.Serialize(wrapped);
                // The spec's closest, floating and time-span settings are copied as given.
                // MaybeWrapInterval is not used, so use_floating adds no attempt or limit fields
                // here.
                var outer = new
                {
                    fireType = fireType,
                    useClosest = useClosest,
                    useFloating = useFloating,
                    allowedTimeSpanMs = allowedTimeSpanMs,
                    mainTriggerType = "SYSAFEN_IntervalTrigger",
                    mainTriggerJson = wrappedJson
                };
                return JsonSerializer.Serialize(outer);
            }

            // Reached by any other triggerType, including a schedule name that no branch above
            // handles.
            throw new InvalidOperationException($"Unknown trigger.type '{triggerType}'.");
        }

        // Local function capturing fireType, the three flags and triggerSpecElement from the
        // enclosing method. Despite its name, it adds no interval wrapper: it returns the envelope
        // dictionary. Only when useFloating is set does it also copy the main trigger into
        // baseTriggerType and baseTriggerJson, together with the retry settings.
        Dictionary<string, object?> MaybeWrapInterval(
            string mainTriggerType,
            string mainTriggerJson)
        {
            var result = new Dictionary<string, object?>
            {
                ["fireType"] = fireType,
                ["useClosest"] = useClosest,
                ["useFloating"] = useFloating,
                ["allowedTimeSpanMs"] = allowedTimeSpanMs,
                ["mainTriggerType"] = mainTriggerType,
                ["mainTriggerJson"] = mainTriggerJson
            };

            if (useFloating)
            {
                int attemptIntervalMs = ResolveFloatingAttemptIntervalMs(triggerSpecElement);
                int? maxAttempts = ResolveFloatingMaxAttempts(triggerSpecElement);
                int? maxDurationMs = ResolveFloatingMaxDurationMs(triggerSpecElement);
                // At least one stopping limit is required. The attempt interval alone is not
                // enough, because it always falls back to a 60_000 default.
                if (maxAttempts is null && maxDurationMs is null)
                    throw new InvalidOperationException("use_floating=true benötigt floating_max_duration_minutes (oder floating_max_duration_ms) oder floating_max_attempts.");

                result["baseTriggerType"] = mainTriggerType;
                result["baseTriggerJson"] = mainTriggerJson;
                result["attemptIntervalMs"] = attemptIntervalMs;
                // Absent limits are left out of the dictionary rather than written as null.
                if (maxAttempts is not null) result["maxAttempts"] = maxAttempts.Value;
                if (maxDurationMs is not null) result["maxDurationMs"] = maxDurationMs.Value;
            }
            return result;
        }
    }

    /// <summary>
    /// Zero and negative values come back as null, so callers treat them like a missing key and
    /// move on to the next alias.
    /// </summary>
    internal static int? ReadPositiveInt(JsonElement el, string key)
    {
        int? raw = FendeVoJsonReader.ReadInt(el, key);
        if (raw is null) return null;
        return raw.Value <= 0 ? null : raw.Value;
    }

    /// <summary>
    /// The order is floating_max_duration_ms, then floating_max_duration_minutes times 60_000, then
    /// maxDurationMs. Example: floating_max_duration_ms 0 with floating_max_duration_minutes 5
    /// gives 300_000.
    /// </summary>
    internal static int? ResolveFloatingMaxDurationMs(JsonElement el)
    {
        int? maxDurationRaw = ReadPositiveInt(el, "floating_max_duration_ms");
        if (maxDurationRaw is not null)
            return maxDurationRaw.Value;
        int? maxDurationMinutesRaw = ReadPositiveInt(el, "floating_max_duration_minutes");
        if (maxDurationMinutesRaw is not null)
            return maxDurationMinutesRaw.Value * 60_000;
        int? maxDurationRawAlias = ReadPositiveInt(el, "maxDurationMs");
        if (maxDurationRawAlias is not null)
            return maxDurationRawAlias.Value;
        return null;
    }

    /// <summary>
    /// floating_max_attempts wins over maxAttempts, and a non-positive value under either key is
    /// skipped.
    /// </summary>
    internal static int? ResolveFloatingMaxAttempts(JsonElement el)
    {
        int? attemptsRaw = ReadPositiveInt(el, "floating_max_attempts");
        if (attemptsRaw is not null)
            return attemptsRaw.Value;
        int? attemptsRawAlias = ReadPositiveInt(el, "maxAttempts");
        if (attemptsRawAlias is not null)
            return attemptsRawAlias.Value;
        return null;
    }

    /// <summary>
    /// Never returns null: when neither key holds a positive value, attempts are spaced 60_000 ms
    /// apart.
    /// </summary>
    internal static int ResolveFloatingAttemptIntervalMs(JsonElement el)
    {
        int? raw = ReadPositiveInt(el, "floating_attempt_interval_ms");
        if (raw is not null) return raw.Value;
        int? rawAlias = ReadPositiveInt(el, "attemptIntervalMs");
        if (rawAlias is not null) return rawAlias.Value;
        return 60_000;
    }
}
