/*
 * Holds the strategy section of a parsed spec: a required key, optional settings that are null
 * when the reader returns no value, and the strategy JSON element kept as Raw.
 */
using System.Text.Json;

namespace DalvaRia.Specs;

public sealed class FendeVoStrategy
{
    public required string Key { get; init; }
    public string? Name { get; init; }
    public string? Symbol { get; init; }
    public string? BacktestStartDate { get; init; }
    public string? BacktestEndDate { get; init; }
    public decimal? TradeFee { get; init; }
    public bool? UseMargin { get; init; }
    public decimal? MarginValue { get; init; }
    public bool? ScaleContractsBasedOnCurrentCapital { get; init; }
    public string? CapitalScalingMode { get; init; }
    public bool? CarryForwardUnusedEntrySlotBudget { get; init; }
    public bool? RecordTimeseries { get; init; }
    /// <summary>
    /// Filled from require_exit, falling back to require_dsl_exit when the first reads as null.
    /// </summary>
    public bool? RequireExit { get; init; }
    public required JsonElement Raw { get; init; }
}
