/*
 * Typed view of a version 1 spec: each collection item keeps its key fields as properties and its
 * full JSON as Raw. The top level keeps the whole object in RootRaw, so fields without a property
 * are still readable from the raw JSON. Every required member must be set in the object
 * initializer.
 */
using System.Text.Json;

namespace DalvaRia.Specs;

/// <summary>
/// Parsed spec format version 1; RootRaw keeps the whole spec object for fields not mapped here.
/// </summary>
public sealed class FendeVoV1
{
    /// <summary>
    /// A JsonElement stays readable only while the JsonDocument it came from is alive, unless it
    /// was cloned.
    /// </summary>
    public required JsonElement RootRaw { get; init; }
    public required string Version { get; init; }
    public required string ApplyMode { get; init; }
    public required FendeVoStrategy Strategy { get; init; }
    public required IReadOnlyList<FendeVoLegGroup> LegGroups { get; init; }
    public required IReadOnlyList<FendeVoLeg> Legs { get; init; }
    public required IReadOnlyList<FendeVoIndicator> Indicators { get; init; }
    public required IReadOnlyList<FendeVoTrigger> Triggers { get; init; }
    /// <summary>
    /// These four delete lists hold plain strings, separate from the item collections above.
    /// </summary>
    public required IReadOnlyList<string> DeleteIndicators { get; init; }
    public required IReadOnlyList<string> DeleteTriggers { get; init; }
    public required IReadOnlyList<string> DeleteLegGroups { get; init; }
    public required IReadOnlyList<string> DeleteLegs { get; init; }
}

public sealed class FendeVoLegGroup
{
    public required string Key { get; init; }
    public string? Name { get; init; }
    public required JsonElement Raw { get; init; }
}

public sealed class FendeVoLeg
{
    public required string Key { get; init; }
    /// <summary>
    /// GroupKey is required, while the dependency on another leg is optional.
    /// </summary>
    public required string GroupKey { get; init; }
    public string? DependLegKey { get; init; }
    public required JsonElement Raw { get; init; }
}

public sealed class FendeVoIndicator
{
    public required string Key { get; init; }
    public string? Name { get; init; }
    public string? Kind { get; init; }
    public required JsonElement Raw { get; init; }
}

public sealed class FendeVoTrigger
{
    public required string Key { get; init; }
    public required string Type { get; init; }
    public string? Name { get; init; }
    public string? IndicatorKey { get; init; }
    public required JsonElement Raw { get; init; }
}
