/*
 * Gives integration tests a MariaDB connection and a BBT_StrategyTools built through the program's
 * own service registration. It also adds helpers for raw SQL, parsing tool results as JSON, and
 * unique keys. Each helper opens its own connection or provider.
 */
using System.Text.Json;
using DalvaRia.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;

namespace DalvaRia.Tests;

/// <summary>
/// The local MariaDB of db/setup.sh (BBT_TEST_DB overrides server and credentials), and the tools
/// joined the way the program joins them.
/// </summary>
public static class TestDb
{
    /// <summary>
    /// A set BBT_TEST_DB replaces the whole base string, but Database is always overwritten by the
    /// argument, so the variable cannot choose the schema.
    /// </summary>
    public static string ConnectionString(string database = "bbt_user") =>
        new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("BBT_TEST_DB")
            ?? "Server=127.0.0.1;Port=3306;User ID=bbt;Password=bbt_pw;SslMode=Disabled") { Database = database }.ConnectionString;

    /// <summary>
    /// A fresh service provider is built per call, and allowEveryMinuteSchedule is stored as "True"
    /// or "False" under the preflight option key.
    /// </summary>
    public static BBT_StrategyTools Tools(string database = "bbt_user", bool allowEveryMinuteSchedule = false)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:UserSchema"] = ConnectionString(database),
                ["SYSAFEN_PreflightEnterpriseOptions:AllowEveryMinuteScheduleWithoutThrottling"] = allowEveryMinuteSchedule.ToString()
            })
            .Build();
        return new ServiceCollection()
            .AddLogging()
            .AddDalvaRiaServices(configuration)
            .AddSingleton<BBT_StrategyTools>()
            .BuildServiceProvider()
            .GetRequiredService<BBT_StrategyTools>();
    }

    /// <summary>
    /// Always passes an empty argument dictionary, so only the spec and context vary.
    /// </summary>
    public static Task<string> ApplyAsync(this BBT_StrategyTools tools, string specJson, string? contextJson = null) =>
        tools.ApplyStrategySpecAsync(specJson, contextJson, new Dictionary<string, JsonElement>());

    /// <summary>Runs SQL with @p0, @p1 ... and returns the first column of the first row (or the insert id).</summary>
    public static object? Sql(string sql, params object?[] values) => SqlIn("bbt_user", sql, values);

    public static object? SqlIn(string database, string sql, params object?[] values)
    {
        using var conn = new MySqlConnection(ConnectionString(database));
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        // Value i binds to @p{i}, and null becomes DBNull so it reaches MySQL as NULL.
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);
        var result = cmd.ExecuteScalar();
        // For statements starting with INSERT, ignoring case and leading whitespace, the
        // auto-increment id replaces the scalar result.
        return sql.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase) ? cmd.LastInsertedId : result;
    }

    public static JsonElement Json(string toolResult) => JsonDocument.Parse(toolResult).RootElement;

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens, so "leg" yields "leg_"
    /// followed by 32 characters.
    /// </summary>
    public static string UniqueKey(string prefix) => $"{prefix}_{Guid.NewGuid():N}";
}
