/*
 * Checks two spec readers against inline JSON. FendeVoParser.TryParseV1 reports failure through an
 * error code and message, while BBT_DslSpec.ParseFromConfigJson builds an expression tree and
 * throws on bad input.
 */
using DalvaRia.Specs;
using PelviTec;

namespace DalvaRia.Tests;

public class SpecParsingTests
{
    [Fact]
    public void TryParseV1_ReadsFencedSpecWithAllEntityKinds()
    {
        // The spec sits inside a markdown json fence and has padded values, so the parser has to
        // strip the fence and trim text for the test to pass.
        var json = """
            ```json
            {"apply_mode":" Merge ","strategy":{"key":" s1 ","name":"S","symbol":"SPXW","require_dsl_exit":true},
             "leg_groups":[{"key":"g1","name":"G"}],
             "legs":[{"key":"l1","group_key":"g1","depend_leg_key":"l0"}],
             "indicators":[{"key":"i1","kind":"data","name":"I"}],
             "triggers":[{"key":"t1","type":"weekday","indicator_key":"i1"}],
             "delete_legs":["A"," a ",5,""]}
            ```
            """;

        Assert.True(new FendeVoParser().TryParseV1(json, out var spec, out _, out _, out _));
        // " Merge " must come back trimmed and lowercased, and Version must be "1" although the
        // JSON never sets it.
        Assert.Equal("merge", spec.ApplyMode);
        Assert.Equal("1", spec.Version);
        Assert.Equal("s1", spec.Strategy.Key);
        Assert.True(spec.Strategy.RequireExit);
        Assert.Equal("g1", Assert.Single(spec.Legs).GroupKey);
        Assert.Equal("data", Assert.Single(spec.Indicators).Kind);
        Assert.Equal("i1", Assert.Single(spec.Triggers).IndicatorKey);
        // Of "A", " a ", 5 and "", only "A" may remain: the number, the empty string and the
        // padded lowercase duplicate all drop out.
        Assert.Equal(new[] { "A" }, spec.DeleteLegs);
    }

    /// <summary>
    /// Empty input is a validation error, but a leading byte-order mark is a parse error. The other
    /// cases are well-formed JSON that fails on version 2, apply mode replace, a strategy without
    /// key, a leg with only a key and a trigger with no type.
    /// </summary>
    [Theory]
    [InlineData("", "VALIDATION_ERROR")]
    [InlineData("{not json", "JSON_PARSE_ERROR")]
    [InlineData("\uFEFF{}", "JSON_PARSE_ERROR")]
    [InlineData("{\"version\":\"2\",\"strategy\":{\"key\":\"s\"}}", "VALIDATION_ERROR")]
    [InlineData("{\"apply_mode\":\"replace\",\"strategy\":{\"key\":\"s\"}}", "VALIDATION_ERROR")]
    [InlineData("{\"strategy\":{\"name\":\"no key\"}}", "VALIDATION_ERROR")]
    [InlineData("{\"strategy\":{\"key\":\"s\"},\"legs\":[{\"key\":\"l\"}]}", "VALIDATION_ERROR")]
    [InlineData("{\"strategy\":{\"key\":\"s\"},\"triggers\":[{\"key\":\"t\"}]}", "VALIDATION_ERROR")]
    public void TryParseV1_RejectsWithErrorCode(string json, string expectedCode)
    {
        Assert.False(new FendeVoParser().TryParseV1(json, out _, out var code, out var message, out _));
        Assert.Equal(expectedCode, code);
        // Every failure must also carry a non-blank message.
        Assert.False(string.IsNullOrWhiteSpace(message));
    }

    [Fact]
    public void ParseFromConfigJson_ReadsWrappedSpecWithDebugOutputs()
    {
        // The spec is nested under dsl_spec, and the rolling_mean window is an object with a size.
        var spec = BBT_DslSpec.ParseFromConfigJson("""
            {"dsl_spec":{"session":{"open":"09:30","close":"10:00"},
             "expression":{"kind":"gt","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},
                           "right":{"kind":"rolling_mean","window":{"size":3},"expr":{"kind":"source","data_source":"SPX_MINUTE","field":"close"}}},
             "debug_outputs":[{"name":"close","expr":{"kind":"source","data_source":"SPX_MINUTE","field":"close"}}]}}
            """);

        var binary = Assert.IsType<BBT_DslBinaryExpression>(spec.Expression);
        Assert.Equal("gt", binary.Operator);
        Assert.Equal("close", Assert.Single(spec.DebugOutputs).Name);
    }

    /// <summary>
    /// Rejected: a bare-number window with its operand under "expression" rather than "expr", an
    /// unknown kind, and the camelCase debugOutputs key.
    /// </summary>
    [Theory]
    [InlineData("{\"expression\":{\"kind\":\"rolling_mean\",\"window\":3,\"expression\":{\"kind\":\"const\",\"value\":1}}}")]
    [InlineData("{\"expression\":{\"kind\":\"nope\"}}")]
    [InlineData("{\"debugOutputs\":[]}")]
    public void ParseFromConfigJson_RejectsBadConfig(string json)
    {
        // ThrowsAny also accepts subclasses of ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => BBT_DslSpec.ParseFromConfigJson(json));
    }
}
