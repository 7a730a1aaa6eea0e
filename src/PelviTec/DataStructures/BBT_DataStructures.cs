/*
 * Plain data holders with public get/set properties and no behaviour. They hold strategies with
 * their leg groups, legs, indicators and triggers, plus strategy runs, portfolios with their runs,
 * and per-run trade rows. Nullable properties are the ones a row may leave empty. Every
 * non-nullable string starts as an empty string, so a fresh instance never holds null there.
 * BBT_RunTradesPayload gathers a list of BBT_RunTradeInfo together with run-level values such as
 * the multiplier, the option symbol and the exit mode.
 */
namespace PelviTec.DataStructures;

/// <summary>
/// Row types of the user schema as BBT_DatabaseService reads them.
/// </summary>
public sealed class StrategyInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string OptionSymbol { get; set; } = "";
    public string? ConfigJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// The stop loss, take profit, StopLossUseHigh, Slippage and DslExitJson properties have the same
/// names and types as those on LegInfo, so copying them between the two needs no conversion. Both
/// DTE bounds are nullable and stay null when unset.
/// </summary>
public sealed class LegGroupInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public int ContractsFactor { get; set; }
    public int? MinDteDays { get; set; }
    public int? MaxDteDays { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    /// <summary>
    /// This is a plain bool, not a nullable one, so an unset value reads as false and cannot be
    /// told apart from an explicit false.
    /// </summary>
    public bool StopLossUseHigh { get; set; }
    public int? EarlyExitMs { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}

public sealed class LegInfo
{
    public long Id { get; set; }
    public string ExecutionType { get; set; } = "";
    public string OptionType { get; set; } = "";
    public string CriterionName { get; set; } = "";
    public decimal CriterionValue1 { get; set; }
    public decimal CriterionValue2 { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public bool StopLossUseHigh { get; set; }
    /// <summary>
    /// Nullable, so a leg without a dependency stores null rather than 0.
    /// </summary>
    public long? DependLegId { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}

public sealed class IndicatorInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? IndicatorType { get; set; }
    public int? AccuracyMs { get; set; }
}

/// <summary>
/// Holds the same columns as IndicatorInfo plus StrategyId and ConfigJson.
/// </summary>
public sealed class BBT_IndicatorDetail
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? IndicatorType { get; set; }
    public int? AccuracyMs { get; set; }
    public string? ConfigJson { get; set; }
}

public sealed class TriggerInfo
{
    public long Id { get; set; }
    public string TriggerId { get; set; } = "";
    public string TriggerName { get; set; } = "";
    public string TriggerType { get; set; } = "";
    public string? TriggerJson { get; set; }
}

public sealed class BBT_StrategyRunInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string Status { get; set; } = "";
    public decimal? ProgressPercent { get; set; }
    public string? ExitMode { get; set; }
    public string? ParamsJson { get; set; }
    public string? SummaryJson { get; set; }
}

public sealed class BBT_PortfolioInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class BBT_PortfolioRunInfo
{
    public long PortfolioId { get; set; }
    public long RunId { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string Status { get; set; } = "";
    public DateTime AddedAt { get; set; }
}

/// <summary>
/// Both flags default to false, so an instance whose flags were never set reports neither an added
/// run nor an existing one.
/// </summary>
public sealed class BBT_AddRunToPortfolioResult
{
    public bool Added { get; set; }
    public bool AlreadyExists { get; set; }
}

/// <summary>
/// Prices, fees and Pnl are double here, while LegInfo and LegGroupInfo use decimal, so moving
/// values between them needs an explicit conversion. TradeDate is a string, kept apart from the
/// nullable OpenTs and CloseTs timestamps.
/// </summary>
public sealed class BBT_RunTradeInfo
{
    public long Id { get; set; }
    /// <summary>
    /// LegRunId and LegId are nullable while GroupRunId and LegGroupId are not, so a trade row can
    /// carry group ids with no leg ids.
    /// </summary>
    public long? LegRunId { get; set; }
    public long GroupRunId { get; set; }
    public long LegGroupId { get; set; }
    public long? LegId { get; set; }
    public DateTime? OpenTs { get; set; }
    public DateTime? CloseTs { get; set; }
    public double OpenMid { get; set; }
    public double CloseMid { get; set; }
    public double ExitPrice { get; set; }
    public double Fees { get; set; }
    public int Quantity { get; set; }
    public string ExecutionType { get; set; } = "";
    public string? OptionType { get; set; }
    public double? StrikeValue { get; set; }
    public double Pnl { get; set; }
    public double? OpenSignedMid { get; set; }
    public string? TradeDate { get; set; }
    public double Slippage { get; set; }
    public string? ExitReason { get; set; }
    public string ExitType { get; set; } = "";
    public double? CloseSignedMid { get; set; }
}

public sealed class BBT_RunTradesPayload
{
    /// <summary>
    /// Trades and LegGroupExitTypes start as empty collections, so a payload with no rows
    /// enumerates to nothing instead of throwing on null.
    /// </summary>
    public List<BBT_RunTradeInfo> Trades { get; set; } = new();
    public int Multiplier { get; set; }
    public string OptionSymbol { get; set; } = "";
    public double TotalPremiumSold { get; set; }
    public string? ConfigJson { get; set; }
    public string ExitMode { get; set; } = "";
    public Dictionary<long, string> LegGroupExitTypes { get; set; } = new();
}
