/*
 * Evaluates trees of DSL expressions minute by minute over the trading days of a backtest and
 * returns one nullable decimal per grid timestamp. ComputeValuesWithDebug loads the trading days
 * from index_data and builds a BBT_DslTimeGrid from them. Three collectors walk the main and debug
 * expressions to find the data sources, option quotes and intraday bucket statistics they need.
 * Each of these is loaded from MySQL and aligned to the grid as an array. A
 * BBT_DslEvaluationContext then evaluates the trees recursively over those arrays, memoizing
 * sub-results, and the output is normalized per output type into timestamp dictionaries. Booleans
 * travel as 1/0 decimals and null marks a missing value; bucket-stat masks are cached across calls
 * in a static, lock-guarded dictionary.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelviTec;

/// <summary>
/// Berechnet DSL-Expressions minutenweise über Handelstage und liefert eine Zeitreihe.
/// Aktuell: items[].expression kann als boolesche oder numerische Ausdruckssequenz zur minütlichen
/// Wertezeitreihe ausgewertet werden.
/// </summary>
public static class BBT_DslEngine
{
    /// <summary>
    /// Describes how one data_source name resolves to SQL: the table, the date column, an optional
    /// milliseconds-of-day column, the value column, and how a row's time of day is determined.
    /// MapDataSource builds it only from literal strings, and LoadDataSourceSeries uses it to
    /// assemble the SELECT and to decide which zero-value and open/close fallbacks apply.
    /// </summary>
    private sealed record BBT_DslDataSourceMapping(
        string Table,
        string DateColumn,
        string? MillisecondsColumn,
        string ValueColumn,
        BBT_DslTimestampMode TimestampMode);

    /// <summary>
    /// Chooses where each loaded row's time of day comes from. With DbMsOfDay the time is read from
    /// MillisecondsColumn. SessionOpen and SessionClose stamp every row at the session's open or
    /// close time on its date, which lets per-day rows without a time column land on a grid slot.
    /// </summary>
    private enum BBT_DslTimestampMode
    {
        /// <summary>
        /// Requires MillisecondsColumn to be set; LoadDataSourceSeries throws
        /// InvalidOperationException if it is null in this mode.
        /// </summary>
        DbMsOfDay = 0,
        SessionOpen = 1,
        SessionClose = 2
    }

    /// <summary>
    /// A flat minute grid for all trading days in the order given. Each day contributes the
    /// timestamps from session open to session close, both inclusive, one per minute. The position
    /// of a timestamp in Timestamps is the index used by every evaluated array, so slot i of every
    /// series refers to the same minute.
    /// </summary>
    private sealed class BBT_DslTimeGrid
    {
        /// <summary>
        /// Reverse lookup from timestamp to array index, used by AlignFast. Matching is exact, so
        /// input rows stamped between whole minutes, such as seconds data at 09:30:15, find no slot
        /// and are dropped.
        /// </summary>
        private readonly Dictionary<DateTime, int> _indexByTimestamp;

        /// <summary>
        /// Day index d is the position in this list. The evaluator assumes day d occupies slots d *
        /// SessionLengthInMinutes up to just before (d + 1) * SessionLengthInMinutes.
        /// </summary>
        public IReadOnlyList<DateOnly> TradingDays { get; }
        public IReadOnlyList<DateTime> Timestamps { get; }
        /// <summary>
        /// The number of grid slots per day. It is used as the day stride in opening-range,
        /// session-value and bucket-stat code, and as the multiplier for shifts and windows given
        /// in sessions.
        /// </summary>
        public int SessionLengthInMinutes { get; }
        public BBT_DslSessionSpec Session { get; }

        private BBT_DslTimeGrid(
            IReadOnlyList<DateOnly> tradingDays,
            IReadOnlyList<DateTime> timestamps,
            int sessionLengthInMinutes,
            BBT_DslSessionSpec session)
        {
            TradingDays = tradingDays;
            Timestamps = timestamps;
            SessionLengthInMinutes = sessionLengthInMinutes;
            Session = session;

            // If a timestamp appeared twice, which only happens when tradingDays repeats a date,
            // the later index would replace the earlier one here.
            _indexByTimestamp = new Dictionary<DateTime, int>(timestamps.Count);
            for (int i = 0; i < timestamps.Count; i++)
            {
                _indexByTimestamp[timestamps[i]] = i;
            }
        }

        /// <summary>
        /// Builds the timestamp list first and derives the per-day slot count separately from the
        /// open and close times, then hands both to the private constructor, which also builds the
        /// index map.
        /// </summary>
        public static BBT_DslTimeGrid Create(IReadOnlyList<DateOnly> tradingDays, BBT_DslSessionSpec session)
        {
            // The multiplier only sets the initial capacity of the list and does not limit how
            // many timestamps are added.
            var timestamps = new List<DateTime>(tradingDays.Count * 400);

            // Today's date serves only as a common anchor for measuring the open-to-close span; it
            // cancels out in the subtraction below and has no effect on the result.
            DateTime openTime = DateTime.Today.Date.Add(session.SessionOpen.ToTimeSpan());
            DateTime closeTime = DateTime.Today.Date.Add(session.SessionClose.ToTimeSpan());
            // The +1 counts both the open and the close minute. Example: open 09:30 and close
            // 16:00 span 390 minutes, giving 391 slots per day.
            int sessionLength = (int)Math.Round((closeTime - openTime).TotalMinutes) + 1;

            // A close equal to the open gives 1, and a close before the open would give zero or
            // less. The clamp keeps later modulo and multiplication by the session length away
            // from zero and negative values.
            if (sessionLength <= 0)
                sessionLength = 1;

            foreach (DateOnly day in tradingDays)
            {
                // Open and close are combined with each date as local clock times; no time-zone
                // conversion takes place.
                DateTime sessionOpen = day.ToDateTime(session.SessionOpen);
                DateTime sessionClose = day.ToDateTime(session.SessionClose);

                // Steps in whole minutes from the open up to and including the close. A close
                // earlier than the open adds no timestamps for that day.
                for (DateTime ts = sessionOpen; ts <= sessionClose; ts = ts.AddMinutes(1))
                {
                    timestamps.Add(ts);
                }
            }

            return new BBT_DslTimeGrid(tradingDays, timestamps, sessionLength, session);
        }

        /// <summary>
        /// Public entry for alignment; it forwards to AlignFast without any further processing.
        /// </summary>
        public decimal?[] Align(IReadOnlyDictionary<DateTime, decimal?> valuesByTimestamp)
        {
            return AlignFast(valuesByTimestamp);
        }

        /// <summary>
        /// Returns an array of grid length in which every slot starts as null. Each input entry
        /// whose timestamp matches a grid slot exactly is copied into that slot. Entries for dates
        /// that are not trading days, for times outside the session or for sub-minute times are
        /// ignored. Grid slots that have no input stay null, and the cost is linear in the size of
        /// the input.
        /// </summary>
        public decimal?[] AlignFast(IReadOnlyDictionary<DateTime, decimal?> valuesByTimestamp)
        {
            decimal?[] values = new decimal?[Timestamps.Count];

            foreach (KeyValuePair<DateTime, decimal?> item in valuesByTimestamp)
            {
                // A later input entry for the same slot cannot happen, since the input is a
                // dictionary keyed by timestamp.
                if (_indexByTimestamp.TryGetValue(item.Key, out int index))
                {
                    values[index] = item.Value;
                }
            }

            return values;
        }
    }

    /// <summary>
    /// Recursively collects the distinct data-source leaves of one or more expression trees.
    /// Deduplication uses CreateSourceKey with case-insensitive comparison, so nodes reading
    /// "spx_minute|close" and "SPX_MINUTE|close" lead to a single database load.
    /// </summary>
    private static class BBT_DslSourceCollector
    {
        public static IReadOnlyList<BBT_DslSourceExpression> Collect(BBT_DslExpression expression)
        {
            return Collect(new[] { expression });
        }

        public static IReadOnlyList<BBT_DslSourceExpression> Collect(IEnumerable<BBT_DslExpression> expressions)
        {
            // Case-insensitive keys match the loadedSources dictionary and the lookup in
            // GetSourceSeries, which use the same comparer and key format.
            Dictionary<string, BBT_DslSourceExpression> unique = new Dictionary<string, BBT_DslSourceExpression>(StringComparer.OrdinalIgnoreCase);

            foreach (BBT_DslExpression expression in expressions)
            {
                Walk(expression, unique);
            }

            // The order of the returned list does not matter to the caller, because every source
            // is loaded and stored independently under its key.
            return unique.Values.ToList();
        }

        /// <summary>
        /// Visits every child of each composite node. Option-quote and intraday-bucket-stat nodes
        /// are treated as leaves, because their data is built by separate loaders. Any node type
        /// not listed throws, so a new expression type must be added here, to the other two walkers
        /// and to Evaluate.
        /// </summary>
        private static void Walk(BBT_DslExpression expression, Dictionary<string, BBT_DslSourceExpression> unique)
        {
            switch (expression)
            {
                case BBT_DslSourceExpression source:
                    // When two nodes share a key, the later node replaces the earlier one. Either
                    // node works, because evaluation looks the series up by key and not by node.
                    unique[CreateSourceKey(source)] = source;
                    return;

                case BBT_DslUnaryExpression unary:
                    Walk(unary.Argument, unique);
                    return;

                case BBT_DslBinaryExpression binary:
                    Walk(binary.Left, unique);
                    Walk(binary.Right, unique);
                    return;

                case BBT_DslCrossUpExpression cross:
                    Walk(cross.Left, unique);
                    Walk(cross.Right, unique);
                    return;

                case BBT_DslCrossDownExpression cross:
                    Walk(cross.Left, unique);
                    Walk(cross.Right, unique);
                    return;

                case BBT_DslIfExpression ifExpression:
                    Walk(ifExpression.Condition, unique);
                    Walk(ifExpression.ThenExpression, unique);
                    Walk(ifExpression.ElseExpression, unique);
                    return;

                case BBT_DslShiftExpression shift:
                    Walk(shift.Expression, unique);
                    return;

                case BBT_DslRollingExpression rolling:
                    Walk(rolling.Expression, unique);
                    return;

                case BBT_DslPctChangeExpression pctChange:
                    Walk(pctChange.Expression, unique);
                    return;

                case BBT_DslEmaExpression ema:
                    Walk(ema.Expression, unique);
                    return;

                case BBT_DslOpeningRangeExpression openingRange:
                    Walk(openingRange.Expression, unique);
                    return;

                case BBT_DslSessionValueExpression sessionValue:
                    Walk(sessionValue.Expression, unique);
                    return;

                // Option quotes carry no child expression to descend into here. Their data is
                // loaded per node by LoadOptionQuoteSeries.
                case BBT_DslOptionQuoteExpression:
                    // options: kein direkter Minuten-Source-Lauf (wird separat als spezielle Zeitreihen gebaut)
                    return;

                case BBT_DslIntradayBucketStatExpression:
                    // price-level intraday seasonality bucket stat: wird separat gebaut
                    return;

                // Constants and the two time-of-day series are computed from the grid itself and
                // need no loaded data.
                case BBT_DslConstantExpression:
                case BBT_DslConstantBoolExpression:
                case BBT_DslSessionMsExpression:
                case BBT_DslMsOfDayExpression:
                    return;

                default:
                    throw new ArgumentException($"Unbekannter Expression-Typ: {expression.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Collects every intraday-bucket-stat node from the expression trees. The HashSet merges nodes
    /// that are equal by the expression type's own equality, so each distinct statistic is computed
    /// or fetched from the cache once per call.
    /// </summary>
    private static class BBT_DslIntradayBucketStatCollector
    {
        public static IReadOnlyList<BBT_DslIntradayBucketStatExpression> Collect(IEnumerable<BBT_DslExpression> expressions)
        {
            HashSet<BBT_DslIntradayBucketStatExpression> set = new HashSet<BBT_DslIntradayBucketStatExpression>();

            foreach (BBT_DslExpression expression in expressions)
            {
                Walk(expression, set);
            }

            return set.ToList();
        }

        private static void Walk(BBT_DslExpression expression, HashSet<BBT_DslIntradayBucketStatExpression> set)
        {
            switch (expression)
            {
                // The bucket-stat node is a leaf; its statistic comes from index_data through
                // GetOrComputeIntradayBucketStatSeries and not from child expressions.
                case BBT_DslIntradayBucketStatExpression bucketStat:
                    set.Add(bucketStat);
                    return;

                case BBT_DslUnaryExpression unary:
                    Walk(unary.Argument, set);
                    return;

                case BBT_DslBinaryExpression binary:
                    Walk(binary.Left, set);
                    Walk(binary.Right, set);
                    return;

                case BBT_DslCrossUpExpression cross:
                    Walk(cross.Left, set);
                    Walk(cross.Right, set);
                    return;

                case BBT_DslCrossDownExpression cross:
                    Walk(cross.Left, set);
                    Walk(cross.Right, set);
                    return;

                case BBT_DslIfExpression ifExpression:
                    Walk(ifExpression.Condition, set);
                    Walk(ifExpression.ThenExpression, set);
                    Walk(ifExpression.ElseExpression, set);
                    return;

                case BBT_DslShiftExpression shift:
                    Walk(shift.Expression, set);
                    return;

                case BBT_DslRollingExpression rolling:
                    Walk(rolling.Expression, set);
                    return;

                case BBT_DslPctChangeExpression pctChange:
                    Walk(pctChange.Expression, set);
                    return;

                case BBT_DslEmaExpression ema:
                    Walk(ema.Expression, set);
                    return;

                case BBT_DslOpeningRangeExpression openingRange:
                    Walk(openingRange.Expression, set);
                    return;

                case BBT_DslSessionValueExpression sessionValue:
                    Walk(sessionValue.Expression, set);
                    return;

                // These node types hold no bucket-stat nodes below them, so the walk stops here.
                case BBT_DslOptionQuoteExpression:
                case BBT_DslSourceExpression:
                case BBT_DslConstantExpression:
                case BBT_DslConstantBoolExpression:
                case BBT_DslSessionMsExpression:
                case BBT_DslMsOfDayExpression:
                    return;

                default:
                    throw new ArgumentException($"Unbekannter Expression-Typ: {expression.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Collects the distinct option-quote nodes from one or more expression trees, using the
    /// expression type's equality through a HashSet. Each node collected here gets its own contract
    /// resolution and quote queries in ComputeValuesWithDebug.
    /// </summary>
    private static class BBT_DslOptionCollector
    {
        public static IReadOnlyList<BBT_DslOptionQuoteExpression> Collect(BBT_DslExpression expression)
        {
            return Collect(new[] { expression });
        }

        public static IReadOnlyList<BBT_DslOptionQuoteExpression> Collect(IEnumerable<BBT_DslExpression> expressions)
        {
            HashSet<BBT_DslOptionQuoteExpression> set = new HashSet<BBT_DslOptionQuoteExpression>();

            foreach (BBT_DslExpression expression in expressions)
            {
                Walk(expression, set);
            }

            return set.ToList();
        }

        private static void Walk(BBT_DslExpression expression, HashSet<BBT_DslOptionQuoteExpression> set)
        {
            switch (expression)
            {
                // An option-quote node is a leaf for this walk.
                case BBT_DslOptionQuoteExpression opt:
                    set.Add(opt);
                    return;

                case BBT_DslUnaryExpression unary:
                    Walk(unary.Argument, set);
                    return;

                case BBT_DslBinaryExpression binary:
                    Walk(binary.Left, set);
                    Walk(binary.Right, set);
                    return;

                case BBT_DslCrossUpExpression cross:
                    Walk(cross.Left, set);
                    Walk(cross.Right, set);
                    return;

                case BBT_DslCrossDownExpression cross:
                    Walk(cross.Left, set);
                    Walk(cross.Right, set);
                    return;

                case BBT_DslIfExpression ifExpression:
                    Walk(ifExpression.Condition, set);
                    Walk(ifExpression.ThenExpression, set);
                    Walk(ifExpression.ElseExpression, set);
                    return;

                case BBT_DslShiftExpression shift:
                    Walk(shift.Expression, set);
                    return;

                case BBT_DslRollingExpression rolling:
                    Walk(rolling.Expression, set);
                    return;

                case BBT_DslPctChangeExpression pctChange:
                    Walk(pctChange.Expression, set);
                    return;

                case BBT_DslEmaExpression ema:
                    Walk(ema.Expression, set);
                    return;

                case BBT_DslOpeningRangeExpression openingRange:
                    Walk(openingRange.Expression, set);
                    return;

                case BBT_DslSessionValueExpression sessionValue:
                    Walk(sessionValue.Expression, set);
                    return;

                // Includes intraday-bucket-stat nodes as leaves, matching the other two walkers.
                case BBT_DslSourceExpression:
                case BBT_DslConstantExpression:
                case BBT_DslConstantBoolExpression:
                case BBT_DslSessionMsExpression:
                case BBT_DslMsOfDayExpression:
                case BBT_DslIntradayBucketStatExpression:
                    return;

                default:
                    throw new ArgumentException($"Unbekannter Expression-Typ: {expression.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Evaluates expression nodes over arrays that all have grid length, using preloaded data:
    /// sources by key, and options and bucket stats by node. Results are memoized per node, so
    /// subtrees shared between the main expression and the debug outputs are computed once. Cached
    /// arrays are handed out as they are, and every method here builds a fresh output array and
    /// leaves its inputs untouched, which this sharing depends on.
    /// </summary>
    private sealed class BBT_DslEvaluationContext
    {
        private readonly BBT_DslTimeGrid _grid;
        private readonly IReadOnlyDictionary<string, decimal?[]> _sources;
        private readonly IReadOnlyDictionary<BBT_DslOptionQuoteExpression, decimal?[]> _options;
        private readonly IReadOnlyDictionary<BBT_DslIntradayBucketStatExpression, decimal?[]> _intradayBucketStats;
        /// <summary>
        /// With TreatNullAsZero, null operands of binary operators and null EMA inputs count as 0,
        /// and a null if-condition selects the else branch. Otherwise nulls propagate as null.
        /// Unary operators, shift, rolling, pct_change and cross are not affected by this setting.
        /// </summary>
        private readonly BBT_DslNullHandling _nullHandling;

        /// <summary>
        /// Keyed by the expression node as compared by its own equality. It lives for the lifetime
        /// of one context, meaning one ComputeValuesWithDebug call.
        /// </summary>
        private readonly Dictionary<BBT_DslExpression, decimal?[]> _memoized = new Dictionary<BBT_DslExpression, decimal?[]>();

        public BBT_DslEvaluationContext(
            BBT_DslTimeGrid grid,
            IReadOnlyDictionary<string, decimal?[]> sources,
            IReadOnlyDictionary<BBT_DslOptionQuoteExpression, decimal?[]> options,
            IReadOnlyDictionary<BBT_DslIntradayBucketStatExpression, decimal?[]> intradayBucketStats,
            BBT_DslNullHandling nullHandling)
        {
            _grid = grid;
            _sources = sources;
            _options = options;
            _intradayBucketStats = intradayBucketStats;
            _nullHandling = nullHandling;
        }

        /// <summary>
        /// Recurses through the tree; children are evaluated and cached before their parent result
        /// is stored. The recursion depth equals the depth of the expression tree.
        /// </summary>
        public decimal?[] Evaluate(BBT_DslExpression expression)
        {
            if (_memoized.TryGetValue(expression, out decimal?[]? cached))
            {
                return cached;
            }

            // Each node type maps to one evaluator method. Any type not listed throws, just as in
            // the collectors.
            decimal?[] result = expression switch
            {
                BBT_DslConstantExpression constant => CreateConstantSeries(constant.Value),
                BBT_DslConstantBoolExpression constantBool => CreateConstantSeries(constantBool.Value ? 1.0m : 0.0m),
                BBT_DslSourceExpression source => GetSourceSeries(source),
                BBT_DslUnaryExpression unary => EvaluateUnary(unary),
                BBT_DslBinaryExpression binary => EvaluateBinary(binary),
                BBT_DslIfExpression ifExpression => EvaluateIf(ifExpression),
                BBT_DslShiftExpression shift => EvaluateShift(shift),
                BBT_DslRollingExpression rolling => EvaluateRolling(rolling),
                BBT_DslPctChangeExpression pctChange => EvaluatePctChange(pctChange),
                BBT_DslCrossUpExpression cross => EvaluateCrossUp(cross),
                BBT_DslCrossDownExpression cross => EvaluateCrossDown(cross),
                BBT_DslEmaExpression ema => EvaluateEma(ema),
                BBT_DslOpeningRangeExpression openingRange => EvaluateOpeningRange(openingRange),
                BBT_DslSessionValueExpression sessionValue => EvaluateSessionValue(sessionValue),
                BBT_DslOptionQuoteExpression optionQuote => EvaluateOptionQuote(optionQuote),
                BBT_DslIntradayBucketStatExpression intraday => EvaluateIntradayBucketStat(intraday),
                BBT_DslSessionMsExpression => EvaluateSessionMs(),
                BBT_DslMsOfDayExpression => EvaluateMsOfDay(),
                _ => throw new ArgumentException($"Unbekannter Expression-Typ: {expression.GetType().Name}")
            };

            // The result is stored after evaluation completes, so a node revisited later in the
            // same run, for example in a debug output, returns this same array.
            _memoized[expression] = result;
            return result;
        }

        /// <summary>
        /// The series must have been loaded beforehand for an equal node by ComputeValuesWithDebug.
        /// If it was not, the lookup fails with KeyNotFoundException instead of returning nulls.
        /// </summary>
        private decimal?[] EvaluateOptionQuote(BBT_DslOptionQuoteExpression optionQuote)
        {
            if (_options.TryGetValue(optionQuote, out decimal?[]? series))
            {
                return series;
            }

            throw new KeyNotFoundException("OptionQuoteSeries fehlt für den angegebenen DSL Ausdruck.");
        }

        /// <summary>
        /// Returns the mask already aligned to the grid by GetOrComputeIntradayBucketStatSeries; a
        /// missing entry throws instead of returning nulls.
        /// </summary>
        private decimal?[] EvaluateIntradayBucketStat(BBT_DslIntradayBucketStatExpression intraday)
        {
            if (_intradayBucketStats.TryGetValue(intraday, out decimal?[]? series))
            {
                return series;
            }

            throw new KeyNotFoundException("IntradayBucketStatSeries fehlt für den angegebenen DSL Ausdruck.");
        }

        /// <summary>
        /// Fills every slot with the same value. Boolean constants arrive here as 1 or 0.
        /// </summary>
        private decimal?[] CreateConstantSeries(decimal value)
        {
            decimal?[] series = new decimal?[_grid.Timestamps.Count];
            for (int i = 0; i < series.Length; i++)
            {
                series[i] = value;
            }

            return series;
        }

        /// <summary>
        /// Each slot holds the milliseconds elapsed since the session open on the same date.
        /// Example: with a 09:30 open, the 09:45 slot holds 15 × 60000 = 900000 and the open slot
        /// holds 0.
        /// </summary>
        private decimal?[] EvaluateSessionMs()
        {
            decimal?[] values = new decimal?[_grid.Timestamps.Count];
            TimeOnly sessionOpen = _grid.Session.SessionOpen;
            for (int i = 0; i < values.Length; i++)
            {
                DateTime timestamp = _grid.Timestamps[i];
                // The start of the session is rebuilt from each timestamp's own date, so the count
                // restarts at 0 every trading day.
                DateTime sessionStart = timestamp.Date.Add(sessionOpen.ToTimeSpan());
                double sessionMs = (timestamp - sessionStart).TotalMilliseconds;
                values[i] = (decimal)sessionMs;
            }

            return values;
        }

        /// <summary>
        /// Each slot holds the milliseconds since midnight. Example: the 09:45 slot holds 9 ×
        /// 3600000 + 45 × 60000 = 35100000.
        /// </summary>
        private decimal?[] EvaluateMsOfDay()
        {
            decimal?[] values = new decimal?[_grid.Timestamps.Count];
            for (int i = 0; i < values.Length; i++)
            {
                DateTime timestamp = _grid.Timestamps[i];
                values[i] = (decimal)timestamp.TimeOfDay.TotalMilliseconds;
            }

            return values;
        }

        /// <summary>
        /// Builds the key exactly as it was built at load time. Because loadedSources uses a
        /// case-insensitive comparer, a node whose names differ only in case finds the same array.
        /// </summary>
        private decimal?[] GetSourceSeries(BBT_DslSourceExpression source)
        {
            string key = CreateSourceKey(source);
            if (!_sources.TryGetValue(key, out decimal?[]? series))
            {
                throw new KeyNotFoundException($"DSL Source nicht geladen: {key}");
            }

            return series;
        }

        /// <summary>
        /// Applies abs, neg or not to each slot. A null input stays null and the null-handling
        /// setting is not consulted. The operator name is trimmed and lowercased, so " ABS " is
        /// accepted.
        /// </summary>
        private decimal?[] EvaluateUnary(BBT_DslUnaryExpression unary)
        {
            decimal?[] arg = Evaluate(unary.Argument);
            decimal?[] output = new decimal?[arg.Length];

            string op = unary.Operator.Trim().ToLowerInvariant();

            for (int i = 0; i < arg.Length; i++)
            {
                decimal? value = arg[i];

                // The operator string is compared in every iteration, and the unknown-operator
                // exception is raised only when the series has at least one slot.
                if (op == "abs")
                {
                    output[i] = value == null ? null : Math.Abs(value.Value);
                }
                else if (op == "neg")
                {
                    output[i] = value == null ? null : -value.Value;
                }
                else if (op == "not")
                {
                    // not treats any nonzero value as true and returns 1/0. Examples: not(2.5) =
                    // 0, not(-1) = 0, not(0) = 1.
                    bool? boolValue = ToBool(value);
                    output[i] = boolValue == null ? null : (boolValue.Value ? 0.0m : 1.0m);
                }
                else
                {
                    throw new ArgumentException($"Unbekannter unary op '{unary.Operator}'.");
                }
            }

            return output;
        }

        /// <summary>
        /// Evaluates both operands through the memo and combines them slot by slot. Both arrays
        /// have grid length, because every evaluator produces arrays of grid length.
        /// </summary>
        private decimal?[] EvaluateBinary(BBT_DslBinaryExpression binary)
        {
            decimal?[] left = Evaluate(binary.Left);
            decimal?[] right = Evaluate(binary.Right);
            decimal?[] output = new decimal?[left.Length];

            string op = binary.Operator.Trim().ToLowerInvariant();

            for (int i = 0; i < left.Length; i++)
            {
                // Null handling is applied before the operator is chosen. With TreatNullAsZero,
                // null + 5 gives 5 and null > 3 compares 0 > 3, which gives 0. Without it, any
                // null operand gives null.
                decimal? a = ApplyNullHandling(left[i]);
                decimal? b = ApplyNullHandling(right[i]);

                // Word and symbol spellings share a case, so "gt" and ">" behave identically.
                switch (op)
                {
                    case "add":
                    case "+":
                        output[i] = CombineNumeric(a, b, (x, y) => x + y);
                        break;

                    case "sub":
                    case "-":
                        output[i] = CombineNumeric(a, b, (x, y) => x - y);
                        break;

                    case "mul":
                    case "*":
                        output[i] = CombineNumeric(a, b, (x, y) => x * y);
                        break;

                    // A zero divisor gives null instead of raising a DivideByZeroException.
                    case "div":
                    case "/":
                        output[i] = CombineNumericDivision(a, b);
                        break;

                    // Both operands are always fully evaluated; there is no short-circuit. Under
                    // null propagation, null and 0 gives null, not 0.
                    case "and":
                        output[i] = CombineBool(a, b, (x, y) => x && y);
                        break;

                    case "or":
                        output[i] = CombineBool(a, b, (x, y) => x || y);
                        break;

                    // Comparisons return 1 for true and 0 for false, or null if either side is
                    // null after null handling.
                    case "gt":
                    case ">":
                        output[i] = Compare(a, b, (x, y) => x > y);
                        break;

                    case "gte":
                    case ">=":
                        output[i] = Compare(a, b, (x, y) => x >= y);
                        break;

                    case "lt":
                    case "<":
                        output[i] = Compare(a, b, (x, y) => x < y);
                        break;
                    case "lte":
                    case "<=":
                        output[i] = Compare(a, b, (x, y) => x <= y);
                        break;

                    case "eq":
                    case "==":
                        output[i] = Compare(a, b, (x, y) => x == y);
                        break;

                    case "neq":
                    case "!=":
                        output[i] = Compare(a, b, (x, y) => x != y);
                        break;

                    default:
                        throw new ArgumentException($"Unbekannter binary op '{binary.Operator}'.");
                }
            }

            return output;
        }

        /// <summary>
        /// Computes the full condition, then and else series, then picks per slot. Both branches
        /// are therefore evaluated for every slot, whatever the condition is. A nonzero condition
        /// selects the then value, zero selects the else value, and nulls inside the chosen branch
        /// pass through unchanged.
        /// </summary>
        private decimal?[] EvaluateIf(BBT_DslIfExpression ifExpression)
        {
            decimal?[] condition = Evaluate(ifExpression.Condition);
            decimal?[] thenValues = Evaluate(ifExpression.ThenExpression);
            decimal?[] elseValues = Evaluate(ifExpression.ElseExpression);
            decimal?[] output = new decimal?[condition.Length];

            for (int i = 0; i < condition.Length; i++)
            {
                bool? conditionValue = ToBool(condition[i]);

                if (conditionValue == null)
                {
                    // A null condition counts as false under TreatNullAsZero and selects the else
                    // value; otherwise the slot becomes null.
                    output[i] = _nullHandling == BBT_DslNullHandling.TreatNullAsZero ? elseValues[i] : null;
                }
                else
                {
                    output[i] = conditionValue.Value ? thenValues[i] : elseValues[i];
                }
            }

            return output;
        }

        /// <summary>
        /// Moves the series later in time by N slots: output[i] = source[i - N], and the first N
        /// slots are null. The grid is contiguous across days, so a 1-minute shift at the first
        /// minute of a day yields the previous trading day's last minute. A 1-session shift with
        /// 391 slots per day maps each minute to the same minute of the previous trading day.
        /// </summary>
        private decimal?[] EvaluateShift(BBT_DslShiftExpression shift)
        {
            decimal?[] source = Evaluate(shift.Expression);
            // Returns 0 when the offset names neither minutes nor sessions, in which case the
            // output equals the input slot for slot.
            int shiftPoints = GetShiftPoints(shift.Offset);
            decimal?[] output = new decimal?[source.Length];

            for (int i = 0; i < source.Length; i++)
            {
                int sourceIndex = i - shiftPoints;
                output[i] = sourceIndex < 0 ? null : source[sourceIndex];
            }

            return output;
        }

        /// <summary>
        /// Dispatches to a sliding-window aggregate. The window size is measured in grid slots, so
        /// it may span day boundaries, and it counts null slots as part of the window.
        /// </summary>
        private decimal?[] EvaluateRolling(BBT_DslRollingExpression rolling)
        {
            decimal?[] source = Evaluate(rolling.Expression);
            // Minutes map 1:1 to slots; sessions are multiplied by the per-day slot count.
            int windowPoints = GetWindowPoints(rolling.Window);

            string op = rolling.Operator.Trim().ToLowerInvariant();

            // Aliases share one implementation, so "avg", "average" and "mean" all return the same
            // result.
            return op switch
            {
                "sum" => RollingSum(source, windowPoints),
                "max" => RollingMax(source, windowPoints),
                "min" => RollingMin(source, windowPoints),
                "mean" or "avg" or "average" => RollingMean(source, windowPoints),
                "std" or "stdev" or "stddev" => RollingStd(source, windowPoints),
                _ => throw new ArgumentException($"Unbekannter rolling op '{rolling.Operator}'.")
            };
        }

        /// <summary>
        /// Returns the change relative to the value N slots earlier as a fraction, not as a
        /// percentage. Example: 100 followed by 105 gives 0.05. Null-handling is not applied, so a
        /// null at either end gives null.
        /// </summary>
        private decimal?[] EvaluatePctChange(BBT_DslPctChangeExpression pctChange)
        {
            decimal?[] source = Evaluate(pctChange.Expression);
            int shiftPoints = GetShiftPoints(pctChange.Offset);
            decimal?[] output = new decimal?[source.Length];

            for (int i = 0; i < source.Length; i++)
            {
                decimal? current = source[i];
                int previousIndex = i - shiftPoints;
                // Slots closer to the start of the grid than the offset have no earlier value and
                // produce null.
                decimal? previous = previousIndex < 0 ? null : source[previousIndex];

                if (current == null || previous == null)
                {
                    output[i] = null;
                    continue;
                }

                // A zero earlier value would make the ratio undefined, so the slot is null instead
                // of throwing.
                if (previous.Value == 0.0m)
                {
                    output[i] = null;
                    continue;
                }

                output[i] = (current.Value - previous.Value) / previous.Value;
            }

            return output;
        }

        /// <summary>
        /// Marks with 1 each slot where left moved from at or below right in the previous slot to
        /// strictly above it now, and marks 0 otherwise. Example: left 9 then 11 against right 10
        /// and 10 gives 1 at the second slot. The previous slot for the first minute of a day is
        /// the last minute of the prior trading day.
        /// </summary>
        private decimal?[] EvaluateCrossUp(BBT_DslCrossUpExpression cross)
        {
            decimal?[] left = Evaluate(cross.Left);
            decimal?[] right = Evaluate(cross.Right);
            decimal?[] output = new decimal?[left.Length];

            // With an empty grid there is no slot to compare, and the empty array is returned.
            if (left.Length == 0)
                return output;

            // The first slot has no predecessor and is always null.
            output[0] = null;

            for (int i = 1; i < left.Length; i++)
            {
                decimal? leftNow = left[i];
                decimal? rightNow = right[i];
                decimal? leftPrev = left[i - 1];
                decimal? rightPrev = right[i - 1];

                // If any of the four values is null the slot is null, not 0, so gaps in the data
                // never produce crossings.
                if (leftNow == null || rightNow == null || leftPrev == null || rightPrev == null)
                {
                    output[i] = null;
                    continue;
                }

                // The strict > now and the <= before together mean a touch (equal values) followed
                // by a move above counts as a cross, while staying above does not.
                bool now = leftNow.Value > rightNow.Value;
                bool prev = leftPrev.Value <= rightPrev.Value;

                output[i] = (now && prev) ? 1.0m : 0.0m;
            }

            return output;
        }

        /// <summary>
        /// The mirror of cross-up: 1 where left moved from at or above right to strictly below it.
        /// Example: left 11 then 9 against right 10 and 10 gives 1 at the second slot. Nulls and
        /// the first slot are handled as in cross-up.
        /// </summary>
        private decimal?[] EvaluateCrossDown(BBT_DslCrossDownExpression cross)
        {
            decimal?[] left = Evaluate(cross.Left);
            decimal?[] right = Evaluate(cross.Right);
            decimal?[] output = new decimal?[left.Length];

            if (left.Length == 0)
                return output;

            output[0] = null;

            for (int i = 1; i < left.Length; i++)
            {
                decimal? leftNow = left[i];
                decimal? rightNow = right[i];
                decimal? leftPrev = left[i - 1];
                decimal? rightPrev = right[i - 1];

                if (leftNow == null || rightNow == null || leftPrev == null || rightPrev == null)
                {
                    output[i] = null;
                    continue;
                }

                // Strict < now paired with >= before, mirroring the comparisons in
                // EvaluateCrossUp.
                bool now = leftNow.Value < rightNow.Value;
                bool prev = leftPrev.Value >= rightPrev.Value;

                output[i] = (now && prev) ? 1.0m : 0.0m;
            }

            return output;
        }

        /// <summary>
        /// Exponential moving average seeded with the first usable value and running over the whole
        /// grid without resetting at day boundaries. Example with period 3: alpha = 0.5, and inputs
        /// 10, 20 give 10, then 15.
        /// </summary>
        private decimal?[] EvaluateEma(BBT_DslEmaExpression ema)
        {
            decimal?[] source = Evaluate(ema.Expression);
            decimal?[] output = new decimal?[source.Length];

            int period = ema.Period;
            // Standard smoothing factor 2 / (period + 1): period 9 gives 0.2. A period of -1 makes
            // the divisor zero, and decimal division then throws.
            decimal alpha = 2.0m / (period + 1.0m);
            decimal oneMinusAlpha = 1.0m - alpha;

            // Null until the first non-null input, which becomes the seed unchanged.
            decimal? prevEma = null;

            for (int i = 0; i < source.Length; i++)
            {
                // Under TreatNullAsZero a missing value enters the average as 0 and pulls it
                // toward zero. Under propagation the slot is null.
                decimal? value = ApplyNullHandling(source[i]);
                if (value == null)
                {
                    output[i] = null;
                    continue;
                }

                // A null input leaves prevEma untouched, so the average picks up after a gap from
                // the last value before the gap.
                if (prevEma == null)
                {
                    prevEma = value.Value;
                    output[i] = prevEma;
                    continue;
                }

                // Recurrence: new EMA = alpha × value + (1 - alpha) × previous EMA.
                prevEma = alpha * value.Value + oneMinusAlpha * prevEma.Value;
                output[i] = prevEma;
            }

            return output;
        }

        /// <summary>
        /// For each trading day, measures the high minus low of the source over the first N minutes
        /// of the session and writes that one value into every slot of the day. The mode "points"
        /// returns the raw range, and "percent_of_open" divides it by the day's first non-null
        /// value. Example: a first-30-minute range from 4000 to 4012 with a first value of 4005
        /// gives 12 in points and about 0.0030 in percent_of_open.
        /// </summary>
        private decimal?[] EvaluateOpeningRange(BBT_DslOpeningRangeExpression openingRange)
        {
            decimal?[] source = Evaluate(openingRange.Expression);
            decimal?[] output = new decimal?[source.Length];

            // The day boundaries are derived from the grid layout and not from timestamps; day d
            // starts at slot d × sessionLength.
            int sessionLength = _grid.SessionLengthInMinutes;
            int dayCount = _grid.TradingDays.Count;
            // A minute count below 1 is treated as 1, and the window is capped at the session
            // length.
            int openingMinutes = Math.Max(1, openingRange.Minutes);
            int effectiveOpeningMinutes = Math.Min(openingMinutes, sessionLength);
            // A null mode defaults to "points"; matching ignores case and surrounding spaces.
            string mode = (openingRange.Mode ?? "points").Trim().ToLowerInvariant();

            // Collects the first non-null value of each whole day; percent_of_open uses it as its
            // denominator.
            decimal?[] openValuesByDay = new decimal?[dayCount];
            for (int dayIndex = 0; dayIndex < dayCount; dayIndex++)
            {
                int startIndex = dayIndex * sessionLength;
                // Clamped to the last array index, so a grid that is shorter than dayCount ×
                // sessionLength does not index out of range.
                int endIndexInclusive = Math.Min(startIndex + sessionLength - 1, source.Length - 1);
                openValuesByDay[dayIndex] = FirstNonNullInRange(source, startIndex, endIndexInclusive);
            }

            for (int dayIndex = 0; dayIndex < dayCount; dayIndex++)
            {
                int sessionStart = dayIndex * sessionLength;
                int sessionEndExclusive = Math.Min(sessionStart + sessionLength, source.Length);
                // The opening window ends at whichever comes first: the requested number of
                // minutes or the end of the day's slots.
                int openingEndExclusive = Math.Min(sessionStart + effectiveOpeningMinutes, sessionEndExclusive);

                decimal? max = null;
                decimal? min = null;
                int nonNullCount = 0;

                for (int valueIndex = sessionStart; valueIndex < openingEndExclusive; valueIndex++)
                {
                    decimal? value = source[valueIndex];
                    if (value == null)
                        continue;

                    nonNullCount++;
                    max = max == null ? value : Math.Max(max.Value, value.Value);
                    min = min == null ? value : Math.Min(min.Value, value.Value);
                }

                // A window with no non-null value gives a null range, which stays null in both
                // modes.
                decimal? range = (max != null && min != null) ? (max.Value - min.Value) : null;
                decimal? sessionOpen = openValuesByDay[dayIndex];

                // The mode is checked inside the per-day loop, so an unknown mode is reported only
                // when there is at least one trading day.
                decimal? metricValue = mode switch
                {
                    "points" => range,
                    "percent_of_open" => (range != null && sessionOpen != null && sessionOpen.Value != 0.0m) ? (range.Value / sessionOpen.Value) : null,
                    _ => throw new ArgumentException($"opening_range.mode unbekannt: '{openingRange.Mode}'.")
                };

                // Every slot of the day gets the final range, including slots inside the opening
                // window itself, which therefore already carry values from later minutes of that
                // window.
                for (int valueIndex = sessionStart; valueIndex < sessionEndExclusive; valueIndex++)
                {
                    output[valueIndex] = metricValue;
                }
            }

            return output;
        }

        /// <summary>
        /// Writes one chosen value into every slot of each day. session_open takes the day's first
        /// non-null value and session_close its last, and both are visible from the first minute of
        /// the day. prev_session_close takes the previous day's last value, which is null on the
        /// first day. next_session_open takes the following day's first value, which is null on the
        /// last day.
        /// </summary>
        private decimal?[] EvaluateSessionValue(BBT_DslSessionValueExpression sessionValue)
        {
            decimal?[] source = Evaluate(sessionValue.Expression);
            decimal?[] output = new decimal?[source.Length];

            // Unlike opening_range, the mode has no default here, so it must be set.
            string mode = sessionValue.Mode.Trim().ToLowerInvariant();
            int sessionLength = _grid.SessionLengthInMinutes;
            int dayCount = _grid.TradingDays.Count;

            // Both lookups run for every day whatever the mode, so that neighbouring days can be
            // read afterwards.
            decimal?[] firstValueByDay = new decimal?[dayCount];
            decimal?[] lastValueByDay = new decimal?[dayCount];

            for (int dayIndex = 0; dayIndex < dayCount; dayIndex++)
            {
                int sessionStart = dayIndex * sessionLength;
                int sessionEndExclusive = sessionStart + sessionLength;
                // Clamped like in EvaluateOpeningRange, so a short final day does not index past
                // the array.
                int sessionEndInclusive = Math.Min(sessionEndExclusive - 1, source.Length - 1);

                firstValueByDay[dayIndex] = FirstNonNullInRange(source, sessionStart, sessionEndInclusive);
                lastValueByDay[dayIndex] = LastNonNullInRange(source, sessionStart, sessionEndInclusive);
            }

            for (int dayIndex = 0; dayIndex < dayCount; dayIndex++)
            {
                // The mode is resolved per day; an unknown mode throws only when dayCount is at
                // least 1.
                decimal? injectedValue = mode switch
                {
                    "session_open" => firstValueByDay[dayIndex],
                    "session_close" => lastValueByDay[dayIndex],
                    "prev_session_close" => dayIndex > 0 ? lastValueByDay[dayIndex - 1] : null,
                    "next_session_open" => dayIndex < (dayCount - 1) ? firstValueByDay[dayIndex + 1] : null,
                    _ => throw new ArgumentException($"Unbekannter session_value mode '{sessionValue.Mode}'.")
                };

                int sessionStart = dayIndex * sessionLength;
                int sessionEndExclusive = Math.Min(sessionStart + sessionLength, source.Length);

                for (int valueIndex = sessionStart; valueIndex < sessionEndExclusive; valueIndex++)
                {
                    output[valueIndex] = injectedValue;
                }
            }

            return output;
        }

        /// <summary>
        /// Returns the first non-null value in the inclusive range after clamping both ends to the
        /// array. An empty array, an inverted range or a range holding only nulls all give null.
        /// </summary>
        private static decimal? FirstNonNullInRange(decimal?[] series, int startIndex, int endIndexInclusive)
        {
            if (series.Length == 0)
                return null;

            if (startIndex < 0)
                startIndex = 0;

            if (endIndexInclusive >= series.Length)
                endIndexInclusive = series.Length - 1;

            if (endIndexInclusive < startIndex)
                return null;

            for (int i = startIndex; i <= endIndexInclusive; i++)
            {
                decimal? value = series[i];
                if (value != null)
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Mirrors FirstNonNullInRange but scans from the end of the range backward, so it returns
        /// the last non-null value or null.
        /// </summary>
        private static decimal? LastNonNullInRange(decimal?[] series, int startIndex, int endIndexInclusive)
        {
            if (series.Length == 0)
                return null;

            if (startIndex < 0)
                startIndex = 0;

            if (endIndexInclusive >= series.Length)
                endIndexInclusive = series.Length - 1;

            if (endIndexInclusive < startIndex)
                return null;

            for (int i = endIndexInclusive; i >= startIndex; i--)
            {
                decimal? value = series[i];
                if (value != null)
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Converts a shift offset to a slot count. Minutes win when both fields are set. Sessions
        /// are multiplied by the per-day slot count: 2 sessions with 391 slots each give 782. Zero
        /// or negative values throw, and an offset with neither field set gives 0.
        /// </summary>
        private int GetShiftPoints(BBT_DslShiftOffset offset)
        {
            if (offset.Minutes != null)
            {
                if (offset.Minutes.Value <= 0)
                {
                    throw new ArgumentException("shift.offset.minutes muss > 0 sein. Negative/0 Offsets sind ungültig.");
                }

                return offset.Minutes.Value;
            }

            if (offset.Sessions != null)
            {
                if (offset.Sessions.Value <= 0)
                {
                    throw new ArgumentException("shift.offset.sessions muss > 0 sein. Negative/0 Offsets sind ungültig.");
                }

                // The product is a slot count and crosses day boundaries, because the grid is
                // contiguous.
                return offset.Sessions.Value * _grid.SessionLengthInMinutes;
            }

            return 0;
        }

        /// <summary>
        /// Converts a rolling window to slots; the unit is matched case-insensitively in singular
        /// or plural form. The size itself is passed through without a range check.
        /// </summary>
        private int GetWindowPoints(BBT_DslWindow window)
        {
            string unit = window.Unit.Trim().ToLowerInvariant();

            return unit switch
            {
                "minute" or "minutes" => window.Size,
                "session" or "sessions" => window.Size * _grid.SessionLengthInMinutes,
                _ => throw new ArgumentException($"Unbekannte window.unit '{window.Unit}'.")
            };
        }

        /// <summary>
        /// Replaces null with 0 only under TreatNullAsZero; non-null values are always returned
        /// unchanged.
        /// </summary>
        private decimal? ApplyNullHandling(decimal? value)
        {
            if (value != null)
                return value;

            return _nullHandling == BBT_DslNullHandling.TreatNullAsZero ? 0.0m : null;
        }

        /// <summary>
        /// Null if either operand is null. Otherwise the delegate is applied, and a decimal
        /// overflow in it throws.
        /// </summary>
        private static decimal? CombineNumeric(decimal? a, decimal? b, Func<decimal, decimal, decimal> operation)
        {
            if (a == null || b == null)
                return null;

            return operation(a.Value, b.Value);
        }

        /// <summary>
        /// Same null rule as CombineNumeric, plus a zero divisor maps to null.
        /// </summary>
        private static decimal? CombineNumericDivision(decimal? a, decimal? b)
        {
            if (a == null || b == null)
                return null;

            if (b.Value == 0.0m)
                return null;

            return a.Value / b.Value;
        }

        /// <summary>
        /// Maps the comparison result to 1 or 0, or null when either side is null.
        /// </summary>
        private static decimal? Compare(decimal? a, decimal? b, Func<decimal, decimal, bool> operation)
        {
            if (a == null || b == null)
                return null;

            return operation(a.Value, b.Value) ? 1.0m : 0.0m;
        }

        /// <summary>
        /// Both operands are coerced with ToBool first. A null on either side gives null, even for
        /// "or" with a true other side.
        /// </summary>
        private static decimal? CombineBool(decimal? a, decimal? b, Func<bool, bool, bool> operation)
        {
            bool? boolA = ToBool(a);
            bool? boolB = ToBool(b);

            if (boolA == null || boolB == null)
                return null;

            return operation(boolA.Value, boolB.Value) ? 1.0m : 0.0m;
        }

        /// <summary>
        /// Any nonzero value, including negatives, is true, so -1 counts as true; null stays
        /// unknown.
        /// </summary>
        private static bool? ToBool(decimal? value)
        {
            if (value == null)
                return null;

            return value.Value != 0.0m;
        }

        /// <summary>
        /// Sums the non-null values among the last windowPoints slots, using a running total. The
        /// queue holds every slot, nulls included, so the window counts slots and not values. The
        /// first slots sum over partial windows instead of returning null. Example with window 3:
        /// inputs 1, null, 2, 4 give 1, 1, 3, 6.
        /// </summary>
        private decimal?[] RollingSum(decimal?[] input, int windowPoints)
        {
            decimal?[] output = new decimal?[input.Length];

            decimal sum = 0.0m;
            int nonNullCount = 0;
            Queue<(decimal? value, int index)> queue = new Queue<(decimal? value, int index)>();

            for (int i = 0; i < input.Length; i++)
            {
                decimal? current = input[i];
                queue.Enqueue((current, i));

                if (current != null)
                {
                    sum += current.Value;
                    nonNullCount++;
                }

                // Removes slots that fell out of the window and subtracts their values. Null slots
                // were never added, so removing them changes nothing.
                while (queue.Count > windowPoints)
                {
                    (decimal? oldValue, _) = queue.Dequeue();
                    if (oldValue != null)
                    {
                        sum -= oldValue.Value;
                        nonNullCount--;
                    }
                }

                // A window holding only nulls gives null rather than 0.
                output[i] = nonNullCount > 0 ? sum : null;
            }

            return output;
        }

        /// <summary>
        /// Sliding maximum using a deque of indices whose values are strictly decreasing from front
        /// to back, so the front is always the window's maximum. This makes the whole pass linear.
        /// Example with window 3: inputs 5, 3, 4, 1 give 5, 5, 5, 4.
        /// </summary>
        private decimal?[] RollingMax(decimal?[] input, int windowPoints)
        {
            decimal?[] output = new decimal?[input.Length];
            LinkedList<int> deque = new LinkedList<int>();

            for (int i = 0; i < input.Length; i++)
            {
                // The oldest index still inside the window; indices before it are dropped from the
                // front.
                int left = i - windowPoints + 1;

                while (deque.Count > 0 && deque.First!.Value < left)
                {
                    deque.RemoveFirst();
                }

                decimal? current = input[i];
                // Null slots never enter the deque, so nulls are skipped and do not reset the
                // maximum.
                if (current != null)
                {
                    while (deque.Count > 0)
                    {
                        int lastIndex = deque.Last!.Value;
                        decimal? lastValue = input[lastIndex];
                        // Values that are smaller or equal to the current one can no longer become
                        // the maximum while the current one is in the window. Removing equal
                        // values as well keeps the newest index, which stays in the window
                        // longest.
                        if (lastValue != null && lastValue.Value <= current.Value)
                        {
                            deque.RemoveLast();
                        }
                        else
                        {
                            break;
                        }
                    }

                    deque.AddLast(i);
                }

                // An empty deque means the window holds no non-null value, and the slot is null.
                if (deque.Count == 0)
                {
                    output[i] = null;
                    continue;
                }

                output[i] = input[deque.First!.Value];
            }

            return output;
        }

        /// <summary>
        /// Sliding minimum, the mirror of RollingMax: the deque keeps strictly increasing values,
        /// so its front is the window minimum. Example with window 3: inputs 5, 3, 4, 6 give 5, 3,
        /// 3, 3.
        /// </summary>
        private decimal?[] RollingMin(decimal?[] input, int windowPoints)
        {
            decimal?[] output = new decimal?[input.Length];
            LinkedList<int> deque = new LinkedList<int>();

            for (int i = 0; i < input.Length; i++)
            {
                int left = i - windowPoints + 1;

                while (deque.Count > 0 && deque.First!.Value < left)
                {
                    deque.RemoveFirst();
                }

                decimal? current = input[i];
                if (current != null)
                {
                    while (deque.Count > 0)
                    {
                        int lastIndex = deque.Last!.Value;
                        decimal? lastValue = input[lastIndex];
                        // Larger or equal values are dropped, mirroring the <= test in RollingMax.
                        if (lastValue != null && lastValue.Value >= current.Value)
                        {
                            deque.RemoveLast();
                        }
                        else
                        {
                            break;
                        }
                    }

                    deque.AddLast(i);
                }

                if (deque.Count == 0)
                {
                    output[i] = null;
                    continue;
                }

                output[i] = input[deque.First!.Value];
            }

            return output;
        }

        /// <summary>
        /// Averages the non-null values in the window of windowPoints slots. The divisor is the
        /// count of non-null values, not the window size, so window 3 over 1, null, 2 gives 1.5.
        /// </summary>
        private decimal?[] RollingMean(decimal?[] input, int windowPoints)
        {
            decimal?[] output = new decimal?[input.Length];

            decimal sum = 0.0m;
            int nonNullCount = 0;
            Queue<(decimal? value, int index)> queue = new Queue<(decimal? value, int index)>();

            for (int i = 0; i < input.Length; i++)
            {
                decimal? current = input[i];
                queue.Enqueue((current, i));

                if (current != null)
                {
                    sum += current.Value;
                    nonNullCount++;
                }

                while (queue.Count > windowPoints)
                {
                    (decimal? oldValue, _) = queue.Dequeue();
                    if (oldValue != null)
                    {
                        sum -= oldValue.Value;
                        nonNullCount--;
                    }
                }

                // Empty windows, meaning only nulls, give null instead of a division by zero.
                output[i] = nonNullCount > 0 ? sum / nonNullCount : null;
            }

            return output;
        }

        /// <summary>
        /// Population standard deviation (divided by n) of the non-null values in the window, kept
        /// up to date through running sums of values and squares. Example: values 2 and 4 give sum
        /// 6, sum of squares 20 and mean 3. The variance is (20 - 18) / 2 = 1, so the standard
        /// deviation is 1.
        /// </summary>
        private decimal?[] RollingStd(decimal?[] input, int windowPoints)
        {
            decimal?[] output = new decimal?[input.Length];

            decimal sum = 0.0m;
            decimal sumSq = 0.0m;
            int nonNullCount = 0;
            Queue<(decimal? value, int index)> queue = new Queue<(decimal? value, int index)>();

            for (int i = 0; i < input.Length; i++)
            {
                decimal? current = input[i];
                queue.Enqueue((current, i));

                if (current != null)
                {
                    sum += current.Value;
                    sumSq += current.Value * current.Value;
                    nonNullCount++;
                }

                while (queue.Count > windowPoints)
                {
                    (decimal? oldValue, _) = queue.Dequeue();
                    if (oldValue != null)
                    {
                        sum -= oldValue.Value;
                        sumSq -= oldValue.Value * oldValue.Value;
                        nonNullCount--;
                    }
                }

                // At least two non-null values are required; windows with fewer yield null.
                if (nonNullCount < 2)
                {
                    output[i] = null;
                    continue;
                }

                decimal n = nonNullCount;
                decimal mean = sum / n;
                // Algebraically sumSq/n - mean², the variance around the mean of the window.
                decimal variance = (sumSq - mean * mean * n) / n;

                // Running subtraction can leave a slightly negative variance. Values within the
                // tiny tolerance are treated as 0, while anything more negative makes the slot
                // null instead of taking a square root.
                if (variance < 0.0m)
                {
                    // numeric guard
                    if (variance > -0.0000000001m)
                    {
                        variance = 0.0m;
                    }
                    else
                    {
                        output[i] = null;
                        continue;
                    }
                }

                // Decimal has no square root, so the value passes through double and back, and
                // precision is limited to what double holds.
                double std = Math.Sqrt((double)variance);
                output[i] = (decimal)std;
            }

            return output;
        }
    }

    /// <remarks>
    /// Bucket-Statistiken sind deterministisch (fixer Zeitraum), aber teuer zu berechnen (grosse Full-Scans über index_data).
    /// Wir cachen daher je Backtest-Run (typischerweise ein einzelner Prozess-Run) die berechneten ±-Masken.
    /// Cache ist bewusst simpel: kleines Dictionary + Eviction-bei-Max; keine Persistenz.
    /// </remarks>
    private static readonly object _intradayBucketStatCacheLock = new object();
    /// <summary>
    /// Shared by all calls in the process and read and written only under
    /// _intradayBucketStatCacheLock. It stores per-session masks of length SessionLengthInMinutes,
    /// not grid-aligned series, so one mask can serve backtests with different trading days.
    /// </summary>
    private static readonly Dictionary<BBT_IntradayBucketStatCacheKey, decimal?[]> _intradayBucketStatCache = new Dictionary<BBT_IntradayBucketStatCacheKey, decimal?[]>();
    /// <summary>
    /// When the cache reaches this many entries, it is cleared completely before the next mask is
    /// stored.
    /// </summary>
    private const int IntradayBucketStatCacheMaxEntries = 32;

    /// <summary>
    /// As a record, the key compares by value across all components. Session open and close are
    /// part of it because the mask length and minute indexing depend on them. For rolling windows
    /// the anchor date is the backtest end, while fixed windows keep only their from and to dates.
    /// </summary>
    private sealed record BBT_IntradayBucketStatCacheKey(
        string DataSource,
        string Metric,
        int? LookbackYears,
        DateOnly? AnchorEndDate,
        DateOnly? FixedFromDate,
        DateOnly? FixedToDate,
        int? WeekdayBitmask,
        TimeOnly SessionOpen,
        TimeOnly SessionClose);

    /// <summary>
    /// Kombiniertes Ergebnis eines minütlichen DSL-Laufs:
    /// Main = Domänenausgang (z.B. Pattern-Match am Overlay), DebugOutputs = optionale labels.
    /// </summary>
    public sealed record BBT_DslComputeWithDebugResult(
        IReadOnlyDictionary<DateTime, decimal?> Main,
        IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> DebugOutputs);

    /// <summary>
    /// Alias, weil intern semantisch so gedacht wird.
    /// </summary>
    /// <remarks>
    /// Diese Methode liefert nur den Main-Output.
    /// Für Main + optionale Debug-Labels ComputeValuesWithDebug nutzen.
    /// </remarks>
    public static IReadOnlyDictionary<DateTime, decimal?> ComputeValues(
        string dataConnectionString,
        BBT_DslBacktestContext context,
        BBT_DslSpec spec)
    {
        // Runs the full pipeline, including any debug outputs in the spec, and returns only the
        // main dictionary.
        return ComputeValuesWithDebug(dataConnectionString, context, spec).Main;
    }

    /// <summary>
    /// Variante mit Debug-Ausgaben:
    /// - Main-Output (Dictionary&lt;DateTime,decimal?&gt;) wie bisher
    /// - Debugdaten als Labels (Dictionary&lt;label, Dictionary&lt;DateTime,decimal?&gt;&gt;)
    /// </summary>
    /// <remarks>
    /// - Trading-Tage über `SELECT DISTINCT index_date ... BETWEEN @d1 AND @d2` laden.
    /// - Sources, Option-Quotes und Intraday-Bucket-Statistiken laden und auf das Minuten-Grid ausrichten.
    /// - Expression (und Debug-Expressions) evaluieren und je Output-Typ normalisieren.
    /// </remarks>
    public static BBT_DslComputeWithDebugResult ComputeValuesWithDebug(
        string dataConnectionString,
        BBT_DslBacktestContext context,
        BBT_DslSpec spec)
    {
        // Context and spec are checked up front; the connection string is not.
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (spec == null) throw new ArgumentNullException(nameof(spec));

        // The trading days are the distinct dates present in index_data within the backtest range,
        // in ascending order. A date missing from index_data gets no grid slots, even if other
        // tables have rows for it.
        IReadOnlyList<DateOnly> tradingDays = LoadTradingDaysFromIndexData(
            dataConnectionString,
            context.BacktestStartDate,
            context.BacktestEndDate);

        // With no trading days, both results are returned empty and no other table is queried.
        if (tradingDays.Count == 0)
        {
            IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> emptyDebug =
                new Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>>();

            return new BBT_DslComputeWithDebugResult(
                new Dictionary<DateTime, decimal?>(),
                emptyDebug);
        }

        // The grid must exist before any loading, because alignment and option contract resolution
        // both depend on its days and session.
        BBT_DslTimeGrid grid = BBT_DslTimeGrid.Create(tradingDays, spec.Session);

        // The main expression is evaluated first; debug expressions are added as extra roots so
        // that their data is loaded too.
        List<BBT_DslExpression> allExpressions = new List<BBT_DslExpression> { spec.Expression };
        if (spec.DebugOutputs != null && spec.DebugOutputs.Count > 0)
        {
            // Für SourceCollector/Evaluation müssen auch Debug-Outputs als zusätzliche Expression-Roots behandelt werden.
            allExpressions.AddRange(spec.DebugOutputs.Select(d => d.Expression));
        }

        // Sources sammeln (inkl. Debug-Expressions)
        IReadOnlyList<BBT_DslSourceExpression> sources = BBT_DslSourceCollector.Collect(allExpressions);
        // Uses the same case-insensitive key format as the source collector and GetSourceSeries.
        Dictionary<string, decimal?[]> loadedSources = new Dictionary<string, decimal?[]>(StringComparer.OrdinalIgnoreCase);

        foreach (BBT_DslSourceExpression source in sources)
        {
            string key = CreateSourceKey(source);
            if (loadedSources.ContainsKey(key))
                continue;

            // Each source is loaded for the whole backtest range; the session times are passed
            // along for EOD stamping and for index open/close fallbacks.
            Dictionary<DateTime, decimal?> series = LoadDataSourceSeries(
                dataConnectionString,
                source.DataSource,
                source.Field,
                context.BacktestStartDate,
                context.BacktestEndDate,
                spec.Session);

            // Alignment drops rows that fall outside the grid and leaves grid minutes without rows
            // as null.
            decimal?[] aligned = grid.Align(series);
            loadedSources[key] = aligned;
        }


        // Options-OHLC (optional)
        IReadOnlyList<BBT_DslOptionQuoteExpression> options = BBT_DslOptionCollector.Collect(allExpressions);
        // Keyed by the option node itself, matching the lookup in EvaluateOptionQuote.
        Dictionary<BBT_DslOptionQuoteExpression, decimal?[]> optionSeries = new Dictionary<BBT_DslOptionQuoteExpression, decimal?[]>();

        // Every distinct option node resolves its own contracts and runs its own quote queries,
        // even when two nodes select the same contracts.
        foreach (BBT_DslOptionQuoteExpression optionExpression in options)
        {
            Dictionary<DateTime, decimal?> resolved = LoadOptionQuoteSeries(
                dataConnectionString,
                context,
                grid,
                optionExpression);

            decimal?[] aligned = grid.Align(resolved);
            optionSeries[optionExpression] = aligned;
        }

        // Intraday-Bucket-Statistiken (optional): eigene, fixe/rolling Statistikfenster unabhängig vom Backtestzeitraum
        IReadOnlyList<BBT_DslIntradayBucketStatExpression> intradayBucketStats = BBT_DslIntradayBucketStatCollector.Collect(allExpressions);
        // Keyed by the bucket-stat node, matching EvaluateIntradayBucketStat.
        Dictionary<BBT_DslIntradayBucketStatExpression, decimal?[]> intradayBucketStatSeries = new Dictionary<BBT_DslIntradayBucketStatExpression, decimal?[]>();

        // These statistics come from their own date window, a fixed range or a number of years
        // back from the backtest end, and not only from the backtest days.
        foreach (BBT_DslIntradayBucketStatExpression intraday in intradayBucketStats)
        {
            decimal?[] aligned = GetOrComputeIntradayBucketStatSeries(
                dataConnectionString,
                context,
                grid,
                intraday);

            intradayBucketStatSeries[intraday] = aligned;
        }

        // One evaluator serves both the main and debug outputs, so its memo reuses shared subtrees
        // between them.
        BBT_DslEvaluationContext evaluator = new BBT_DslEvaluationContext(
            grid,
            loadedSources,
            optionSeries,
            intradayBucketStatSeries,
            spec.NullHandling);

        // Main
        decimal?[] vals = evaluator.Evaluate(spec.Expression);

        // The main output has one entry for every grid timestamp, including nulls.
        Dictionary<DateTime, decimal?> main = new Dictionary<DateTime, decimal?>(grid.Timestamps.Count);
        for (int i = 0; i < grid.Timestamps.Count; i++)
        {
            DateTime ts = grid.Timestamps[i];
            decimal? v = vals[i];
            // The output type is applied only at this last step; intermediate results keep their
            // full decimal values.
            v = NormalizeOutput(spec.OutputType, v);
            main[ts] = v;
        }

        // Debug (optional)
        Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>> debug =
            new Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>>(StringComparer.OrdinalIgnoreCase);

        // Debug outputs are evaluated after the main one and can reuse its memoized subresults.
        if (spec.DebugOutputs != null && spec.DebugOutputs.Count > 0)
        {
            foreach (var d in spec.DebugOutputs)
            {
                decimal?[] dv = evaluator.Evaluate(d.Expression);

                Dictionary<DateTime, decimal?> dict = new Dictionary<DateTime, decimal?>(grid.Timestamps.Count);
                for (int i = 0; i < grid.Timestamps.Count; i++)
                {
                    DateTime ts = grid.Timestamps[i];
                    // Each debug output is normalized by its own output type.
                    dict[ts] = NormalizeOutput(d.OutputType, dv[i]);
                }

                // Names are compared case-insensitively, so a later debug output with the same
                // name replaces an earlier one.
                debug[d.Name] = dict;
            }
        }

        return new BBT_DslComputeWithDebugResult(main, debug);
    }

    /// <summary>
    /// Builds the timestamp-to-value series for one option node in three steps. It picks one
    /// contract per trading day, bulk-loads the quotes for all those contracts, and then reads each
    /// grid minute from the quote of that day's contract. Only minute and day granularity are
    /// supported.
    /// </summary>
    private static Dictionary<DateTime, decimal?> LoadOptionQuoteSeries(
        string dataConnectionString,
        BBT_DslBacktestContext context,
        BBT_DslTimeGrid grid,
        BBT_DslOptionQuoteExpression optionExpression)
    {
        if (optionExpression.Granularity != DataGranularity.Minute
            && optionExpression.Granularity != DataGranularity.Day)
        {
            throw new NotSupportedException(
                $"DSL option_quote unterstützt aktuell nur Minute/Day. Angefragt: {optionExpression.Granularity}");
        }

        // 1) Contract-ID je TradingDay bestimmen (bleibt im C#-Prozess, wegen deterministischer Regel-Resolution + Kontraktauswahl).
        Dictionary<DateOnly, long> contractIdsByDay = optionExpression.Selector switch
        {
            BBT_DslOptionSelectorByContractId byId =>
                grid.TradingDays.ToDictionary(d => d, _ => byId.ContractId),
            BBT_DslOptionSelectorByRule byRule =>
                ResolveContractIdsForDays(dataConnectionString, context, grid, byRule.Rule),
            _ => throw new NotSupportedException("Unbekannter OptionSelector: " + optionExpression.Selector.GetType().Name)
        };

        // Distinct contract IDs across all days. With no resolved day the result is empty, and
        // alignment then yields an all-null series.
        HashSet<long> activeContractIds = new HashSet<long>(contractIdsByDay.Values);

        if (activeContractIds.Count == 0)
        {
            return new Dictionary<DateTime, decimal?>();
        }

        // 2) Quotes für alle Trading-Tage und alle nötigen Contract-IDs per Bulk-Query laden
        //    (SELECT ... WHERE quote_date BETWEEN @d1 AND @d2 AND contract_id IN (...)).
        //    contract_id wird als IN-Liste in Chunks à 500 aufgeteilt.
        string granularityDb = optionExpression.Granularity == DataGranularity.Day ? "D" : "M";
        // A list so that CreateIdChunks can slice it by index.
        List<long> contractIdsList = activeContractIds.ToList();

        // Datenmodell (Spiegel in grid.TradingDays):
        // (tradingDay, looked_up_millisecond, contractId) -> nullable decimal
        var quoteValuesByKey = new Dictionary<(DateOnly tradingDay, int millisecond, long contractId), decimal?>();

        // One connection is opened for all chunks and disposed after the last chunk.
        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            foreach (List<long> contractIdChunk in CreateIdChunks(contractIdsList))
            {
                // Builds placeholders @id0 to @idN-1 for the chunk; their values are bound below.
                // Each chunk gets its own command, so the names restart at @id0 every time.
                string contractIdList = string.Join(",", contractIdChunk.Select((_, idx) => $"@id{idx}"));

                // Loads every quote of the chunk's contracts for the whole backtest range,
                // including days where a contract is not the chosen one. The mapping step below
                // keeps only the chosen contract of each day.
                string sql = $@"
SELECT contract_id, quote_date, ms_of_day,
       bid_price, ask_price,
       open, high, low, close,
       volume, delta, theta, vega, rho, implied_vol
FROM options_quote
WHERE granularity = @granularity
  AND quote_date BETWEEN @d1 AND @d2
  AND contract_id IN ({contractIdList});";

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    // The database code is "D" for day and "M" for minute granularity.
                    cmd.Parameters.AddWithValue("@granularity", granularityDb);
                    // Dates are bound as MySQL DATE parameters built from the backtest start and
                    // end.
                    cmd.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(context.BacktestStartDate.Year, context.BacktestStartDate.Month, context.BacktestStartDate.Day);
                    cmd.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(context.BacktestEndDate.Year, context.BacktestEndDate.Month, context.BacktestEndDate.Day);

                    for (int i = 0; i < contractIdChunk.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@id{i}", contractIdChunk[i]);
                    }

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        BBT_FileLogger.Log("[SQL_EXECUTE] LoadOptionQuoteSeries", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                        while (reader.Read())
                        {
                            long cid = reader.GetInt64(0);
                            DateTime qd = reader.GetDateTime(1);
                            DateOnly tradingDay = new DateOnly(qd.Year, qd.Month, qd.Day);

                            // A null ms_of_day counts as 0. Day granularity forces 0 so that there
                            // is one key per day and contract, and later rows with the same key
                            // replace earlier ones.
                            int ms = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                            if (optionExpression.Granularity == DataGranularity.Day) ms = 0;

                            // The requested field is read from the current row by column position.
                            decimal? value = ExtractOptionField(reader, optionExpression.Field);

                            // The dictionary key combines day, time of day and contract, so quotes
                            // of different contracts at the same minute stay separate.
                            quoteValuesByKey[(tradingDay, ms, cid)] = value;
                        }
                    }
                }
            }
        }

        // 3) In das DSL-Grid mappen (DSL-Grid ist DateTime; wir nehmen Date + Ms).
        var result = new Dictionary<DateTime, decimal?>(grid.Timestamps.Count);

        // Walks the grid in order and looks up each slot's quote by the contract chosen for that
        // slot's date.
        for (int i = 0; i < grid.Timestamps.Count; i++)
        {
            DateTime ts = grid.Timestamps[i];
            DateOnly day = DateOnly.FromDateTime(ts);

            // Days where rule resolution found no contract get null for every minute.
            if (!contractIdsByDay.TryGetValue(day, out long contractId))
            {
                result[ts] = null;
                continue;
            }

            // The time of day in milliseconds from the grid timestamp; 09:31 gives 34260000. Day
            // granularity always uses 0, so every minute of the day reads the same daily row.
            int ms = optionExpression.Granularity == DataGranularity.Day ? 0 : ts.Hour * 60 * 60 * 1000 + ts.Minute * 60 * 1000 + ts.Second * 1000 + ts.Millisecond;

            // A minute with no quote row stays null; values are not carried forward from earlier
            // minutes.
            if (!quoteValuesByKey.TryGetValue((day, ms, contractId), out decimal? v))
            {
                result[ts] = null;
                continue;
            }

            result[ts] = v;
        }

        return result;
    }

    /// <summary>
    /// Reads by column position, so the positions must match the SELECT in LoadOptionQuoteSeries: 3
    /// bid, 4 ask, 5 to 8 open/high/low/close, 9 volume, 10 to 13 the greeks, and 14 implied_vol.
    /// Database nulls become null.
    /// </summary>
    private static decimal? ExtractOptionField(MySqlDataReader reader, BBT_DslOptionQuoteField field)
    {
        decimal? bid = reader.IsDBNull(3) ? null : reader.GetDecimal(3);
        decimal? ask = reader.IsDBNull(4) ? null : reader.GetDecimal(4);

        switch (field)
        {
            case BBT_DslOptionQuoteField.Bid:
                return bid;
            case BBT_DslOptionQuoteField.Ask:
                return ask;
            case BBT_DslOptionQuoteField.Mid:
                // Mid needs both sides; bid 1.20 and ask 1.30 give 1.25, and a missing side gives
                // null.
                return (bid == null || ask == null) ? null : (bid.Value + ask.Value) / 2.0m;
            case BBT_DslOptionQuoteField.Open:
                return reader.IsDBNull(5) ? null : reader.GetDecimal(5);
            case BBT_DslOptionQuoteField.High:
                return reader.IsDBNull(6) ? null : reader.GetDecimal(6);
            case BBT_DslOptionQuoteField.Low:
                return reader.IsDBNull(7) ? null : reader.GetDecimal(7);
            case BBT_DslOptionQuoteField.Close:
                return reader.IsDBNull(8) ? null : reader.GetDecimal(8);
            case BBT_DslOptionQuoteField.Volume:
                // Volume is read as a 32-bit integer and widened to decimal.
                return reader.IsDBNull(9) ? null : reader.GetInt32(9);
            case BBT_DslOptionQuoteField.Delta:
                return reader.IsDBNull(10) ? null : reader.GetDecimal(10);
            case BBT_DslOptionQuoteField.Theta:
                return reader.IsDBNull(11) ? null : reader.GetDecimal(11);
            case BBT_DslOptionQuoteField.Vega:
                return reader.IsDBNull(12) ? null : reader.GetDecimal(12);
            case BBT_DslOptionQuoteField.Rho:
                return reader.IsDBNull(13) ? null : reader.GetDecimal(13);
            case BBT_DslOptionQuoteField.ImpliedVolatility:
                return reader.IsDBNull(14) ? null : reader.GetDecimal(14);
            // Any field value not listed yields null instead of throwing.
            default:
                return null;
        }
    }

    /// <summary>
    /// SQL-Contract-IDs werden bei Bedarf in Chunks geteilt
    /// (bei vielen Kontrakt-IDs mehrere `contract_id IN (...)` Requests).
    /// </summary>
    private static IEnumerable<List<long>> CreateIdChunks(IReadOnlyList<long> ids, int maxChunkSize = 500)
    {
        // Lazily splits the IDs into consecutive lists of at most maxChunkSize, keeping their
        // order: 1201 IDs with size 500 give 500, 500 and 201. An empty input yields no chunk at
        // all.
        if (ids.Count == 0)
            yield break;

        // A non-positive size falls back to 500 instead of looping forever.
        if (maxChunkSize <= 0)
            maxChunkSize = 500;

        for (int i = 0; i < ids.Count; i += maxChunkSize)
        {
            int count = Math.Min(maxChunkSize, ids.Count - i);
            var chunk = new List<long>(count);
            for (int j = 0; j < count; j++)
                chunk.Add(ids[i + j]);

            yield return chunk;
        }
    }

    /// <summary>
    /// Ermittelt fuer jeden TradingDay eine contractId gemaess Option-Rule:
    /// - Underlying-Wert zur SessionOpen (BBT_DslSessionSpec) als Referenz
    /// - expiry: erste verfuegbare Expiry im Bereich (fixed oder DTE-Range in Tagen)
    /// - strike: naechster Strike zum Referenzpreis (fixed/nearest/ATM)
    /// Tage ohne Underlying-Wert, passende Expiry oder Strikes bekommen keine contractId.
    /// </summary>
    private static Dictionary<DateOnly, long> ResolveContractIdsForDays(
        string dataConnectionString,
        BBT_DslBacktestContext context,
        BBT_DslTimeGrid grid,
        BBT_DslOptionRule rule)
    {
        // Chooses one contract per trading day for a rule-based selector. It loads the underlying
        // series, loads all candidate contracts once for the widest expiry range, groups them by
        // expiry with strikes sorted, then chooses per day in memory. Days missing an underlying
        // value at session open, a matching expiry or any strike are left out of the dictionary.
        Dictionary<DateOnly, long> contractIdsByDay = new Dictionary<DateOnly, long>();

        // The underlying is needed for every selection type, because the session-open value gates
        // each day below, even for fixed strikes.
        if (string.IsNullOrWhiteSpace(rule.UnderlyingDataSource))
        {
            throw new ArgumentException("Option-Rule benötigt UnderlyingDataSource (z.B. 'SPX_MINUTE').");
        }

        // 1) Underlying-Zeitreihe über den Backtest-Zeitraum (Context) laden.
        Dictionary<DateTime, decimal?> underlyingSeries = LoadDataSourceSeries(
            dataConnectionString,
            rule.UnderlyingDataSource,
            field: null,
            startDate: context.BacktestStartDate,
            endDate: context.BacktestEndDate,
            grid.Session);

        // 2) expiry range (global)
        (DateOnly, DateOnly) expiryRange = GetGlobalExpiryRange(context, rule.ExpirySelection);
        // The global range is a superset of every per-day range. With DTE bounds it runs from
        // start + min days to end + max days, so a single query covers every trading day's
        // candidates.
        DateOnly globalMinExpiry = expiryRange.Item1;
        DateOnly globalMaxExpiry = expiryRange.Item2;

        // 3) relevante Contracts global laden (expiry range, right, symbol)
        char right = rule.OptionType == BBT_DslOptionType.Call ? 'C' : 'P';
        // Each tuple is (contract id, strike, expiry date).
        IReadOnlyList<(long, decimal, DateOnly)> contracts = LoadContractsForExpiryRange(
            dataConnectionString,
            rule.Symbol,
            right,
            globalMinExpiry,
            globalMaxExpiry);

        // 4) Contracts strukturieren: (expiryDate -> strikes sortiert)
        Dictionary<DateOnly, List<(long, decimal)>> byExpiryStrikes = new Dictionary<DateOnly, List<(long, decimal)>>();
        // Groups the contracts by expiry date, so each day only has to search the strikes of one
        // expiry.
        foreach ((long, decimal, DateOnly) contract in contracts)
        {
            if (!byExpiryStrikes.TryGetValue(contract.Item3, out List<(long, decimal)>? strikeList))
            {
                strikeList = new List<(long, decimal)>();
                byExpiryStrikes[contract.Item3] = strikeList;
            }

            strikeList.Add((contract.Item1, contract.Item2));
        }

        // Expiries sorted ascending for the binary search in TryGetFirstExpiryInRange; each strike
        // list is sorted ascending for TryPickNearestStrike.
        IReadOnlyList<DateOnly> availableExpiries = byExpiryStrikes.Keys.OrderBy(d => d).ToList();
        foreach (var kv in byExpiryStrikes)
        {
            kv.Value.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        }

        // 5) pro TradingDay: contractId bestimmen (sequential, aber rechenbasiert ohne extra SQL pro Day)
        foreach (DateOnly tradingDay in grid.TradingDays)
        {
            // The reference is the underlying value at exactly the session-open timestamp; a day
            // without such a row, or with a null there, gets no contract.
            DateTime sessionOpenTs = tradingDay.ToDateTime(grid.Session.SessionOpen);
            if (!underlyingSeries.TryGetValue(sessionOpenTs, out decimal? underlyingRefValue) || underlyingRefValue == null)
            {
                continue;
            }

            (DateOnly, DateOnly) perDayExpiryRange = GetExpiryRange(tradingDay, rule.ExpirySelection);
            // Per-day bounds: with DTE bounds 0 to 7 on day D, expiries from D to D + 7 qualify.
            DateOnly minExp = perDayExpiryRange.Item1;
            DateOnly maxExp = perDayExpiryRange.Item2;

            // strike selection (refPrice = underlying value at session open)
            decimal refPrice;
            // A fixed strike uses its StrikePrice, at-the-money uses the underlying open value,
            // nearest uses its own ReferencePrice, and any other selection type falls back to the
            // underlying open value.
            BBT_DslOptionStrikeSelection strikeSelection = rule.StrikeSelection;
            switch (strikeSelection)
            {
                case BBT_DslOptionStrikeFixed fixedStrike:
                    refPrice = fixedStrike.StrikePrice;
                    break;
                case BBT_DslOptionStrikeAtTheMoney:
                    refPrice = underlyingRefValue.Value;
                    break;
                case BBT_DslOptionStrikeNearest nearest:
                    refPrice = nearest.ReferencePrice;
                    break;
                default:
                    refPrice = underlyingRefValue.Value;
                    break;
            }

            // expiry: first expiry >= minExp (from contract universe)
            DateOnly? expiryChosen = TryGetFirstExpiryInRange(availableExpiries, minExp, maxExp);
            // No expiry in the per-day range leaves the day without a contract.
            if (expiryChosen == null)
            {
                continue;
            }

            // An expiry with no strikes cannot be chosen, and the day is skipped.
            if (!byExpiryStrikes.TryGetValue(expiryChosen.Value, out List<(long, decimal)>? strikes) || strikes.Count == 0)
            {
                continue;
            }

            (long, decimal)? chosen = TryPickNearestStrike(strikes, refPrice);
            // TryPickNearestStrike returns null only for an empty list, which was excluded above,
            // so a contract is recorded whenever this point is reached.
            if (chosen != null)
            {
                contractIdsByDay[tradingDay] = chosen.Value.Item1;
            }
        }

        return contractIdsByDay;
    }

    /// <summary>
    /// Returns the earliest expiry that is at or after minExp and not after maxExp, using the
    /// sorted list. Example: expiries D+1, D+3, D+8 with range D+2 to D+7 give D+3; range D+4 to
    /// D+7 gives null.
    /// </summary>
    private static DateOnly? TryGetFirstExpiryInRange(
        IReadOnlyList<DateOnly> sortedExpiries,
        DateOnly minExp,
        DateOnly maxExp)
    {
        if (sortedExpiries.Count == 0)
            return null;

        // The index of the first expiry at or after minExp; it equals Count when every expiry is
        // earlier.
        int lb = LowerBound(sortedExpiries, minExp);
        if (lb < 0 || lb >= sortedExpiries.Count)
            return null;

        DateOnly exp = sortedExpiries[lb];
        // The earliest candidate already lies past the upper bound, so no expiry fits.
        if (exp > maxExp)
            return null;

        return exp;
    }

    /// <summary>
    /// Picks the strike closest to the target from a list sorted by strike. Example: strikes 4000,
    /// 4005, 4010 with target 4003 compare 4000 (distance 3) and 4005 (distance 2) and choose 4005.
    /// A target of 4002.5 ties and takes 4000, the lower strike.
    /// </summary>
    private static (long, decimal)? TryPickNearestStrike(
        IReadOnlyList<(long, decimal)> sortedByStrike,
        decimal targetStrike)
    {
        if (sortedByStrike.Count == 0)
        {
            return null;
        }

        // idx is the first strike at or above the target, so only idx - 1 and idx can be nearest.
        int idx = LowerBoundByStrike(sortedByStrike, targetStrike);

        // boundaries
        if (idx <= 0)
        {
            // A target at or below the lowest strike takes the lowest one.
            return sortedByStrike[0];
        }
        if (idx >= sortedByStrike.Count)
        {
            // A target above every strike takes the highest one.
            return sortedByStrike[sortedByStrike.Count - 1];
        }

        // compare idx-1 and idx by distance
        (long, decimal) a = sortedByStrike[idx - 1];
        (long, decimal) b = sortedByStrike[idx];

        // Absolute distances; the strict < below makes ties go to the lower strike a.
        decimal distA = Math.Abs(a.Item2 - targetStrike);
        decimal distB = Math.Abs(b.Item2 - targetStrike);

        // tie-break deterministisch: niedrigerer Strike
        return distB < distA ? b : a;
    }

    /// <summary>
    /// Standard lower-bound binary search over a sorted list. Example: for [D1, D3, D5] and D3 it
    /// returns 1, for D4 it returns 2, and for D6 it returns 3, which is Count.
    /// </summary>
    private static int LowerBound(IReadOnlyList<DateOnly> sorted, DateOnly value)
    {
        int left = 0;
        int right = sorted.Count;

        while (left < right)
        {
            int mid = left + ((right - left) / 2);
            if (sorted[mid] < value)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        // returns index of first element >= value
        return left;
    }

    /// <summary>
    /// The same lower-bound search comparing strikes: for strikes 4000, 4005, 4010 and target 4005
    /// it returns 1, and for 4011 it returns 3.
    /// </summary>
    private static int LowerBoundByStrike(IReadOnlyList<(long, decimal)> sortedByStrike, decimal targetStrike)
    {
        int left = 0;
        int right = sortedByStrike.Count;

        while (left < right)
        {
            int mid = left + ((right - left) / 2);
            if (sortedByStrike[mid].Item2 < targetStrike)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        // returns index where insert would be / exact match position
        return left;
    }

    /// <summary>
    /// A fixed expiry gives a one-day range; DTE bounds are widened from backtest start + min to
    /// backtest end + max. Other selection types fall back to the backtest range itself.
    /// </summary>
    private static (DateOnly, DateOnly) GetGlobalExpiryRange(BBT_DslBacktestContext context, BBT_DslOptionExpirySelection expirySelection)
    {
        return expirySelection switch
        {
            BBT_DslOptionExpiryFixed fixedExpiry => (fixedExpiry.ExpiryDate, fixedExpiry.ExpiryDate),
            BBT_DslOptionExpiryDteRange dteRange => (
                context.BacktestStartDate.AddDays(dteRange.MinDteDays),
                context.BacktestEndDate.AddDays(dteRange.MaxDteDays)),
            _ => (context.BacktestStartDate, context.BacktestEndDate)
        };
    }

    /// <summary>
    /// The per-day counterpart of GetGlobalExpiryRange, anchored on the quote date. Other selection
    /// types only accept contracts expiring on that same day.
    /// </summary>
    private static (DateOnly, DateOnly) GetExpiryRange(DateOnly quoteDate, BBT_DslOptionExpirySelection expirySelection)
    {
        return expirySelection switch
        {
            BBT_DslOptionExpiryFixed fixedExpiry => (fixedExpiry.ExpiryDate, fixedExpiry.ExpiryDate),
            BBT_DslOptionExpiryDteRange dteRange => (
                quoteDate.AddDays(dteRange.MinDteDays),
                quoteDate.AddDays(dteRange.MaxDteDays)),
            _ => (quoteDate, quoteDate)
        };
    }

    /// <summary>
    /// Loads every contract of the symbol and option side whose expiry lies in the range, as (id,
    /// strike, expiry) tuples.
    /// </summary>
    private static IReadOnlyList<(long, decimal, DateOnly)> LoadContractsForExpiryRange(
        string dataConnectionString,
        string symbol,
        char optionType,
        DateOnly minExpiry,
        DateOnly maxExpiry)
    {
        // Inverted bounds are swapped; such bounds arise when the DTE maximum lies below the
        // minimum.
        if (maxExpiry < minExpiry)
        {
            (minExpiry, maxExpiry) = (maxExpiry, minExpiry);
        }

        List<(long, decimal, DateOnly)> rows = new List<(long, decimal, DateOnly)>();

        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            string sql = @"
SELECT id, strike_price, expiry_date
FROM options_contract
WHERE symbol = @symbol
  AND option_type = @option_type
  AND expiry_date BETWEEN @min_expiry AND @max_expiry;";

            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@symbol", symbol);
                // The option side is passed as a one-character string, 'C' or 'P'.
                command.Parameters.AddWithValue("@option_type", optionType.ToString());
                command.Parameters.AddWithValue("@min_expiry", minExpiry.ToDateTime(TimeOnly.MinValue));
                command.Parameters.AddWithValue("@max_expiry", maxExpiry.ToDateTime(TimeOnly.MinValue));

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] LoadContractsForExpiryRange", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        long id = reader.GetInt64(0);
                        decimal strike = reader.GetDecimal(1);
                        DateTime exp = reader.GetDateTime(2);
                        DateOnly expiryDate = new DateOnly(exp.Year, exp.Month, exp.Day);

                        rows.Add((id, strike, expiryDate));
                    }

                    // Returning inside the using blocks still disposes the reader, the command and
                    // the connection.
                    return rows;
                }
            }
        }
    }

    /// <summary>
    /// Reads the distinct dates of index_data in the inclusive range. The ORDER BY matters, because
    /// the grid relies on days being in ascending order for session shifts, previous/next session
    /// values and cross comparisons.
    /// </summary>
    private static IReadOnlyList<DateOnly> LoadTradingDaysFromIndexData(string dataConnectionString, DateOnly fromDate, DateOnly toDate)
    {
        List<DateOnly> result = new List<DateOnly>();

        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            string sql = @"
SELECT DISTINCT index_date
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
ORDER BY index_date;";

            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] LoadTradingDaysFromIndexData", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        DateTime dt = reader.GetDateTime(0);
                        result.Add(new DateOnly(dt.Year, dt.Month, dt.Day));
                    }

                    return result;
                }
            }
        }
    }


    /// <summary>
    /// Lädt die Zeitreihe einer data_source (Timestamp = Datum + ms_of_day bzw. SessionOpen/SessionClose).
    /// - BBT_EVENT wird als Event-Marker-Serie geladen.
    /// - Minuten-/Sekunden-OHLC: "0"-Werte werden als null behandelt.
    /// - index_data/index_value: fehlende Werte an SessionOpen/SessionClose werden aus index_open/index_close ergänzt.
    /// </summary>
    private static Dictionary<DateTime, decimal?> LoadDataSourceSeries(
       string dataConnectionString,
       string dataSource,
       string? field,
       DateOnly startDate,
       DateOnly endDate,
       BBT_DslSessionSpec session)
    {
        // Loads one data source as a timestamp-to-value dictionary. BBT_EVENT takes its own path,
        // and every other name goes through MapDataSource, which throws for unknown names. Rows
        // are stamped with the date plus a time of day from the mapping, and for index price
        // columns a zero value becomes null.
        if (string.IsNullOrWhiteSpace(dataSource))
        {
            throw new ArgumentException("data_source darf nicht leer sein.");
        }


        // Event-Marker: kein DB-Mapping nötig — eigenständiger Lade-Pfad.
        if (string.Equals(dataSource, "BBT_EVENT", StringComparison.OrdinalIgnoreCase))
        {
            // For BBT_EVENT the field carries the numeric event type ID, not a column name.
            if (string.IsNullOrWhiteSpace(field))
            {
                throw new ArgumentException("BBT_EVENT benötigt field=<event_typ_id> (z.B. '4' für FED).");
            }

            // The text must parse as an integer after trimming; values below zero are rejected.
            if (!int.TryParse(field.Trim(), out int eventTypeId) || eventTypeId < 0)
            {
                throw new ArgumentException($"BBT_EVENT field muss eine positive Zahl sein (event_typ_id). Erhalten: '{field}'.");
            }

            // Returns early; event markers need no mapping and ignore the session times.
            return LoadEventMarkerSeries(dataConnectionString, startDate, endDate, eventTypeId);
        }

        // Throws NotSupportedException for unknown data sources or unsupported fields before any
        // connection is opened.
        BBT_DslDataSourceMapping mapping = MapDataSource(dataSource, field);
        Dictionary<DateTime, decimal?> result = new Dictionary<DateTime, decimal?>();

        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            // True only for plain index_data rows read from index_value. Only these rows select
            // index_open and index_close as well and may fill a missing value from them.
            bool isIndexDataSource =
                       string.Equals(mapping.Table, "index_data", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(mapping.ValueColumn, "index_value", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(mapping.MillisecondsColumn, "ms_of_day", StringComparison.OrdinalIgnoreCase)
                    && mapping.TimestampMode == BBT_DslTimestampMode.DbMsOfDay;

            // Price columns of the minute and second index tables. Volume and count are excluded,
            // so a zero volume stays 0 while a zero price becomes null.
            bool isMinuteOhlcSource =
                       (string.Equals(mapping.Table, "index_data", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(mapping.Table, "index_data_seconds", StringComparison.OrdinalIgnoreCase))
                    && (string.Equals(mapping.ValueColumn, "index_value", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(mapping.ValueColumn, "index_open", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(mapping.ValueColumn, "index_high", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(mapping.ValueColumn, "index_low", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(mapping.ValueColumn, "index_close", StringComparison.OrdinalIgnoreCase));

            // Session times in milliseconds since midnight; 09:30 gives 34200000. They match the
            // grid's open and close minutes.
            int sessionOpenMs = (int)session.SessionOpen.ToTimeSpan().TotalMilliseconds;
            int sessionCloseMs = (int)session.SessionClose.ToTimeSpan().TotalMilliseconds;

            // DbMsOfDay selects the time column itself, while the other modes select a numeric
            // literal. Example: an EOD "open" row is stamped at the session open and therefore
            // aligns with that grid minute.
            string timeSelect = mapping.TimestampMode switch
            {
                BBT_DslTimestampMode.DbMsOfDay => mapping.MillisecondsColumn
                    ?? throw new InvalidOperationException($"Mapping für '{dataSource}' benötigt MillisecondsColumn."),
                BBT_DslTimestampMode.SessionOpen => sessionOpenMs.ToString(),
                BBT_DslTimestampMode.SessionClose => sessionCloseMs.ToString(),
                _ => "0"
            };

            // Without a time column, ordering by date alone is enough.
            string orderBy = mapping.TimestampMode == BBT_DslTimestampMode.DbMsOfDay
                ? $"{mapping.DateColumn}, {mapping.MillisecondsColumn}"
                : mapping.DateColumn;

            // Table and column names come from the literals in MapDataSource, while dates are
            // bound as parameters. The index variant also reads index_open and index_close for the
            // fallback below.
            string sql = isIndexDataSource
                ? $@"SELECT {mapping.DateColumn} AS d, {timeSelect} AS ms, index_value AS v, index_open AS o, index_close AS c " +
                    $"FROM `{mapping.Table}` WHERE {mapping.DateColumn} BETWEEN @d1 AND @d2 ORDER BY {orderBy}"
                : $@"SELECT {mapping.DateColumn} AS d, {timeSelect} AS ms, {mapping.ValueColumn} AS v " +
                    $"FROM `{mapping.Table}` WHERE {mapping.DateColumn} BETWEEN @d1 AND @d2 ORDER BY {orderBy}";

            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(startDate.Year, startDate.Month, startDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(endDate.Year, endDate.Month, endDate.Day);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] LoadDataSourceSeries", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        DateTime date = reader.GetDateTime("d");
                        int ms = reader.GetInt32("ms");

                        // Rows with a time of day off a whole minute, such as seconds data,
                        // produce timestamps that the grid does not contain and are dropped during
                        // alignment.
                        DateTime ts = new DateTime(date.Year, date.Month, date.Day).AddMilliseconds(ms);

                        // Convert.ToDecimal accepts whatever numeric type the column has; database
                        // nulls become null.
                        decimal? value = reader.IsDBNull(reader.GetOrdinal("v")) ? null : Convert.ToDecimal(reader["v"]);

                        // A zero price in the minute or second index tables counts as missing.
                        if (isMinuteOhlcSource && value.HasValue && value.Value == 0.0m)
                        {
                            // small hardening: remove "0" rows
                            value = null;
                        }

                        // optional hardening: fehlenden Wert an SessionOpen/SessionClose aus index_open/index_close ergänzen
                        if (isIndexDataSource && !value.HasValue)
                        {
                            // A missing or zeroed index_value at the exact open minute is filled
                            // from index_open, and at the exact close minute from index_close.
                            // Other minutes stay null, and a zero in those fallback columns is not
                            // filtered here.
                            if (ms == sessionOpenMs && !reader.IsDBNull(reader.GetOrdinal("o")))
                            {
                                value = Convert.ToDecimal(reader["o"]);
                            }
                            else if (ms == sessionCloseMs && !reader.IsDBNull(reader.GetOrdinal("c")))
                            {
                                value = Convert.ToDecimal(reader["c"]);
                            }
                        }

                        // Later rows for the same timestamp replace earlier ones.
                        result[ts] = value;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Lädt Event-Marker für eine bestimmte event_typ_id als Zeitreihe.
    /// Ein Tag hat Event = hat mind. 1 Zeile in `events` mit passendem `date` UND passender `event_typ_id`.
    /// Returns: DateTime(index_date + ms_of_day) -> 1/0 für alle index_data-Zeitstempel.
    /// </summary>
    private static Dictionary<DateTime, decimal?> LoadEventMarkerSeries(
        string dataConnectionString,
        DateOnly startDate,
        DateOnly endDate,
        int eventTypeId)
    {
        // One entry per index_data row in the range: 1 when the events table has a row with that
        // date and event type, otherwise 0. The marker therefore covers exactly the index_data
        // timestamps and is 1 for every minute of an event day.
        Dictionary<DateTime, decimal?> result = new Dictionary<DateTime, decimal?>();

        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            // The DISTINCT subquery keeps several events on the same date from duplicating index
            // rows. The LEFT JOIN keeps days without an event and marks them 0.
            string sql = @"
SELECT idx.index_date AS d, idx.ms_of_day AS ms,
       CASE WHEN ev.d IS NULL THEN 0 ELSE 1 END AS v
FROM index_data idx
LEFT JOIN (
    SELECT DISTINCT `date` AS d
    FROM `events`
    WHERE event_typ_id = @eventTypeId
) ev ON ev.d = idx.index_date
WHERE idx.index_date BETWEEN @d1 AND @d2
ORDER BY idx.index_date, idx.ms_of_day;";

            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.Add("@eventTypeId", MySqlDbType.Int32).Value = eventTypeId;
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(startDate.Year, startDate.Month, startDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(endDate.Year, endDate.Month, endDate.Day);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] LoadEventMarkerSeries", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        DateTime date = reader.GetDateTime("d");
                        int ms = reader.GetInt32("ms");
                        // Stamped the same way as ordinary sources, so the markers align with the
                        // same grid minutes.
                        DateTime ts = new DateTime(date.Year, date.Month, date.Day).AddMilliseconds(ms);
                        decimal? value = reader.IsDBNull(reader.GetOrdinal("v")) ? null : Convert.ToDecimal(reader["v"]);
                        result[ts] = value;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Maps a data_source name, compared case-insensitively, and an optional field to the table and
    /// columns to read. Unknown names throw NotSupportedException. Depending on the source, an
    /// unknown field either throws or falls back to a default column.
    /// </summary>
    private static BBT_DslDataSourceMapping MapDataSource(string dataSource, string? field)
    {
        if (string.Equals(dataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
        {
            // The field is normalized first, so "close", " Close " and "CLOSE" all map to
            // index_close.
            string f = NormalizeField(field);

            // erlaubte Felder:
            // - default: value (wird intern index_value)
            // - optional: open/high/low/close/volume/count
            string valueColumn = f switch
            {
                "" or "VALUE" or "PRICE" => "index_value",
                "OPEN" => "index_open",
                "HIGH" => "index_high",
                "LOW" => "index_low",
                "CLOSE" => "index_close",
                "VOLUME" => "index_volume",
                "COUNT" => "index_count",
                _ => throw new NotSupportedException($"SPX_MINUTE: field='{field}' ist unbekannt. Erlaubt: value|open|high|low|close|volume|count.")
            };

            // Minute index rows are timed by ms_of_day.
            return new BBT_DslDataSourceMapping(
                Table: "index_data",
                DateColumn: "index_date",
                MillisecondsColumn: "ms_of_day",
                ValueColumn: valueColumn,
                TimestampMode: BBT_DslTimestampMode.DbMsOfDay);
        }

        // The same field set as SPX_MINUTE but reading the seconds table; only rows at whole
        // minutes reach the grid.
        if (string.Equals(dataSource, "SPX_SECOND", StringComparison.OrdinalIgnoreCase))
        {
            string f = NormalizeField(field);

            string valueColumn = f switch
            {
                "" or "VALUE" or "PRICE" => "index_value",
                "OPEN" => "index_open",
                "HIGH" => "index_high",
                "LOW" => "index_low",
                "CLOSE" => "index_close",
                "VOLUME" => "index_volume",
                "COUNT" => "index_count",
                _ => throw new NotSupportedException($"SPX_SECOND: field='{field}' ist unbekannt. Erlaubt: value|open|high|low|close|volume|count.")
            };

            return new BBT_DslDataSourceMapping(
                Table: "index_data_seconds",
                DateColumn: "index_date",
                MillisecondsColumn: "ms_of_day",
                ValueColumn: valueColumn,
                TimestampMode: BBT_DslTimestampMode.DbMsOfDay);
        }

        // An unknown or empty field does not throw here but falls back to the 20 column.
        if (string.Equals(dataSource, "SPX_EMA", StringComparison.OrdinalIgnoreCase))
        {
            string f = NormalizeField(field);

            string valueColumn = f switch
            {
                "EMA5" => "ema_value_5",
                "EMA20" => "ema_value_20",
                "EMA40" => "ema_value_40",
                _ => "ema_value_20"
            };

            return new BBT_DslDataSourceMapping(
                Table: "minute_ema",
                DateColumn: "ema_date",
                MillisecondsColumn: "ms_ema_time",
                ValueColumn: valueColumn,
                TimestampMode: BBT_DslTimestampMode.DbMsOfDay);
        }

        // Same default-to-20 behaviour as SPX_EMA.
        if (string.Equals(dataSource, "SPX_SMA", StringComparison.OrdinalIgnoreCase))
        {
            string f = NormalizeField(field);

            string valueColumn = f switch
            {
                "SMA5" => "sma_value_5",
                "SMA20" => "sma_value_20",
                "SMA40" => "sma_value_40",
                _ => "sma_value_20"
            };

            return new BBT_DslDataSourceMapping(
                Table: "minute_sma",
                DateColumn: "sma_date",
                MillisecondsColumn: "ms_sma_time",
                ValueColumn: valueColumn,
                TimestampMode: BBT_DslTimestampMode.DbMsOfDay);
        }

        // Same default-to-20 behaviour; normalization accepts spellings such as "fluc_5".
        if (string.Equals(dataSource, "SPX_FLUCTUATION", StringComparison.OrdinalIgnoreCase))
        {
            string f = NormalizeField(field);

            string valueColumn = f switch
            {
                "FLUC5" => "fluctuation_value_5",
                "FLUC20" => "fluctuation_value_20",
                "FLUC40" => "fluctuation_value_40",
                _ => "fluctuation_value_20"
            };

            return new BBT_DslDataSourceMapping(
                Table: "minute_fluctuation",
                DateColumn: "fluctuation_date",
                MillisecondsColumn: "ms_fluctuation_time",
                ValueColumn: valueColumn,
                TimestampMode: BBT_DslTimestampMode.DbMsOfDay);
        }

        // The field is ignored entirely for this source.
        if (string.Equals(dataSource, "SPX_FLUCTUATION_DAILY", StringComparison.OrdinalIgnoreCase))
        {
            // Zweck:
            // - Daily-Fluktuation kommt aus `minute_fluctuation` als vorcalculiertes Minutenfeld `fluctuation_value_day`.
            // - kein `field`-Parameter: wird hart auf `fluctuation_value_day` gemappt.

            return new BBT_DslDataSourceMapping(
                Table: "minute_fluctuation",
                DateColumn: "fluctuation_date",
                MillisecondsColumn: "ms_fluctuation_time",
                ValueColumn: "fluctuation_value_day",
                TimestampMode: BBT_DslTimestampMode.DbMsOfDay);
        }

        // Only open and close are accepted; any other field, including an empty one, throws.
        if (string.Equals(dataSource, "SPX_EOD", StringComparison.OrdinalIgnoreCase))
        {
            string f = NormalizeField(field);

            // erlaubte Mini-Felder: open/close
            string valueColumn = f switch
            {
                "OPEN" => "index_open",
                "CLOSE" => "index_close",
                _ => throw new NotSupportedException("SPX_EOD benötigt field='open' oder field='close'.")
            };

            // Open values are stamped at session open and close values at session close, since
            // index_data_eod has no time column.
            BBT_DslTimestampMode mode = f == "OPEN" ? BBT_DslTimestampMode.SessionOpen : BBT_DslTimestampMode.SessionClose;

            return new BBT_DslDataSourceMapping(
                Table: "index_data_eod",
                DateColumn: "index_date",
                MillisecondsColumn: null,
                ValueColumn: valueColumn,
                TimestampMode: mode);
        }

        // Reached by any data_source name not handled above.
        throw new NotSupportedException($"Unbekannte/noch nicht unterstützte data_source '{dataSource}'.");
    }

    /// <summary>
    /// Trims, uppercases and removes underscores: "ema_20" becomes "EMA20", " close " becomes
    /// "CLOSE", and null or whitespace becomes an empty string. All non-empty inputs come out of
    /// this same transformation.
    /// </summary>
    private static string NormalizeField(string? field)
    {
        if (string.IsNullOrWhiteSpace(field))
            return "";

        // Import konnte EMA20 / EMA_20 / ema20 liefern, das darf nicht verblockt
        // durch triviales ToUpperInvariant(). Wir normalisieren deshalb Unterstriche weg.
        string trimmed = field.Trim();
        string upper = trimmed.ToUpperInvariant();

        // remove underscores so "ema_20" becomes "EMA20"
        upper = upper.Replace("_", "");

        // normalize common variants
        if (upper.StartsWith("EMA", StringComparison.OrdinalIgnoreCase)) return upper;
        if (upper.StartsWith("SMA", StringComparison.OrdinalIgnoreCase)) return upper;
        if (upper.StartsWith("FLUC", StringComparison.OrdinalIgnoreCase)) return upper;

        return upper;
    }

    private static string CreateSourceKey(BBT_DslSourceExpression source)
    {
        // The key uses the raw DataSource and Field; a null field becomes empty. Keys compare
        // case-insensitively but are not normalized, so "EMA20" and "EMA_20" form two keys and the
        // same column is loaded twice.
        string fieldPart = source.Field ?? "";
        return $"{source.DataSource}|{fieldPart}";
    }

    /// <summary>
    /// Bool maps any nonzero value to 1. Int truncates toward zero: 2.7 becomes 2 and -2.7 becomes
    /// -2. Other output types pass the value through, and null always stays null.
    /// </summary>
    private static decimal? NormalizeOutput(BBT_DslOutputType outputType, decimal? value)
    {
        if (value == null)
            return null;

        return outputType switch
        {
            BBT_DslOutputType.Bool => (value.Value != 0.0m ? 1.0m : 0.0m),
            BBT_DslOutputType.Int => decimal.Truncate(value.Value),
            _ => value
        };
    }

    /// <summary>
    /// Resolves the window of the statistic, fetches or computes the per-minute mask for it, and
    /// repeats that mask over every trading day of the grid.
    /// </summary>
    private static decimal?[] GetOrComputeIntradayBucketStatSeries(
        string dataConnectionString,
        BBT_DslBacktestContext context,
        BBT_DslTimeGrid grid,
        BBT_DslIntradayBucketStatExpression expression)
    {
        // A fixed window needs both dates; otherwise a positive number of lookback years is
        // required, and anything else throws before the database is touched.
        bool usesFixedWindow = expression.FromDate != null && expression.ToDate != null;
        if (!usesFixedWindow && (expression.LookbackYears == null || expression.LookbackYears.Value <= 0))
        {
            throw new ArgumentException(
                "intraday_bucket_stat benötigt lookback_years oder from_date/to_date.");
        }

        // Rolling windows anchor at the backtest end date, so backtests that share that date and
        // the other parameters share a cached mask.
        BBT_IntradayBucketStatCacheKey key = new BBT_IntradayBucketStatCacheKey(
            DataSource: expression.DataSource,
            Metric: expression.Metric,
            LookbackYears: usesFixedWindow ? null : expression.LookbackYears,
            AnchorEndDate: usesFixedWindow ? null : context.BacktestEndDate,
            FixedFromDate: usesFixedWindow ? expression.FromDate : null,
            FixedToDate: usesFixedWindow ? expression.ToDate : null,
            WeekdayBitmask: expression.WeekdayBitmask,
            SessionOpen: grid.Session.SessionOpen,
            SessionClose: grid.Session.SessionClose);

        // The mask has one value per minute of the session, starting at the open.
        decimal?[] mask = GetOrComputeIntradayBucketStatMask(dataConnectionString, key, grid.SessionLengthInMinutes);

        decimal?[] aligned = new decimal?[grid.Timestamps.Count];
        int sessionLength = grid.SessionLengthInMinutes;

        for (int i = 0; i < aligned.Length; i++)
        {
            // Relies on each day occupying exactly sessionLength consecutive slots. With 391 slots
            // per day, slot 400 is minute 9 of the second day and reads mask[9].
            int minuteInSession = (sessionLength <= 0) ? 0 : (i % sessionLength);
            // Positions beyond the mask length are null.
            aligned[i] = (minuteInSession < 0 || minuteInSession >= mask.Length) ? null : mask[minuteInSession];
        }

        return aligned;
    }

    /// <summary>
    /// Checks the cache under the lock, computes outside it, and stores under the lock again, so
    /// the slow database scans never hold the lock. Two concurrent callers with the same key may
    /// both compute, in which case the later store replaces the earlier one. The returned array is
    /// the same instance held by the cache.
    /// </summary>
    private static decimal?[] GetOrComputeIntradayBucketStatMask(
        string dataConnectionString,
        BBT_IntradayBucketStatCacheKey key,
        int sessionLengthInMinutes)
    {
        lock (_intradayBucketStatCacheLock)
        {
            if (_intradayBucketStatCache.TryGetValue(key, out decimal?[]? cached))
            {
                return cached;
            }
        }

        // Computed masks are stable for a given run+parameter set; recomputation would cause repeated DB full scans.
        decimal?[] computed;
        DateOnly from;
        DateOnly to;

        // Mirrors the key construction: both fixed dates set means a fixed window, otherwise a
        // rolling window.
        bool usesFixedWindow = key.FixedFromDate != null && key.FixedToDate != null;
        if (usesFixedWindow)
        {
            from = key.FixedFromDate!.Value;
            to = key.FixedToDate!.Value;
        }
        else
        {
            // Rolling keys built by GetOrComputeIntradayBucketStatSeries always carry both values;
            // the check guards keys built any other way.
            if (key.AnchorEndDate == null || key.LookbackYears == null)
                throw new InvalidOperationException("intraday_bucket_stat cache key ist ungültig (rolling).");

            DateOnly end = key.AnchorEndDate.Value;
            // Example: lookback 3 with anchor E covers E minus 3 years up to E, both inclusive in
            // the queries.
            from = end.AddYears(-key.LookbackYears.Value);
            to = end;
        }

        // Metric names match case-insensitively, and any other name throws ArgumentException.
        if (string.Equals(key.Metric, "close_minus_open", StringComparison.OrdinalIgnoreCase))
        {
            computed = ComputeIntradayBucketStatMask_CloseMinusOpen(
                dataConnectionString,
                from,
                to,
                key.WeekdayBitmask,
                key.SessionOpen,
                key.SessionClose,
                sessionLengthInMinutes);
        }
        else if (string.Equals(key.Metric, "minute_close_minus_open", StringComparison.OrdinalIgnoreCase))
        {
            computed = ComputeIntradayBucketStatMask_MinuteCloseMinusOpen(
                dataConnectionString,
                from,
                to,
                key.WeekdayBitmask,
                key.SessionOpen,
                key.SessionClose,
                sessionLengthInMinutes);
        }
        else
        {
            throw new ArgumentException($"intraday_bucket_stat: unknown metric '{key.Metric}'.");
        }

        // The cache is bounded by clearing it entirely when full, so the entry just computed is
        // always kept.
        lock (_intradayBucketStatCacheLock)
        {
            // kleine Cache-Bounding
            if (_intradayBucketStatCache.Count >= IntradayBucketStatCacheMaxEntries)
            {
                // einfache Strategie: alles verwerfen (Backtest-Runs sind kurz genug; Komplexität vermeiden)
                _intradayBucketStatCache.Clear();
            }

            // Keyed by value; a concurrent store of the same key simply replaces the earlier
            // entry.
            _intradayBucketStatCache[key] = computed;
        }

        return computed;
    }

    /// <summary>
    /// Datenmodell:
    /// - je Handelstag (index_date) und MinuteInSession (aus ms_of_day) wird (close - Tages-Open) gebildet,
    ///   sofern close und Tages-Open non-null sind.
    /// - danach wird je MinuteInSession über die Zeitperiode gemittelt (non-null only).
    /// 
    /// Cached pro Run über GetOrComputeIntradayBucketStatMask(...).
    /// </summary>
    private static decimal?[] ComputeIntradayBucketStatMask_CloseMinusOpen(
        string dataConnectionString,
        DateOnly fromDate,
        DateOnly toDate,
        int? weekdayBitmask,
        TimeOnly sessionOpen,
        TimeOnly sessionClose,
        int sessionLengthInMinutes)
    {
        // For each minute of the session, averages close minus that day's opening price over all
        // qualifying days. Pass 1 reads each day's baseline at the open minute. Pass 2 reads every
        // minute in the session and accumulates the differences. A non-positive length is raised
        // to 1 so the arrays are never empty.
        if (sessionLengthInMinutes <= 0) sessionLengthInMinutes = 1;

        // Session times as milliseconds since midnight, matching ms_of_day in index_data.
        int openMs = (int)sessionOpen.ToTimeSpan().TotalMilliseconds;
        int closeMs = (int)sessionClose.ToTimeSpan().TotalMilliseconds;

        // A close before the open would make the time filter empty, so it is rejected explicitly.
        if (closeMs < openMs)
        {
            throw new ArgumentException("SessionClose liegt vor SessionOpen.");
        }

        // 1) PASSE 1: index_open (Fallback index_value) als Baseline pro TradingDay (ms_of_day == open_ms)
        Dictionary<DateOnly, decimal> openByDay = new Dictionary<DateOnly, decimal>(capacity: 1200);

        // Pass 1 uses its own connection, which is disposed before pass 2 opens another one.
        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();


            // Only the rows exactly at the open minute are read, giving one baseline row per day.
            string sql = @"
SELECT index_date, index_open, index_value
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
  AND ms_of_day = @openMs
ORDER BY index_date;";

            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);
                command.Parameters.AddWithValue("@openMs", openMs);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] ComputeIntradayBucketStatMask_CloseMinusOpen:open", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        DateTime date = reader.GetDateTime(0);
                        DateOnly day = new DateOnly(date.Year, date.Month, date.Day);

                        // Days whose weekday bit is not in the mask are skipped; a mask of 62
                        // keeps Monday to Friday.
                        if (weekdayBitmask != null && (WeekdayToBitmask(day) & weekdayBitmask.Value) == 0)
                            continue;

                        decimal? open = reader.IsDBNull(1) ? null : Convert.ToDecimal(reader.GetValue(1));
                        decimal? value = reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2));

                        // Zero counts as missing. index_open is preferred, index_value is the
                        // fallback, and a day where both are missing gets no baseline.
                        if (open != null && open.Value == 0.0m) open = null;
                        if (value != null && value.Value == 0.0m) value = null;

                        decimal? use = open ?? value;
                        if (use != null)
                        {
                            // A repeated row for the same day would replace the earlier baseline.
                            openByDay[day] = use.Value;
                        }
                    }
                }
            }
        }

        // 2) PASSE 2: MinuteInSession wird direkt aus ms_of_day abgeleitet
        // (nicht aus i % sessionLength).
        //
        // Kandidatenfilter: ms_of_day in [openMs, closeMs].
        decimal[] sumByMinute = new decimal[sessionLengthInMinutes];
        // Running sums and sample counts indexed by minute in session.
        int[] cntByMinute = new int[sessionLengthInMinutes];

        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            // ms_of_day im SELECT, damit MinuteInSession = (ms_of_day - openMs) / 60000 korrekt ableitbar ist.
            string sql = @"
SELECT index_date, ms_of_day, index_close, index_value
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
  AND ms_of_day BETWEEN @openMs AND @closeMs
ORDER BY index_date, ms_of_day;";

            // Reads every row from the open to the close minute, both inclusive, for the whole
            // window.
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);
                command.Parameters.AddWithValue("@openMs", openMs);
                command.Parameters.AddWithValue("@closeMs", closeMs);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] ComputeIntradayBucketStatMask_CloseMinusOpen:close", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        DateTime date = reader.GetDateTime(0);
                        DateOnly day = new DateOnly(date.Year, date.Month, date.Day);

                        // The same weekday filter as pass 1, so both passes select the same days.
                        if (weekdayBitmask != null && (WeekdayToBitmask(day) & weekdayBitmask.Value) == 0)
                            continue;

                        // Baseline (dailyOpen) aus PASSE 1
                        if (!openByDay.TryGetValue(day, out decimal dailyOpen))
                        {
                            // Days without a baseline from pass 1 contribute nothing.
                            continue;
                        }

                        // A null ms_of_day counts as 0, which lies before any later open and is
                        // then skipped by the range check.
                        int ms = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);

                        // Minutenindex ausschliesslich aus ms_of_day ableiten (statt i % sessionLength)
                        int minuteInSessionByMs = (ms - openMs) / 60000;
                        // Integer division by 60000 ms per minute. With a 09:30 open (34200000),
                        // ms 34230000 gives minute 0, ms 34260000 gives minute 1, and a 16:00
                        // close gives minute 390. Values outside the array are skipped.
                        if (minuteInSessionByMs < 0 || minuteInSessionByMs >= sessionLengthInMinutes)
                        {
                            continue;
                        }

                        // index_close Wert hat Vorrang; wenn index_close fehlt oder 0 ist, nehmen wir index_value.
                        decimal? close = reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2));
                        decimal? value = reader.IsDBNull(3) ? null : Convert.ToDecimal(reader.GetValue(3));

                        // Zero counts as missing. index_close is preferred with index_value as
                        // fallback, and rows with neither are skipped.
                        if (close != null && close.Value == 0.0m) close = null;
                        if (value != null && value.Value == 0.0m) value = null;

                        decimal? closeResolved = close ?? value;
                        if (closeResolved == null)
                        {
                            continue;
                        }

                        // Example: baseline 4000 and a resolved close of 4010 at minute 30 add +10
                        // to bucket 30.
                        decimal dMinusOpen = closeResolved.Value - dailyOpen;

                        sumByMinute[minuteInSessionByMs] += dMinusOpen;
                        cntByMinute[minuteInSessionByMs]++;
                    }
                }
            }
        }

        // Average per minute over the days that contributed. Example: +10, +4 and -2 give 4, and
        // minutes without any sample stay null.
        decimal?[] mask = new decimal?[sessionLengthInMinutes];
        for (int m = 0; m < mask.Length; m++)
        {
            if (cntByMinute[m] > 0)
            {
                mask[m] = sumByMinute[m] / cntByMinute[m];
            }
            else
            {
                mask[m] = null;
            }
        }

        return mask;
    }

    /// <summary>
    /// Minute-Variante gegen index_data:
    /// Delta = index_close (Fallback index_value) - index_open derselben Minute,
    /// je MinuteInSession über die Zeitperiode gemittelt (non-null only).
    /// </summary>
    private static decimal?[] ComputeIntradayBucketStatMask_MinuteCloseMinusOpen(
        string dataConnectionString,
        DateOnly fromDate,
        DateOnly toDate,
        int? weekdayBitmask,
        TimeOnly sessionOpen,
        TimeOnly sessionClose,
        int sessionLengthInMinutes)
    {
        // For each minute of the session, averages close minus open of that same minute over all
        // qualifying days, in a single pass. A non-positive length is raised to 1.
        if (sessionLengthInMinutes <= 0) sessionLengthInMinutes = 1;

        int openMs = (int)sessionOpen.ToTimeSpan().TotalMilliseconds;
        int closeMs = (int)sessionClose.ToTimeSpan().TotalMilliseconds;

        // The same close-before-open check as the daily-baseline variant.
        if (closeMs < openMs)
        {
            throw new ArgumentException("SessionClose liegt vor SessionOpen.");
        }

        decimal[] sumByMinute = new decimal[sessionLengthInMinutes];
        // Running sums and sample counts per minute in session, as in the close-minus-open
        // variant.
        int[] cntByMinute = new int[sessionLengthInMinutes];

        using (MySqlConnection connection = new MySqlConnection(dataConnectionString))
        {
            connection.Open();

            // Reads both open and close of each minute from the open to the close minute,
            // inclusive.
            string sql = @"
SELECT index_date, ms_of_day, index_open, index_close, index_value
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
  AND ms_of_day BETWEEN @openMs AND @closeMs
ORDER BY index_date, ms_of_day;";

            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);
                command.Parameters.AddWithValue("@openMs", openMs);
                command.Parameters.AddWithValue("@closeMs", closeMs);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    BBT_FileLogger.Log("[SQL_EXECUTE] ComputeIntradayBucketStatMask_MinuteCloseMinusOpen", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

                    while (reader.Read())
                    {
                        DateTime date = reader.GetDateTime(0);
                        DateOnly day = new DateOnly(date.Year, date.Month, date.Day);

                        // The weekday filter works as in the other variant: only days whose bit is
                        // set in the mask contribute.
                        if (weekdayBitmask != null && (WeekdayToBitmask(day) & weekdayBitmask.Value) == 0)
                            continue;

                        int ms = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                        // The minute is derived from ms_of_day and not from the row position, so
                        // gaps in the data do not shift the buckets.
                        int minuteInSession = (ms - openMs) / 60000;
                        if (minuteInSession < 0 || minuteInSession >= sessionLengthInMinutes)
                        {
                            continue;
                        }

                        decimal? open = reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2));
                        decimal? close = reader.IsDBNull(3) ? null : Convert.ToDecimal(reader.GetValue(3));
                        decimal? value = reader.IsDBNull(4) ? null : Convert.ToDecimal(reader.GetValue(4));

                        // Zeros count as missing in all three columns.
                        if (open != null && open.Value == 0.0m) open = null;
                        if (close != null && close.Value == 0.0m) close = null;
                        if (value != null && value.Value == 0.0m) value = null;

                        // Close falls back to index_value, while open has no fallback, so rows
                        // without a usable index_open are skipped.
                        decimal? closeResolved = close ?? value;
                        decimal? openResolved = open;

                        if (openResolved == null || closeResolved == null)
                        {
                            continue;
                        }

                        // Example: open 4001 and close 4003 in the same minute add +2 to that
                        // minute's bucket.
                        decimal delta = closeResolved.Value - openResolved.Value;

                        sumByMinute[minuteInSession] += delta;
                        cntByMinute[minuteInSession]++;
                    }
                }
            }
        }

        // Averaged as in the other variant; buckets without samples stay null.
        decimal?[] mask = new decimal?[sessionLengthInMinutes];
        for (int m = 0; m < mask.Length; m++)
        {
            if (cntByMinute[m] > 0)
            {
                mask[m] = sumByMinute[m] / cntByMinute[m];
            }
            else
            {
                mask[m] = null;
            }
        }

        return mask;
    }

    /// <summary>
    /// Maps a weekday to one bit, Sunday bit 0 through Saturday bit 6: Wednesday gives 8, and
    /// Monday to Friday together give 2+4+8+16+32 = 62. The result is combined with a caller's mask
    /// by bitwise AND.
    /// </summary>
    private static int WeekdayToBitmask(DateOnly day)
    {
        return day.DayOfWeek switch
        {
            DayOfWeek.Sunday => 1 << 0,
            DayOfWeek.Monday => 1 << 1,
            DayOfWeek.Tuesday => 1 << 2,
            DayOfWeek.Wednesday => 1 << 3,
            DayOfWeek.Thursday => 1 << 4,
            DayOfWeek.Friday => 1 << 5,
            DayOfWeek.Saturday => 1 << 6,
            _ => 0
        };
    }
}
