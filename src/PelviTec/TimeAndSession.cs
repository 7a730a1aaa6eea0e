namespace PelviTec {
    /// <summary>
    /// Time elapsed in the current session; carries no data, so all instances compare equal.
    /// </summary>
    public sealed record BBT_DslSessionMsExpression: BBT_DslExpression  {}

    /// <summary>
    /// Time of day as milliseconds since midnight.
    /// </summary>
    public sealed record BBT_DslMsOfDayExpression: BBT_DslExpression  {}
}
