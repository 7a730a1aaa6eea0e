/*
 * Applies a parsed strategy spec to the database as one unit. It first checks that the key-mapping
 * schema exists. It then runs a fixed chain of JSON rewrites, each kept only if the result parses
 * again, and validates the spec with the preflight validator plus up to two auto-repair rounds. It
 * writes the strategy, leg groups, legs, deletions, indicators and triggers inside one
 * read-committed transaction. Spec keys become database ids through a key table scoped by entity
 * type and strategy id, and each stage feeds its ids to the next, so groups precede legs and
 * indicators precede triggers. Anticipated failures come back as BBT_ToolResult JSON strings;
 * inside the transaction any exception is rolled back and reported with the running phase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using DalvaRia.Tools;
using DalvaRia.Triggers;
using PelviTec.DataStructures;

namespace DalvaRia.Services;

/// <summary>
/// Holds only readonly injected services, so all per-apply state lives in locals of ApplyAsync and
/// calls share nothing through the instance.
/// </summary>
public sealed class FendeVoApplyService
{
    /// <summary>
    /// Source of every read and write; inside the transaction each call receives conn so it joins
    /// the same transaction, while the schema check and the enforced-key lookup run before the
    /// transaction is opened.
    /// </summary>
    private readonly BBT_DatabaseService _databaseService;
    /// <summary>
    /// Runs on the canonicalized spec and again after each auto-repair round; its result gates all
    /// writes and supplies the warnings list that the rest of the apply appends to.
    /// </summary>
    private readonly FendeVoPreflightValidator _preflightValidator;
    /// <summary>
    /// Re-parses every rewritten or repaired JSON text; a rewrite replaces the current spec only
    /// when this parse succeeds.
    /// </summary>
    private readonly FendeVoParser _parser;
    private readonly ILogger<FendeVoApplyService> _logger;

    public FendeVoApplyService(BBT_DatabaseService databaseService, FendeVoPreflightValidator preflightValidator, FendeVoParser parser, ILogger<FendeVoApplyService>? logger = null)
    {
        _databaseService = databaseService;
        _preflightValidator = preflightValidator;
        _parser = parser;
        // Falls back to the no-op logger so every log call below can run unconditionally when no
        // logger is injected.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<FendeVoApplyService>.Instance;
    }

    /// <summary>
    /// A null context means no enforced strategy, no user message for the message-driven rewrites,
    /// no create intent and allow_deletes not true, so desired_state updates to an existing
    /// strategy are refused.
    /// </summary>
    public Task<string> ApplyAsync(FendeVoV1 spec)
        => ApplyAsync(spec, context: null);

    public async Task<string> ApplyAsync(FendeVoV1 spec, BBT_ApplyContext? context)
    {
        // phase is reported in logs and in the APPLY_SPEC_FAILED details; it is set before each
        // stage so a failure points at the stage that was running.
        var phase = "schema_check";
        // Fails fast before canonicalization or any write when the key table is missing; each
        // anticipated exception type maps to its own error code, and anything else maps to
        // INTERNAL_ERROR.
        try
        {
            // Keep this as a preflight-like check that runs before any write.
            await _databaseService.RequireMcpEntityKeyTableAsync();
        }
        catch (BBT_SchemaNotMigratedException ex)
        {
            _logger.LogError(ex, "apply_strategy_spec failed in phase={Phase} (schema not migrated)", phase);
            // The schema name goes into the details so the caller can see which schema is
            // affected.
            return BBT_ToolResult.Error("SCHEMA_NOT_MIGRATED", ex.Message, new { schema = ex.SchemaName });
        }
        catch (BBT_DbConnectionFailedException ex)
        {
            _logger.LogError(ex, "apply_strategy_spec failed in phase={Phase} (db connection failed)", phase);
            return BBT_ToolResult.Error("DB_CONNECTION_FAILED", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "apply_strategy_spec failed in phase={Phase}", phase);
            return BBT_ToolResult.Error("INTERNAL_ERROR", ex.Message);
        }

        // Best-effort canonicalizers: each rewrite is only used if it parses again.
        var applyCanonicalizerWarnings = new List<string>();
        // Collects notes from the fix-suggestion rounds below; it is declared here so the final
        // result can report them as auto_repairs.
        var autoRepairNotes = new List<string>();
        // Any exception in the chain stops the remaining rewrites but keeps the spec reached so
        // far, because spec is reassigned after each successful step; the catch below only logs
        // and continues to preflight.
        try
        {
            // Each step works on the raw JSON text of the current spec, so its input already
            // contains every earlier accepted rewrite; the order of the steps is therefore part of
            // the result.
            var specJson = spec.RootRaw.GetRawText();
            FendeVoV1? parsed;

            // A rewrite step reports whether it produced a rewrite; the rewritten text must still
            // parse as a V1 spec before it is adopted, and the parser's other outputs are
            // discarded. If that parse fails, the step's warnings are dropped too, so
            // material_changes lists only rewrites that took effect.
            if (FendeVoCanonicalizer.TryCanonicalizeStrategyStartEndDatesToBacktestDates(
                    specJson,
                    out var rewritten,
                    out var rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    // Adopting the parsed object rather than the text keeps spec and spec.RootRaw
                    // in step for the next step's GetRawText.
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            // Re-read after the previous step: if that step was adopted this is the rewritten
            // text, otherwise it equals the text read before.
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeStrategyFromToDatesToBacktestDates(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeCoerceNumericStringFields(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeRedundantGateIndicators(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeWeekdaysArrayToWeekdayBitmask(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            // This step and the stop-loss/take-profit step below also receive the user message
            // from the context; without a context they get null.
            if (FendeVoCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage(
                    specJson,
                    context?.UserMessage,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(
                    specJson,
                    context?.UserMessage,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeConditionTriggers_DefaultFireTypeMust(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeIndicators_DefaultNameFromKey(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizePulseIndicators_AddEmaDebugOutputs(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizePulseIndicators_AddRollingMeanDebugOutputs(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
            
            specJson = spec.RootRaw.GetRawText();

            // Migrate an exit-side indicator to the leg group's dsl_exit_json.
            if (FendeVoCanonicalizer.TryCanonicalizeExitIndicatorToLegGroupDslExitJson(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Remove data indicators that no trigger references.
            if (FendeVoCanonicalizer.TryCanonicalizeRemoveUntriggeredDataIndicators(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Remove a redundant time_host from IntradayBucketStat indicators.
            if (FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Consolidate weekday IntradayBucketStat indicators into one indicator with debug outputs
            // when the user message asks for a single indicator with debug series.
            if (ShouldPreferSingleIntradayIndicatorWithDebugOutputs(context?.UserMessage))
            {
                // Reached only when the user-message heuristic returns true; without a context the
                // heuristic gets null and returns false, so this step is skipped, yet the text is
                // still re-read after it.
                if (FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(
                        specJson,
                        out rewritten,
                        out rewriteWarnings))
                {
                    if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                    {
                        spec = parsed;
                        foreach (var w in rewriteWarnings)
                        {
                            applyCanonicalizerWarnings.Add(w);
                            _logger.LogInformation("Spec canonicalized: {Warning}", w);
                        }
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Remove a redundant clock host from IntradayBucketStat DSL.
            if (FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // The main output of an indicator with debug outputs should not be bound to a single weekday.
            if (FendeVoCanonicalizer.TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Remove redundant schedule host inputs.
            if (FendeVoCanonicalizer.TryCanonicalizeRedundantScheduleHosts(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Rewrite exit-time triggers into the leg group's early exit.
            if (FendeVoCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeDefaultStopLossUseHigh(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            if (FendeVoCanonicalizer.TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }

            specJson = spec.RootRaw.GetRawText();

            // Last step of the chain; the spec it leaves is the one preflight validates.
            if (FendeVoCanonicalizer.TryCanonicalizeFixExitCrossDown(
                    specJson,
                    out rewritten,
                    out rewriteWarnings))
            {
                if (_parser.TryParseV1(rewritten, out parsed, out _, out _, out _))
                {
                    spec = parsed;
                    foreach (var w in rewriteWarnings)
                    {
                        applyCanonicalizerWarnings.Add(w);
                        _logger.LogInformation("Spec canonicalized: {Warning}", w);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Canonicalization is best-effort; continue to preflight.
            _logger.LogWarning(ex, "apply_strategy_spec: canonicalization failed (best-effort), continuing with preflight. strategy_key={StrategyKey}", spec.Strategy.Key);
        }


        // stop unless ok
        phase = "preflight";
        // Validate is not wrapped in a try, so an exception here leaves the method; a failed
        // result enters the repair loop below.
        var preflight = _preflightValidator.Validate(spec);
        if (!preflight.IsOk)
        {
            // At most two repair rounds. The loop ends when no fix suggestion applies, when the
            // repaired text does not parse (spec and preflight stay from the previous round), or
            // when the new preflight passes. Example: round 1 fixes one error but preflight still
            // fails, round 2 fixes the next and IsOk becomes true, so the apply continues with
            // both rounds' notes in the warnings.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                if (!FendeVoAutoRepair.TryApplyFixSuggestions(
                        spec,
                        preflight,
                        out var repairedRaw,
                        out var repairNotes))
                    break;

                if (!_parser.TryParseV1(repairedRaw, out var repairedSpec, out _, out _, out _))
                    break;

                foreach (var note in repairNotes)
                {
                    autoRepairNotes.Add(note);
                }

                // spec is replaced only after a successful parse, so no later stage sees a repair
                // that failed to parse.
                spec = repairedSpec;
                preflight = _preflightValidator.Validate(spec);
                // The new preflight result starts without them, so every round's notes are added again.
                foreach (var note in autoRepairNotes)
                    preflight.Warnings.Add(note);
                if (preflight.IsOk)
                    break;
            }
        }

        // Checked again because the loop can end by break or by running out of rounds with the
        // last result still failing; nothing has been written at this point.
        if (!preflight.IsOk)
        {
            _logger.LogWarning("apply_strategy_spec preflight failed: code={Code} strategy_key={StrategyKey}",
                preflight.ErrorCode ?? "VALIDATION_ERROR",
                spec.Strategy.Key);
            // A missing error code or message falls back to the defaults shown; ErrorDetails is
            // passed through unchanged.
            return BBT_ToolResult.Error(preflight.ErrorCode ?? "VALIDATION_ERROR",
                preflight.ErrorMessage ?? "Spec ist ungültig (Preflight). Nichts wurde geschrieben.",
                preflight.ErrorDetails);
        }

        // Canonicalizer warnings join the list only after preflight has passed, so a failing
        // preflight does not report them; they are also returned separately as material_changes.
        foreach (var w in applyCanonicalizerWarnings)
            preflight.Warnings.Add(w);

        // warnings is the preflight's own list, so every later Add in this method extends the list
        // the result reports, after Distinct removes exact duplicates.
        var warnings = preflight.Warnings;
        var warningObjects = preflight.WarningObjects;

        // Mode is trimmed and lowercased, with null or blank meaning merge: ' Desired_State '
        // becomes 'desired_state', while '' and '  ' become 'merge'. Other values are not rejected
        // here; only desired_state changes behaviour below.
        var mode = (spec.ApplyMode ?? "merge").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(mode)) mode = "merge";

        var strategyKey = spec.Strategy.Key;
        // An enforced strategy id greater than zero overrides the spec's strategy key with the key
        // mapped to that id, so the apply targets that strategy whatever key the spec carries.
        var enforcedStrategyId = context?.EnforcedStrategyId;
        if (enforcedStrategyId.HasValue && enforcedStrategyId.Value > 0)
        {
            var enforcedKey = await _databaseService.GetMcpEntityKeyByIdAsync("strategy", 0, enforcedStrategyId.Value);
            // With no mapping for the enforced id, one is created as strategy_{id}, for example id
            // 42 gives 'strategy_42'. The lookup and this upsert run before the transaction is
            // opened and do not take conn.
            if (string.IsNullOrWhiteSpace(enforcedKey))
            {
                var enforcedStrategyKey = $"strategy_{enforcedStrategyId.Value}";
                await _databaseService.UpsertMcpEntityKeyAsync("strategy", 0, enforcedStrategyKey, enforcedStrategyId.Value);
                enforcedKey = enforcedStrategyKey;
            }

            strategyKey = enforcedKey;
        }

        // All writes from here on pass conn, and Commit is called only as the last step of the
        // try, so each early return below skips it; await using disposes the scope on every exit
        // path.
        await using var tx = await _databaseService.BeginUserTransactionScopeAsync(IsolationLevel.ReadCommitted);
        // conn is the scope's transaction object; it is passed to each database call and committed
        // or rolled back explicitly.
        var conn = tx.Transaction;
        try
        {
            phase = "upsert_strategy";
            // Strategy keys are looked up with scope id 0, while leg group, leg, indicator and
            // trigger keys are scoped by the strategy id found or created below.
            var existingStrategyId = await _databaseService.GetMcpEntityIdByKeyAsync("strategy", 0, strategyKey, conn);
            var strategyCreated = false;
            var strategyUpdated = false;

            // With create intent and no enforced strategy, an existing key must not update another strategy:
            // derive a fresh key from the request id instead.
            var strategyName = spec.Strategy.Name;
            var strategySymbol = spec.Strategy.Symbol;
            // Intent is trimmed and lowercased, so only a value equal to 'create' after that
            // counts; anything else, including null, is a plain upsert.
            var strategyApplyIntent = (context?.StrategyApplyIntent ?? "").Trim().ToLowerInvariant();
            var isCreateIntent = string.Equals(strategyApplyIntent, "create", StringComparison.OrdinalIgnoreCase);
            var hasEnforcedStrategy = (context?.EnforcedStrategyId ?? 0) > 0;

            // Collision handling applies only with create intent, no enforced strategy and a key
            // that already maps to a strategy. The suffix keeps the request id's ASCII letters and
            // digits cut to 12 characters, or 10 hex characters of a new Guid when nothing is
            // left. Example: key 'iron_fly' with request id 'ab-12:cd' becomes 'iron_fly_ab12cd'.
            if (isCreateIntent && !hasEnforcedStrategy && existingStrategyId is not null)
            {
                var requestId = (context?.RequestId ?? "").Trim();
                var suffixRaw = System.Text.RegularExpressions.Regex.Replace(requestId, "[^a-zA-Z0-9]+", "");
                if (suffixRaw.Length > 12) suffixRaw = suffixRaw.Substring(0, 12);
                if (string.IsNullOrWhiteSpace(suffixRaw))
                    suffixRaw = Guid.NewGuid().ToString("N").Substring(0, 10);

                var derivedKey = $"{strategyKey}_{suffixRaw}";
                // If the derived key itself already maps to a strategy, existingStrategyId takes
                // that id and the apply continues as an update of it; otherwise it becomes null
                // and a new strategy is created under the derived key.
                var derivedExisting = await _databaseService.GetMcpEntityIdByKeyAsync("strategy", 0, derivedKey, conn);
                var derivedExistingId = derivedExisting;
                warnings.Add(
                    $"Create-intent key collision: strategy_key='{strategyKey}' already exists (strategy_id={existingStrategyId.Value}). " +
                    $"Using derived key='{derivedKey}' (request_id='{(requestId == "" ? "<empty>" : requestId)}').");
                strategyKey = derivedKey;
                existingStrategyId = derivedExistingId;
            }

            // These spec values feed both the fresh config of a new strategy and the merge for an
            // existing one; strategyStart and strategyEnd are also passed to the trigger builder
            // later.
            var strategyStart = spec.Strategy.BacktestStartDate;
            var strategyEnd = spec.Strategy.BacktestEndDate;
            var tradeFee = spec.Strategy.TradeFee;
            var useMargin = spec.Strategy.UseMargin;
            var marginValue = spec.Strategy.MarginValue;
            var scale = spec.Strategy.ScaleContractsBasedOnCurrentCapital;
            var capitalScalingMode = spec.Strategy.CapitalScalingMode;
            var carryForwardUnusedEntrySlotBudget = spec.Strategy.CarryForwardUnusedEntrySlotBudget;
            var recordTimeseries = spec.Strategy.RecordTimeseries;

            var configJson = "{}";
            long strategyId = 0;

            // Update path: existingStrategyId may be cleared inside it when a stale mapping is
            // healed, and each later block re-checks it so the merge and UpdateStrategyAsync run
            // only for a strategy row that exists.
            if (existingStrategyId is not null)
            {
                // desired_state can prune entities, so updating an existing strategy in that mode
                // requires AllowDeletes true in the context; the refusal happens before any write
                // in the transaction.
                if (string.Equals(mode, "desired_state", StringComparison.OrdinalIgnoreCase) && context?.AllowDeletes != true)
                {
                    return BBT_ToolResult.Error(
                        "POLICY_DENIED",
                        "apply_mode='desired_state' ist für Updates nur erlaubt, wenn allow_deletes=true (expliziter Lösch-Intent).",
                        new { apply_mode = mode, strategy_key = strategyKey, strategy_id = existingStrategyId.Value });
                }

                var existingId = existingStrategyId.Value;

                // Fetch the existing strategy so its config_json can be merged; a missing row means the mapping is stale.
                StrategyInfo? strategyInfo = await _databaseService.GetStrategyByIdAsync(existingId, conn);
                // A null result means the key maps to an id with no strategy row.
                if (strategyInfo is null)
                {
                    // With name and symbol present, recreate the strategy and remap the key;
                    // otherwise report the stale mapping.
                    if (
                        !string.IsNullOrWhiteSpace(strategyName) &&
                        !string.IsNullOrWhiteSpace(strategySymbol))
                    {
                        // The recreated strategy gets a fresh config built only from the spec's
                        // fields; with the serializer's default options, null fields are written
                        // as JSON nulls.
                        var newConfigJson = JsonSerializer.Serialize(new
                        {
                            backtestStartDate = strategyStart,
                            backtestEndDate = strategyEnd,
                            trade_fee = tradeFee,
                            use_margin = useMargin,
                            margin_value = marginValue,
                            scale_contracts_based_on_current_capital = scale,
                            capital_scaling_mode = capitalScalingMode,
                            carry_forward_unused_entry_slot_budget = carryForwardUnusedEntrySlotBudget,
                            record_timeseries = recordTimeseries
                        });

                        var newStrategyId = await _databaseService.CreateStrategyAsync(
                            strategyName.Trim(),
                            strategySymbol.Trim().ToUpperInvariant(),
                            newConfigJson,
                            conn);
                        // The existing key is repointed at the new id inside the same transaction,
                        // so the stale mapping no longer points at the missing row.
                        await _databaseService.UpsertMcpEntityKeyAsync("strategy", 0, strategyKey, newStrategyId, conn);

                        strategyId = newStrategyId;
                        configJson = newConfigJson;

                        // Mark as updated-enough to skip the normal UpdateStrategyAsync call.
                        existingStrategyId = null;
                        // Counted as created, so the result reports the strategy as created even
                        // though its key already existed.
                        strategyCreated = true;
                        strategyUpdated = false;

                        warnings.Add($"Stale strategy mapping auto-healed: strategy_key='{strategyKey}' mapped_id={existingId} -> new_id={newStrategyId}.");
                    }
                    else
                    {
                        // Without both name and symbol the strategy cannot be recreated, so the
                        // caller gets the mapped id and two suggested actions instead of a write.
                        return BBT_ToolResult.Error(
                            "STALE_STRATEGY_MAPPING",
                            "Strategy key ist gemappt, aber die referenzierte Strategie existiert nicht mehr (stale mapping).",
                            new { strategy_key = strategyKey, mapped_strategy_id = existingId, actions = new[] { "use_new_strategy_key", "delete_mapping" } });
                    }
                }
                if (existingStrategyId is not null)
                {
                    // Merge: only overwrite known keys; preserve the rest.
                    var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    // The stored config is the base, so keys the spec does not carry are kept. The
                    // dictionary ignores case, so a stored Trade_Fee is overwritten by trade_fee
                    // but keeps its stored spelling: stored Trade_Fee=1 and x=true with trade_fee
                    // 2 gives Trade_Fee=2 and x=true.
                    if (strategyInfo is not null && !string.IsNullOrWhiteSpace(strategyInfo.ConfigJson))
                    {
                        try
                        {
                            // Values stay as JsonElement so they serialize back as stored; JSON
                            // that is not an object throws and leaves the base empty, in which
                            // case only the spec's set fields are written.
                            var existingConfig = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(strategyInfo.ConfigJson);
                            if (existingConfig is not null)
                            {
                                foreach (var kvp in existingConfig)
                                    merged[kvp.Key] = kvp.Value;
                            }
                        }
                        catch { /* keep empty merge base */ }
                    }

                    // Only fields the spec sets overwrite the base; blank strings and null values
                    // leave the stored value in place, so a merge cannot remove a config key.
                    if (!string.IsNullOrWhiteSpace(strategyStart)) merged["backtestStartDate"] = strategyStart;
                    if (!string.IsNullOrWhiteSpace(strategyEnd)) merged["backtestEndDate"] = strategyEnd;
                    if (tradeFee.HasValue) merged["trade_fee"] = tradeFee.Value;
                    if (useMargin.HasValue) merged["use_margin"] = useMargin.Value;
                    if (marginValue.HasValue) merged["margin_value"] = marginValue.Value;
                    if (scale.HasValue) merged["scale_contracts_based_on_current_capital"] = scale.Value;
                    if (!string.IsNullOrWhiteSpace(capitalScalingMode)) merged["capital_scaling_mode"] = capitalScalingMode;
                    if (carryForwardUnusedEntrySlotBudget.HasValue) merged["carry_forward_unused_entry_slot_budget"] = carryForwardUnusedEntrySlotBudget.Value;
                    if (recordTimeseries.HasValue) merged["record_timeseries"] = recordTimeseries.Value;

                    if (existingStrategyId is not null)
                    {
                        configJson = JsonSerializer.Serialize(merged);
                    }
                }

                if (existingStrategyId is not null)
                {
                    strategyId = existingStrategyId.Value;
                    // Blank name or symbol are passed as null; the boolean result sets
                    // strategyUpdated, which later counts as one update.
                    var okUpdate = await _databaseService.UpdateStrategyAsync(
                        strategyId,
                        name: string.IsNullOrWhiteSpace(strategyName) ? null : strategyName,
                        optionSymbol: string.IsNullOrWhiteSpace(strategySymbol) ? null : strategySymbol.ToUpperInvariant(),
                        configJson: configJson,
                        conn);

                    strategyUpdated = okUpdate;
                }
            }
            else
            {
                // New strategy: the config comes from the spec alone, and the name and symbol
                // checks that follow return an error before any write.
                configJson = JsonSerializer.Serialize(new
                {
                    backtestStartDate = strategyStart,
                    backtestEndDate = strategyEnd,
                    trade_fee = tradeFee,
                    use_margin = useMargin,
                    margin_value = marginValue,
                    scale_contracts_based_on_current_capital = scale,
                    capital_scaling_mode = capitalScalingMode,
                    carry_forward_unused_entry_slot_budget = carryForwardUnusedEntrySlotBudget,
                    record_timeseries = recordTimeseries
                });

                if (string.IsNullOrWhiteSpace(strategyName))
                    return BBT_ToolResult.Error("VALIDATION_ERROR", "strategy.name ist Pflicht beim Erstellen (bei Upsert ohne existierendes Mapping).");

                if (string.IsNullOrWhiteSpace(strategySymbol))
                    return BBT_ToolResult.Error("VALIDATION_ERROR", "strategy.symbol ist Pflicht beim Erstellen (bei Upsert ohne existierendes Mapping).");

                // Name and symbol are trimmed, and the symbol is uppercased, before creation; the
                // key mapping written next lets later applies with the same key update this
                // strategy.
                var newStrategyId = await _databaseService.CreateStrategyAsync(
                    strategyName.Trim(),
                    strategySymbol.Trim().ToUpperInvariant(),
                    configJson,
                    conn);
                await _databaseService.UpsertMcpEntityKeyAsync("strategy", 0, strategyKey, newStrategyId, conn);

                strategyId = newStrategyId;

                strategyCreated = true;
            }

            // mapped collects key-to-id pairs for each stage and is returned in the result
            // context.
            var mapped = new Dictionary<string, object?>();
            mapped["strategy"] = new { key = strategyKey, id = strategyId };

            // created and updated count every entity touched in this apply, starting with the
            // strategy's 0 or 1.
            var created = strategyCreated ? 1 : 0;
            var updated = strategyUpdated ? 1 : 0;

            // leg groups first
            phase = "upsert_leg_groups";
            // Case-insensitive, so legs may refer to a group key with different casing; only
            // groups listed in this spec enter the map, so a leg must name a group present in the
            // same spec.
            var groupMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in spec.LegGroups)
            {
                var lg = g.Raw;
                var groupKey = g.Key;
                var groupName = g.Name;

                var existingGroupId = await _databaseService.GetMcpEntityIdByKeyAsync("leg_group", strategyId, groupKey, conn);
                if (existingGroupId is not null)
                {
                    // early_exit_ms and early_exit_time are read together into earlyExitMs; a read
                    // error stops the apply with the group key in the message.
                    if (!FendeVoJsonReader.TryReadMsOfDay(
                            lg,
                            "early_exit_ms",
                            "early_exit_time",
                            out var earlyExitMs,
                            out var earlyExitErr))
                    {
                        return BBT_ToolResult.Error("VALIDATION_ERROR", $"LegGroup '{groupKey}': {earlyExitErr}");
                    }

                    // Partial update: values that are absent are passed as null, while each
                    // clear_* flag set to true is passed separately so a field can be cleared
                    // explicitly. With clear_dsl_exit true, dsl_exit_json is not read at all.
                    var ok = await _databaseService.UpdateLegGroupAsync(
                        existingGroupId.Value,
                        name: string.IsNullOrWhiteSpace(groupName) ? null : groupName,
                        quantity: FendeVoJsonReader.ReadInt(lg, "quantity"),
                        contractsFactor: FendeVoJsonReader.ReadInt(lg, "contracts_factor"),
                        minDteDays: FendeVoJsonReader.ReadInt(lg, "min_dte_days"),
                        maxDteDays: FendeVoJsonReader.ReadInt(lg, "max_dte_days"),
                        stopLossPct: FendeVoJsonReader.ReadDecimal(lg, "stop_loss_pct"),
                        takeProfitPct: FendeVoJsonReader.ReadDecimal(lg, "take_profit_pct"),
                        stopLossUseHigh: FendeVoJsonReader.ReadBool(lg, "stop_loss_use_high"),
                        earlyExitMs: earlyExitMs,
                        slippage: FendeVoJsonReader.ReadDecimal(lg, "slippage"),
                        dslExitJson: FendeVoJsonReader.ReadBool(lg, "clear_dsl_exit") == true
                            ? null
                            : ReadAndNormalizeDslExitConfigJson(lg, $"LegGroup '{groupKey}'"),
                        clearMinDte: FendeVoJsonReader.ReadBool(lg, "clear_min_dte") == true,
                        clearMaxDte: FendeVoJsonReader.ReadBool(lg, "clear_max_dte") == true,
                        clearStopLoss: FendeVoJsonReader.ReadBool(lg, "clear_stop_loss") == true,
                        clearTakeProfit: FendeVoJsonReader.ReadBool(lg, "clear_take_profit") == true,
                        clearStopLossUseHigh: FendeVoJsonReader.ReadBool(lg, "clear_stop_loss_use_high") == true,
                        clearEarlyExit: FendeVoJsonReader.ReadBool(lg, "clear_early_exit") == true,
                        clearSlippage: FendeVoJsonReader.ReadBool(lg, "clear_slippage") == true,
                        clearDslExitJson: FendeVoJsonReader.ReadBool(lg, "clear_dsl_exit") == true,
                        transaction: conn);

                    // The group id is mapped even when the update reports no change, so legs can
                    // still attach to it.
                    if (ok) updated++;
                    groupMap[groupKey] = existingGroupId.Value;
                }
                else
                {
                    // A name is required only when creating; updates accept a missing name.
                    if (string.IsNullOrWhiteSpace(groupName))
                        return BBT_ToolResult.Error("VALIDATION_ERROR", $"LegGroup '{groupKey}' hat keinen name (Pflicht beim Erstellen).");

                    if (!FendeVoJsonReader.TryReadMsOfDay(
                            lg,
                            "early_exit_ms",
                            "early_exit_time",
                            out var earlyExitMs,
                            out var earlyExitErr))
                    {
                        return BBT_ToolResult.Error("VALIDATION_ERROR", $"LegGroup '{groupKey}': {earlyExitErr}");
                    }

                    // Missing quantity and contracts_factor default to 1 and stop_loss_use_high to
                    // false; the other optional fields are passed as read, possibly null.
                    var newGroupId = await _databaseService.CreateLegGroupAsync(
                        strategyId,
                        groupName,
                        quantity: FendeVoJsonReader.ReadInt(lg, "quantity") ?? 1,
                        contractsFactor: FendeVoJsonReader.ReadInt(lg, "contracts_factor") ?? 1,
                        minDteDays: FendeVoJsonReader.ReadInt(lg, "min_dte_days"),
                        maxDteDays: FendeVoJsonReader.ReadInt(lg, "max_dte_days"),
                        stopLossPct: FendeVoJsonReader.ReadDecimal(lg, "stop_loss_pct"),
                        takeProfitPct: FendeVoJsonReader.ReadDecimal(lg, "take_profit_pct"),
                        stopLossUseHigh: FendeVoJsonReader.ReadBool(lg, "stop_loss_use_high") ?? false,
                        earlyExitMs: earlyExitMs,
                        slippage: FendeVoJsonReader.ReadDecimal(lg, "slippage"),
                        dslExitJson: ReadAndNormalizeDslExitConfigJson(lg, $"LegGroup '{groupKey}'"),
                        transaction: conn);

                    // Without this mapping, a later apply with the same group key would find no id
                    // and create a second group instead of updating this one.
                    await _databaseService.UpsertMcpEntityKeyAsync("leg_group", strategyId, groupKey, newGroupId, conn);

                    created++;
                    groupMap[groupKey] = newGroupId;
                }
            }

            mapped["leg_groups"] = groupMap.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

            // legs second (resolve depend_leg_key via mapping, resolve dependencies in-memory)
            phase = "upsert_legs";
            // Maps leg keys written in this apply to their ids; depend_leg_key resolves only
            // against this map, so a leg can depend only on a leg from the same spec.
            var legMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            // Legs still to be written; a leg waits until its depend_leg_key has been resolved.
            var pendingDepLegs = spec.Legs
                .Select(l => l.Raw)
                .ToList();

            // Each pass that makes progress removes at least one leg, and a pass without progress
            // returns an error, so passes stay at most the leg count plus one; the 5000 cap is a
            // second stop.
            var depIterations = 0;
            while (pendingDepLegs.Count > 0)
            {
                if (++depIterations > 5000)
                    return BBT_ToolResult.Error("INTERNAL_ERROR", "Leg-Auflösung hat zu viele Iterationen (möglicher Zyklus in depend_leg_key).");

                var anyProgress = false;
                // Walking backwards keeps RemoveAt(i) from shifting legs not yet visited. Example:
                // legs listed [A, B] with B depending on A: pass 1 visits B first and skips it,
                // then writes A, and pass 2 writes B. Listed [B, A], both are written in pass 1
                // because A is visited first.
                for (var i = pendingDepLegs.Count - 1; i >= 0; i--)
                {
                    var leg = pendingDepLegs[i];
                    var legKey = FendeVoJsonReader.ReadString(leg, "key");
                    var legGroupKey = FendeVoJsonReader.ReadString(leg, "group_key");

                    // These checks run before the dependency check on every pass, so a leg without
                    // key or group_key fails the whole apply even while it would otherwise wait.
                    if (string.IsNullOrWhiteSpace(legKey) || string.IsNullOrWhiteSpace(legGroupKey))
                        return BBT_ToolResult.Error("VALIDATION_ERROR", "legs[].key und legs[].group_key sind Pflicht.");

                    if (!groupMap.TryGetValue(legGroupKey, out var legGroupId))
                        return BBT_ToolResult.Error("VALIDATION_ERROR", $"Leg '{legKey}' referenziert unbekannte group_key '{legGroupKey}'.");

                    var dependLegKey = FendeVoJsonReader.ReadString(leg, "depend_leg_key");
                    long? dependLegId = null;
                    // A dependency not yet in legMap leaves the leg pending for the next pass,
                    // with nothing written for it yet.
                    if (!string.IsNullOrWhiteSpace(dependLegKey))
                    {
                        if (!legMap.TryGetValue(dependLegKey, out var resolved))
                            continue; // not yet resolved – skip, retry next pass
                        dependLegId = resolved;
                    }

                    // Leg keys are scoped by strategy id, not by group, so the same key under two
                    // groups resolves to one leg id.
                    var existingLegId = await _databaseService.GetMcpEntityIdByKeyAsync("leg", strategyId, legKey, conn);

                    if (existingLegId is not null)
                    {
                        // On update only present values are validated: a missing execution_type or
                        // option_type stays null and is passed as null, while a present but
                        // unknown value fails the apply.
                        var executionTypeRaw = FendeVoJsonReader.ReadString(leg, "execution_type");
                        var optionTypeRaw = FendeVoJsonReader.ReadString(leg, "option_type");

                        string? normalizedExecutionTypePartial = null;
                        if (executionTypeRaw is not null)
                        {
                            normalizedExecutionTypePartial = NormalizeLegExecutionType(executionTypeRaw);
                            if (normalizedExecutionTypePartial is null)
                                return BBT_ToolResult.Error(
                                    "VALIDATION_ERROR",
                                    $"Leg '{legKey}': execution_type ist ungültig. Erlaubt: Buy|Sell (Aliases: LONG|SHORT).",
                                    new { leg = legKey, execution_type = executionTypeRaw });
                        }

                        string? normalizedOptionTypePartial = null;
                        if (optionTypeRaw is not null)
                        {
                            normalizedOptionTypePartial = NormalizeLegOptionType(optionTypeRaw);
                            if (normalizedOptionTypePartial is null)
                                return BBT_ToolResult.Error(
                                    "VALIDATION_ERROR",
                                    $"Leg '{legKey}': option_type ist ungültig. Erlaubt: P|C (Aliases: PUT|CALL).",
                                    new { leg = legKey, option_type = optionTypeRaw });
                        }

                        // When the leg has no option_type, the option type passed here is null, so
                        // the Delta sign rule is not applied to an update that omits it.
                        if (!TryNormalizeLegSelectionCriteriaForDb(
                                leg,
                                normalizedOptionTypePartial ?? NormalizeLegOptionType(FendeVoJsonReader.ReadString(leg, "option_type")),
                                dependLegKey,
                                out var criterionNameNormalizedPartial,
                                out var criterionValue1NormalizedPartial,
                                out var criterionValue2NormalizedPartial,
                                out var highestInRangeNormalizedPartial,
                                out var criterionErrPartial,
                                out var criterionErrorDetailsPartial))
                        {
                            return BBT_ToolResult.Error("VALIDATION_ERROR",
                                $"Leg '{legKey}': {criterionErrPartial}",
                                criterionErrorDetailsPartial);
                        }

                        // A criterion the catalog marks as a dependency criterion is refused
                        // without depend_leg_key; when the leg carries no criterion fields at all,
                        // the name is null and the check is skipped.
                        if (!string.IsNullOrWhiteSpace(criterionNameNormalizedPartial) &&
                            BBT_LegCriterionNameCatalog.IsDependencyCriterion(criterionNameNormalizedPartial) &&
                            string.IsNullOrWhiteSpace(dependLegKey))
                        {
                            return BBT_ToolResult.Error(
                                "VALIDATION_ERROR",
                                $"Leg '{legKey}': criterion_name='{criterionNameNormalizedPartial}' benötigt 'depend_leg_key' (Key des Referenz-Legs).");
                        }

                        // dependLegId is null when the leg has no depend_leg_key; clearing the
                        // stored dependency takes clear_depend_leg, passed separately.
                        var okUpdate = await _databaseService.UpdateLegAsync(
                            existingLegId.Value,
                            executionType: normalizedExecutionTypePartial,
                            optionType: normalizedOptionTypePartial,
                            criterionName: criterionNameNormalizedPartial,
                            criterionValue1: criterionValue1NormalizedPartial,
                            criterionValue2: criterionValue2NormalizedPartial,
                            highestInRange: highestInRangeNormalizedPartial,
                            dependLegId: dependLegId,
                            stopLossPct: FendeVoJsonReader.ReadDecimal(leg, "stop_loss_pct"),
                            takeProfitPct: FendeVoJsonReader.ReadDecimal(leg, "take_profit_pct"),
                            stopLossUseHigh: FendeVoJsonReader.ReadBool(leg, "stop_loss_use_high"),
                            slippage: FendeVoJsonReader.ReadDecimal(leg, "slippage"),
                            dslExitJson: FendeVoJsonReader.ReadBool(leg, "clear_dsl_exit") == true
                                ? null
                                : ReadAndNormalizeDslExitConfigJson(leg, $"Leg '{legKey}'"),
                            clearDependLeg: FendeVoJsonReader.ReadBool(leg, "clear_depend_leg") == true,
                            clearStopLoss: FendeVoJsonReader.ReadBool(leg, "clear_stop_loss") == true,
                            clearTakeProfit: FendeVoJsonReader.ReadBool(leg, "clear_take_profit") == true,
                            clearStopLossUseHigh: FendeVoJsonReader.ReadBool(leg, "clear_stop_loss_use_high") == true,
                            clearSlippage: FendeVoJsonReader.ReadBool(leg, "clear_slippage") == true,
                            clearDslExitJson: FendeVoJsonReader.ReadBool(leg, "clear_dsl_exit") == true,
                            transaction: conn);

                        // The leg is mapped and removed from the pending list even when the update
                        // reports no change, and anyProgress keeps the outer loop going.
                        if (okUpdate) updated++;
                        legMap[legKey] = existingLegId.Value;

                        pendingDepLegs.RemoveAt(i);
                        anyProgress = true;
                        continue;
                    }

                    // Create path: the raw values are kept for the error details, and
                    // normalization turns missing or unknown values into null, which the combined
                    // check below reports as one error.
                    var executionTypeRawCreate = FendeVoJsonReader.ReadString(leg, "execution_type");
                    var optionTypeRawCreate = FendeVoJsonReader.ReadString(leg, "option_type");

                    var normalizedExecutionType = NormalizeLegExecutionType(executionTypeRawCreate);
                    var normalizedOptionType = NormalizeLegOptionType(optionTypeRawCreate);

                    if (!TryNormalizeLegSelectionCriteriaForDb(
                            leg,
                            normalizedOptionType,
                            dependLegKey,
                            out var criterionNameNormalizedCreate,
                            out var criterionValue1NormalizedCreate,
                            out var criterionValue2NormalizedCreate,
                            out var highestInRangeNormalizedCreate,
                            out var criterionErrCreate,
                            out var criterionErrorDetailsCreate))
                    {
                        return BBT_ToolResult.Error("VALIDATION_ERROR",
                            $"Leg '{legKey}': {criterionErrCreate}",
                            criterionErrorDetailsCreate);
                    }

                    // value2 defaults to 0 and highest_in_range to true; value1 also gets 0 here,
                    // but a null value1 is rejected below before CreateLegAsync is reached.
                    var criterionNameResolved = criterionNameNormalizedCreate;
                    var criterionValue1Resolved = criterionValue1NormalizedCreate ?? 0m;
                    var criterionValue2Resolved = criterionValue2NormalizedCreate ?? 0m;
                    var highestInRangeResolved = highestInRangeNormalizedCreate ?? true;

                    // Same dependency rule as on update, applied before the completeness check.
                    if (BBT_LegCriterionNameCatalog.IsDependencyCriterion(criterionNameResolved) &&
                        string.IsNullOrWhiteSpace(dependLegKey))
                    {
                        return BBT_ToolResult.Error(
                            "VALIDATION_ERROR",
                            $"Leg '{legKey}': criterion_name='{criterionNameResolved}' benötigt 'depend_leg_key' (Key des Referenz-Legs).");
                    }

                    // All four core fields are required to create a leg; the error echoes the raw
                    // execution and option types so the caller sees what was sent.
                    if (string.IsNullOrWhiteSpace(normalizedExecutionType) ||
                        string.IsNullOrWhiteSpace(normalizedOptionType) ||
                        string.IsNullOrWhiteSpace(criterionNameResolved) ||
                        criterionValue1NormalizedCreate is null)
                    {
                        return BBT_ToolResult.Error(
                            "VALIDATION_ERROR",
                            $"Leg '{legKey}' ist ungültig (execution_type muss Buy|Sell (Aliases: LONG|SHORT), option_type muss P|C (Aliases: PUT|CALL), criterion_name + criterion_value1 erforderlich).",
                            new { leg = legKey, execution_type = executionTypeRawCreate, option_type = optionTypeRawCreate, criterion_name = criterionNameNormalizedCreate });
                    }

                    // The leg is created under its group's id from groupMap, with
                    // stop_loss_use_high defaulting to false and dsl_exit_json normalized when
                    // present.
                    var newLegId = await _databaseService.CreateLegAsync(
                        legGroupId,
                        normalizedExecutionType,
                        normalizedOptionType,
                        criterionNameResolved,
                        criterionValue1Resolved,
                        criterionValue2Resolved,
                        highestInRangeResolved,
                        dependLegId: dependLegId,
                        stopLossPct: FendeVoJsonReader.ReadDecimal(leg, "stop_loss_pct"),
                        takeProfitPct: FendeVoJsonReader.ReadDecimal(leg, "take_profit_pct"),
                        stopLossUseHigh: FendeVoJsonReader.ReadBool(leg, "stop_loss_use_high") ?? false,
                        slippage: FendeVoJsonReader.ReadDecimal(leg, "slippage"),
                        dslExitJson: ReadAndNormalizeDslExitConfigJson(leg, $"Leg '{legKey}'"),
                        transaction: conn);

                    // The key mapping serves later applies; legs waiting on this one in the
                    // current loop resolve through legMap, set just below.
                    await _databaseService.UpsertMcpEntityKeyAsync("leg", strategyId, legKey, newLegId, conn);

                    created++;
                    legMap[legKey] = newLegId;

                    pendingDepLegs.RemoveAt(i);
                    anyProgress = true;
                }

                // No leg could be written in a full pass: the remaining dependencies cannot be resolved.
                if (!anyProgress)
                {
                    // Lists each leg still pending with its dependency key, for example B waiting
                    // on A where A is absent from the spec or itself waits on B.
                    var unresolved = pendingDepLegs.Select(leg => new
                    {
                        key = FendeVoJsonReader.ReadString(leg, "key"),
                        depend_leg_key = FendeVoJsonReader.ReadString(leg, "depend_leg_key")
                    }).ToArray();

                    return BBT_ToolResult.Error(
                        "VALIDATION_ERROR",
                        "Unauflösbare depend_leg_key Referenzen (Zyklus oder fehlende Keys).",
                        new { unresolved });
                }
            }

            mapped["legs"] = legMap.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

            // optional deletes + desired_state cleanup
            phase = "optional_deletes_and_pruning";
            // Deletes, explicit or by pruning, need AllowDeletes true; when it is not, the spec's
            // delete lists are emptied below and a warning explains why.
            var allowDeletes = context?.AllowDeletes == true;
            if (!allowDeletes &&
                (spec.DeleteIndicators.Count > 0 || spec.DeleteTriggers.Count > 0 || spec.DeleteLegGroups.Count > 0 || spec.DeleteLegs.Count > 0))
            {
                warnings.Add("Policy: Ignored delete_* lists because allow_deletes=false. No entities were deleted.");
                // The spec is rebuilt rather than edited, copying every other property, so later
                // stages and the enterprise_policy read still see the same RootRaw.
                spec = new FendeVoV1
                {
                    RootRaw = spec.RootRaw,
                    Version = spec.Version,
                    ApplyMode = spec.ApplyMode,
                    Strategy = spec.Strategy,
                    LegGroups = spec.LegGroups,
                    Legs = spec.Legs,
                    Indicators = spec.Indicators,
                    Triggers = spec.Triggers,
                    DeleteIndicators = Array.Empty<string>(),
                    DeleteTriggers = Array.Empty<string>(),
                    DeleteLegGroups = Array.Empty<string>(),
                    DeleteLegs = Array.Empty<string>()
                };
            }

            // Delete keys are de-duplicated ignoring case, so 'A' and 'a' cause one delete
            // attempt.
            var delIndicators = spec.DeleteIndicators.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var delTriggers = spec.DeleteTriggers.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var delLegGroups = spec.DeleteLegGroups.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var delLegs = spec.DeleteLegs.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // desired_state: prune entities that exist in DB for this strategy but are not present in the Spec.
            // This is destructive and therefore hard-gated by allow_deletes=true.
            if (string.Equals(mode, "desired_state", StringComparison.OrdinalIgnoreCase))
            {
                // Spec key sets skip blank keys and ignore case.
                var specLegGroupKeys = new HashSet<string>(
                    spec.LegGroups.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)),
                    StringComparer.OrdinalIgnoreCase);
                var specLegKeys = new HashSet<string>(
                    spec.Legs.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)),
                    StringComparer.OrdinalIgnoreCase);
                var specIndicatorKeys = new HashSet<string>(
                    spec.Indicators.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)),
                    StringComparer.OrdinalIgnoreCase);
                var specTriggerKeys = new HashSet<string>(
                    spec.Triggers.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)),
                    StringComparer.OrdinalIgnoreCase);

                // Existing keys come from the key table for this strategy, so entities without a
                // key mapping are never pruned; leg groups and legs written above already have
                // mappings and sit in the spec sets.
                var existingLegGroupKeys = new HashSet<string>(await _databaseService.ListMcpEntityKeysForStrategyAsync("leg_group", strategyId, conn), StringComparer.OrdinalIgnoreCase);
                var existingLegKeys = new HashSet<string>(await _databaseService.ListMcpEntityKeysForStrategyAsync("leg", strategyId, conn), StringComparer.OrdinalIgnoreCase);
                var existingIndicatorKeys = new HashSet<string>(await _databaseService.ListMcpEntityKeysForStrategyAsync("indicator", strategyId, conn), StringComparer.OrdinalIgnoreCase);
                var existingTriggerKeys = new HashSet<string>(await _databaseService.ListMcpEntityKeysForStrategyAsync("trigger", strategyId, conn), StringComparer.OrdinalIgnoreCase);

                // Keys listed for deletion do not count as present in the Spec.
                foreach (var deleteKey in delLegGroups) specLegGroupKeys.Remove(deleteKey);
                foreach (var deleteKey in delLegs) specLegKeys.Remove(deleteKey);
                foreach (var deleteKey in delIndicators) specIndicatorKeys.Remove(deleteKey);
                foreach (var deleteKey in delTriggers) specTriggerKeys.Remove(deleteKey);

                // Example: the DB has legs a, b and c, the spec lists a and b, and delete_legs
                // holds b. specLegKeys becomes {a}, the extras are b and c, and delLegs ends as b,
                // c after the merge and Distinct.
                var extraLegGroups = existingLegGroupKeys.Where(k => !specLegGroupKeys.Contains(k)).ToArray();
                var extraLegs = existingLegKeys.Where(k => !specLegKeys.Contains(k)).ToArray();
                var extraIndicators = existingIndicatorKeys.Where(k => !specIndicatorKeys.Contains(k)).ToArray();
                var extraTriggers = existingTriggerKeys.Where(k => !specTriggerKeys.Contains(k)).ToArray();

                // The warning reports the prune counts; the extras are appended to the explicit
                // delete lists so both go through the same delete loops.
                if (extraLegGroups.Length + extraLegs.Length + extraIndicators.Length + extraTriggers.Length > 0)
                {
                    warnings.Add($"Desired-State: Prune {extraLegGroups.Length} leg_groups, {extraLegs.Length} legs, {extraIndicators.Length} indicators, {extraTriggers.Length} triggers (nicht im Spec erwähnt).");
                    delLegGroups = delLegGroups.Concat(extraLegGroups).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    delLegs = delLegs.Concat(extraLegs).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    delIndicators = delIndicators.Concat(extraIndicators).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    delTriggers = delTriggers.Concat(extraTriggers).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                }
            }

            // Deletes run triggers, then indicators, then legs, then leg groups: triggers are
            // created against an indicator id and legs against a leg group id, so referencing rows
            // go before the rows they reference. Unknown keys are skipped without a warning, and
            // the delete results are discarded.
            foreach (var key in delTriggers)
            {
                var id = await _databaseService.GetMcpEntityIdByKeyAsync("trigger", strategyId, key, conn);
                if (id is null) continue;
                // Both the entity and its key mapping are removed, so a later apply with this key
                // creates a new entity.
                var _ = await _databaseService.DeleteTriggerAsync(id.Value, conn);
                var _2 = await _databaseService.DeleteMcpEntityKeyAsync("trigger", strategyId, key, conn);
            }

            foreach (var key in delIndicators)
            {
                var id = await _databaseService.GetMcpEntityIdByKeyAsync("indicator", strategyId, key, conn);
                if (id is null) continue;
                var _ = await _databaseService.DeleteIndicatorAsync(id.Value, conn);
                var _2 = await _databaseService.DeleteMcpEntityKeyAsync("indicator", strategyId, key, conn);
            }

            // Legs and leg groups were already upserted above, so a key that is both in the spec
            // and listed for deletion is written and then deleted in this same apply.
            foreach (var key in delLegs)
            {
                var id = await _databaseService.GetMcpEntityIdByKeyAsync("leg", strategyId, key, conn);
                if (id is null) continue;
                var _ = await _databaseService.DeleteLegAsync(id.Value, conn);
                var _2 = await _databaseService.DeleteMcpEntityKeyAsync("leg", strategyId, key, conn);
            }

            foreach (var key in delLegGroups)
            {
                var id = await _databaseService.GetMcpEntityIdByKeyAsync("leg_group", strategyId, key, conn);
                if (id is null) continue;
                var _ = await _databaseService.DeleteLegGroupAsync(id.Value, conn);
                var _2 = await _databaseService.DeleteMcpEntityKeyAsync("leg_group", strategyId, key, conn);
            }

            // Runs after the deletes on every apply, not only when something was deleted; a count
            // above zero is reported as a warning.
            var cleanedMappings = await _databaseService.CleanupMcpEntityKeysForStrategyAsync(strategyId, conn);
            if (cleanedMappings > 0)
            {
                warnings.Add($"MCP-Key cleanup: {cleanedMappings} verwaiste Key-Mappings entfernt (nach delete_*).");
            }

            // indicators
            phase = "upsert_indicators";
            // Indicator ids for the trigger stage; only indicators from this spec enter the map,
            // so a trigger must name an indicator from the same spec.
            var indicatorMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Deletes have already run, so an indicator both listed here and deleted finds no
            // mapping and is created again under the same key.
            foreach (var ind in spec.Indicators)
            {
                var i = ind.Raw;
                var indKey = ind.Key;
                var name = ind.Name;
                var kind = ind.Kind;
                // accuracy_ms may be null: on update it is passed as null, on create it defaults
                // to 60000.
                var accuracyMs = FendeVoJsonReader.ReadInt(i, "accuracy_ms");

                var existingIndicatorId = await _databaseService.GetMcpEntityIdByKeyAsync("indicator", strategyId, indKey, conn);
                if (existingIndicatorId is not null)
                {
                    // Build indicator-specific config JSON.
                    string? indicatorConfigJson = null;
                    // On update the config is rebuilt only when it can be: a data indicator
                    // without data_source, a dsl indicator without dsl_json or any other kind
                    // leaves indicatorConfigJson null, and an unknown kind is not an error here.
                    if (string.Equals(kind, "data", StringComparison.OrdinalIgnoreCase))
                    {
                        var dataSource = FendeVoJsonReader.ReadString(i, "data_source");
                        if (!string.IsNullOrWhiteSpace(dataSource))
                        {
                            var cfg = new Dictionary<string, object?>();

                            // data_source is stored uppercased; the BBT_EVENT comparison ignores
                            // case, so 'bbt_event' also needs event_typ_id.
                            cfg["data_source"] = dataSource.ToUpperInvariant();

                            var emaField = FendeVoJsonReader.ReadString(i, "ema_field");
                            var smaField = FendeVoJsonReader.ReadString(i, "sma_field");
                            var eventTypId = FendeVoJsonReader.ReadInt(i, "event_typ_id");

                            if (!string.IsNullOrWhiteSpace(emaField)) cfg["ema_field"] = emaField;
                            if (!string.IsNullOrWhiteSpace(smaField)) cfg["sma_field"] = smaField;
                            if (string.Equals(dataSource, "BBT_EVENT", StringComparison.OrdinalIgnoreCase))
                            {
                                // event_typ_id must be present and not negative; 0 is accepted.
                                if (eventTypId is null || eventTypId.Value < 0)
                                    return BBT_ToolResult.Error("VALIDATION_ERROR", $"Data-Indikator '{indKey}' (BBT_EVENT) benötigt event_typ_id (z.B. 4=FED).");
                                cfg["event_typ_id"] = eventTypId.Value;
                            }

                            indicatorConfigJson = JsonSerializer.Serialize(cfg);
                        }
                    }
                    else if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                    {
                        var dslAny = FendeVoJsonReader.ReadAny(i, "dsl_json");
                        if (dslAny is not null)
                        {
                            // dsl_json is normalized first, and the normalized text is what gets
                            // parsed and stored.
                            indicatorConfigJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslAny.Value);

                            // Only its exception matters here: the parsed result is discarded, and
                            // a throw reaches the outer catch, which rolls back and reports
                            // APPLY_SPEC_FAILED with phase upsert_indicators.
                            PelviTec.BBT_DslSpec.ParseFromConfigJson(indicatorConfigJson);
                        }
                    }

                    // A blank name is passed as null.
                    var okUpdate = await _databaseService.UpdateIndicatorAsync(
                        existingIndicatorId.Value,
                        name: string.IsNullOrWhiteSpace(name) ? null : name,
                        accuracyMs: accuracyMs,
                        configJson: indicatorConfigJson,
                        transaction: conn);

                    if (okUpdate) updated++;
                    indicatorMap[indKey] = existingIndicatorId.Value;
                }
                else
                {
                    // Creating needs both name and kind; kind picks the stored class and DLL type:
                    // data gives BBT_DataIndicator and DataIndicator, dsl gives BBT_DslIndicator
                    // and DslIndicator, and anything else is an error.
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(kind))
                        return BBT_ToolResult.Error("VALIDATION_ERROR", $"Indikator '{indKey}' benötigt name und kind beim Erstellen.");

                    string indicatorClass;
                    string dllType;
                    string? indicatorConfigJson;

                    if (string.Equals(kind, "data", StringComparison.OrdinalIgnoreCase))
                    {
                        indicatorClass = "BBT_DataIndicator";
                        dllType = "DataIndicator";

                        var dataSource = FendeVoJsonReader.ReadString(i, "data_source");
                        // Unlike the update path, a missing data_source is an error when creating.
                        if (string.IsNullOrWhiteSpace(dataSource))
                            return BBT_ToolResult.Error("VALIDATION_ERROR", $"Data-Indikator '{indKey}' benötigt data_source.");

                        var cfg = new Dictionary<string, object?>();

                        cfg["data_source"] = dataSource.ToUpperInvariant();

                        var emaField = FendeVoJsonReader.ReadString(i, "ema_field");
                        var smaField = FendeVoJsonReader.ReadString(i, "sma_field");
                        var eventTypId = FendeVoJsonReader.ReadInt(i, "event_typ_id");

                        if (!string.IsNullOrWhiteSpace(emaField)) cfg["ema_field"] = emaField;
                        if (!string.IsNullOrWhiteSpace(smaField)) cfg["sma_field"] = smaField;
                        if (string.Equals(dataSource, "BBT_EVENT", StringComparison.OrdinalIgnoreCase))
                        {
                            if (eventTypId is null || eventTypId.Value < 0)
                                return BBT_ToolResult.Error("VALIDATION_ERROR", $"Data-Indikator '{indKey}' (BBT_EVENT) benötigt event_typ_id (z.B. 4=FED).");
                            cfg["event_typ_id"] = eventTypId.Value;
                        }

                        indicatorConfigJson = JsonSerializer.Serialize(cfg);
                    }
                    else if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                    {
                        indicatorClass = "BBT_DslIndicator";
                        dllType = "DslIndicator";

                        var dslAny = FendeVoJsonReader.ReadAny(i, "dsl_json");
                        // dsl_json is required on create, while the update path accepts its
                        // absence.
                        if (dslAny is null)
                            return BBT_ToolResult.Error("VALIDATION_ERROR", $"DSL-Indikator '{indKey}' benötigt dsl_json.");
                        indicatorConfigJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(dslAny.Value);

                        PelviTec.BBT_DslSpec.ParseFromConfigJson(indicatorConfigJson);
                    }
                    else
                    {
                        return BBT_ToolResult.Error("VALIDATION_ERROR", $"Unbekannter indicator kind '{kind}' (erlaubt: data|dsl).", new { kind });
                    }

                    // accuracy_ms defaults to 60000 when absent.
                    var newIndicatorId = await _databaseService.CreateIndicatorAsync(
                        strategyId,
                        name,
                        indicatorClass,
                        dllType,
                        accuracyMs ?? 60000,
                        indicatorConfigJson,
                        transaction: conn);

                        // The mapping lets a later apply with the same indicator key update this
                        // indicator.
                        await _databaseService.UpsertMcpEntityKeyAsync("indicator", strategyId, indKey, newIndicatorId, conn);

                        created++;
                        indicatorMap[indKey] = newIndicatorId;
                }
            }

            mapped["indicators"] = indicatorMap.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

            // triggers
            phase = "upsert_triggers";
            var triggerMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var trig in spec.Triggers)
            {
                var t = trig.Raw;
                var trigKey = trig.Key;
                var type = trig.Type;
                // A missing name becomes 'Trigger', and that value is also what an update passes
                // as the trigger name.
                var name = trig.Name ?? "Trigger";
                var indKey = trig.IndicatorKey;

                // The indicator must be in this apply's indicatorMap; its id is used only when the
                // trigger is created.
                if (string.IsNullOrWhiteSpace(indKey) || !indicatorMap.TryGetValue(indKey, out var indicatorId))
                    return BBT_ToolResult.Error("VALIDATION_ERROR", $"Trigger '{trigKey}' referenziert unbekannte indicator_key '{indKey}'.");

                string triggerConfigJson;
                try
                {
                    // The builder receives the whole indicator map and the spec's backtest dates;
                    // any exception becomes a VALIDATION_ERROR naming the trigger and its type,
                    // and that return skips Commit.
                    triggerConfigJson = SYSAFEN_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(
                        type,
                        t,
                        indicatorMap,
                        strategyStart,
                        strategyEnd);
                }
                catch (Exception ex)
                {
                    return BBT_ToolResult.Error("VALIDATION_ERROR", $"Trigger '{trigKey}' ist ungültig: {ex.Message}", new { trigger = trigKey, type });
                }
                
                var existingTriggerId = await _databaseService.GetMcpEntityIdByKeyAsync("trigger", strategyId, trigKey, conn);
                if (existingTriggerId is not null)
                {
                    // Update passes only the name and JSON; the trigger's indicator is set only on
                    // create.
                    var okUpdate = await _databaseService.UpdateTriggerAsync(
                        existingTriggerId.Value,
                        triggerName: name,
                        triggerJson: triggerConfigJson,
                        transaction: conn);

                    if (okUpdate) updated++;
                    triggerMap[trigKey] = existingTriggerId.Value;
                }
                else
                {
                    // Every created trigger uses the BBT_UniversalTrigger class with the JSON
                    // built above.
                    var newTriggerId = await _databaseService.CreateTriggerAsync(
                        indicatorId,
                        name,
                        "BBT_UniversalTrigger",
                        triggerConfigJson,
                        transaction: conn);

                    await _databaseService.UpsertMcpEntityKeyAsync("trigger", strategyId, trigKey, newTriggerId, conn);

                    created++;
                    triggerMap[trigKey] = newTriggerId;
                }
            }

            mapped["triggers"] = triggerMap.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

            phase = "commit";
            // Commit happens only after all stages succeed; an exception from Commit itself goes
            // to the catch below, which attempts a rollback.
            conn.Commit();

            // The result carries the counts, the de-duplicated warnings and, in context, the
            // key-to-id mappings, the preflight warning objects, the spec's enterprise_policy, and
            // the canonicalizer and auto-repair notes, each de-duplicated.
            return BBT_ToolResult.Ok(
                "apply_strategy_spec_result",
                data: new
                {
                    strategy_id = strategyId,
                    created,
                    updated
                },
                warnings: warnings.Distinct().ToArray(),
                suggested_next_tools: new[]
                {
                    "validate_strategy_readiness",
                    "validate_strategy_semantics",
                    "export_strategy_spec"
                },
                context: new
                {
                    version = spec.Version,
                    apply_mode = mode,
                    strategy_key = strategyKey,
                    mapped,
                    warning_objects = warningObjects,
                    enterprise_policy = TryReadEnterprisePolicyJson(spec.RootRaw),
                    material_changes = applyCanonicalizerWarnings.Distinct().ToArray(),
                    auto_repairs = autoRepairNotes.Distinct().ToArray()
                });
        }
        catch (Exception ex)
        {
            // Rollback errors are swallowed so that the original exception is what gets logged and
            // reported, together with the phase that was running.
            try { conn.Rollback(); } catch { }
            _logger.LogError(ex, "apply_strategy_spec failed: phase={Phase} strategy_key={StrategyKey} apply_mode={ApplyMode}", phase, strategyKey, mode);
            return BBT_ToolResult.Error("APPLY_SPEC_FAILED", ex.Message, new { phase, strategy_key = strategyKey, apply_mode = mode });
        }
    }

    /// <summary>
    /// Heuristic on the lowercased user message using substring and regex tests. It returns true
    /// only if the message does not ask for five indicators, hints at one indicator or DSL,
    /// mentions debug with series, row or value wording, and names a weekday. Example: 'nur ein dsl
    /// indikator mit debug reihen fuer montag' passes every test, while the same text with '5
    /// indikatoren' added returns false at the first test.
    /// </summary>
    private static bool ShouldPreferSingleIntradayIndicatorWithDebugOutputs(string? userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage))
            return false;

        var s = userMessage.Trim().ToLowerInvariant();
        var explicitFiveIndicators =
            s.Contains("5 indikator") ||
            s.Contains("fünf indikator") ||
            s.Contains("fuenf indikator") ||
            s.Contains("5 indikatoren") ||
            s.Contains("fünf indikatoren") ||
            s.Contains("fuenf indikatoren");

        if (explicitFiveIndicators)
            return false;

        var mentionsIndicator = s.Contains("indik") || s.Contains("indicator");
        var mentionsDsl = s.Contains("dsl");
        var hasSingleWord =
            s.Contains(" 1 ") ||
            s.Contains(" ein ") ||
            s.Contains(" eine ") ||
            s.Contains(" einen ");

        // The patterns accept a count word up to 40 characters before or after the indicator word,
        // as in 'genau einen ... indikator' or 'indikator ... ein'; the Contains tests also accept
        // ' ein ' and similar anywhere in a message that mentions an indicator or DSL.
        var singleIndicatorHint =
            System.Text.RegularExpressions.Regex.IsMatch(
                s,
                @"\b(1|ein|eine|einen|genau|nur)\b.{0,40}\b(dsl|indik\w*|indicator\w*)\b",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            System.Text.RegularExpressions.Regex.IsMatch(
                s,
                @"\b(dsl|indik\w*|indicator\w*)\b.{0,40}\b(1|ein|eine|einen)\b",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            (mentionsIndicator && hasSingleWord) ||
            (mentionsDsl && hasSingleWord);

        if (!singleIndicatorHint)
        {
            return false;
        }

        var debugHint =
            s.Contains("debug") &&
            (s.Contains("reihe") || s.Contains("reihen") || s.Contains("series") || s.Contains("value"));

        if (!debugHint)
            return false;

        // Substring tests over the whole message, using German and English short and full day
        // names.
        var mentionsWeekdays =
            s.Contains("mo") ||
            s.Contains("di") ||
            s.Contains("mi") ||
            s.Contains("do") ||
            s.Contains("fr") ||
            s.Contains("mon") ||
            s.Contains("tue") ||
            s.Contains("wed") ||
            s.Contains("thu") ||
            s.Contains("fri") ||
            s.Contains("montag") ||
            s.Contains("dienstag") ||
            s.Contains("mittwoch") ||
            s.Contains("donnerstag") ||
            s.Contains("freitag");

        return mentionsWeekdays;
    }

    /// <summary>
    /// Blank names return false without consulting the catalog.
    /// </summary>
    private static bool IsLegDependencyCriterion(string? criterionName)
    {
        if (string.IsNullOrWhiteSpace(criterionName))
            return false;

        return BBT_LegCriterionNameCatalog.IsDependencyCriterion(criterionName);
    }

    /// <summary>
    /// Turns a leg's four criterion fields into the values stored in the database. When all four
    /// are absent it returns true with every output null; otherwise the name must map to a
    /// canonical catalog name, value1 is required, and the checks below apply in order. Errors
    /// return false with a message and details listing the allowed names.
    /// </summary>
    private static bool TryNormalizeLegSelectionCriteriaForDb(
        JsonElement leg,
        string? normalizedOptionType,
        string? dependLegKey,
        out string? normalizedCriterionName,
        out decimal? normalizedCriterionValue1,
        out decimal? normalizedCriterionValue2,
        out bool? normalizedHighestInRange,
        out string? errorMessage,
        out object? errorDetails)
    {
        normalizedCriterionName = null;
        normalizedCriterionValue1 = null;
        normalizedCriterionValue2 = null;
        normalizedHighestInRange = null;
        errorMessage = null;
        errorDetails = null;

        var criterionNameRaw = FendeVoJsonReader.ReadString(leg, "criterion_name");
        var criterionValue1Raw = FendeVoJsonReader.ReadDecimal(leg, "criterion_value1");
        var criterionValue2Raw = FendeVoJsonReader.ReadDecimal(leg, "criterion_value2");
        var highestInRangeRaw = FendeVoJsonReader.ReadBool(leg, "highest_in_range");

        if (criterionNameRaw is null &&
            criterionValue1Raw is null &&
            criterionValue2Raw is null &&
            highestInRangeRaw is null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(criterionNameRaw))
        {
            errorMessage = "criterion_name ist Pflicht und darf nicht leer sein.";
            errorDetails = new { criterion_name = criterionNameRaw, allowed = BBT_LegCriterionNameCatalog.CanonicalNames };
            return false;
        }

        var dependencyHint = !string.IsNullOrWhiteSpace(dependLegKey);
        var hasValue2Hint = criterionValue2Raw is not null;
        // The presence of depend_leg_key and of criterion_value2 are passed as hints to the
        // catalog's name mapping.
        var normalizedCriterionNameCanonical = BBT_LegCriterionNameCatalog.NormalizeToCanonicalName(
            criterionNameRaw,
            dependencyHint,
            hasValue2Hint);

        if (normalizedCriterionNameCanonical is null)
        {
            errorMessage = $"Ungültiges criterion_name='{criterionNameRaw}'. Verwende exakt einen der erlaubten Werte.";
            errorDetails = new { criterion_name = criterionNameRaw, allowed = BBT_LegCriterionNameCatalog.CanonicalNames };
            return false;
        }

        // This canonical name comes back from the catalog but is refused here.
        if (string.Equals(normalizedCriterionNameCanonical, "Percentage (OTM)", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "criterion_name='Percentage (OTM)' ist aktuell nicht implementiert. Nutze stattdessen Delta oder Strike Offset.";
            errorDetails = new { criterion_name = normalizedCriterionNameCanonical, allowed = BBT_LegCriterionNameCatalog.CanonicalNames };
            return false;
        }

        if (criterionValue1Raw is null)
        {
            errorMessage = "criterion_value1 ist Pflicht.";
            errorDetails = new { criterion_name = normalizedCriterionNameCanonical, criterion_value1 = (decimal?)null };
            return false;
        }

        if (string.Equals(normalizedCriterionNameCanonical, "Premium Range", StringComparison.OrdinalIgnoreCase) &&
            criterionValue2Raw is null)
        {
            errorMessage = "criterion_name='Premium Range' benötigt criterion_value2 (max premium).";
            errorDetails = new { criterion_name = normalizedCriterionNameCanonical, criterion_value1 = criterionValue1Raw, criterion_value2 = (decimal?)null };
            return false;
        }

        if (string.Equals(normalizedCriterionNameCanonical, "Fixed Premium", StringComparison.OrdinalIgnoreCase))
        {
            // Fixed Premium uses only criterion_value1; criterion_value2 is stored as 0.
            criterionValue2Raw = 0m;
        }

        // The Delta sign follows the option type: a put gets a negative value, a call a positive
        // one. Example: P with 0.30 becomes -0.30 and C with -0.25 becomes 0.25; zero, or a value
        // that already has the right sign, is left alone, and without an option type nothing
        // changes.
        if (string.Equals(normalizedCriterionNameCanonical, "Delta", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(normalizedOptionType))
        {
            var optionTypeUpper = normalizedOptionType.Trim().ToUpperInvariant();
            if (optionTypeUpper == "P" && criterionValue1Raw > 0)
                criterionValue1Raw = -criterionValue1Raw.Value;
            if (optionTypeUpper == "C" && criterionValue1Raw < 0)
                criterionValue1Raw = Math.Abs(criterionValue1Raw.Value);
        }

        normalizedCriterionName = normalizedCriterionNameCanonical;
        normalizedCriterionValue1 = criterionValue1Raw;
        normalizedCriterionValue2 = criterionValue2Raw;
        // highest_in_range is returned as read, possibly null; the create path turns null into
        // true.
        normalizedHighestInRange = highestInRangeRaw;
        return true;
    }

    /// <summary>
    /// Accepts Buy or Long and Sell or Short in any case, with surrounding whitespace, and returns
    /// the stored spelling; blank, null or any other value returns null, which callers treat as
    /// missing or invalid.
    /// </summary>
    private static string? NormalizeLegExecutionType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var s = raw.Trim();
        if (s.Equals("Buy", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Long", StringComparison.OrdinalIgnoreCase))
        {
            return "Buy";
        }
        if (s.Equals("Sell", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Short", StringComparison.OrdinalIgnoreCase))
        {
            return "Sell";
        }

        return null;
    }

    /// <summary>
    /// Accepts C or Call and P or Put the same way and returns the single-letter form that the
    /// Delta sign rule compares against.
    /// </summary>
    private static string? NormalizeLegOptionType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var s = raw.Trim();
        if (s.Equals("C", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Call", StringComparison.OrdinalIgnoreCase))
        {
            return "C";
        }
        if (s.Equals("P", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Put", StringComparison.OrdinalIgnoreCase))
        {
            return "P";
        }

        return null;
    }

    /// <summary>
    /// Reads exit-side DSL (dsl_exit_json) from a spec object and normalizes it via BBT_DslConfigNormalizer.
    /// Returns null if not present.
    /// </summary>
    private static string? ReadAndNormalizeDslExitConfigJson(JsonElement obj, string contextLabel)
    {
        // A missing dsl_exit_json and an explicit JSON null both give null; any exception from the
        // normalizer is not caught here and reaches the caller's transaction handler.
        var exitAny = FendeVoJsonReader.ReadAny(obj, "dsl_exit_json");
        if (exitAny is null) return null;

        var exit = exitAny.Value;
        if (exit.ValueKind == JsonValueKind.Null) return null;

        return BBT_DslConfigNormalizer.NormalizeDslExitConfigJson(exit, contextLabel);
    }

    /// <summary>
    /// Returns the enterprise_policy value for the result context; Deserialize&lt;object&gt; yields
    /// a JsonElement, and any failure yields null, so reading the policy cannot turn an apply that
    /// has already committed into an error.
    /// </summary>
    private static object? TryReadEnterprisePolicyJson(JsonElement specRoot)
    {
        try
        {
            var any = FendeVoJsonReader.ReadAny(specRoot, "enterprise_policy");
            if (any is null) return null;

            // Return as a generic JSON object for clients.
            if (any.Value.ValueKind == JsonValueKind.Null) return null;

            return JsonSerializer.Deserialize<object>(any.Value.GetRawText());
        }
        catch
        {
            return null;
        }
    }

}
