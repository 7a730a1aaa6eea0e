/*
 * Declares a sealed, memberless record whose only role is its distinct type under
 * BBT_DslOptionStrikeSelection.
 */
namespace PelviTec
{
    #region Option strike at the money

    /// <summary>
    /// Record equality also checks runtime type, so instances never equal other strike-selection
    /// subtypes.
    /// </summary>
    public sealed record BBT_DslOptionStrikeAtTheMoney : BBT_DslOptionStrikeSelection
    {
    }

    #endregion Option strike at the money
}
