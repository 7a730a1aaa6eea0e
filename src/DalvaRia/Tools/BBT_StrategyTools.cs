/*
 * Exposes MCP tools over the strategy, run and portfolio store, with the constructor-injected
 * services doing the work. Each tool returns a JSON string built by BBT_ToolResult.Ok or Error.
 * apply_strategy_spec first merges extra spec fields from the raw request arguments, then parses
 * the spec and applies it, and finally appends the merge warnings to the result. Deleting tools
 * require allow_deletes in context_json, and enqueueing a run requires allow_run_execution_tools;
 * both are read through BBT_ApplyContext.TryParse.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Services;
using DalvaRia.Specs;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

/// <summary>
/// The MCP tools: each one hands its arguments to the services and returns their JSON result.
/// </summary>
[McpServerToolType]
public sealed class BBT_StrategyTools
{
    /// <summary>
    /// These four types match the singletons registered in AddDalvaRiaServices.
    /// </summary>
    private readonly BBT_DatabaseService _databaseService;
    private readonly FendeVoParser _parser;
    private readonly FendeVoApplyService _applyService;
    private readonly FendeVoExportService _exportService;

    public BBT_StrategyTools(BBT_DatabaseService databaseService, FendeVoParser parser, FendeVoApplyService applyService, FendeVoExportService exportService)
    {
        _databaseService = databaseService;
        _parser = parser;
        _applyService = applyService;
        _exportService = exportService;
    }

    // ========== SPEC ==========

    [McpServerTool(Name = "apply_strategy_spec"), Description("Creates or updates a strategy (leg groups, legs, indicators, triggers) from a spec JSON (version 1).")]
    public Task<string> ApplyStrategySpecAsync(
        RequestContext<CallToolRequestParams> request,
        [Description("The spec JSON (may be wrapped in ```json fences).")] string spec_json,
        [Description("Optional context JSON: request_id, user_id, allow_deletes, allow_run_execution_tools, strategy_apply_intent, enforced_strategy_id, user_message.")] string? context_json = null)
    {
        // The raw tool arguments are copied so the merger can see fields sent beside spec_json. A
        // missing Params or Arguments gives an empty dictionary, so nothing is merged.
        var arguments = request.Params?.Arguments is { } args
            ? new Dictionary<string, JsonElement>(args)
            : new Dictionary<string, JsonElement>();
        // The overload below holds the logic, so it can be called without an MCP request.
        return ApplyStrategySpecAsync(spec_json, context_json, arguments);
    }

    /// <summary>
    /// Spec fields a client sent beside spec_json are merged in first; the merge warnings are
    /// added to the result's warnings.
    /// </summary>
    public async Task<string> ApplyStrategySpecAsync(string specJson, string? contextJson, IReadOnlyDictionary<string, JsonElement> arguments)
    {
        // A null result from the merger means the spec JSON is used as sent.
        var mergedSpecJson = FendeVoEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments(specJson, arguments, out var mergeWarnings) ?? specJson;

        string result;
        // A parse failure returns the parser's code, message and details, and nothing is applied.
        if (!_parser.TryParseV1(mergedSpecJson, out var spec, out var errorCode, out var errorMessage, out var errorDetails))
        {
            result = BBT_ToolResult.Error(errorCode, errorMessage, errorDetails);
        }
        else
        {
            // The context may be null when context_json is absent or unreadable; ApplyAsync
            // receives it as given.
            result = await _applyService.ApplyAsync(spec, BBT_ApplyContext.TryParse(contextJson));
        }

        // Without merge warnings the result string is returned untouched, keeping its formatting.
        if (mergeWarnings.Count == 0) return result;

        // The result is reparsed as a JSON object. Merge warnings go after any existing ones: [a]
        // plus [m] gives [a, m]. The output is re-indented.
        var resultObj = JsonNode.Parse(result)!.AsObject();
        var warnings = resultObj["warnings"] as JsonArray ?? new JsonArray();
        foreach (var w in mergeWarnings) warnings.Add(w);
        // The reassignment is needed when the array was newly created above.
        resultObj["warnings"] = warnings;
        return resultObj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Delegates entirely to the export service.
    /// </summary>
    [McpServerTool(Name = "export_strategy_spec"), Description("Exports a stored strategy as spec JSON (version 1).")]
    public Task<string> ExportStrategySpecAsync(long strategy_id) => _exportService.ExportAsync(strategy_id);

    // ========== STRATEGIES ==========

    [McpServerTool(Name = "list_strategies"), Description("Lists all strategies, newest first.")]
    public async Task<string> ListStrategiesAsync()
    {
        var strategies = await _databaseService.ListStrategiesAsync();
        return BBT_ToolResult.Ok("strategy_list", null, null, null, null, null, new { strategies });
    }

    [McpServerTool(Name = "find_strategies_by_name"), Description("Finds strategies by exact name, else by part of the name.")]
    public async Task<string> FindStrategiesByNameAsync(string strategy_name, int limit = 10)
    {
        var strategies = await _databaseService.FindStrategiesByNameAsync(strategy_name, limit);
        return BBT_ToolResult.Ok("strategy_list", null, null, null, null, null, new { strategies });
    }

    [McpServerTool(Name = "get_strategy_by_id"), Description("Reads one strategy.")]
    public async Task<string> GetStrategyByIdAsync(long strategy_id)
    {
        var strategy = await _databaseService.GetStrategyByIdAsync(strategy_id);
        // A missing strategy becomes NOT_FOUND; otherwise its id and name head the result.
        return strategy is null
            ? NotFound("Strategie", strategy_id)
            : BBT_ToolResult.Ok("strategy", strategy.Id, strategy.Name, null, null, null, new { strategy });
    }

    [McpServerTool(Name = "delete_strategy"), Description("Deletes a strategy with its leg groups, legs, indicators and triggers; needs allow_deletes=true in context_json.")]
    public async Task<string> DeleteStrategyAsync(long strategy_id, string? context_json = null)
    {
        // DeletesDenied returns an error string or null, and any error ends the call before the
        // database is touched.
        if (DeletesDenied(context_json) is { } denied) return denied;
        // A false result from the service is reported as NOT_FOUND.
        return await _databaseService.DeleteStrategyAsync(strategy_id)
            ? BBT_ToolResult.Ok("strategy", strategy_id, null, null, null, null, new { deleted = true })
            : NotFound("Strategie", strategy_id);
    }

    // ========== RUNS ==========

    [McpServerTool(Name = "list_strategy_runs"), Description("Lists strategy runs, optionally of one strategy and/or with one status.")]
    public async Task<string> ListStrategyRunsAsync(long? strategy_id = null, string? status = null, int limit = 50)
    {
        var runs = await _databaseService.ListStrategyRunsAsync(strategy_id, status, limit);
        return BBT_ToolResult.Ok("strategy_run_list", null, null, null, null, null, new { runs });
    }

    [McpServerTool(Name = "get_strategy_run_by_id"), Description("Reads one strategy run with its params and summary.")]
    public async Task<string> GetStrategyRunByIdAsync(long run_id)
    {
        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        return run is null
            ? NotFound("Run", run_id)
            : BBT_ToolResult.Ok("strategy_run", run.Id, run.StrategyName, null, null, null, new { run });
    }

    [McpServerTool(Name = "enqueue_strategy_run"), Description("Queues a backtest run of a strategy; needs allow_run_execution_tools=true in context_json (user_id is taken from there).")]
    public async Task<string> EnqueueStrategyRunAsync(long strategy_id, string? context_json = null, int priority = 0)
    {
        var context = BBT_ApplyContext.TryParse(context_json);
        // `!= true` rejects both a null context and an explicit false.
        if (context?.AllowRunExecutionTools != true)
        {
            return BBT_ToolResult.Error("POLICY_DENIED", "Run/Execution-Aktionen sind nur mit allow_run_execution_tools=true erlaubt.", new { strategy_id });
        }

        // The user id comes from the context, which is non-null past the check above.
        var job = await _databaseService.EnqueueStrategyRunAsync(strategy_id, context.UserId, priority);
        // A failed enqueue reports the service's error, or an empty message, together with the id
        // of any running run.
        return job.Ok
            ? BBT_ToolResult.Ok("job", job.JobId, null, null, null, null, new { job_id = job.JobId, position = job.Position, note = job.Note })
            : BBT_ToolResult.Error("ENQUEUE_FAILED", job.Error ?? "", new { strategy_id, running_run_id = job.RunningRunId });
    }

    [McpServerTool(Name = "get_run_trades_for_statistics"), Description("Reads the closed trades of a run (group or leg level) with P&L, multiplier and option symbol.")]
    public async Task<string> GetRunTradesForStatisticsAsync(long run_id)
    {
        var payload = await _databaseService.GetRunTradesForStatisticsAsync(run_id);
        // A null payload is reported as a VALIDATION_ERROR about run_id, whatever the service's
        // reason was.
        return payload is null
            ? BBT_ToolResult.Error("VALIDATION_ERROR", "run_id muss > 0 sein.", new { run_id })
            : BBT_ToolResult.Ok("run_trades", run_id, null, null, null, null, payload);
    }

    // ========== PORTFOLIOS ==========

    [McpServerTool(Name = "list_portfolios"), Description("Lists portfolios, newest first.")]
    public async Task<string> ListPortfoliosAsync(int limit = 100)
    {
        var portfolios = await _databaseService.ListPortfoliosAsync(limit);
        return BBT_ToolResult.Ok("portfolio_list", null, null, null, null, null, new { portfolios });
    }

    [McpServerTool(Name = "get_portfolio_by_id"), Description("Reads one portfolio.")]
    public async Task<string> GetPortfolioByIdAsync(long portfolio_id)
    {
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        return portfolio is null
            ? NotFound("Portfolio", portfolio_id)
            : BBT_ToolResult.Ok("portfolio", portfolio.Id, portfolio.Name, null, null, null, new { portfolio });
    }

    [McpServerTool(Name = "create_portfolio"), Description("Creates a portfolio.")]
    public async Task<string> CreatePortfolioAsync(string name, string? description = null)
    {
        var portfolioId = await _databaseService.CreatePortfolioAsync(name, description);
        // The new id is returned both as the entity id and in the payload.
        return BBT_ToolResult.Ok("portfolio", portfolioId, name, new { portfolio_id = portfolioId });
    }

    [McpServerTool(Name = "update_portfolio"), Description("Renames a portfolio and/or sets or clears its description.")]
    public async Task<string> UpdatePortfolioAsync(long portfolio_id, string? name = null, string? description = null, bool clear_description = false)
    {
        // Name and description pass through as given; a false result becomes NOT_FOUND.
        return await _databaseService.UpdatePortfolioAsync(portfolio_id, name, description, clear_description)
            ? BBT_ToolResult.Ok("portfolio", portfolio_id, name, null, null, null, new { updated = true })
            : NotFound("Portfolio", portfolio_id);
    }

    [McpServerTool(Name = "delete_portfolio"), Description("Deletes a portfolio; needs allow_deletes=true in context_json.")]
    public async Task<string> DeletePortfolioAsync(long portfolio_id, string? context_json = null)
    {
        if (DeletesDenied(context_json) is { } denied) return denied;
        return await _databaseService.DeletePortfolioAsync(portfolio_id)
            ? BBT_ToolResult.Ok("portfolio", portfolio_id, null, null, null, null, new { deleted = true })
            : NotFound("Portfolio", portfolio_id);
    }

    [McpServerTool(Name = "list_portfolio_runs"), Description("Lists the runs of a portfolio.")]
    public async Task<string> ListPortfolioRunsAsync(long portfolio_id, int limit = 200)
    {
        var runs = await _databaseService.ListPortfolioRunsAsync(portfolio_id, limit);
        return BBT_ToolResult.Ok("portfolio_run_list", portfolio_id, null, null, null, null, new { runs });
    }

    [McpServerTool(Name = "add_run_to_portfolio"), Description("Adds a run to a portfolio; a run already in it is reported, not an error.")]
    public async Task<string> AddRunToPortfolioAsync(long portfolio_id, long run_id)
    {
        var result = await _databaseService.AddRunToPortfolioAsync(portfolio_id, run_id);
        // A run already in the portfolio comes back with the service's added and already_exists
        // flags, not as an error.
        return BBT_ToolResult.Ok("portfolio_run", portfolio_id, null, null, null, null, new { run_id, added = result.Added, already_exists = result.AlreadyExists });
    }

    [McpServerTool(Name = "remove_run_from_portfolio"), Description("Removes a run from a portfolio; needs allow_deletes=true in context_json.")]
    public async Task<string> RemoveRunFromPortfolioAsync(long portfolio_id, long run_id, string? context_json = null)
    {
        if (DeletesDenied(context_json) is { } denied) return denied;
        // There is no NOT_FOUND path here: the service's removed value is returned as it is.
        var removed = await _databaseService.RemoveRunFromPortfolioAsync(portfolio_id, run_id);
        return BBT_ToolResult.Ok("portfolio_run", portfolio_id, null, null, null, null, new { run_id, removed });
    }

    [McpServerTool(Name = "remove_all_runs_from_portfolio"), Description("Removes every run from a portfolio; needs allow_deletes=true in context_json.")]
    public async Task<string> RemoveAllRunsFromPortfolioAsync(long portfolio_id, string? context_json = null)
    {
        if (DeletesDenied(context_json) is { } denied) return denied;
        var removed = await _databaseService.RemoveAllRunsFromPortfolioAsync(portfolio_id);
        return BBT_ToolResult.Ok("portfolio_run", portfolio_id, null, null, null, null, new { removed });
    }

    private static string? DeletesDenied(string? contextJson)
    {
        // Only an explicit allow_deletes of true permits deletes; a missing, false or unreadable
        // context denies them.
        return BBT_ApplyContext.TryParse(contextJson)?.AllowDeletes == true
            ? null
            : BBT_ToolResult.Error("POLICY_DENIED", "Löschen ist nur mit allow_deletes=true erlaubt (expliziter Lösch-Intent).");
    }

    private static string NotFound(string entity, long id)
    {
        // The entity label and id go into the message, and the id is also put into details.
        return BBT_ToolResult.Error("NOT_FOUND", $"{entity} {id} nicht gefunden.", new { id });
    }
}
