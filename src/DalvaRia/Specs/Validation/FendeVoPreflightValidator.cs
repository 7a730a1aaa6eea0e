/*
 * Checks a parsed spec's raw JSON before anything is written and collects every finding in one
 * result object. Validate walks the indicators, leg_groups, legs and triggers arrays several times
 * in a fixed order. Early passes build key sets and DSL classification sets, and later policy
 * checks read them. Some violations only append to ValidationErrors and let the run continue.
 * Others set ErrorCode, ErrorMessage and ErrorDetails and return at once, so no check after that
 * point runs. Static helpers inspect parsed DSL expression trees and build the suggestion objects
 * placed in error details.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PelviTec;

namespace DalvaRia.Specs.Validation;

/// <summary>
/// Preflight-Validator: MUSS laufen BEVOR irgendein Replace/Create/Patch auf der DB.
/// Alle Regeln sind hier zentral, damit Sub-APIs nicht versehentlich unterschiedliche Enterprise-Standards haben.
/// Hinweis: Vollständige JSON-/DSL-Validierung (inkl. detaillierter Pfade) laeuft weiter in den bestehenden Converter-Pfaden.
/// Dieser Validator ist bewusst "shallow" (ProcessingAgent 1st pass).
/// </summary>
public sealed class FendeVoPreflightValidator
{
    /// <summary>
    /// Instance-wide default for allowing every_minute schedules without throttling. The trigger
    /// pass ORs it with the spec's enterprise_policy.allow_every_minute_schedule, so either source
    /// alone can permit an unthrottled every-minute schedule.
    /// </summary>
    private readonly bool _allowEveryMinuteScheduleWithoutThrottlingDefault;

    /// <summary>
    /// With no options, the default stays false. An unthrottled every_minute schedule is then
    /// rejected unless the spec's own enterprise_policy allows it.
    /// </summary>
    public FendeVoPreflightValidator()
    {
        _allowEveryMinuteScheduleWithoutThrottlingDefault = false;
    }

    public FendeVoPreflightValidator(IOptions<SYSAFEN_PreflightEnterpriseOptions> options)
    {
        // A null options object or a null Value falls back to false through the null-conditional
        // chain, so a missing configuration behaves like the parameterless constructor.
        _allowEveryMinuteScheduleWithoutThrottlingDefault = options?.Value?.AllowEveryMinuteScheduleWithoutThrottling ?? false;
    }

    /// <summary>
    /// Runs the whole check in a fixed order: the indicator, leg group, leg and trigger passes,
    /// then the DSL parse pass, policy flags, trigger wiring, pulse_01 entry gates, the governance
    /// rules and the exit heuristic. Several stages depend on sets filled by earlier ones, so
    /// reordering them changes results. spec must not be null, because RootRaw is dereferenced
    /// immediately. The returned result can carry a hard ErrorCode, accumulated ValidationErrors
    /// and warnings together.
    /// </summary>
    public BBT_PreflightResult Validate(FendeVoV1 spec)
    {
        var result = new BBT_PreflightResult();
        // Every later read goes through FendeVoJsonReader on this raw element, not through typed
        // properties of spec. Only the four delete lists come from spec directly.
        var root = spec.RootRaw;

        // Optional policy: Exit should be defined via DSL (leg_group/leg), and strategy should require it.
        var requireExit = false;
        // The strategy block is optional. Without it requireExit stays false, and the exit
        // requirement after the policy block is skipped.
        var strategyObj = FendeVoJsonReader.ReadObject(root, "strategy");
        if (strategyObj.HasValue)
        {
            // The first non-null value wins. For example, require_exit=false together with
            // require_dsl_exit=true gives false, because the primary field is present. The alias
            // is only read when require_exit is absent or unreadable as a bool.
            requireExit = FendeVoJsonReader.ReadBool(strategyObj.Value, "require_exit")
                          ?? FendeVoJsonReader.ReadBool(strategyObj.Value, "require_dsl_exit")
                          ?? false;
        }

        // The delete lists become case-insensitive sets, so "Entry" in indicators[] and "entry" in
        // delete_indicators[] still count as a conflict in the passes below.
        var deleteIndicators = new HashSet<string>(spec.DeleteIndicators, StringComparer.OrdinalIgnoreCase);
        var deleteTriggers = new HashSet<string>(spec.DeleteTriggers, StringComparer.OrdinalIgnoreCase);
        var deleteLegGroups = new HashSet<string>(spec.DeleteLegGroups, StringComparer.OrdinalIgnoreCase);
        var deleteLegs = new HashSet<string>(spec.DeleteLegs, StringComparer.OrdinalIgnoreCase);

        // indicatorKeys holds every non-blank indicator key seen once. Trigger references to
        // indicator_key and dependent_indicator_key are checked against it later, so an indicator
        // with a missing key can never be referenced.
        var indicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For a duplicated key, the later entry's kind and data_source overwrite the earlier one.
        // The no-trigger suggestions and the placeholder-host detection both read this map.
        var indicatorDetails = new Dictionary<string, (string? Kind, string? DataSource)>(StringComparer.OrdinalIgnoreCase);
        // Filled only for DSL indicators whose dsl_json normalizes and parses. The
        // condition-trigger checks use it to apply the stricter Bool rules.
        var dslIndicatorOutputTypes = new Dictionary<string, BBT_DslOutputType>(StringComparer.OrdinalIgnoreCase);
        // Holds indicator_key targets of triggers only. A reference through
        // dependent_indicator_key does not mark an indicator as used by the governance check.
        var indicatorsReferencedByTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Classification sets filled by the two indicator passes. dslPulse01Keys is filled in the
        // first pass, before any DSL is parsed, so the redundant-wrapper check sees every pulse
        // indicator regardless of array order.
        var dslIndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dslEmaHelperKeys = new List<string>();
        var dslPulse01Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dslStatefulKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dslConstTrueKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var triggersByIndicatorKey = new Dictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
        // Maps a Bool gate indicator key to the pulse_01 indicator key it wraps. When non-empty it
        // becomes a hard SPEC_REDUNDANT_GATE_INDICATOR error later.
        var redundantGateWrappersByGateKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Suggestion objects gathered across several checks. They are attached as fix_suggestions
        // to the no-trigger, redundant-gate and final validation errors.
        var pulse01Suggestions = new List<object>();
        // Summaries of DSL indicators that combine two or more base gates. They only become an
        // error when enterprise_policy.require_split_gates is true.
        var mergedGates = new List<object>();

        // Detect duplicate keys.
        foreach (var ind in FendeVoJsonReader.EnumerateArray(root, "indicators"))
        {
            // First indicator pass: keys, duplicates, delete conflicts, kind and data source, and
            // pulse_01 markers. The DSL itself is not parsed here.
            var key = FendeVoJsonReader.ReadString(ind, "key");
            if (string.IsNullOrWhiteSpace(key))
            {
                // An indicator without a key is reported and skipped, so it never enters
                // indicatorKeys or indicatorDetails. Any trigger pointing at it later fails as an
                // unknown indicator_key.
                result.ValidationErrors.Add(new { path = "indicator", field = (string?)null, message = "Missing indicators[].key." });
                continue;
            }

            // HashSet.Add returns false on a case-insensitive repeat. The duplicate is still
            // processed further, so its details overwrite the first entry's.
            if (!indicatorKeys.Add(key))
            {
                result.ValidationErrors.Add(new { path = "indicator", field = key, message = "Duplicate indicator key." });
            }

            if (deleteIndicators.Contains(key))
            {
                result.ValidationErrors.Add(new
                {
                    path = "indicator",
                    field = key,
                    message = "Indicator key ist gleichzeitig in indicators[] und delete_indicators[] enthalten. Entferne ihn aus indicators[] wenn du ihn löschen willst."
                });
            }

            var kind = FendeVoJsonReader.ReadString(ind, "kind");
            var dataSource = FendeVoJsonReader.ReadString(ind, "data_source");
            // Recorded for every keyed indicator, including ones with null kind or null
            // data_source. This is why the later TryGetValue for keys from indicatorKeys always
            // finds an entry.
            indicatorDetails[key] = (kind, dataSource);

            // Kind is compared without regard to case, and a null kind is simply not DSL.
            if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
            {
                dslIndicatorKeys.Add(key);

                var expect = FendeVoJsonReader.ReadObject(ind, "expect");
                if (expect.HasValue)
                {
                    var series = FendeVoJsonReader.ReadString(expect.Value, "series");
                    // The series value is trimmed and compared without case, so " PULSE_01 " marks
                    // the indicator as a pulse gate. The DSL pass later re-checks this marker and
                    // enforces the Int if(then=1, else=0) shape.
                    if (!string.IsNullOrWhiteSpace(series) && string.Equals(series.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                    {
                        dslPulse01Keys.Add(key);
                    }
                }
            }
        }

        // Leg group pass: key checks, a sane DTE range, SL and TP given as factors, early exit
        // time, and the DSL exit conflict and parse checks.
        var legGroupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lg in FendeVoJsonReader.EnumerateArray(root, "leg_groups"))
        {
            var key = FendeVoJsonReader.ReadString(lg, "key");
            if (string.IsNullOrWhiteSpace(key))
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = (string?)null, message = "Missing leg_groups[].key." });
                continue;
            }

            if (!legGroupKeys.Add(key))
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = "Duplicate leg_group key." });
            }

            if (deleteLegGroups.Contains(key))
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg_group",
                    field = key,
                    message = "LegGroup key ist gleichzeitig in leg_groups[] und delete_leg_groups[] enthalten. Entferne ihn aus leg_groups[] wenn du ihn löschen willst."
                });
            }

            // Enterprise sanity: DTE ranges and SL/TP magnitudes
            var dteMin = FendeVoJsonReader.ReadInt(lg, "min_dte_days");
            // Each bound is checked alone, then the pair. For min=8 and max=5 only the range error
            // fires. For min=-1 with no max only the negative error fires.
            var dteMax = FendeVoJsonReader.ReadInt(lg, "max_dte_days");
            if (dteMin.HasValue && dteMin.Value < 0)
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = "min_dte_days muss >= 0 sein.", details = new { min_dte_days = dteMin.Value } });
            }
            if (dteMax.HasValue && dteMax.Value < 0)
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = "max_dte_days muss >= 0 sein.", details = new { max_dte_days = dteMax.Value } });
            }
            if (dteMin.HasValue && dteMax.HasValue && dteMin.Value > dteMax.Value)
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg_group",
                    field = key,
                    message = "Ungültige DTE-Range: min_dte_days darf nicht größer als max_dte_days sein.",
                    details = new
                    {
                        min_dte_days = dteMin.Value,
                        max_dte_days = dteMax.Value,
                        expected = "Beispiel: '5-8DTE' => min_dte_days=5, max_dte_days=8. 'exakt 5 DTE' => min=max=5."
                    }
                });
            }

            // SL and TP are factors, not percentage points. 1.5 passes, while 150 exceeds the 10
            // ceiling and gets the plausibility error. A value of exactly 10 still passes, and
            // negative values get their own error.
            var sl = FendeVoJsonReader.ReadDecimal(lg, "stop_loss_pct");
            var tp = FendeVoJsonReader.ReadDecimal(lg, "take_profit_pct");
            if (sl.HasValue && sl.Value < 0)
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = "stop_loss_pct muss >= 0 sein (Faktor, z.B. 1.5=150%).", details = new { stop_loss_pct = sl.Value } });
            }
            if (tp.HasValue && tp.Value < 0)
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = "take_profit_pct muss >= 0 sein (Faktor, z.B. 0.5=50%).", details = new { take_profit_pct = tp.Value } });
            }
            if (sl.HasValue && sl.Value > 10m)
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg_group",
                    field = key,
                    message = "stop_loss_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 1.5=150%), nicht Prozentpunkte (150).",
                    details = new
                    {
                        stop_loss_pct = sl.Value,
                        expected = "Wenn du 150% meinst: setze stop_loss_pct=1.5. Wenn du 100% meinst: stop_loss_pct=1.0."
                    }
                });
            }
            if (tp.HasValue && tp.Value > 10m)
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg_group",
                    field = key,
                    message = "take_profit_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 0.5=50%), nicht Prozentpunkte (50).",
                    details = new
                    {
                        take_profit_pct = tp.Value,
                        expected = "Wenn du 50% meinst: setze take_profit_pct=0.5."
                    }
                });
            }

            // The parsed milliseconds are discarded. Only the reader's error message is kept when
            // early_exit_ms or early_exit_time cannot be read as a time of day.
            if (!FendeVoJsonReader.TryReadMsOfDay(lg, "early_exit_ms", "early_exit_time", out _, out var earlyExitError))
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = earlyExitError });
            }

            // DSL exit policy (enterprise): validate if present; prevent ambiguity; allow atomic clear.
            var clearDslExit = FendeVoJsonReader.ReadBool(lg, "clear_dsl_exit") ?? false;
            // The DSL exit is checked only when dsl_exit_json is present and not JSON null.
            // clear_dsl_exit=true with dsl_exit_json null or absent is the allowed atomic clear.
            var dslExitElem = FendeVoJsonReader.ReadAny(lg, "dsl_exit_json");
            // Setting clear and a real exit config together is ambiguous, so it is reported and
            // the config is not parsed.
            if (clearDslExit && dslExitElem.HasValue && dslExitElem.Value.ValueKind != JsonValueKind.Null)
            {
                result.ValidationErrors.Add(new { path = "leg_group", field = key, message = "Konflikt: clear_dsl_exit=true und dsl_exit_json gleichzeitig gesetzt. Entferne dsl_exit_json oder setze clear_dsl_exit=false." });
            }
            else if (!clearDslExit && dslExitElem.HasValue && dslExitElem.Value.ValueKind != JsonValueKind.Null)
            {
                try
                {
                    // The normalizer runs here only as a check and its return value is ignored.
                    // Any exception it throws becomes an error with path dsl_exit and field
                    // "leg_group:<key>".
                    BBT_DslConfigNormalizer.NormalizeDslExitConfigJson(dslExitElem.Value, $"LegGroup '{key}'");
                }
                catch (Exception ex)
                {
                    result.ValidationErrors.Add(new { path = "dsl_exit", field = $"leg_group:{key}", message = ex.Message });
                }
            }
        }

        // Leg pass, parallel to the leg group pass but without the DTE checks. The labels in
        // errors use path "leg" and field "leg:<key>".
        var legKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in FendeVoJsonReader.EnumerateArray(root, "legs"))
        {
            var key = FendeVoJsonReader.ReadString(l, "key");
            if (string.IsNullOrWhiteSpace(key))
            {
                result.ValidationErrors.Add(new { path = "leg", field = (string?)null, message = "Missing legs[].key." });
                continue;
            }

            if (!legKeys.Add(key))
            {
                result.ValidationErrors.Add(new { path = "leg", field = key, message = "Duplicate leg key." });
            }

            if (deleteLegs.Contains(key))
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg",
                    field = key,
                    message = "Leg key ist gleichzeitig in legs[] und delete_legs[] enthalten. Entferne ihn aus legs[] wenn du ihn löschen willst."
                });
            }

            // Same early-exit time check as for leg groups. Only the reader's error text reaches
            // the result.
            if (!FendeVoJsonReader.TryReadMsOfDay(l, "early_exit_ms", "early_exit_time", out _, out var earlyExitError))
            {
                result.ValidationErrors.Add(new { path = "leg", field = key, message = earlyExitError });
            }

            var sl = FendeVoJsonReader.ReadDecimal(l, "stop_loss_pct");
            var tp = FendeVoJsonReader.ReadDecimal(l, "take_profit_pct");
            if (sl.HasValue && sl.Value < 0)
            {
                result.ValidationErrors.Add(new { path = "leg", field = key, message = "stop_loss_pct muss >= 0 sein (Faktor, z.B. 1.5=150%).", details = new { stop_loss_pct = sl.Value } });
            }
            if (tp.HasValue && tp.Value < 0)
            {
                result.ValidationErrors.Add(new { path = "leg", field = key, message = "take_profit_pct muss >= 0 sein (Faktor, z.B. 0.5=50%).", details = new { take_profit_pct = tp.Value } });
            }
            if (sl.HasValue && sl.Value > 10m)
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg",
                    field = key,
                    message = "stop_loss_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 1.5=150%), nicht Prozentpunkte (150).",
                    details = new
                    {
                        stop_loss_pct = sl.Value,
                        expected = "Wenn du 150% meinst: setze stop_loss_pct=1.5."
                    }
                });
            }
            if (tp.HasValue && tp.Value > 10m)
            {
                result.ValidationErrors.Add(new
                {
                    path = "leg",
                    field = key,
                    message = "take_profit_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 0.5=50%), nicht Prozentpunkte.",
                    details = new
                    {
                        take_profit_pct = tp.Value,
                        expected = "Wenn du 50% meinst: setze take_profit_pct=0.5."
                    }
                });
            }

            var clearDslExit = FendeVoJsonReader.ReadBool(l, "clear_dsl_exit") ?? false;
            var dslExitElem = FendeVoJsonReader.ReadAny(l, "dsl_exit_json");
            // Same conflict rule as for leg groups: clearing and supplying a non-null
            // dsl_exit_json at once is rejected.
            if (clearDslExit && dslExitElem.HasValue && dslExitElem.Value.ValueKind != JsonValueKind.Null)
            {
                result.ValidationErrors.Add(new { path = "leg", field = key, message = "Konflikt: clear_dsl_exit=true und dsl_exit_json gleichzeitig gesetzt. Entferne dsl_exit_json oder setze clear_dsl_exit=false." });
            }
            else if (!clearDslExit && dslExitElem.HasValue && dslExitElem.Value.ValueKind != JsonValueKind.Null)
            {
                try
                {
                    // Parse-only validation of the leg's exit DSL. A thrown message becomes a
                    // dsl_exit error keyed "leg:<key>".
                    BBT_DslConfigNormalizer.NormalizeDslExitConfigJson(dslExitElem.Value, $"Leg '{key}'");
                }
                catch (Exception ex)
                {
                    result.ValidationErrors.Add(new { path = "dsl_exit", field = $"leg:{key}", message = ex.Message });
                }
            }
        }

        // First trigger pass. It checks keys and delete conflicts, time fields on condition
        // triggers, weekday field style, floating and closest semantics, and interval-wrapper
        // compatibility. The unknown-type and reference checks come in the second trigger pass.
        var triggerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tr in FendeVoJsonReader.EnumerateArray(root, "triggers"))
        {
            var key = FendeVoJsonReader.ReadString(tr, "key");
            if (string.IsNullOrWhiteSpace(key))
            {
                result.ValidationErrors.Add(new { path = "trigger", field = (string?)null, message = "Missing triggers[].key." });
                continue;
            }

            if (!triggerKeys.Add(key))
            {
                result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Duplicate trigger key." });
            }

            if (deleteTriggers.Contains(key))
            {
                result.ValidationErrors.Add(new
                {
                    path = "trigger",
                    field = key,
                    message = "Trigger key ist gleichzeitig in triggers[] und delete_triggers[] enthalten. Entferne ihn aus triggers[] wenn du ihn löschen willst."
                });
            }

            // A null type becomes an empty string, and the lowercase copy is used for all
            // comparisons below. The original spelling is kept for messages.
            var type = (FendeVoJsonReader.ReadString(tr, "type") ?? string.Empty).Trim();
            var typeLower = type.ToLowerInvariant();

            // A condition trigger carrying any schedule or time field is a hard stop. The loop
            // records every listed field for which ReadAny reports a value, so the details list
            // all offending fields, not just the first.
            if (typeLower == "condition")
            {
                // HARD PROHIBIT: Schedule/time gating belongs on host indicator triggers (weekday/date_range/interval/schedule).
                // Data/DSL indicators are schedule hosts, not gates; they have no time gating fields in runtime.
                string[] keysToCheck =
                [
                    "from_date", "to_date", "times_of_day", "weekdays", "weekday_bitmask",
                    "schedule", "schedule_type", "session_start", "session_end",
                    "grid_interval_minutes", "min_gap_minutes", "max_hits_per_day",
                    "use_floating", "use_closest", "allowed_time_span_ms"
                ];

                var found = new List<string>();
                foreach (var k in keysToCheck)
                {
                    if (FendeVoJsonReader.ReadAny(tr, k).HasValue)
                        found.Add(k);
                }

                if (found.Count > 0)
                {
                    // This return skips the remaining triggers and every later pass.
                    // ValidationErrors gathered so far stay in the result alongside the error
                    // code.
                    result.ErrorCode = "SPEC_TRIGGER_FIELDS_INVALID_FOR_TYPE";
                    result.ErrorMessage = "condition trigger enthält Zeitplan/Schedule-Felder. Das ist nicht erlaubt. Modellier Zeitplan mit weekday/date_range/schedule Trigger und Bedingungen separat.";
                    result.ErrorDetails = new
                    {
                        trigger_key = key,
                        trigger_type = "condition",
                        disallowed_fields_present = found.ToArray(),
                        fix = "Für 'Mo-Mi 10:05': nutze type='weekday' (weekday_bitmask + times_of_day) auf dem Host-Indikator. " +
                              "weekday_bitmask Mapping: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64 (Mo-Mi=14, Mo-Fr=62). " +
                              "Für Signal: separater condition Trigger (Equals 1) ohne Schedule-Felder."
                    };
                    return result;
                }
            }

            // For weekday triggers only the bitmask form is accepted. The presence of a weekdays
            // field is reported, but checking continues.
            if (typeLower == "weekday")
            {
                // Enterprise-Strict: weekdays is deprecated/drift-prone; use weekday_bitmask only.
                var weekdays = FendeVoJsonReader.ReadAny(tr, "weekdays");
                if (weekdays.HasValue)
                {
                    result.ValidationErrors.Add(new
                    {
                        path = "trigger",
                        field = key,
                        message = "triggers[].weekdays ist im Spec verboten. Nutze triggers[].weekday_bitmask (So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64). Beispiel: Mo-Mi = 14.",
                        details = new
                        {
                            trigger_key = key,
                            trigger_type = "weekday",
                            fix = "Entferne weekdays und setze weekday_bitmask. (Mo-Mi=14, Mo-Fr=62, Alle=127)"
                        }
                    });
                }
            }

            // UI-Compatibility guard: UI currently cannot detect "Interval(main=ScheduledTrigger(...))".
            // Enterprise: fail fast in preflight instead of creating UI-visible but runtime-different specs.
            var useFloating = FendeVoJsonReader.ReadBool(tr, "use_floating") ?? false;
            // Floating checks run only when use_floating reads as true. A missing or unreadable
            // flag counts as false.
            if (useFloating)
            {
                var floatingAllowedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "weekday", "date_range", "simple", "schedule", "universal_schedule"
                };

                // The allowed set is compared with the lowercase type. A type like "condition" or
                // "interval" with use_floating=true is reported, and the budget checks below still
                // run.
                if (!floatingAllowedTypes.Contains(typeLower))
                {
                    result.ValidationErrors.Add(new { path = "trigger", field = key, message = $"use_floating ist für triggers[].type='{type}' nicht erlaubt. Floating ist nur für weekday|date_range|simple|schedule sinnvoll.", details = new { trigger_key = key, trigger_type = type } });
                }

                // schedule="every_minute_*" + floating is semantically wrong and will cause extreme retry loops.
                if (typeLower == "schedule" || typeLower == "universal_schedule")
                {
                    // schedule takes precedence over its alias schedule_type. The value is trimmed
                    // and lowercased, so "Every_Minute " matches the every-minute names below.
                    var schedule = (FendeVoJsonReader.ReadString(tr, "schedule") ?? FendeVoJsonReader.ReadString(tr, "schedule_type") ?? "")
                        .Trim()
                        .ToLowerInvariant();

                    if (schedule is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
                    {
                        result.ValidationErrors.Add(new
                        {
                            path = "trigger",
                            field = key,
                            message = $"use_floating ist für schedule='{schedule}' nicht erlaubt. Floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').",
                            details = new
                            {
                                trigger_key = key,
                                trigger_type = type,
                                schedule
                            }
                        });
                    }
                }

                // Floating must have a real time budget (otherwise it can degrade into an infinite retry loop).
                // Prefer enterprise fields, but accept UI aliases for robustness.
                var maxAttemptsSnake = FendeVoJsonReader.ReadInt(tr, "floating_max_attempts");
                // The snake_case field wins. The camelCase alias is read only when
                // floating_max_attempts is absent.
                var maxAttempts = maxAttemptsSnake ?? FendeVoJsonReader.ReadInt(tr, "maxAttempts");

                var maxDurationSnake = FendeVoJsonReader.ReadInt(tr, "floating_max_duration_ms");
                var maxDurationAlias = FendeVoJsonReader.ReadInt(tr, "maxDurationMs");

                // Duration precedence is floating_max_duration_ms, then the maxDurationMs alias.
                // The alias only fills a gap and never replaces a present snake_case value.
                int? maxDurationMs = maxDurationSnake;

                // Convenience: allow minutes as the canonical bound.
                var maxDurationMinutes = FendeVoJsonReader.ReadInt(tr, "floating_max_duration_minutes");

                // alias should fill gaps, not override enterprise field silently.
                maxDurationMs = maxDurationMs ?? maxDurationAlias;

                // At least one of attempts, milliseconds or minutes must be positive. For example,
                // attempts=0 with no duration fields is reported, while
                // floating_max_duration_minutes=20 alone passes. Zero or negative values count as
                // missing.
                if ((maxAttempts is null or <= 0) && (maxDurationMs is null or <= 0) && (maxDurationMinutes is null or <= 0))
                {
                    result.ValidationErrors.Add(new
                    {
                        path = "trigger",
                        field = key,
                        message = "use_floating=true benötigt floating_max_duration_minutes (oder floating_max_duration_ms) oder floating_max_attempts.",
                        details = new
                        {
                            trigger_key = key,
                            trigger_type = type,
                            fix = "Beispiel: floating_max_duration_minutes=20 (20 Minuten Retry) und optional floating_attempt_interval_ms=60000."
                        }
                    });
                }

                // The interval is optional. `is <= 0` is false for null, so an absent interval
                // passes, while 0 or a negative value is reported.
                var attemptInterval = FendeVoJsonReader.ReadInt(tr, "floating_attempt_interval_ms")
                                      ?? FendeVoJsonReader.ReadInt(tr, "attemptIntervalMs");
                if (attemptInterval is <= 0)
                {
                    result.ValidationErrors.Add(new { path = "trigger", field = key, message = "floating_attempt_interval_ms muss > 0 sein.", details = new { trigger_key = key, trigger_type = type, floating_attempt_interval_ms = attemptInterval.Value } });
                }
            }

            // Closest semantics (UI supports use_closest/allowed_time_span_ms)
            // Only meaningful for point schedules (weekday|date_range|simple|schedule(weekday_at_times)).
            // schedule="every_minute_*" ignores closest semantics (it scans a grid).
            var useClosest = FendeVoJsonReader.ReadBool(tr, "use_closest") ?? false;
            // A missing span reads as 0. Any non-zero span, negative included, counts as closest
            // intent even when use_closest is false.
            var allowedSpan = FendeVoJsonReader.ReadInt(tr, "allowed_time_span_ms") ?? 0;
            var hasClosestIntent = useClosest || allowedSpan != 0;
            // Closest intent is only rejected for schedule and universal_schedule types whose
            // schedule is one of the every-minute grids. Other trigger types pass this check.
            if (hasClosestIntent && (typeLower == "schedule" || typeLower == "universal_schedule"))
            {
                var schedule = (FendeVoJsonReader.ReadString(tr, "schedule") ?? FendeVoJsonReader.ReadString(tr, "schedule_type") ?? "")
                    .Trim()
                    .ToLowerInvariant();

                if (schedule is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
                {
                    result.ValidationErrors.Add(new
                    {
                        path = "trigger",
                        field = key,
                        message = $"use_closest/allowed_time_span_ms sind für schedule='{schedule}' nicht erlaubt. Diese Felder sind nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').",
                        details = new
                        {
                            trigger_key = key,
                            trigger_type = type,
                            schedule,
                            use_closest = useClosest,
                            allowed_time_span_ms = allowedSpan
                        }
                    });
                }
            }

            // UI-compatibility preflight: catch unsupported wrappers EARLY (Interval(main=ScheduledTrigger(...))).
            // This aligns preflight failure with UI detection and prevents "Schreiben starten" dead-ends.
            try
            {
                // The type is re-read here so that an exception in the compatibility helper or its
                // reads lands in the catch and becomes a per-trigger error instead of aborting
                // validation.
                var triggerType = (FendeVoJsonReader.ReadString(tr, "type") ?? string.Empty).Trim();
                // The helper flags every "interval" trigger, and schedule triggers with an
                // every-minute grid plus throttling. A throttled every_minute schedule is reported
                // here, and an unthrottled one is later rejected unless every-minute schedules are
                // allowed.
                if (TriggerTypeNeedsRuntimeUiCompatibility(triggerType, tr))
                {
                    var scheduleStr = FendeVoJsonReader.ReadString(tr, "schedule") ?? FendeVoJsonReader.ReadString(tr, "schedule_type");
                    // min_gap_minutes wins over interval_minutes. Both, and max_hits_per_day, are
                    // only echoed into the error details.
                    var minGap = FendeVoJsonReader.ReadInt(tr, "min_gap_minutes") ?? FendeVoJsonReader.ReadInt(tr, "interval_minutes");
                    var maxHits = FendeVoJsonReader.ReadInt(tr, "max_hits_per_day");
                    result.ValidationErrors.Add(new
                    {
                        path = "trigger",
                        field = key,
                        message = "UI unterstützt UniversalTrigger(main=BBT_IntervalTrigger) nicht; nutze DateTimeRangeTrigger oder WeekDayTrigger (ohne Interval-Wrapper).",
                        details = new
                        {
                            trigger_type = triggerType,
                            runtime_trigger = "BBT_IntervalTrigger",
                            schedule = scheduleStr,
                            min_gap_minutes = minGap,
                            max_hits_per_day = maxHits
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the compatibility check is recorded against this trigger's
                // key, and the loop moves on to the next trigger.
                result.ValidationErrors.Add(new { path = "trigger", field = key, message = $"Trigger UI-Compatibility Prüfung fehlgeschlagen: {ex.Message}" });
            }
        }

        // Exit-Zeitpunkt gehört auf die LegGroup (early_exit_time/early_exit_ms), nicht in einen eigenen weekday/date_range Trigger.
        var legGroupsArray = FendeVoJsonReader.EnumerateArray(root, "leg_groups").ToArray();
        // The exit-time trigger rule is applied only when the spec has exactly one leg group. With
        // zero or several leg groups the block is skipped.
        var hasSingleLegGroup = legGroupsArray.Length == 1;
        bool hasEarlyExitInLegGroup = false;
        if (hasSingleLegGroup)
        {
            var lg = legGroupsArray[0];
            var earlyExitTime = FendeVoJsonReader.ReadString(lg, "early_exit_time");
            var earlyExitMs = FendeVoJsonReader.ReadInt(lg, "early_exit_ms");
            // A time string that is not blank, or milliseconds above zero, counts as an early exit
            // already set. early_exit_ms=0 counts as not set, so the trigger check still runs.
            hasEarlyExitInLegGroup = !string.IsNullOrWhiteSpace(earlyExitTime) || (earlyExitMs.HasValue && earlyExitMs.Value > 0);
        }

        // Runs only when the single leg group has no early exit of its own. Otherwise the trigger
        // might legitimately complement it.
        if (hasSingleLegGroup && !hasEarlyExitInLegGroup)
        {
            var weekOrDateTriggers = new List<object>();
            foreach (var tr in FendeVoJsonReader.EnumerateArray(root, "triggers"))
            {
                var trType = FendeVoJsonReader.ReadString(tr, "type");
                if (string.IsNullOrWhiteSpace(trType)) continue;
                var trTypeLower = trType.Trim().ToLowerInvariant();
                if (trTypeLower is "weekday" or "date_range")
                {
                    var trKey = FendeVoJsonReader.ReadString(tr, "key") ?? "";
                    var trName = FendeVoJsonReader.ReadString(tr, "name") ?? "";
                    // A trigger looks like an exit when "exit" appears anywhere in its key or
                    // name, ignoring case. "Exit_1555" matches. Non-matching weekday and
                    // date_range triggers are skipped.
                    var trLooksLikeExit = trKey.Contains("exit", StringComparison.OrdinalIgnoreCase) || trName.Contains("exit", StringComparison.OrdinalIgnoreCase);
                    if (!trLooksLikeExit) continue;
                    // Only a single time point counts. Lists with several entries, or a window
                    // containing '-' such as "10:00-11:00", are not treated as an exit moment.
                    var times = FendeVoJsonReader.ReadStringArray(tr, "times_of_day");
                    if (times != null && times.Length == 1)
                    {
                        var t = (times[0] ?? "").Trim();
                        if (t.Contains('-', StringComparison.Ordinal)) continue;
                        if (TimeOnly.TryParse(t, out var parsed))
                        {
                            // The parsed time is normalized to HH:mm for the details, so "9:05" is
                            // reported as "09:05". TimeOnly.TryParse uses the current culture.
                            weekOrDateTriggers.Add(new { key = trKey, name = trName, time = parsed.ToString("HH:mm"), type = trTypeLower });
                        }
                    }
                }
            }
            if (weekOrDateTriggers.Count > 0)
            {
                // Any exit-like single-time trigger found is a hard stop, and no DSL parsing or
                // later checks run.
                result.ErrorCode = "SPEC_EXIT_TIME_TRIGGER_NOT_ALLOWED";
                result.ErrorMessage = "Exit-Zeitpunkt darf nicht als eigener weekday/date_range Trigger modelliert werden. Nutze leg_groups[].early_exit_time oder early_exit_ms.";
                result.ErrorDetails = new
                {
                    found = weekOrDateTriggers.ToArray(),
                    fix = "Beispiel: leg_groups[0].early_exit_time='15:55' (oder early_exit_ms=57300000). Entferne den Exit-Trigger aus triggers[]."
                };
                return result;
            }
        }

        // Parse+validate DSL indicators (shallow)
        foreach (var ind in FendeVoJsonReader.EnumerateArray(root, "indicators"))
        {
            // Second indicator pass: only DSL indicators are parsed and classified here. Keys and
            // duplicates were already handled in the first pass.
            var kind = FendeVoJsonReader.ReadString(ind, "kind");
            if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase)) continue;

            // A missing key becomes the placeholder "<missing>" so errors and maps still have a
            // key. The first pass has already reported the missing key itself.
            var key = FendeVoJsonReader.ReadString(ind, "key") ?? "<missing>";
            var name = FendeVoJsonReader.ReadString(ind, "name") ?? key;
            var accuracy = FendeVoJsonReader.ReadInt(ind, "accuracy_ms");
            // Used only in the data-indicator suggestion. A missing accuracy_ms defaults to 60000.
            var accuracyMsNormalized = accuracy ?? 60000;
            var dslJson = FendeVoJsonReader.ReadAny(ind, "dsl_json");
            // Without dsl_json the indicator is reported and skipped. It gets no output type, so
            // later condition triggers on it fall into the non-Bool branch.
            if (dslJson is null)
            {
                result.ValidationErrors.Add(new { path = "dsl", field = key, message = "Missing dsl_json." });
                continue;
            }

            try
            {
                // Normalize first, then parse. Any exception from either step, or from the checks
                // below, is caught and stored with path "dsl". The rest of this indicator's
                // classification, such as output type, stateful flag or pulse contract, is then
                // left incomplete.
                var normalizedDslJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslJson.Value);
                var dslSpec = BBT_DslSpec.ParseFromConfigJson(normalizedDslJson);

                // The Bool output type recorded here triggers the strict Equals 0/1 rules for
                // condition triggers in the wiring pass.
                dslIndicatorOutputTypes[key] = dslSpec.OutputType;

                // Feeds the multi-helper warning and the disallow_ema_helpers policy. Only a bare
                // ema over SPX_MINUTE without a field qualifies.
                if (IsEmaHelper(dslSpec.Expression))
                {
                    dslEmaHelperKeys.Add(key);
                }

                // Enterprise policy: detect stateful DSL such as ema(), shift(), rolling_*, pct_change, opening_range, session_value.
                // These require dense scheduling (AutoRepair / schedule grid), so we treat them as "stateful".
                if (ContainsStatefulOperator(dslSpec.Expression))
                {
                    // Marks indicators that use any stateful operator anywhere in the tree. The
                    // forbid_stateful_indicators_except_pulse01 policy compares this set against
                    // the pulse_01 keys.
                    dslStatefulKeys.Add(key);
                }

                // Enterprise policy: detect constant-true DSL entry indicators.
                if (dslSpec.OutputType == BBT_DslOutputType.Bool &&
                    dslSpec.Expression is BBT_DslConstantBoolExpression cBool &&
                    cBool.Value)
                {
                    // Only a top-level constant true qualifies, not an expression that merely
                    // evaluates to true. These keys feed the placeholder schedule-host detection.
                    dslConstTrueKeys.Add(key);
                }

                // Enterprise policy: pulse_01 entry gate markers are expressed via expect.series.
                var expectObj = FendeVoJsonReader.ReadObject(ind, "expect");
                if (expectObj.HasValue)
                {
                    var series = FendeVoJsonReader.ReadString(expectObj.Value, "series");
                    if (!string.IsNullOrWhiteSpace(series) && string.Equals(series.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                    {
                        // Enforce canonical pattern contract NOW (preflight): expect.series=pulse_01 => DSL Int + if(then=1 else=0).
                        dslPulse01Keys.Add(key);

                        // A pulse_01 series must be declared Int. A Bool or decimal output is
                        // reported, but the shape checks below still run.
                        if (dslSpec.OutputType != BBT_DslOutputType.Int)
                        {
                            result.ValidationErrors.Add(new { path = "dsl", field = key, message = "DSL-Expectation 'pulse_01' verlangt outputType='Int' (0/1 Serie)." });
                        }

                        if (dslSpec.Expression is not BBT_DslIfExpression ifExpr)
                        {
                            result.ValidationErrors.Add(new { path = "dsl", field = key, message = "DSL-Expectation 'pulse_01' verlangt expression.kind='if' (then=1, else=0)." });
                        }
                        else
                        {
                            // Both branches must be literal constants: then equal to 1 and else
                            // equal to 0. if(cond, 1, 1) or if(cond, 2, 0) are reported. A
                            // computed branch that would evaluate to 1 is not accepted.
                            var thenOk = ifExpr.ThenExpression is BBT_DslConstantExpression thenConst && thenConst.Value == 1m;
                            var elseOk = ifExpr.ElseExpression is BBT_DslConstantExpression elseConst && elseConst.Value == 0m;
                            if (!thenOk || !elseOk)
                            {
                                result.ValidationErrors.Add(new { path = "dsl", field = key, message = "DSL-Expectation 'pulse_01' verlangt then=const(1) und else=const(0)." });
                            }
                        }
                    }
                }

                // preflight guidance: Entry "atomic" detection and redundancy suppression.
                // If a Bool gate wraps a Pulse indicator via eq(source(INDICATOR, pulseKey), 1),
                // the pulse indicator should be the gate itself (schedule + condition Equals 1).
                if (dslSpec.OutputType == BBT_DslOutputType.Bool &&
                    TryGetRedundantGateMapping(dslSpec.Expression, out var referencedPulseKey) &&
                    !string.IsNullOrWhiteSpace(referencedPulseKey) &&
                    dslPulse01Keys.Contains(referencedPulseKey))
                {
                    // Records a Bool gate whose whole expression is eq(source(INDICATOR, field=K),
                    // 1) with K a pulse_01 key. The mapping only becomes an error in the
                    // redundant-gate policy step, after the governance checks.
                    redundantGateWrappersByGateKey[key] = referencedPulseKey;
                }

                // The helper counts base gates across an AND tree. Two or more produce a warning
                // in both Warnings and WarningObjects, and a summary in mergedGates for the
                // optional split-gates policy.
                if (TryDetectCombinedGateDsl(dslSpec.Expression, out var gateAnalysis))
                {
                    if (gateAnalysis.BaseGateCount >= 2)
                    {
                        var warning = $"DSL-Indikator '{key}' kombiniert mehrere Gates (BaseGates={gateAnalysis.BaseGateCount}, ANDs={gateAnalysis.AndCount}, Atoms={gateAnalysis.AtomCount}). Empfehlung: pro Bedingung einen eigenen DSL-Indikator statt ein gequetschtes gate_all.";
                        result.Warnings.Add(warning);
                        result.WarningObjects.Add(new
                        {
                            code = "DSL_GATES_SHOULD_BE_SPLIT",
                            message = warning,
                            indicator_key = key,
                            details = new { base_gate_count = gateAnalysis.BaseGateCount, and_count = gateAnalysis.AndCount, atom_count = gateAnalysis.AtomCount }
                        });
                        mergedGates.Add(new { indicator_key = key, base_gate_count = gateAnalysis.BaseGateCount, and_count = gateAnalysis.AndCount, atom_count = gateAnalysis.AtomCount });
                    }
                }

                // Boundary enforcement: pure source-only DSL must be declared as DataIndicator.
                if (TryBuildDataIndicatorSpecSuggestionFromPureSourceDsl(dslSpec, key, name, accuracyMsNormalized, out var dataIndicatorSuggestion, out var pureSourceReason))
                {
                    // A DSL indicator that is nothing but a bare source of a supported kind is a
                    // hard stop. The details carry a suggested data indicator to replace it.
                    result.ErrorCode = "SPEC_DSL_SHOULD_BE_DATA_INDICATOR";
                    result.ErrorMessage = pureSourceReason ?? $"Indicator '{key}' ist eine reine Wertquelle und muss im Spec kind='data' sein (nicht 'dsl').";
                    result.ErrorDetails = new
                    {
                        indicator_key = key,
                        indicator = new
                        {
                            key,
                            name,
                            kind = "dsl",
                            accuracy_ms = accuracyMsNormalized
                        },
                        fix = dataIndicatorSuggestion
                    };
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The message from normalization, parsing or classification becomes a dsl error
                // for this key, and the loop continues with the next indicator.
                result.ValidationErrors.Add(new { path = "dsl", field = key, message = ex.Message });
            }
        }

        // Two or more EMA helper indicators give a warning only. The distinct, sorted key list
        // goes into the structured warning.
        if (dslEmaHelperKeys.Count >= 2)
        {
            var distinctHelpers = dslEmaHelperKeys.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToArray();
            var warning = $"Spec enthält mehrere EMA-Helper DSL-Indikatoren ({distinctHelpers.Length}). Das ist oft unnötig komplex. " +
                          "Empfehlung: Berechne EMA(period=...) direkt im Master-Pulse-Indikator über source(SPX_MINUTE) und verwende nur einen Entry-Pulse-Indikator.";
            result.Warnings.Add(warning);
            result.WarningObjects.Add(new
            {
                code = "SPEC_EMA_HELPERS_MAY_BE_OVERENGINEERED",
                message = warning,
                ema_helpers = distinctHelpers
            });
        }

        // Optional enterprise policy block: single_entry_indicator
        // This enforces the target contract: exactly one entry pulse indicator, no EMA helpers.
        var policyObj = FendeVoJsonReader.ReadObject(root, "enterprise_policy");
        // Without an enterprise_policy object all policy flags below are false. A version other
        // than 1 stops validation, and a missing version is accepted.
        if (policyObj.HasValue)
        {
            var policyVersion = FendeVoJsonReader.ReadInt(policyObj.Value, "version");
            if (policyVersion.HasValue && policyVersion.Value != 1)
            {
                result.ErrorCode = "SPEC_POLICY_VERSION_UNSUPPORTED";
                result.ErrorMessage = "enterprise_policy.version ist nicht unterstützt. Aktuell unterstützt: 1.";
                result.ErrorDetails = new { policy_version = policyVersion.Value };
                return result;
            }
        }

        // Each flag is read only when the policy object exists and defaults to false when absent
        // or not a bool.
        var requireSingleEntry = policyObj.HasValue && (FendeVoJsonReader.ReadBool(policyObj.Value, "single_entry_indicator") ?? false);
        var disallowEmaHelpers = policyObj.HasValue && (FendeVoJsonReader.ReadBool(policyObj.Value, "disallow_ema_helpers") ?? false);
        var requireExactlyOnePulse = policyObj.HasValue && (FendeVoJsonReader.ReadBool(policyObj.Value, "require_exactly_one_pulse01") ?? false);
        var forbidStatefulExceptPulse = policyObj.HasValue && (FendeVoJsonReader.ReadBool(policyObj.Value, "forbid_stateful_indicators_except_pulse01") ?? false);
        var allowEveryMinuteSchedule = policyObj.HasValue && (FendeVoJsonReader.ReadBool(policyObj.Value, "allow_every_minute_schedule") ?? false);
        var requireSplitGates = policyObj.HasValue && (FendeVoJsonReader.ReadBool(policyObj.Value, "require_split_gates") ?? false);

        // Either the spec's policy flag or the constructor default allows unthrottled every-minute
        // schedules. The details of the later error report both values separately.
        var allowEveryMinuteScheduleEffective = allowEveryMinuteSchedule || _allowEveryMinuteScheduleWithoutThrottlingDefault;

        // Only with require_split_gates=true does any merged-gate warning turn into a hard stop,
        // with the collected summaries as details.
        if (requireSplitGates && mergedGates.Count > 0)
        {
            result.ErrorCode = "SPEC_GATES_MUST_BE_SPLIT";
            result.ErrorMessage = "enterprise_policy.require_split_gates=true: DSL-Gates müssen gesplittet werden (kein gequetschtes gate_all).";
            result.ErrorDetails = new
            {
                mergedGates = "DSL_GATES_SHOULD_BE_SPLIT",
                details = mergedGates.ToArray(),
                fix = "Splitte die Bedingungen in mehrere DSL-Indikatoren und verdrahte pro Gate einen eigenen Condition-Trigger (Equals 1)."
            };
            return result;
        }

        // These policy checks run in a fixed order, pulse count, then EMA helpers, then stateful
        // indicators. The first failure returns, so later policy violations are not reported in
        // the same run.
        if (requireSingleEntry || disallowEmaHelpers || requireExactlyOnePulse || forbidStatefulExceptPulse)
        {
            // Exactly one pulse_01 indicator is required. Zero or two both fail, and the found
            // keys are listed sorted.
            if (requireExactlyOnePulse && dslPulse01Keys.Count != 1)
            {
                result.ErrorCode = "SPEC_POLICY_PULSE01_COUNT";
                result.ErrorMessage = "Enterprise-Policy verletzt: require_exactly_one_pulse01 verlangt GENAU einen Indikator mit expect.series='pulse_01'.";
                result.ErrorDetails = new
                {
                    policy = new
                    {
                        single_entry_indicator = requireSingleEntry,
                        disallow_ema_helpers = disallowEmaHelpers,
                        require_exactly_one_pulse01 = requireExactlyOnePulse,
                        forbid_stateful_indicators_except_pulse01 = forbidStatefulExceptPulse
                    },
                    pulse01_found = dslPulse01Keys.OrderBy(v => v).ToArray()
                };
                return result;
            }

            // Any EMA helper at all fails this policy, even a single one that did not reach the
            // warning threshold of two.
            if (disallowEmaHelpers && dslEmaHelperKeys.Count > 0)
            {
                var distinctHelpers = dslEmaHelperKeys.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToArray();
                result.ErrorCode = "SPEC_POLICY_EMA_HELPERS_NOT_ALLOWED";
                result.ErrorMessage = "Enterprise-Policy verletzt: disallow_ema_helpers=true. Erzeuge KEINE separaten EMA-Helper-Indikatoren. Berechne EMA(period=...) inline im Entry-Pulse-Indikator.";
                result.ErrorDetails = new
                {
                    policy = new
                    {
                        single_entry_indicator = requireSingleEntry,
                        disallow_ema_helpers = disallowEmaHelpers,
                        require_exactly_one_pulse01 = requireExactlyOnePulse,
                        forbid_stateful_indicators_except_pulse01 = forbidStatefulExceptPulse
                    },
                    ema_helpers_found = distinctHelpers
                };
                return result;
            }

            if (forbidStatefulExceptPulse)
            {
                // Stateful indicators are allowed only if they are also pulse_01 gates. For
                // example, with pulse "entry" and stateful {"entry", "ema20"}, only "ema20" is
                // reported.
                var allowed = new HashSet<string>(dslPulse01Keys, StringComparer.OrdinalIgnoreCase);
                var badStateful = dslStatefulKeys.Where(k => !allowed.Contains(k)).OrderBy(v => v).ToArray();
                if (badStateful.Length > 0)
                {
                    result.ErrorCode = "SPEC_POLICY_STATEFUL_INDICATORS_NOT_ALLOWED";
                    result.ErrorMessage = "Enterprise-Policy verletzt: forbid_stateful_indicators_except_pulse01=true. Nur der pulse_01 Entry-Indikator darf stateful Operatoren (ema/shift/rolling/...) enthalten. Weitere stateful DSL-Indikatoren führen sonst zu AutoRepair (dense schedule) und unnötigen Triggern.";
                    result.ErrorDetails = new
                    {
                        policy = new
                        {
                            single_entry_indicator = requireSingleEntry,
                            disallow_ema_helpers = disallowEmaHelpers,
                            require_exactly_one_pulse01 = requireExactlyOnePulse,
                            forbid_stateful_indicators_except_pulse01 = forbidStatefulExceptPulse
                        },
                        pulse01_found = dslPulse01Keys.OrderBy(v => v).ToArray(),
                        forbidden_stateful_indicators_found = badStateful
                    };
                    return result;
                }
            }
        }

        // Check leg_group exit policy early
        var hasExit = FendeVoJsonReader.EnumerateArray(root, "leg_groups").Any(lg =>
        {
            // An exit counts as present when any leg group or any leg has a non-null
            // dsl_exit_json. That includes entries that the earlier conflict check rejected
            // together with clear_dsl_exit.
            var dsl = FendeVoJsonReader.ReadAny(lg, "dsl_exit_json");
            return dsl.HasValue && dsl.Value.ValueKind != JsonValueKind.Null;
        }) || FendeVoJsonReader.EnumerateArray(root, "legs").Any(l =>
        {
            var dsl = FendeVoJsonReader.ReadAny(l, "dsl_exit_json");
            return dsl.HasValue && dsl.Value.ValueKind != JsonValueKind.Null;
        });

        // The exit requirement is a plain validation error, not a hard stop. The later
        // exit-trigger heuristic also reads hasExit.
        if (requireExit && !hasExit)
        {
            // The error's field is the strategy key, or "<missing>" when the strategy block or its
            // key is absent.
            result.ValidationErrors.Add(new { path = "strategy", field = strategyObj.HasValue ? (FendeVoJsonReader.ReadString(strategyObj.Value, "key") ?? "<missing>") : "<missing>", message = "strategy.require_exit=true verlangt eine DSL Exit Condition. Setze leg_groups[].dsl_exit_json oder legs[].dsl_exit_json (outputType=Bool)." });
        }

        // Trigger-Verdrahtung: indicator_key Referenzen, erlaubte Typen, condition-Semantik und every_minute Throttling.
        var conditionTriggerMap = new Dictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
        // Second trigger pass: indicator references, forbidden trigger_json, allowed types,
        // condition semantics and every-minute throttling. A trigger skipped for a missing key in
        // the first pass is processed here under "<missing>".
        foreach (var tr in FendeVoJsonReader.EnumerateArray(root, "triggers"))
        {
            var key = FendeVoJsonReader.ReadString(tr, "key") ?? "<missing>";
            var indicatorKeyRef = FendeVoJsonReader.ReadString(tr, "indicator_key");
            // indicator_key must be non-blank and match a keyed indicator from the first pass.
            // Only successful references count toward the no-trigger governance check.
            if (string.IsNullOrWhiteSpace(indicatorKeyRef) || !indicatorKeys.Contains(indicatorKeyRef))
            {
                result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Unknown indicator_key '" + indicatorKeyRef + "'." });
            }
            else
            {
                indicatorsReferencedByTriggers.Add(indicatorKeyRef);
            }

            // The mere presence of trigger_json is reported, and the structured fields are still
            // checked afterwards.
            if (FendeVoJsonReader.ReadAny(tr, "trigger_json").HasValue)
            {
                result.ValidationErrors.Add(new { path = "trigger", field = key, message = "triggers[].trigger_json ist im Spec verboten. Nutze strukturierte Felder (type + from_date/to_date/times_of_day/weekday_bitmask/schedule/...)." });
            }

            var type = FendeVoJsonReader.ReadString(tr, "type");
            // A missing type ends this trigger's checks here. It cannot be routed to condition or
            // schedule rules.
            if (string.IsNullOrWhiteSpace(type))
            {
                result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Missing triggers[].type." });
                continue;
            }

            var typeLower = type.Trim().ToLowerInvariant();
            // Six types are accepted. Any other type, universal_schedule included, is reported as
            // unknown and skips the remaining checks for this trigger.
            var allowedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "weekday", "date_range", "simple", "condition", "interval", "schedule"
            };
            if (!allowedTypes.Contains(typeLower))
            {
                result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Unbekannter triggers[].type '" + type + "'. Erlaubt: weekday|date_range|simple|condition|interval|schedule." });
                continue;
            }

            if (!string.IsNullOrWhiteSpace(indicatorKeyRef))
            {
                if (!triggersByIndicatorKey.TryGetValue(indicatorKeyRef, out var ts))
                {
                    ts = new List<JsonElement>();
                    triggersByIndicatorKey[indicatorKeyRef] = ts;
                }
                ts.Add(tr);
            }

            // Condition triggers are grouped by the indicator they gate. The pulse_01 entry-gate
            // loop reads this map to find an Equals-1 condition.
            if (typeLower == "condition")
            {
                if (!string.IsNullOrWhiteSpace(indicatorKeyRef))
                {
                    if (!conditionTriggerMap.TryGetValue(indicatorKeyRef, out var cs))
                    {
                        cs = new List<JsonElement>();
                        conditionTriggerMap[indicatorKeyRef] = cs;
                    }
                    cs.Add(tr);
                }

                // Every condition trigger needs an existing dependent indicator, even one
                // comparing against a fixed value.
                var dependentKey = FendeVoJsonReader.ReadString(tr, "dependent_indicator_key");
                if (string.IsNullOrWhiteSpace(dependentKey))
                {
                    result.ValidationErrors.Add(new { path = "trigger", field = key, message = "condition trigger benötigt dependent_indicator_key (Timestamp- und Vergleichsquelle)." });
                }
                else if (!indicatorKeys.Contains(dependentKey))
                {
                    result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Unknown dependent_indicator_key '" + dependentKey + "'." });
                }

                var conditionRaw = (FendeVoJsonReader.ReadString(tr, "condition") ?? "").Trim();
                // A blank operator defaults to GreaterThan, so it never fails the operator check.
                // The allowed set ignores case, so "equals" passes.
                var condition = string.IsNullOrWhiteSpace(conditionRaw) ? "GreaterThan" : conditionRaw;
                var allowedConditions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Equals", "GreaterThan", "GreaterEqualThan", "LessThan", "LessEqualThan", "InRange", "OutsideRange"
                };
                if (!allowedConditions.Contains(condition))
                {
                    result.ValidationErrors.Add(new { path = "trigger", field = key, message = "condition trigger: Unbekannter condition Operator '" + conditionRaw + "'.", allowed = allowedConditions.ToArray() });
                }

                var compareToValue = FendeVoJsonReader.ReadBool(tr, "compare_to_value");
                var compareTo = FendeVoJsonReader.ReadString(tr, "compare_to");
                // target_value, with its optional unit field, is preferred, and value/value_unit
                // is the fallback alias.
                var targetValue = FendeVoJsonReader.ReadDecimalWithOptionalUnit(tr, "target_value", "target_value_unit")
                                  ?? FendeVoJsonReader.ReadDecimalWithOptionalUnit(tr, "value", "value_unit");
                // Any one of three signals means a fixed-value comparison: an explicit
                // compare_to_value=true, compare_to="value", or any readable target value. For
                // example, compare_to_value=false with target_value=1 still counts as comparing to
                // a value.
                var comparesToValue = (compareToValue ?? false)
                                      || (compareTo != null && string.Equals(compareTo.Trim(), "value", StringComparison.OrdinalIgnoreCase))
                                      || targetValue.HasValue;

                // The stricter rules apply only to triggers on DSL indicators that parsed with
                // Bool output. Data indicators and DSL that failed to parse go to the else branch.
                if (!string.IsNullOrWhiteSpace(indicatorKeyRef) &&
                    dslIndicatorOutputTypes.TryGetValue(indicatorKeyRef, out var outputType) &&
                    outputType == BBT_DslOutputType.Bool)
                {
                    if (!string.Equals(condition, "Equals", StringComparison.OrdinalIgnoreCase))
                    {
                        result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Bool-Condition-Trigger muss condition='Equals' verwenden (nicht '" + condition + "').", indicator_key = indicatorKeyRef });
                    }
                    if (!comparesToValue)
                    {
                        result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Bool-Condition-Trigger muss gegen einen festen Wert prüfen: compare_to_value=true und target_value=1 (oder 0).", indicator_key = indicatorKeyRef });
                    }
                    // The target must be exactly 0 or 1. A decimal 1.0 equals 1m and passes, while
                    // 2 or a missing value is reported with its invariant-culture text or "null".
                    if (!targetValue.HasValue || (targetValue.Value != 0m && targetValue.Value != 1m))
                    {
                        var foundText = targetValue.HasValue ? targetValue.Value.ToString(CultureInfo.InvariantCulture) : "null";
                        result.ValidationErrors.Add(new { path = "trigger", field = key, message = "Bool-Condition-Trigger benötigt target_value 0 oder 1 (gefunden: " + foundText + ").", indicator_key = indicatorKeyRef });
                    }
                }
                else
                {
                    // Range operators are rejected for non-Bool indicators, because the trigger
                    // has no min/max fields to express the bounds.
                    if (string.Equals(condition, "InRange", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(condition, "OutsideRange", StringComparison.OrdinalIgnoreCase))
                    {
                        result.ValidationErrors.Add(new { path = "trigger", field = key, message = "condition trigger: '" + condition + "' wird aktuell im Spec nicht unterstützt (kein min/max im Trigger-JSON). Modellier das als Bool-DSL (>= && <=) und triggere dann Equals 1." });
                    }

                    // A value comparison needs a target. Otherwise the trigger compares indicator
                    // to indicator, which needs a dependent key different from indicator_key.
                    // Self-comparison is compared without case and reported.
                    if (comparesToValue)
                    {
                        if (!targetValue.HasValue)
                        {
                            result.ValidationErrors.Add(new { path = "trigger", field = key, message = "condition trigger: compare_to_value=true benötigt target_value (oder alias: value)." });
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(dependentKey))
                    {
                        result.ValidationErrors.Add(new { path = "trigger", field = key, message = "condition trigger: compare_to_value=false benötigt dependent_indicator_key (Indicator-zu-Indicator Vergleich)." });
                    }
                    else if (!string.IsNullOrWhiteSpace(indicatorKeyRef) && string.Equals(indicatorKeyRef, dependentKey, StringComparison.OrdinalIgnoreCase))
                    {
                        result.ValidationErrors.Add(new { path = "trigger", field = key, message = "condition trigger: indicator_key darf nicht gleich dependent_indicator_key sein, wenn compare_to_value=false (Self-Compare ist semantisch sinnlos/gefährlich). Setze compare_to_value=true für Bool-Gates oder nutze einen separaten Host-Indikator." });
                    }
                }
            }

            // The every-minute checks apply only to type "schedule". universal_schedule was
            // already rejected above as an unknown type.
            if (typeLower == "schedule")
            {
                var schedule = (FendeVoJsonReader.ReadString(tr, "schedule") ?? FendeVoJsonReader.ReadString(tr, "schedule_type") ?? "")
                    .Trim()
                    .ToLowerInvariant();

                if (schedule is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
                {
                    var minGap = FendeVoJsonReader.ReadInt(tr, "min_gap_minutes") ?? 0;
                    var maxHits = FendeVoJsonReader.ReadInt(tr, "max_hits_per_day") ?? 0;
                    // Throttling means a positive min_gap_minutes or a positive max_hits_per_day.
                    // Missing values read as 0.
                    var hasThrottling = minGap > 0 || maxHits > 0;
                    var triggerName = (FendeVoJsonReader.ReadString(tr, "name") ?? "").Trim();
                    var triggerKeyRaw = (FendeVoJsonReader.ReadString(tr, "key") ?? "").Trim();

                    // An HH:mm token in the name or key of an unthrottled every-minute schedule
                    // hints that a fixed time was meant. "Entry 10:05" is flagged, "Entry ten" is
                    // not.
                    if ((TryParseReadableTime(triggerName, out _) || TryParseReadableTime(triggerKeyRaw, out _)) && !hasThrottling)
                    {
                        result.ValidationErrors.Add(new
                        {
                            path = "trigger",
                            field = key,
                            message = "schedule='every_minute_*' ist hier wahrscheinlich falsch (Name/Key enthält eine Uhrzeit HH:mm). Wenn du 'immer um HH:mm' meinst: nutze type='weekday' mit times_of_day=['HH:mm']. Wenn du wirklich jede Minute willst: benenne den Trigger ohne Uhrzeit und/oder nutze Throttling (min_gap_minutes/max_hits_per_day).",
                            details = new
                            {
                                trigger_key = key,
                                schedule,
                                name = triggerName,
                                key = triggerKeyRaw,
                                min_gap_minutes = minGap,
                                max_hits_per_day = maxHits
                            }
                        });
                    }

                    // Unthrottled every-minute schedules are rejected unless either the spec
                    // policy or the constructor default allows them. The details show both inputs.
                    if (!allowEveryMinuteScheduleEffective && !hasThrottling)
                    {
                        result.ValidationErrors.Add(new
                        {
                            path = "trigger",
                            field = key,
                            message = "schedule='every_minute_*' ist ohne Throttling verboten (würde jede Minute Entry versuchen). Wenn du 'immer um HH:mm' meinst: nutze type='weekday' mit times_of_day=['HH:mm']. Wenn du ein Zeitfenster willst: nutze weekday times_of_day=['HH:mm-HH:mm'] oder date_range.",
                            details = new
                            {
                                trigger_key = key,
                                schedule,
                                min_gap_minutes = minGap,
                                max_hits_per_day = maxHits,
                                allow_every_minute_schedule = allowEveryMinuteSchedule,
                                allow_every_minute_schedule_default = _allowEveryMinuteScheduleWithoutThrottlingDefault
                            }
                        });
                    }
                }
            }
        }

        // Entry-Gate: jeder pulse_01 Indikator braucht einen condition Trigger (Equals 1).
        foreach (var pulseKey in dslPulse01Keys)
        {
            // Every indicator marked pulse_01 in the first pass needs at least one condition
            // trigger that targets it. This includes indicators whose DSL failed to parse.
            if (!conditionTriggerMap.TryGetValue(pulseKey, out var conds) || conds.Count == 0)
            {
                // The same suggestion is built twice: once embedded in this error and once in the
                // shared list used for fix_suggestions.
                result.ValidationErrors.Add(new { path = "entry", field = pulseKey, message = $"Gate-Indikator '{pulseKey}' (expect.series='pulse_01') benötigt einen condition Trigger (Equals 1). Der Zeitplan-Trigger allein ist NICHT die Entry-Bedingung.", suggestion = BuildPulse01FixSuggestion(pulseKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_REQUIRES_CONDITION_EQUALS_1") });
                pulse01Suggestions.Add(BuildPulse01FixSuggestion(pulseKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_REQUIRES_CONDITION_EQUALS_1"));
                continue;
            }

            // Es muss ein condition-Trigger vorhanden sein: cond op "Equals" + compare_to_value + target_value==1
            var hasEqualsTrigger = false;
            foreach (var cc in conds)
            {
                var condOp = FendeVoJsonReader.ReadString(cc, "condition");
                var compareToVal = FendeVoJsonReader.ReadBool(cc, "compare_to_value") ?? false;
                var targetVal = FendeVoJsonReader.ReadDecimalWithOptionalUnit(cc, "target_value", "target_value_unit")
                                ?? FendeVoJsonReader.ReadDecimalWithOptionalUnit(cc, "value", "value_unit");

                // Only an explicit compare_to_value=true counts here, unlike the three-way
                // detection above. Equals with target_value=1 but no compare_to_value does not
                // satisfy the entry gate.
                if (string.Equals(condOp, "Equals", StringComparison.OrdinalIgnoreCase) && compareToVal && targetVal.HasValue && targetVal.Value == 1m)
                {
                    hasEqualsTrigger = true;
                    break;
                }
            }

            // Condition triggers exist but none has the canonical Equals-1 form, so the pulse gets
            // the stricter message and suggestion.
            if (!hasEqualsTrigger)
            {
                result.ValidationErrors.Add(new { path = "entry", field = pulseKey, message = $"Gate-Indikator '{pulseKey}': condition Trigger muss condition='Equals' + compare_to_value=true + target_value=1 verwenden.", suggestion = BuildPulse01FixSuggestion(pulseKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_CONDITION_MUST_BE_EQUALS_1") });
                pulse01Suggestions.Add(BuildPulse01FixSuggestion(pulseKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_CONDITION_MUST_BE_EQUALS_1"));
            }
        }

        // ENTERPRISE GOVERNANCE: Spec-Contract - Alle Indikatoren MÜSSEN mindestens einen Trigger haben.
        // Verhindert "shadow indicators" wie SPXDATA("SPX")=SPX, die wirkungslos sind.
        var indicatorKeysWithoutTriggers = indicatorKeys.Where(key => !indicatorsReferencedByTriggers.Contains(key)).OrderBy(x => x).ToArray();
        // Lists keyed indicators that no trigger names as indicator_key, sorted. Being only a
        // dependent_indicator_key does not count, so a pure comparison source also lands here.
        if (indicatorKeysWithoutTriggers.Length > 0)
        {
            var suggestionList = new List<object>();
            foreach (var indKey in indicatorKeysWithoutTriggers)
            {
                // The lookup always succeeds here, because every key in indicatorKeys was also
                // written to indicatorDetails in the first pass.
                indicatorDetails.TryGetValue(indKey, out var details);
                suggestionList.Add(new
                {
                    indicator_key = indKey,
                    kind = details.Kind,
                    data_source = details.DataSource,
                    fix = "Entweder entferne diesen Indikator aus indicators[] (wenn er nur ein 'Value-Source' Duplikat ist), oder hänge mindestens einen Trigger an ihn (weekday/date_range/simple/condition)."
                });

                // Best-effort: wenn dieser Indikator nicht triggert, aber pulse_01 erwartet wird, geben wir einen Vorschlag mit.
                if (dslPulse01Keys.Contains(indKey))
                {
                    // Unused pulse_01 indicators additionally get a wiring suggestion that adds
                    // the Equals-1 condition trigger.
                    pulse01Suggestions.Add(BuildPulse01FixSuggestion(indKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "INDICATOR_HAS_NO_TRIGGER_PULSE_01"));
                }
            }

            // Any indicator without a trigger is a hard stop. Earlier validation errors stay in
            // the result but are not echoed in these details.
            result.ErrorCode = "SPEC_INDICATOR_HAS_NO_TRIGGER";
            result.ErrorMessage = "Spec enthält Indikator(en) ohne Trigger. Jeder Indikator muss mindestens einen Trigger haben, sonst ist er wirkungslos (und meistens unnötig).";
            result.ErrorDetails = new
            {
                indicator_keys_without_triggers = indicatorKeysWithoutTriggers,
                details = suggestionList,
                fix_suggestions = pulse01Suggestions.ToArray()
            };
            return result;
        }

        // Third trigger pass: records which indicators host schedule-like triggers and which are
        // used by condition triggers. The placeholder-host and duplicate-schedule rules below read
        // these sets.
        var runtimeOnlyIndicatorRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scheduleTriggersByIndicatorKey = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        var conditionIndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var conditionDependentKeysForIndicatorCompare = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tr in FendeVoJsonReader.EnumerateArray(root, "triggers"))
        {
            var type = FendeVoJsonReader.ReadString(tr, "type");
            var indicatorKeyRef = FendeVoJsonReader.ReadString(tr, "indicator_key");
            // Triggers without a type or indicator_key are ignored here. They were already
            // reported in the second pass.
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(indicatorKeyRef)) continue;

            // Zeitplan-Triggers (schedule, weekday, date_range, simple) sind runtime-only
            if (string.Equals(type, "schedule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "weekday", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "date_range", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "simple", StringComparison.OrdinalIgnoreCase))
            {
                // schedule, weekday, date_range and simple count as schedule sources for the
                // indicator. interval and condition do not.
                runtimeOnlyIndicatorRefs.Add(indicatorKeyRef);
                if (!scheduleTriggersByIndicatorKey.TryGetValue(indicatorKeyRef, out var ts))
                {
                    ts = new List<object>();
                    scheduleTriggersByIndicatorKey[indicatorKeyRef] = ts;
                }
                var triggerName = FendeVoJsonReader.ReadString(tr, "name") ?? "";
                var triggerKey = FendeVoJsonReader.ReadString(tr, "key") ?? "";
                string? scheduleStr = null;
                if (string.Equals(type, "schedule", StringComparison.OrdinalIgnoreCase))
                {
                    scheduleStr = (FendeVoJsonReader.ReadString(tr, "schedule") ??
                                  FendeVoJsonReader.ReadString(tr, "schedule_type") ?? "").Trim();
                }

                // The summary keeps key, name, type and the trimmed schedule string, which is only
                // set for type "schedule". The duplicate error shows these summaries.
                ts.Add(new { key = triggerKey, name = triggerName, type, schedule = scheduleStr });
            }

            // Condition-Triggers sind die kanonische Entry-Gate-Modellierung
            if (string.Equals(type, "condition", StringComparison.OrdinalIgnoreCase))
            {
                // Indicators gated by a condition trigger are not placeholder hosts. Their
                // schedule triggers are kept.
                conditionIndicatorKeys.Add(indicatorKeyRef);
                var dependentKey = FendeVoJsonReader.ReadString(tr, "dependent_indicator_key");
                if (!string.IsNullOrWhiteSpace(dependentKey))
                {
                    var compareToValue = FendeVoJsonReader.ReadBool(tr, "compare_to_value") ?? false;
                    if (!compareToValue)
                    {
                        // Only indicator-to-indicator comparisons are recorded, meaning
                        // compare_to_value missing or false. Such a dependent key is a real
                        // comparison source and is not treated as a redundant data host.
                        conditionDependentKeysForIndicatorCompare.Add(dependentKey);
                    }
                }
            }
        }

        // Policy: Duplicate schedule triggers on same indicator_key are not allowed
        // Each indicator_key should have exactly ONE schedule/weekday/date_range/simple trigger
        var scheduleDuplicates = scheduleTriggersByIndicatorKey
            .Where(kvp => kvp.Value.Count > 1)
            .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kvp => new
            {
                indicator_key = kvp.Key,
                schedule_triggers = kvp.Value.ToArray()
            })
            .ToArray();

        // More than one schedule-like trigger on one indicator is a hard stop. For example,
        // weekday plus date_range on "entry" is listed with both trigger summaries.
        if (scheduleDuplicates.Length > 0)
        {
            result.ErrorCode = "SPEC_MULTIPLE_SCHEDULE_TRIGGERS";
            result.ErrorMessage = "Spec enthält mehrere Zeitplan-Trigger auf demselben indicator_key. Das ist nicht erlaubt, weil es zu uneindeutigen Timestamps/Semantik führt. Nutze genau eine Zeitplan-Quelle pro Indikator.";
            result.ErrorDetails = new
            {
                duplicates = scheduleDuplicates,
                fix = new
                {
                    action = "Keep exactly one schedule trigger per indicator.",
                    steps = new object[]
                    {
                        new { step = 1, description = "Wähle pro indicator_key genau einen Trigger aus {schedule, weekday, date_range, simple}." },
                        new { step = 2, description = "Entferne die übrigen Zeitplan-Trigger (KI-Duplikate wie daily/weekday zusätzlich zu date_range)." },
                        new { step = 3, description = "Falls der DSL-Indikator stateful ist (ema/shift/rolling), stelle sicher, dass der verbleibende Zeitplan ein dichtes Zeit-Grid erzeugt (z.B. schedule='every_minute_in_backtest_range' oder From-To Minutenraster)." }
                    }
                }
            };
            return result;
        }

        // POLICY: Detect placeholder schedule hosts.
        // A data host (SPX_MINUTE/SPX_SECOND) or constant-true DSL host is redundant if no condition trigger uses it.
        if (indicatorDetails.Values.Any(d => string.Equals(d.Kind, "dsl", StringComparison.OrdinalIgnoreCase)) && runtimeOnlyIndicatorRefs.Count > 0)
        {
            // The check runs only when the spec has at least one DSL indicator and some schedule
            // host. A host is redundant when it is an SPX_MINUTE or SPX_SECOND data indicator, or
            // a constant-true DSL with another DSL present, and no condition trigger uses it as
            // indicator_key or as an indicator-to-indicator dependent.
            var dataHostKeys = runtimeOnlyIndicatorRefs
                .Where(key =>
                {
                    // Hosts that are not keyed indicators cannot be classified and are kept out of
                    // the list.
                    if (!indicatorDetails.TryGetValue(key, out var hostDetails))
                    {
                        return false;
                    }

                    if (string.Equals(hostDetails.Kind, "data", StringComparison.OrdinalIgnoreCase))
                    {
                        var dataSource = (hostDetails.DataSource ?? "").Trim().ToUpperInvariant();
                        // The data source is trimmed and uppercased, so " spx_minute" qualifies.
                        // Other data sources are never counted as placeholders.
                        if (dataSource is not ("SPX_MINUTE" or "SPX_SECOND"))
                        {
                            return false;
                        }

                        return !conditionDependentKeysForIndicatorCompare.Contains(key)
                               && !conditionIndicatorKeys.Contains(key);
                    }

                    // A constant-true DSL host is redundant only when another DSL indicator exists
                    // that could carry the schedule instead.
                    if (string.Equals(hostDetails.Kind, "dsl", StringComparison.OrdinalIgnoreCase) && dslConstTrueKeys.Contains(key))
                    {
                        var hasOtherDsl = indicatorDetails.Any(kvp =>
                            !string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(kvp.Value.Kind, "dsl", StringComparison.OrdinalIgnoreCase));

                        return hasOtherDsl
                               && !conditionIndicatorKeys.Contains(key)
                               && !conditionDependentKeysForIndicatorCompare.Contains(key);
                    }

                    return false;
                })
                .ToList();

            if (dataHostKeys.Count > 0)
            {
                // Suggests as new host the first DSL key the dictionary enumerates. It is
                // informational only and goes into the error details.
                var primaryDslHost = indicatorDetails
                    .Where(kvp => string.Equals(kvp.Value.Kind, "dsl", StringComparison.OrdinalIgnoreCase))
                    .Select(kvp => kvp.Key)
                    .FirstOrDefault();

                result.ErrorCode = "SPEC_REDUNDANT_SCHEDULE_HOST";
                result.ErrorMessage = "Spec enthält einen redundanten Schedule-Host DataIndicator (typischer Placeholder). Lege den Zeitplan auf einen vorhandenen DSL-Indikator und entferne den extra Host.";
                result.ErrorDetails = new
                {
                    redundant_hosts = dataHostKeys,
                    primary_dsl_host = primaryDslHost,
                    fix = new
                    {
                        action = "Move schedule trigger(s) to DSL indicator and remove placeholder data host.",
                        steps = new object[]
                        {
                            new { step = 1, description = "Wähle einen vorhandenen DSL-Indikator als schedule host (indicator_key)." },
                            new { step = 2, description = "Hänge schedule/weekday/date_range/simple Trigger an diesen host." },
                            new { step = 3, description = "Setze bei allen condition triggers dependent_indicator_key auf diesen host." },
                            new { step = 4, description = "Entferne den redundanten DataIndicator und seine Trigger aus dem Spec." }
                        }
                    }
                };
                return result;
            }
        }

        // POLICY (enterprise): Redundant gate wrapper detection (Bool DSL eq(INDICATOR pulse_01, 1))
        if (redundantGateWrappersByGateKey.Count > 0)
        {
            // Gate summaries are sorted by gate key, and each adds a removal suggestion to the
            // shared fix list before the hard stop.
            var summaries = redundantGateWrappersByGateKey
                .Select(kvp => new { gate_indicator_key = kvp.Key, pulse_indicator_key = kvp.Value })
                .OrderBy(x => x.gate_indicator_key, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (var info in summaries)
            {
                pulse01Suggestions.Add(BuildRemoveRedundantGateFixSuggestion(info.gate_indicator_key, info.pulse_indicator_key));
            }

            result.ErrorCode = "SPEC_REDUNDANT_GATE_INDICATOR";
            result.ErrorMessage =
                "Spec enthält redundante Gate-Indikator(en): Bool-DSL " +
                "eq(source(INDICATOR, field=pulseKey), 1). Das ist im BBT Spec-Contract nicht erlaubt/gewünscht. " +
                "Verwende stattdessen den Pulse-Indikator direkt als Entry-Gate (schedule+condition auf demselben indicator_key) und entferne den Wrapper.";

            result.ErrorDetails = new
            {
                gates = summaries,
                fix_suggestions = pulse01Suggestions.ToArray()
            };
            return result;
        }

        // Policy: Exit must not be modeled as DSL indicator + trigger.
        // Exit must be modeled via DSL configs (leg_groups[].dsl_exit_json / legs[].dsl_exit_json).
        foreach (var tr in FendeVoJsonReader.EnumerateArray(root, "triggers"))
        {
            // Exit heuristic with a different rule from the exit-time check above. The key must
            // start with "exit" or contain "_exit", or the name must contain "exit", all without
            // case.
            var key = FendeVoJsonReader.ReadString(tr, "key") ?? "";
            var name = FendeVoJsonReader.ReadString(tr, "name") ?? "";
            var looksLikeExit = key.StartsWith("exit", StringComparison.OrdinalIgnoreCase)
                                || key.Contains("_exit", StringComparison.OrdinalIgnoreCase)
                                || name.Contains("exit", StringComparison.OrdinalIgnoreCase);

            var indicatorKey = FendeVoJsonReader.ReadString(tr, "indicator_key");

            // Reported only when no DSL exit config exists anywhere and the trigger's indicator is
            // a DSL indicator. A data-indicator trigger named "exit" passes.
            if (looksLikeExit && !hasExit && !string.IsNullOrWhiteSpace(indicatorKey) && dslIndicatorKeys.Contains(indicatorKey))
            {
                result.ValidationErrors.Add(new
                {
                    path = "exit",
                    field = key,
                    message = "Exit darf im Spec nicht über DSL-Indikator+Trigger modelliert werden. Verwende stattdessen leg_groups[].dsl_exit_json oder legs[].dsl_exit_json (Bool-DSL, runtime-only).",
                    details = new
                    {
                        trigger_key = key,
                        trigger_name = name,
                        indicator_key = indicatorKey,
                        fix = "Entferne den Exit-Indikator aus indicators[]/triggers[] und setze dsl_exit_json auf der LegGroup oder dem Leg."
                    }
                });
            }
        }

        // All non-fatal findings gathered along the way end here in one VALIDATION_ERROR, with the
        // list and any fix suggestions as details.
        if (result.ValidationErrors.Count > 0)
        {
            result.ErrorCode = "VALIDATION_ERROR";
            result.ErrorMessage = "Spec ist ungültig (Preflight). Nichts wurde geschrieben.";
            result.ErrorDetails = new
            {
                errors = result.ValidationErrors,
                fix_suggestions = pulse01Suggestions.ToArray()
            };
            return result;
        }

        // Reached only with no error code and no validation errors, so IsOk is true. Warnings may
        // still be present.
        return result;
    }

    /// <summary>
    /// Recognizes exactly a binary eq or == with an INDICATOR source on one side and the constant 1
    /// on the other, in either order. eq(source(INDICATOR, field=" pulse "), 1) yields "pulse". Any
    /// other shape returns false with a null key.
    /// </summary>
    private static bool TryGetRedundantGateMapping(
        BBT_DslExpression expression,
        out string? referencedIndicatorKey)
    {
        referencedIndicatorKey = null;
        if (expression is not BBT_DslBinaryExpression binaryExpr)
        {
            return false;
        }

        // A null operator becomes empty and fails both comparisons, so such expressions are never
        // treated as wrappers.
        var operatorText = (binaryExpr.Operator ?? "").Trim();
        if (!string.Equals(operatorText, "eq", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(operatorText, "==", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // shape: source(INDICATOR, field=KEY) == 1
        if (TryGetIndicatorSourceKey(binaryExpr.Left, out referencedIndicatorKey) && IsConstOne(binaryExpr.Right))
        {
            return true;
        }

        // shape: 1 == source(INDICATOR, field=KEY)
        if (TryGetIndicatorSourceKey(binaryExpr.Right, out referencedIndicatorKey) && IsConstOne(binaryExpr.Left))
        {
            return true;
        }

        // The right-hand attempt may have set the key even though the left side was not constant
        // 1, as in source == source. The reset keeps the contract of a null key on false.
        referencedIndicatorKey = null;
        return false;
    }

    /// <summary>
    /// The expression must be a source whose data source is "INDICATOR", ignoring case and
    /// surrounding spaces, with a non-blank field. The field, trimmed, is returned as the
    /// referenced indicator key.
    /// </summary>
    private static bool TryGetIndicatorSourceKey(
        BBT_DslExpression expression,
        out string? key)
    {
        key = null;
        if (expression is not BBT_DslSourceExpression src)
        {
            return false;
        }

        var dataSourceText = (src.DataSource ?? "").Trim();
        if (!string.Equals(dataSourceText, "INDICATOR", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(src.Field))
        {
            return false;
        }

        key = src.Field.Trim();
        return true;
    }

    private static bool IsConstOne(BBT_DslExpression expression)
    {
        // Only a literal constant node counts. Decimal equality makes 1.0 match, while an
        // expression evaluating to 1 does not.
        return expression is BBT_DslConstantExpression constValue && constValue.Value == 1m;
    }

    private static object BuildRemoveRedundantGateFixSuggestion(
        string gateIndicatorKey,
        string pulseIndicatorKey)
    {
        // The sanitized gate key is used only inside the generated trigger key, and the raw keys
        // appear unchanged elsewhere in the suggestion.
        var safeGateKey = SanitizeKeyForSpec(gateIndicatorKey);

        // Describes three actions in order: delete the gate, retarget its triggers from gate to
        // pulse, and ensure a canonical Equals-1 condition on the pulse. Both target_value and its
        // alias value are set to 1.
        return new
        {
            fix_code = "FIX_REMOVE_REDUNDANT_GATE_INDICATOR",
            reason_code = "REDUNDANT_GATE_WRAPPER_EQ_INDICATOR_TO_1",
            gate_indicator_key = gateIndicatorKey,
            pulse_indicator_key = pulseIndicatorKey,
            steps = new[]
            {
                "Remove the redundant gate indicator (Bool eq(pulse,1)).",
                "Move all schedule/weekday/date_range triggers from gate -> pulse.",
                "If there is a condition trigger on gate, replace it by a canonical pulse condition on the pulse indicator: condition='Equals', compare_to_value=true, target_value=1, dependent_indicator_key=pulse.",
                "Avoid INDICATOR-source wrapper for pulse gates. The pulse indicator itself is the gate."
            },
            actions = new object[]
            {
                new { type = "delete_indicator", key = gateIndicatorKey },
                new
                {
                    type = "rewrite_triggers",
                    operation = "Rewrite indicator_key and dependent_indicator_key from gate to pulse.",
                    from = gateIndicatorKey,
                    to = pulseIndicatorKey
                },
                new
                {
                    type = "ensure_pulse_condition",
                    operation = "Ensure pulse has condition Equals 1.",
                    trigger = new
                    {
                        key = $"auto_{safeGateKey}_pulse_condition_equals_1",
                        type = "condition",
                        indicator_key = pulseIndicatorKey,
                        dependent_indicator_key = pulseIndicatorKey,
                        condition = "Equals",
                        compare_to_value = true,
                        target_value = 1,
                        value = 1,
                    },
                }
            },
        };
    }

    /// <summary>
    /// Builds a wiring suggestion whose required_triggers depend on the two flags. Every call in
    /// Validate passes false for the dense schedule and true for the condition, so there the list
    /// holds only the self-referencing Equals-1 condition trigger.
    /// </summary>
    private static object BuildPulse01FixSuggestion(string indicatorKey, bool includeDenseScheduleIfMissing, bool includeConditionEqualsOne, string reasonCode)
    {
        // Generated trigger keys embed the sanitized key, for example
        // "auto_entry_gate_condition_equals_1" for "Entry Gate".
        var safe = SanitizeKeyForSpec(indicatorKey);
        var fixes = new List<object>();

        if (includeDenseScheduleIfMissing)
        {
            fixes.Add(new
            {
                key = $"auto_{safe}_schedule",
                type = "schedule",
                schedule = "every_minute_in_backtest_range",
                indicator_key = indicatorKey,
                name = "Every Minute Grid",
                takeStrategyFromIntervalSchedule = 3,
            });
        }

        if (includeConditionEqualsOne)
        {
            fixes.Add(new
            {
                key = $"auto_{safe}_condition_equals_1",
                type = "condition",
                indicator_key = indicatorKey,
                dependent_indicator_key = indicatorKey,
                condition = "Equals",
                compare_to_value = true,
                target_value = 1,
                value = 1,
            });
        }

        return new
        {
            fix_code = "FIX_PULSE_01_WIRING",
            reason_code = reasonCode,
            indicator_key = indicatorKey,
            steps = new[]
            {
                "Attach schedule+condition to the SAME indicator_key (the pulse gate indicator).",
                "Schedule alone provides timestamps; condition Equals 1 defines the entry gate."
            },
            required_triggers = fixes.ToArray()
        };
    }
    private static object BuildDenseScheduleFixSuggestion(string indicatorKey, string reasonCode)
    {
        var safe = SanitizeKeyForSpec(indicatorKey);
        return new
        {
            fix_code = "FIX_ADD_DENSE_SCHEDULE",
            reason_code = reasonCode,
            indicator_key = indicatorKey,
            steps = new[]
            {
                "Stateful DSL requires a dense timestamp grid (minute-by-minute).",
                "Add a schedule trigger with every_minute_in_backtest_range on the same indicator_key."
            },
            required_triggers = new object[]
            {
                new
                {
                    key = $"auto_{safe}_schedule",
                    type = "schedule",
                    schedule = "every_minute_in_backtest_range",
                    indicator_key = indicatorKey,
                    name = "Every Minute Grid",
                    takeStrategyFromIntervalSchedule = 3
                }
            }
        };
    }
    /// <summary>
    /// Turns a key into a lowercase token for generated keys. Each non-alphanumeric character
    /// becomes '_', runs of '_' collapse to one, and leading or trailing '_' are trimmed. "Entry
    /// Gate-1" becomes "entry_gate_1", and a blank input gives "x".
    /// </summary>
    private static string SanitizeKeyForSpec(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "x";
        }
        var chars = value.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_').ToArray();
        var s = new string(chars);
        // Replacing repeatedly is needed because a single pass over "____" yields "__". The loop
        // continues until no double underscore is left.
        while (s.Contains("__", StringComparison.Ordinal))
        {
            s = s.Replace("__", "_", StringComparison.Ordinal);
        }

        return s.Trim('_');
    }

    /// <summary>
    /// An EMA helper is exactly ema(source(SPX_MINUTE)) with no field and a positive period. ema
    /// over any other source, over a computed expression, or nested inside a larger expression is
    /// not a helper.
    /// </summary>
    private static bool IsEmaHelper(BBT_DslExpression expression)
    {
        if (expression is not BBT_DslEmaExpression ema)
        {
            return false;
        }

        if (ema.Expression is not BBT_DslSourceExpression source)
        {
            return false;
        }

        // The data source is trimmed and uppercased before the comparison, so "spx_minute" also
        // qualifies.
        var ds = (source.DataSource ?? "").Trim().ToUpperInvariant();
        if (ds != "SPX_MINUTE")
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(source.Field))
        {
            return false;
        }

        return ema.Period > 0;
    }

    /// <summary>
    /// Splits the expression at AND nodes into leaves and counts gates among them. Comparisons
    /// using &gt;= or &lt;= whose left sides share a shallow signature fuse into one gate, and
    /// every other gate comparison counts alone. For and(and(x&gt;=1, x&lt;=5), y&gt;0), andCount
    /// is 2, atoms 3 and base gates 2, so it returns true.
    /// </summary>
    private static bool TryDetectCombinedGateDsl(BBT_DslExpression expression, out BBT_GateAnalysis analysis)
    {
        var andCount = 0;
        var atomCount = 0;
        var leafExpressions = new List<BBT_DslExpression>();

        Walk(expression, ref andCount, ref atomCount, leafExpressions);
        // The atom count is the number of leaves Walk collected, including leaves that are not
        // comparisons.
        atomCount = leafExpressions.Count;

        // Range bounds (>=/<=) on the same left side count as one gate; every other comparison counts as its own gate.
        var countedGroups = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Counts gate comparisons other than >= and <=, such as eq, gt or !=, each as its own
        // gate.
        var constSentinelCount = 0;

        foreach (var leaf in leafExpressions)
        {
            // Non-binary leaves and binary leaves with non-comparison operators, such as
            // arithmetic, do not add to the gate count.
            if (leaf is not BBT_DslBinaryExpression binary)
            {
                continue;
            }

            if (!IsGateOperator(binary.Operator))
            {
                continue;
            }

            var leftSig = BuildShallowSignature(binary.Left);

            var op = (binary.Operator ?? "").Trim().ToLowerInvariant();
            // Both word and symbol forms of the inclusive bounds group by left side, so x >= 1 and
            // x <= 5 count as one range gate, as do x >= 1 and x >= 2.
            if (op is "gte" or ">=" or "lte" or "<=")
            {
                if (!countedGroups.TryGetValue(leftSig, out var ops))
                {
                    ops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    countedGroups[leftSig] = ops;
                }
                ops.Add(op);
            }
            else
            {
                constSentinelCount++;
            }
        }

        // Each distinct left-side signature with an inclusive bound adds one gate, regardless of
        // how many bounds it has.
        var gateCountFromPairFusion = countedGroups.Count;
        var baseGateCount = constSentinelCount + gateCountFromPairFusion;

        analysis = new BBT_GateAnalysis(andCount, atomCount, baseGateCount);
        return baseGateCount >= 2;
    }

    /// <summary>
    /// Builds a comparison key for a left-hand side. Sources, pct_change, opening_range and
    /// session_value include their parameters, recursing into inner expressions. Any other kind
    /// maps only to its CLR type name, so two different expressions of that kind share one
    /// signature and their bounds fuse.
    /// </summary>
    private static string BuildShallowSignature(BBT_DslExpression expr)
    {
        return expr switch
        {
            BBT_DslSourceExpression source => $"source:{(source.DataSource ?? "").Trim().ToUpperInvariant()}|{(source.Field ?? "").Trim().ToLowerInvariant()}",
            BBT_DslPctChangeExpression pct => $"pct_change:{BuildShallowSignature(pct.Expression)}|m={pct.Offset.Minutes ?? 0}|s={pct.Offset.Sessions ?? 0}",
            BBT_DslOpeningRangeExpression orange => $"opening_range:{BuildShallowSignature(orange.Expression)}|min={orange.Minutes}|mode={(orange.Mode ?? "").Trim().ToLowerInvariant()}",
            BBT_DslSessionValueExpression session => $"session_value:{(session.Mode ?? "").Trim().ToLowerInvariant()}|{BuildShallowSignature(session.Expression)}",
            _ => expr.GetType().Name
        };
    }

    /// <summary>
    /// Succeeds only when the whole DSL expression is one bare source that a data indicator can
    /// express. SPX_MINUTE, SPX_SECOND and SPX_FLUCTUATION require no field. SPX_EMA and SPX_SMA
    /// require a field. BBT_EVENT requires a non-negative integer field. Any other source or field
    /// combination returns false, and the indicator stays DSL.
    /// </summary>
    private static bool TryBuildDataIndicatorSpecSuggestionFromPureSourceDsl(
        BBT_DslSpec dslSpec,
        string indicatorKey,
        string indicatorName,
        int accuracyMs,
        out object? suggestion,
        out string? rejectionReason)
    {
        suggestion = null;
        rejectionReason = null;

        if (dslSpec.Expression is not BBT_DslSourceExpression sourceExpression)
        {
            return false;
        }

        // The source name is trimmed and uppercased for matching, and that normalized name is
        // placed in the suggested data indicator.
        var source = (sourceExpression.DataSource ?? "").Trim().ToUpperInvariant();
        // A blank field becomes null, so source(SPX_MINUTE, field=" ") still counts as the bare
        // minute source.
        var field = string.IsNullOrWhiteSpace(sourceExpression.Field) ? null : sourceExpression.Field.Trim();

        if (source is "SPX_MINUTE" or "SPX_SECOND")
        {
            // SPX_MINUTE or SPX_SECOND with a field names a sub-value that this suggestion cannot
            // express, so it is not flagged.
            if (field != null)
            {
                return false;
            }

            suggestion = new
            {
                indicator = new
                {
                    key = indicatorKey,
                    name = indicatorName,
                    kind = "data",
                    accuracy_ms = accuracyMs,
                    data_source = source
                }
            };
            rejectionReason = $"Indicator '{indicatorKey}' ist nur source({source}). Das muss im Spec ein DataIndicator sein.";
            return true;
        }

        if (source == "SPX_EMA")
        {
            // SPX_EMA without a field does not select an EMA series, so no suggestion is made. A
            // field such as "ema_20" is copied to ema_field.
            if (field == null)
            {
                return false;
            }

            suggestion = new
            {
                indicator = new
                {
                    key = indicatorKey,
                    name = indicatorName,
                    kind = "data",
                    accuracy_ms = accuracyMs,
                    data_source = "SPX_EMA",
                    ema_field = field
                },
                hint = "SPX_EMA ema_20 bedeutet EMA20 auf Minutenbasis (20-Minuten-EMA), nicht '20 Tage'."
            };
            rejectionReason = $"Indicator '{indicatorKey}' ist nur source(SPX_EMA, field='{field}'). Das muss im Spec ein DataIndicator sein.";
            return true;
        }

        if (source == "SPX_SMA")
        {
            if (field == null)
            {
                return false;
            }

            suggestion = new
            {
                indicator = new
                {
                    key = indicatorKey,
                    name = indicatorName,
                    kind = "data",
                    accuracy_ms = accuracyMs,
                    data_source = "SPX_SMA",
                    sma_field = field
                }
            };
            rejectionReason = $"Indicator '{indicatorKey}' ist nur source(SPX_SMA, field='{field}'). Das muss im Spec ein DataIndicator sein.";
            return true;
        }

        if (source == "SPX_FLUCTUATION")
        {
            // SPX_FLUCTUATION qualifies only without a field, mirroring the minute and second
            // sources.
            if (field != null)
            {
                return false;
            }

            suggestion = new
            {
                indicator = new
                {
                    key = indicatorKey,
                    name = indicatorName,
                    kind = "data",
                    accuracy_ms = accuracyMs,
                    data_source = "SPX_FLUCTUATION"
                }
            };
            rejectionReason = "Indicator '" + indicatorKey + "' ist nur source(SPX_FLUCTUATION). Das muss im Spec ein DataIndicator sein.";
            return true;
        }

        if (source == "BBT_EVENT")
        {
            if (field == null)
            {
                return false;
            }

            // The field must parse as a non-negative integer, and it becomes event_typ_id. "3"
            // qualifies, while "-1" or "abc" leave the indicator as DSL.
            if (!int.TryParse(field, out var eventIndex) || eventIndex < 0)
            {
                return false;
            }

            suggestion = new
            {
                indicator = new
                {
                    key = indicatorKey,
                    name = indicatorName,
                    kind = "data",
                    accuracy_ms = accuracyMs,
                    data_source = "BBT_EVENT",
                    event_typ_id = eventIndex
                }
            };
            rejectionReason = $"Indicator '{indicatorKey}' ist nur source(BBT_EVENT, field='{field}'). Das muss im Spec ein DataIndicator sein.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true for every "interval" type. For schedule or universal_schedule, the schedule
    /// string replaces the type for the next test. The result is true only for an every-minute grid
    /// with a positive min gap, interval or daily hit cap.
    /// </summary>
    internal static bool TriggerTypeNeedsRuntimeUiCompatibility(string triggerType, JsonElement triggerSpecElement)
    {
        var lower = (triggerType ?? string.Empty).Trim().ToLowerInvariant();
        if (string.Equals(lower, "interval", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (lower is "schedule" or "universal_schedule")
        {
            // schedule wins over schedule_type. A missing value becomes empty and then fails the
            // every-minute test.
            var schedule = FendeVoJsonReader.ReadString(triggerSpecElement, "schedule")
                           ?? FendeVoJsonReader.ReadString(triggerSpecElement, "schedule_type");
            lower = (schedule ?? string.Empty).Trim().ToLowerInvariant();
        }

        if (lower is not ("every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute"))
        {
            return false;
        }

        // min_gap_minutes is preferred and interval_minutes is its alias. Both missing reads as 0,
        // which together with no hit cap means no throttling and false.
        var minGap = FendeVoJsonReader.ReadInt(triggerSpecElement, "min_gap_minutes")
                     ?? FendeVoJsonReader.ReadInt(triggerSpecElement, "interval_minutes")
                     ?? 0;
        var maxHits = FendeVoJsonReader.ReadInt(triggerSpecElement, "max_hits_per_day")
                      ?? 0;

        return (minGap) > 0 || (maxHits) > 0;
    }

    /// <summary>
    /// Enterprise-wide check: does this DSL expression contain stateful operators?
    /// Stateful operators include: shift, rolling_*, pct_change, ema, opening_range, session_value.
    /// These require dense scheduling (every_minute_in_backtest_range) because warmup logic needs continuity.
    /// </summary>
    internal static bool ContainsStatefulOperator(BBT_DslExpression expression)
    {
        // Recursion goes through unary, binary and if nodes only. A stateful operator hidden
        // inside any other node kind, such as an argument of a source expression, is not found,
        // and plain sources and constants return false.
        return expression switch
        {
            BBT_DslShiftExpression => true,
            BBT_DslRollingExpression => true,
            BBT_DslPctChangeExpression => true,
            BBT_DslEmaExpression => true,
            BBT_DslOpeningRangeExpression => true,
            BBT_DslSessionValueExpression => true,
            BBT_DslUnaryExpression unary => ContainsStatefulOperator(unary.Argument),
            BBT_DslBinaryExpression binary => ContainsStatefulOperator(binary.Left) || ContainsStatefulOperator(binary.Right),
            BBT_DslIfExpression ifExpr => ContainsStatefulOperator(ifExpr.Condition) || ContainsStatefulOperator(ifExpr.ThenExpression) || ContainsStatefulOperator(ifExpr.ElseExpression),
            _ => false
        };
    }

    /// <summary>
    /// Scans every 5-character window for digit, digit, colon, digit, digit. The first window that
    /// TimeOnly accepts is returned, so "Entry 10:05" gives "10:05". "25:00" fails and the scan
    /// continues, and single-digit hours like "9:05" are never matched.
    /// </summary>
    internal static bool TryParseReadableTime(string text, out string hhmm)
    {
        hhmm = string.Empty;

        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();

        // find an HH:mm token quickly
        for (var i = 0; i + 4 < t.Length; i++)
        {
            // HH:mm => 5 chars
            char a = t[i];
            char b = t[i + 1];
            char c = t[i + 2];
            char d = t[i + 3];
            char e = t[i + 4];
            if (char.IsDigit(a) && char.IsDigit(b) && c == ':' && char.IsDigit(d) && char.IsDigit(e))
            {
                var candidate = $"{a}{b}:{d}{e}";
                if (TimeOnly.TryParse(candidate, out _))
                {
                    hhmm = candidate;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only the word "and", trimmed and ignoring case, counts. A null operator yields false.
    /// </summary>
    internal static bool IsAndOperator(string op) => string.Equals(op?.Trim(), "and", StringComparison.OrdinalIgnoreCase);

    internal static bool IsGateOperator(string op)
    {
        // Word and symbol comparison operators are both accepted after trimming and lowercasing.
        // Arithmetic and logical operators are not gates.
        var operatorText = (op ?? "").Trim().ToLowerInvariant();
        return operatorText switch
        {
            "gt" or "gte" or "lt" or "lte" or "eq" or "neq" or ">" or ">=" or "<" or "<=" or "==" or "!=" => true,
            _ => false,
        };
    }

    // Counts AND operations and collects the non-AND operands as leaf expressions.
    private static void Walk(BBT_DslExpression expr, ref int andCount, ref int atomCount, List<BBT_DslExpression> leafExpressions)
    {
        // Nested AND nodes are flattened recursively, counting one per node. For and(a, and(b, c))
        // andCount becomes 2 and the leaves are a, b and c in left-to-right order. The atomCount
        // parameter is passed through unchanged.
        if (expr is BBT_DslBinaryExpression binary && IsAndOperator(binary.Operator))
        {
            andCount++;
            Walk(binary.Left, ref andCount, ref atomCount, leafExpressions);
            Walk(binary.Right, ref andCount, ref atomCount, leafExpressions);
            return;
        }

        leafExpressions.Add(expr);
    }

    /// <summary>
    /// Carries the outcome of one Validate call. A hard failure sets ErrorCode, ErrorMessage and
    /// ErrorDetails. Collected findings sit in ValidationErrors, and advisory notes in both warning
    /// lists.
    /// </summary>
    public sealed class BBT_PreflightResult
    {
        public string? ErrorCode { get; set; }

        public string? ErrorMessage { get; set; }

        public object? ErrorDetails { get; set; }

        /// <summary>
        /// A result is OK only when no error code is set and the list of validation errors is
        /// empty. Warnings do not affect it.
        /// </summary>
        public bool IsOk => string.IsNullOrWhiteSpace(ErrorCode) && ValidationErrors.Count == 0;

        /// <summary>
        /// Holds anonymous objects with at least path, field and message. Some also carry details,
        /// allowed, indicator_key or suggestion.
        /// </summary>
        public List<object> ValidationErrors { get; } = new List<object>();

        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Structured counterparts of Warnings, each with a code and the same message text. Every
        /// warning added in Validate goes into both lists.
        /// </summary>
        public List<object> WarningObjects { get; } = new List<object>();
    }

    /// <summary>
    /// Output of the gate detector: AND nodes, leaves and fused base gates. Only BaseGateCount
    /// decides the warning, and the other two appear in its text and details.
    /// </summary>
    private readonly record struct BBT_GateAnalysis(int AndCount, int AtomCount, int BaseGateCount);
}
