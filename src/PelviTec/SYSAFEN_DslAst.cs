using System.Text.Json;

/// <summary>
/// Defines the PelviTec strategy DSL AST records used to represent parsed strategy specifications.
/// </summary>
namespace PelviTec;

/// <summary>
/// Represents a declared data source referenced by the PelviTec strategy DSL.
/// </summary>
/// <param name="Id">Gets the unique identifier of the data source.</param>
/// <param name="Kind">Gets the source category.</param>
/// <param name="DataSource">Gets the backing source name when the declaration has one.</param>
/// <param name="Field">Gets the referenced underlying field when the declaration has one.</param>
public sealed record BBT_DslSourceSpec(string Id, string Kind, string? DataSource, string? Field) {
    /// <summary>
    /// Parses a JSON object into a BBT_DslSourceSpec.
    /// </summary>
    /// <param name="element">The JSON element containing the source declaration.</param>
    /// <returns>A BBT_DslSourceSpec built from the supplied JSON.</returns>
    public static BBT_DslSourceSpec Parse(JsonElement element) {
        // Missing or non-string "id" becomes an empty string, not null, and numbers are not
        // converted to text. The element must be a JSON object, or TryGetProperty throws
        // InvalidOperationException. Property lookups match case exactly, so "Id" is not found.
        string id = element.TryGetProperty("id", out JsonElement idElement) && idElement.ValueKind == JsonValueKind.String
            ? idElement.GetString() ?? ""
            : "";
        // Same rule as id: "kind" is never null, so an absent or numeric kind yields "" and is not
        // rejected here.
        string kind = element.TryGetProperty("kind", out JsonElement kindElement) && kindElement.ValueKind == JsonValueKind.String
            ? kindElement.GetString() ?? ""
            : "";
        // Unlike id and kind, "data_source" keeps null when absent or not a string, so the caller
        // can tell it was not declared.
        string? dataSource = element.TryGetProperty("data_source", out JsonElement dataSourceElement) && dataSourceElement.ValueKind == JsonValueKind.String
            ? dataSourceElement.GetString()
            : null;
        // "field" follows the data_source rule: null when absent, null, or any non-string JSON
        // value.
        string? field = element.TryGetProperty("field", out JsonElement fieldElement) && fieldElement.ValueKind == JsonValueKind.String
            ? fieldElement.GetString()
            : null;
        // The values are passed through unchecked, so two declarations with the same or empty id
        // both parse.
        return new BBT_DslSourceSpec(id, kind, dataSource, field);
    }
}

/// <summary>
/// Base type for PelviTec strategy DSL expression tree nodes.
/// </summary>
public abstract record BBT_DslExpression {
}

/// <summary>
/// Represents a numeric literal in the DSL expression tree.
/// </summary>
/// <param name="Value">Gets the literal decimal value.</param>
public sealed record BBT_DslConstantExpression(decimal Value) : BBT_DslExpression;

/// <summary>
/// Represents a Boolean literal in the DSL expression tree.
/// </summary>
/// <param name="Value">Gets the literal Boolean value.</param>
public sealed record BBT_DslConstantBoolExpression(bool Value) : BBT_DslExpression;

/// <summary>
/// Represents a reference to a data source field.
/// </summary>
/// <param name="DataSource">Gets the referenced source id.</param>
/// <param name="Field">Gets the referenced field name.</param>
public sealed record BBT_DslSourceExpression(string DataSource, string Field) : BBT_DslExpression;

/// <summary>
/// Represents an intraday bucket statistic call.
/// </summary>
/// <param name="DataSource">Gets the intraday source id.</param>
/// <param name="Metric">Gets the metric name.</param>
/// <param name="LookbackYears">Gets an optional lookback in years.</param>
/// <param name="FromDate">Gets an optional explicit range start.</param>
/// <param name="ToDate">Gets an optional explicit range end.</param>
/// <param name="WeekdayBitmask">Gets an optional weekday filter.</param>
public sealed record BBT_DslIntradayBucketStatExpression(
    string DataSource,
    string Metric,
    int? LookbackYears,
    DateOnly? FromDate,
    DateOnly? ToDate,
    int? WeekdayBitmask) : BBT_DslExpression;

/// <summary>
/// Represents a unary operation in the expression tree.
/// </summary>
/// <param name="Operator">Gets the unary operator.</param>
/// <param name="Argument">Gets the child AST expression node.</param>
public sealed record BBT_DslUnaryExpression(string Operator, BBT_DslExpression Argument) : BBT_DslExpression;

/// <summary>
/// Represents a binary operation in the expression tree.
/// </summary>
/// <param name="Operator">Gets the binary operator used between the left and right parts of the statement.</param>
/// <param name="Left">Gets the left AST expression node.</param>
/// <param name="Right">Gets the right AST expression node.</param>
public sealed record BBT_DslBinaryExpression(string Operator, BBT_DslExpression Left, BBT_DslExpression Right) : BBT_DslExpression;
