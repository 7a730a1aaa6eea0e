/*
 * Reads a DSL config file, computes it over the given date range with
 * BBT_DslEngine.ComputeValuesWithDebug, and prints a tab-separated table to stdout. The table has
 * one row per timestamp of the main series, in ascending order, a main column, and one column per
 * debug output. The program returns exit code 2 when arguments are missing, 1 on argument or
 * not-supported errors, and 0 on success.
 */
using System.Globalization;
using PelviTec;

// Computes a DSL config over the market-data tables and prints the main series and every debug
// output per session minute.
if (args.Length < 4)
{
    Console.Error.WriteLine("Usage: DslCompute <data-connection-string> <dsl-config.json> <from yyyy-MM-dd> <to yyyy-MM-dd> [log-file-path]");
    return 2;
}

// The optional fifth argument overrides the log path.
BBT_FileLogger.InitFileLogger(args.Length > 4 ? args[4] : "logs/dslcompute", BBT_FileLogger.LOGTYPE.ALL);
try
{
    var spec = BBT_DslSpec.ParseFromConfigJson(File.ReadAllText(args[1]));
    var context = new BBT_DslBacktestContext(DateOnly.Parse(args[2], CultureInfo.InvariantCulture), DateOnly.Parse(args[3], CultureInfo.InvariantCulture));
    var result = BBT_DslEngine.ComputeValuesWithDebug(args[0], context, spec);

    // The debug column order is captured once, so the header and every row use the same order.
    var names = result.DebugOutputs.Keys.ToList();
    Console.WriteLine(string.Join('\t', new[] { "timestamp", "main" }.Concat(names)));
    foreach (var (timestamp, value) in result.Main.OrderBy(kv => kv.Key))
    {
        // Rows follow the main series only, so a debug value at a timestamp the main series lacks
        // is never printed.
        var debugValues = names.Select(n => Format(result.DebugOutputs[n].GetValueOrDefault(timestamp)));
        Console.WriteLine(string.Join('\t', new[] { timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), Format(value) }.Concat(debugValues)));
    }
    return 0;
}
catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
{
    // Other exception types propagate, and the finally block still stops the logger.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
finally
{
    BBT_FileLogger.StopLogging();
}

static string Format(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "null";
