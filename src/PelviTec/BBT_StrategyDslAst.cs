/*
 * Immutable record types that each derive from BBT_DslExpression and hold child expressions, so
 * instances nest into expression trees. As records, two nodes with equal members compare equal, so
 * whole trees can be compared by value.
 */
namespace PelviTec;

public sealed record BBT_DslIfExpression(
    BBT_DslExpression Condition,
    BBT_DslExpression ThenExpression,
    BBT_DslExpression ElseExpression) : BBT_DslExpression;

public sealed record BBT_DslShiftExpression(
    BBT_DslExpression Expression,
    BBT_DslShiftOffset Offset) : BBT_DslExpression;

/// <summary>
/// Operator is an unrestricted string, so nothing here limits which operator names can be stored.
/// </summary>
public sealed record BBT_DslRollingExpression(
    string Operator,
    BBT_DslExpression Expression,
    BBT_DslWindow Window) : BBT_DslExpression;

public sealed record BBT_DslPctChangeExpression(
    BBT_DslExpression Expression,
    BBT_DslShiftOffset Offset) : BBT_DslExpression;

/// <summary>
/// Left and Right keep their given order, so swapping them yields a different, unequal node.
/// </summary>
public sealed record BBT_DslCrossUpExpression(BBT_DslExpression Left, BBT_DslExpression Right) : BBT_DslExpression;

public sealed record BBT_DslCrossDownExpression(BBT_DslExpression Left, BBT_DslExpression Right) : BBT_DslExpression;

public sealed record BBT_DslEmaExpression(BBT_DslExpression Expression, int Period) : BBT_DslExpression;

/// <summary>
/// The record does not check Minutes, so zero or negative values can be constructed.
/// </summary>
public sealed record BBT_DslOpeningRangeExpression(BBT_DslExpression Expression, int Minutes, string Mode) : BBT_DslExpression;

public sealed record BBT_DslSessionValueExpression(string Mode, BBT_DslExpression Expression) : BBT_DslExpression;
