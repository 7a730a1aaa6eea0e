/*
 * Immutable records, compared by value, that hold an option quote expression, a window and a shift
 * offset.
 */
namespace PelviTec;

public sealed record BBT_DslOptionQuoteExpression(
    BBT_DslOptionSelector Selector,
    BBT_DslOptionQuoteField Field,
    DataGranularity Granularity
) : BBT_DslExpression;

public sealed record BBT_DslWindow(string Unit, int Size);

/// <summary>
/// Both counts are nullable, and nothing here requires either one to be set.
/// </summary>
public sealed record BBT_DslShiftOffset(int? Minutes, int? Sessions);
