/*
 * Reads and writes strategy definitions, key-to-id mappings, portfolios and run results in a
 * per-user MySQL schema, and queue jobs in a second database reached through the same connection
 * string with only the database name swapped. Most methods that take a transaction go through
 * WithUserConnectionAsync. It runs their command on the connection of a caller-supplied
 * transaction, or else on a fresh connection opened and disposed around the call, so several
 * writes can share one transaction from BeginUserTransactionScopeAsync. Methods without a
 * transaction parameter open their own connection. No connection is kept between calls, and each
 * reader is closed before the next command runs on its connection.
 */
using System.Data;
using System.Collections.Generic;
using PelviTec;
using PelviTec.DataStructures;
using MySql.Data.MySqlClient;
using Microsoft.Extensions.Logging;

namespace DalvaRia.Services;

public class BBT_DatabaseService : IDisposable
{
    /// <summary>
    /// Result of EnqueueStrategyRunAsync. Ok true comes with JobId and a 1-based Position, either
    /// for a newly inserted job or for an existing queued one. Ok false comes with Error when the
    /// id is invalid or the strategy is already active. RunningRunId is filled only when the active
    /// instance was found in strategy_run, not when it was found as a running job_queue row.
    /// </summary>
    public sealed class BBT_EnqueueJobResult
    {
        public bool Ok { get; set; }
        public long JobId { get; set; }
        /// <summary>
        /// One plus the number of queued jobs ordered ahead of this one by higher priority, or by
        /// equal priority and earlier created_at; computed by GetQueuedPositionAsync.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Holds already_queued when an existing queued job for the same strategy and user is
        /// returned instead of a new insert; stays null for a fresh insert and for every failure.
        /// </summary>
        public string? Note { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Id of the strategy_run row in preparing or running state that blocked the enqueue; null
        /// in every other outcome.
        /// </summary>
        public long? RunningRunId { get; set; }
    }

    /// <summary>
    /// User-schema connection string. Its Database value is what GetUserSchemaName reports, and it
    /// is what EnqueueStrategyRunAsync writes into args_json so the queued job names its schema.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<BBT_DatabaseService> _logger;
    /// <summary>
    /// Same server settings and credentials as _connectionString but with Database forced to BBT.
    /// It serves job_queue access and ExecuteInAuthDbAsync and is never used for the strategy
    /// tables.
    /// </summary>
    private readonly string _authConnectionString;

    public BBT_DatabaseService(string connectionString, ILogger<BBT_DatabaseService> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
        // The builder parses the user string so only the Database key is replaced and host,
        // credentials and options carry over. A connection string the builder cannot parse makes
        // the constructor throw, so a bad configuration fails at construction rather than on first
        // use.
        var authBuilder = new MySqlConnectionStringBuilder(_connectionString)
        {
            Database = "BBT"
        };
        _authConnectionString = authBuilder.ConnectionString;
    }

    /// <summary>
    /// Exposes the unmodified user connection string so callers can open further connections to the
    /// same schema outside this class.
    /// </summary>
    public string UserSchemaConnectionString => _connectionString;

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. Every method
    /// below does this with await using or through WithUserConnectionAsync's finally block.
    /// </summary>
    public async Task<MySqlConnection> CreateOpenUserConnectionAsync()
    {
        var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// Auth-database twin of CreateOpenUserConnectionAsync; private, so other classes reach the
    /// auth database only through ExecuteInAuthDbAsync.
    /// </summary>
    private async Task<MySqlConnection> CreateOpenAuthConnectionAsync()
    {
        var conn = new MySqlConnection(_authConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// Opens a dedicated user connection and starts a transaction on it, ReadCommitted unless the
    /// caller asks otherwise. Passing the scope's transaction to the methods below makes them all
    /// run on that one connection, so their changes commit or roll back together.
    /// </summary>
    public async Task<BBT_UserDbTransactionScope> BeginUserTransactionScopeAsync(
        IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        var conn = await CreateOpenUserConnectionAsync();
        try
        {
            // If BeginTransaction throws, the catch disposes the just-opened connection before
            // rethrowing, so nothing is left open. On success this method keeps no reference, and
            // the connection and transaction live only inside the returned scope.
            var tx = conn.BeginTransaction(isolationLevel);
            return new BBT_UserDbTransactionScope(conn, tx);
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Central connection policy for user-schema work. If a transaction with a connection is
    /// supplied, the action runs on that connection, which is neither opened nor closed here
    /// because the transaction's owner controls it. Otherwise a fresh connection is opened, handed
    /// to the action and disposed afterwards, whether the action returns or throws.
    /// </summary>
    private async Task<T> WithUserConnectionAsync<T>(
        MySqlTransaction? transaction,
        Func<MySqlConnection, Task<T>> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // A null transaction, or one whose Connection is null, falls through to the
        // fresh-connection path, so the action then runs outside any transaction.
        if (transaction?.Connection != null)
        {
            return await action(transaction.Connection);
        }

        // conn stays null when opening fails, so the finally block disposes only a connection that
        // was actually created. Exceptions from opening or from the action still propagate to the
        // caller.
        MySqlConnection? conn = null;
        try
        {
            conn = await CreateOpenUserConnectionAsync();
            return await action(conn);
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Adapts an action without a result to the generic overload by returning a dummy 0, so the
    /// connection handling exists in one place only.
    /// </summary>
    private async Task WithUserConnectionAsync(
        MySqlTransaction? transaction,
        Func<MySqlConnection, Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        await WithUserConnectionAsync<int>(transaction, async conn =>
        {
            await action(conn);
            return 0;
        });
    }

    /// <summary>
    /// Always opens a fresh auth connection and disposes it after the action; unlike the user
    /// variant there is no way to pass a transaction in.
    /// </summary>
    private async Task<T> WithAuthConnectionAsync<T>(
        Func<MySqlConnection, Task<T>> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        MySqlConnection? conn = null;
        try
        {
            conn = await CreateOpenAuthConnectionAsync();
            return await action(conn);
        }
        finally
        {
            if (conn != null)
            {
                await conn.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Public entry for running arbitrary commands against the auth database. The connection passed
    /// to the action is valid only until the action's task completes, so the action must not keep
    /// it.
    /// </summary>
    public async Task ExecuteInAuthDbAsync(Func<MySqlConnection, Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        await WithAuthConnectionAsync<int>(async conn =>
        {
            await action(conn);
            return 0;
        });
    }

    /// <summary>
    /// Re-parses the user connection string on each call and returns its Database value, or an
    /// empty string when none is set. It serves error messages and the args_json of queued jobs.
    /// </summary>
    private string GetUserSchemaName()
    {
        var builder = new MySqlConnectionStringBuilder(_connectionString);
        return builder.Database ?? "";
    }

    // ========== STRATEGY OPERATIONS ==========

    public async Task<List<StrategyInfo>> ListStrategiesAsync(MySqlTransaction? transaction = null)
    {
        // Returns every strategy, newest id first, with no limit. A NULL config_json becomes null;
        // the other columns are read without null checks.
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(
                "SELECT id, name, option_symbol, config_json, created_at FROM strategy ORDER BY id DESC",
                conn);
            // The command must carry the same transaction whose connection it uses; with a null
            // transaction this assignment leaves it unset. The same pairing recurs in every
            // transaction-aware method below.
            cmd.Transaction = transaction;
            var result = new List<StrategyInfo>();
            using var reader = await cmd.ExecuteReaderAsync();
            // The log line is written only after ExecuteReaderAsync returns, so a query that
            // throws leaves no SQL_EXECUTE entry; most methods below follow this order.
            BBT_FileLogger.Log($"[SQL_EXECUTE] ListStrategiesAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await reader.ReadAsync())
            {
                result.Add(new StrategyInfo
                {
                    Id = reader.GetInt64("id"),
                    Name = reader.GetString("name"),
                    OptionSymbol = reader.GetString("option_symbol"),
                    ConfigJson = reader.IsDBNull("config_json") ? null : reader.GetString("config_json"),
                    CreatedAt = reader.GetDateTime("created_at")
                });
            }
            return result;
        });
    }

    /// <summary>
    /// Name search in two stages on one fresh connection, with no transaction support. Both stages
    /// return strategies newest first, capped at limit.
    /// </summary>
    public async Task<List<StrategyInfo>> FindStrategiesByNameAsync(string strategyName, int limit = 10)
    {
        // A null, empty or whitespace-only name returns an empty list without opening a
        // connection.
        if (string.IsNullOrWhiteSpace(strategyName))
        {
            return new List<StrategyInfo>();
        }

        // Clamps limit into 1..50, so 0 becomes 1 and 80 becomes 50.
        if (limit < 1) limit = 1;
        if (limit > 50) limit = 50;

        // One connection serves both queries. Each reader is closed by its own await using block
        // before the next command runs, because a connection cannot run a second command while a
        // reader is still open.
        await using var conn = await CreateOpenUserConnectionAsync();

        // Leading and trailing whitespace is stripped before both queries, so ' Iron Condor '
        // searches for 'Iron Condor'.
        var normalized = strategyName.Trim();

        // Exact match ignoring case by lowering both sides in SQL, so 'IRON CONDOR' finds a
        // strategy stored as 'Iron Condor'.
        var exactCmd = new MySqlCommand($@"
            SELECT id, name, option_symbol, config_json, created_at
            FROM strategy
            WHERE LOWER(name) = LOWER(@name)
            ORDER BY id DESC
            LIMIT @limit", conn);
        exactCmd.Parameters.AddWithValue("@name", normalized);
        exactCmd.Parameters.AddWithValue("@limit", limit);

        var exact = new List<StrategyInfo>();
        await using (var reader = await exactCmd.ExecuteReaderAsync())
        {
            BBT_FileLogger.Log($"[SQL_EXECUTE] FindStrategiesByNameAsync_exact", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await reader.ReadAsync())
            {
                exact.Add(new StrategyInfo
                {
                    Id = reader.GetInt64("id"),
                    Name = reader.GetString("name"),
                    OptionSymbol = reader.GetString("option_symbol"),
                    ConfigJson = reader.IsDBNull("config_json") ? null : reader.GetString("config_json"),
                    CreatedAt = reader.GetDateTime("created_at")
                });
            }
        }

        // Any exact hit ends the search, so substring matches are never looked for. Searching
        // 'Iron' returns only a strategy named 'iron' even when 'Iron Condor' also exists.
        if (exact.Count > 0)
        {
            return exact;
        }

        // Fallback contains-match ignoring case: 'condor' finds 'Iron Condor' and 'Condor Wide'.
        // No hit here returns an empty list.
        var likeCmd = new MySqlCommand($@"
            SELECT id, name, option_symbol, config_json, created_at
            FROM strategy
            WHERE LOWER(name) LIKE CONCAT('%', LOWER(@name), '%')
            ORDER BY id DESC
            LIMIT @limit", conn);
        likeCmd.Parameters.AddWithValue("@name", normalized);
        likeCmd.Parameters.AddWithValue("@limit", limit);

        var like = new List<StrategyInfo>();
        await using (var reader = await likeCmd.ExecuteReaderAsync())
        {
            BBT_FileLogger.Log($"[SQL_EXECUTE] FindStrategiesByNameAsync_like", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await reader.ReadAsync())
            {
                like.Add(new StrategyInfo
                {
                    Id = reader.GetInt64("id"),
                    Name = reader.GetString("name"),
                    OptionSymbol = reader.GetString("option_symbol"),
                    ConfigJson = reader.IsDBNull("config_json") ? null : reader.GetString("config_json"),
                    CreatedAt = reader.GetDateTime("created_at")
                });
            }
        }

        return like;
    }

    public async Task<StrategyInfo?> GetStrategyByIdAsync(long strategyId, MySqlTransaction? transaction = null)
    {
        // Ids of zero or below return null without a query.
        if (strategyId <= 0)
        {
            return null;
        }

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                SELECT id, name, option_symbol, config_json, created_at
                FROM strategy
                WHERE id = @id
                LIMIT 1", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@id", strategyId);

            using var reader = await cmd.ExecuteReaderAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] GetStrategyByIdAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            // An unknown id yields null rather than an exception.
            if (!await reader.ReadAsync())
            {
                return null;
            }

            return new StrategyInfo
            {
                Id = reader.GetInt64("id"),
                Name = reader.GetString("name"),
                OptionSymbol = reader.GetString("option_symbol"),
                ConfigJson = reader.IsDBNull("config_json") ? null : reader.GetString("config_json"),
                CreatedAt = reader.GetDateTime("created_at")
            };
        });
    }

    /// <summary>
    /// Inserts one strategy and returns the auto-increment id from LastInsertedId. Inside a
    /// caller's transaction, the id is returned before commit and the row disappears if the caller
    /// rolls back.
    /// </summary>
    public async Task<long> CreateStrategyAsync(string name, string optionSymbol, string? configJson = null, MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(
                "INSERT INTO strategy (name, option_symbol, config_json) VALUES (@name, @symbol, @config)",
                conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@symbol", optionSymbol);
            // The cast to object lets the ?? operator mix a string with DBNull.Value, which is how
            // a SQL NULL is bound for a missing config.
            cmd.Parameters.AddWithValue("@config", configJson ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CreateStrategyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Strategie erstellt: {Name} ({Symbol})", name, optionSymbol);
            return cmd.LastInsertedId;
        });
    }

    /// <summary>
    /// Deletes on its own connection and cannot join a caller's transaction. It returns true when a
    /// row was removed and false for an unknown id.
    /// </summary>
    public async Task<bool> DeleteStrategyAsync(long strategyId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand("DELETE FROM strategy WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", strategyId);

        var affected = await cmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] DeleteStrategyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        return affected > 0;
    }

    /// <summary>
    /// Partial update: each non-null argument adds one SET clause, and a null argument leaves its
    /// column as stored.
    /// </summary>
    public async Task<bool> UpdateStrategyAsync(
        long strategyId,
        string? name = null,
        string? optionSymbol = null,
        string? configJson = null,
        MySqlTransaction? transaction = null)
    {
        var updates = new List<string>();
        // The command is built before any connection exists, so the column list and parameters can
        // be collected first. Connection, transaction, SQL text and @id are attached inside the
        // callback.
        using var cmd = new MySqlCommand();

        if (name != null)
        {
            updates.Add("name = @name");
            cmd.Parameters.AddWithValue("@name", name);
        }
        if (optionSymbol != null)
        {
            updates.Add("option_symbol = @symbol");
            cmd.Parameters.AddWithValue("@symbol", optionSymbol);
        }
        if (configJson != null)
        {
            updates.Add("config_json = @config");
            cmd.Parameters.AddWithValue("@config", configJson);
        }

        // With nothing to change it returns false without opening a connection, which is the same
        // result as an id that matches no row.
        if (updates.Count == 0) return false;

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            cmd.Connection = conn;
            cmd.Transaction = transaction;
            // Only the fixed fragments in updates are spliced into the SQL text, and all values
            // travel as parameters. With name and configJson given, the text becomes UPDATE
            // strategy SET name = @name, config_json = @config WHERE id = @id.
            cmd.CommandText = $"UPDATE strategy SET {string.Join(", ", updates)} WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", strategyId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] UpdateStrategyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

            // A matched row logs at information level and returns true; zero affected rows logs a
            // warning listing the attempted fields and returns false.
            if (affected > 0)
            {
                _logger.LogInformation("Strategie {Id} aktualisiert: {Fields}", strategyId, string.Join(", ", updates));
                return true;
            }

            _logger.LogWarning(
                "Strategie {Id} nicht gefunden (0 rows affected) bei Update: {Fields}",
                strategyId,
                string.Join(", ", updates));
            return false;
        });
    }

    // ========== LEG GROUP OPERATIONS ==========

    public async Task<long> CreateLegGroupAsync(
        long strategyId,
        string name,
        int quantity = 1,
        int contractsFactor = 1,
        int? minDteDays = null,
        int? maxDteDays = null,
        decimal? stopLossPct = null,
        decimal? takeProfitPct = null,
        bool stopLossUseHigh = false,
        int? earlyExitMs = null,
        decimal? slippage = null,
        string? dslExitJson = null,
        MySqlTransaction? transaction = null)
    {
        // Inserts one leg group under strategyId and returns its auto-increment id. Every optional
        // numeric setting that is null is stored as SQL NULL, not as zero.
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                INSERT INTO leg_group 
                (strategy_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json)
                VALUES 
                (@strategyId, @name, @quantity, @contractsFactor, @minDte, @maxDte, @stopLoss, @takeProfit, @slUseHigh, @earlyExit, @slippage, @dslExitJson)", conn);

            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@strategyId", strategyId);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@quantity", quantity);
            // contracts_factor is stored as at least 1, so 0 or -3 become 1 while 4 stays 4;
            // quantity is stored as passed.
            cmd.Parameters.AddWithValue("@contractsFactor", contractsFactor < 1 ? 1 : contractsFactor);
            cmd.Parameters.AddWithValue("@minDte", minDteDays ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@maxDte", maxDteDays ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@stopLoss", stopLossPct ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@takeProfit", takeProfitPct ?? (object)DBNull.Value);
            // stop_loss_use_high always gets a concrete boolean here, never NULL.
            cmd.Parameters.AddWithValue("@slUseHigh", stopLossUseHigh);
            cmd.Parameters.AddWithValue("@earlyExit", earlyExitMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@slippage", slippage ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@dslExitJson", dslExitJson ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CreateLegGroupAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("LegGroup erstellt: {Name} für Strategie {StrategyId}", name, strategyId);
            return cmd.LastInsertedId;
        });
    }

    /// <summary>
    /// Lists the leg groups of one strategy in id order on a fresh connection. A NULL
    /// contracts_factor reads back as 1 and a NULL stop_loss_use_high as false, which are the same
    /// defaults CreateLegGroupAsync writes.
    /// </summary>
    public async Task<List<LegGroupInfo>> ListLegGroupsAsync(long strategyId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand(@"
            SELECT id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json
            FROM leg_group 
            WHERE strategy_id = @strategyId 
            ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@strategyId", strategyId);

        var result = new List<LegGroupInfo>();
        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] ListLegGroupsAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        while (await reader.ReadAsync())
        {
            result.Add(new LegGroupInfo
            {
                Id = reader.GetInt64("id"),
                Name = reader.GetString("name"),
                Quantity = reader.GetInt32("quantity"),
                ContractsFactor = reader.IsDBNull("contracts_factor") ? 1 : reader.GetInt32("contracts_factor"),
                MinDteDays = reader.IsDBNull("min_dte_days") ? null : reader.GetInt32("min_dte_days"),
                MaxDteDays = reader.IsDBNull("max_dte_days") ? null : reader.GetInt32("max_dte_days"),
                StopLossPct = reader.IsDBNull("stop_loss_pct") ? null : reader.GetDecimal("stop_loss_pct"),
                TakeProfitPct = reader.IsDBNull("take_profit_pct") ? null : reader.GetDecimal("take_profit_pct"),
                StopLossUseHigh = !reader.IsDBNull("stop_loss_use_high") 
                    && reader.GetBoolean("stop_loss_use_high"),
                EarlyExitMs = reader.IsDBNull("early_exit_ms") 
                    ? null : reader.GetInt32("early_exit_ms"),
                Slippage = reader.IsDBNull("slippage") ? null : reader.GetDecimal("slippage"),
                DslExitJson = reader.IsDBNull("dsl_exit_json") ? null : reader.GetString("dsl_exit_json")
            });
        }
        return result;
    }

    /// <summary>
    /// Partial update of a leg group. A null value argument leaves its column unchanged, and each
    /// clear flag writes NULL, or 0 for stop_loss_use_high, no matter what value is also passed for
    /// that column.
    /// </summary>
    public async Task<bool> UpdateLegGroupAsync(
        long groupId,
        string? name = null,
        int? quantity = null,
        int? contractsFactor = null,
        int? minDteDays = null,
        int? maxDteDays = null,
        decimal? stopLossPct = null,
        decimal? takeProfitPct = null,
        bool? stopLossUseHigh = null,
        int? earlyExitMs = null,
        decimal? slippage = null,
        string? dslExitJson = null,
        bool clearMinDte = false,
        bool clearMaxDte = false,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        bool clearStopLossUseHigh = false,
        bool clearEarlyExit = false,
        bool clearSlippage = false,
        bool clearDslExitJson = false,
        MySqlTransaction? transaction = null)
    {
        var updates = new List<string>();
        using var cmd = new MySqlCommand();

        if (name != null) { updates.Add("name = @name"); cmd.Parameters.AddWithValue("@name", name); }
        if (quantity.HasValue) { updates.Add("quantity = @quantity"); cmd.Parameters.AddWithValue("@quantity", quantity.Value); }
        if (contractsFactor.HasValue)
        {
            updates.Add("contracts_factor = @contractsFactor");
            // The same lower bound as on insert: contractsFactor 0 is written as 1.
            cmd.Parameters.AddWithValue("@contractsFactor", contractsFactor.Value < 1 ? 1 : contractsFactor.Value);
        }

        // A clear flag wins over its value: clearMinDte with minDteDays 5 writes NULL, and no
        // @minDte parameter is bound.
        if (clearMinDte) updates.Add("min_dte_days = NULL");
        else if (minDteDays.HasValue) { updates.Add("min_dte_days = @minDte"); cmd.Parameters.AddWithValue("@minDte", minDteDays.Value); }

        if (clearMaxDte) updates.Add("max_dte_days = NULL");
        else if (maxDteDays.HasValue) { updates.Add("max_dte_days = @maxDte"); cmd.Parameters.AddWithValue("@maxDte", maxDteDays.Value); }

        if (clearStopLoss) updates.Add("stop_loss_pct = NULL");
        else if (stopLossPct.HasValue) { updates.Add("stop_loss_pct = @stopLoss"); cmd.Parameters.AddWithValue("@stopLoss", stopLossPct.Value); }

        if (clearTakeProfit) updates.Add("take_profit_pct = NULL");
        else if (takeProfitPct.HasValue) { updates.Add("take_profit_pct = @takeProfit"); cmd.Parameters.AddWithValue("@takeProfit", takeProfitPct.Value); }

        // Clearing stop_loss_use_high writes 0 rather than NULL, so the column reads back as
        // false.
        if (clearStopLossUseHigh) updates.Add("stop_loss_use_high = 0");
        else if (stopLossUseHigh.HasValue) { updates.Add("stop_loss_use_high = @slUseHigh"); cmd.Parameters.AddWithValue("@slUseHigh", stopLossUseHigh.Value); }

        if (clearEarlyExit) updates.Add("early_exit_ms = NULL");
        else if (earlyExitMs.HasValue) { updates.Add("early_exit_ms = @earlyExit"); cmd.Parameters.AddWithValue("@earlyExit", earlyExitMs.Value); }

        if (clearSlippage) updates.Add("slippage = NULL");
        else if (slippage.HasValue) { updates.Add("slippage = @slippage"); cmd.Parameters.AddWithValue("@slippage", slippage.Value); }

        if (clearDslExitJson) updates.Add("dsl_exit_json = NULL");
        else if (dslExitJson != null) { updates.Add("dsl_exit_json = @dslExitJson"); cmd.Parameters.AddWithValue("@dslExitJson", dslExitJson); }

        // With no clause collected it returns false and never touches the database.
        if (updates.Count == 0) return false;

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            cmd.Connection = conn;
            cmd.Transaction = transaction;
            cmd.CommandText = $"UPDATE leg_group SET {string.Join(", ", updates)} WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", groupId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] UpdateLegGroupAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            // Logs the listed fields even when no row matched; only the returned bool tells the
            // two cases apart.
            _logger.LogInformation("LegGroup {Id} aktualisiert: {Fields}", groupId, string.Join(", ", updates));
            return affected > 0;
        });
    }

    /// <summary>
    /// Deletes one leg group by id, optionally inside the caller's transaction; it returns false
    /// when the id matched nothing.
    /// </summary>
    public async Task<bool> DeleteLegGroupAsync(long groupId, MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand("DELETE FROM leg_group WHERE id = @id", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@id", groupId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] DeleteLegGroupAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("LegGroup {Id} gelöscht", groupId);
            return affected > 0;
        });
    }

    // ========== LEG OPERATIONS ==========

    private static (decimal criterionValue1, decimal criterionValue2, List<string> notes) NormalizeLegCriterionValues(
        string? executionType, string? optionType, string? criterionName,
        decimal criterionValue1, decimal criterionValue2)
    {
        // Returns the criterion pair adjusted to the sign rules below, plus one readable note per
        // adjustment made. Inputs that need no change come back unchanged with an empty list.
        // Execution type and criterion name are trimmed and compared ignoring case, while option
        // type is trimmed, upper-cased and must equal P or C exactly.
        var notes = new List<string>();
        var execType = (executionType ?? "").Trim();
        var optType = (optionType ?? "").Trim().ToUpperInvariant();
        var critName = (criterionName ?? "").Trim();

        // Any other option type, empty included, leaves both delta values untouched and adds no
        // note.
        var isPut = optType == "P";
        var isCall = optType == "C";
        var isBuy = execType.Equals("Buy", StringComparison.OrdinalIgnoreCase);

        var isDelta = critName.Equals("Delta", StringComparison.OrdinalIgnoreCase);
        // The leg-to-leg test needs all three words anywhere in the name, so both 'Leg to Leg
        // Strike Offset' and 'strike offset (leg to leg)' qualify.
        var isLtl = critName.Contains("Leg to Leg", StringComparison.OrdinalIgnoreCase) &&
                    critName.Contains("Strike", StringComparison.OrdinalIgnoreCase) &&
                    critName.Contains("Offset", StringComparison.OrdinalIgnoreCase);

        // Normalize Delta criteria: single PUT -> negative, single CALL -> positive (do not rely on frontend fixups)
        if (isDelta)
        {
            // The pre-normalization values are kept only to decide whether a note is needed and to
            // show old and new values in it.
            var old1 = criterionValue1;
            var old2 = criterionValue2;

            if (isPut)
            {
                // Force negative deltas for PUTs (operate on absolute value to avoid double-negation)
                criterionValue1 = -Math.Abs(criterionValue1);
                // Example for a PUT: cv1 0.30 and cv2 -0.10 become -0.30 and -0.10. cv1 changed,
                // so one note is added.
                criterionValue2 = -Math.Abs(criterionValue2);
            }
            else if (isCall)
            {
                // Force positive deltas for CALLs (operate on absolute value)
                criterionValue1 = Math.Abs(criterionValue1);
                // Example for a CALL: cv1 -0.25 and cv2 0.40 become 0.25 and 0.40.
                criterionValue2 = Math.Abs(criterionValue2);
            }

            // No note when both values already had the required sign, such as a PUT given -0.30
            // and -0.10.
            if (old1 != criterionValue1 || old2 != criterionValue2)
            {
                notes.Add($"Normalized Delta for {optType}: cv1 {old1} -> {criterionValue1}, cv2 {old2} -> {criterionValue2}");
            }
        }

        // For long legs, Leg-to-Leg Strike Offset must be relative to the short leg of that group.
        if (isBuy && isLtl)
        {
            // Only criterionValue1 is touched by this rule, and only for Buy legs; criterionValue2
            // and Sell legs keep their values.
            var old = criterionValue1;
            if (isPut && criterionValue1 > 0)
            {
                // Example: a Buy PUT offset of 10 becomes -10. Zero and values already negative
                // stay as they are.
                criterionValue1 = -criterionValue1;
                notes.Add($"Normalized Leg-to-Leg Offset for Put Buy: {old} -> {criterionValue1} (below short)");
            }
            else if (isCall && criterionValue1 < 0)
            {
                // Example: a Buy CALL offset of -5 becomes 5. Zero and positive values stay as
                // they are.
                criterionValue1 = Math.Abs(criterionValue1);
                notes.Add($"Normalized Leg-to-Leg Offset for Call Buy: {old} -> {criterionValue1} (above short)");
            }
        }

        return (criterionValue1, criterionValue2, notes);
    }

    /// <summary>
    /// Creates one leg under a leg group after normalizing its criterion values and returns the new
    /// auto-increment id.
    /// </summary>
    public async Task<long> CreateLegAsync(
        long groupId,
        string executionType,
        string optionType,
        string criterionName,
        decimal criterionValue1,
        decimal criterionValue2 = 0,
        bool highestInRange = true,
        long? dependLegId = null,
        decimal? stopLossPct = null,
        decimal? takeProfitPct = null,
        bool stopLossUseHigh = false,
        decimal? slippage = null,
        string? dslExitJson = null,
        MySqlTransaction? transaction = null)
    {
        // Normalization runs before any connection is opened, so the inserted values already carry
        // the sign rules; for example a Sell PUT with criterion Delta and value 0.2 is stored as
        // -0.2.
        var normalized = NormalizeLegCriterionValues(
            executionType,
            optionType,
            criterionName,
            criterionValue1,
            criterionValue2);

        criterionValue1 = normalized.criterionValue1;
        criterionValue2 = normalized.criterionValue2;

        // Each adjustment is logged separately at information level, which keeps the sign fixes
        // traceable.
        foreach (var note in normalized.notes)
        {
            _logger.LogInformation("Leg normalization (Create): {Note}", note);
        }

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                INSERT INTO leg 
                (group_id, execution_type, option_type, criterion_name, criterion_value1, criterion_value2, 
                 highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, dsl_exit_json)
                VALUES 
                (@groupId, @execType, @optType, @critName, @critVal1, @critVal2, 
                 @highestInRange, @dependLeg, @stopLoss, @takeProfit, @slUseHigh, @slippage, @dslExitJson)", conn);

            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@groupId", groupId);
            // The type and name strings are stored exactly as passed. Only the two criterion
            // values were adjusted, so a name such as ' delta ' still triggers normalization but
            // keeps its spacing in the table.
            cmd.Parameters.AddWithValue("@execType", executionType);
            cmd.Parameters.AddWithValue("@optType", optionType);
            cmd.Parameters.AddWithValue("@critName", criterionName);
            cmd.Parameters.AddWithValue("@critVal1", criterionValue1);
            cmd.Parameters.AddWithValue("@critVal2", criterionValue2);
            cmd.Parameters.AddWithValue("@highestInRange", highestInRange);
            // No dependency is stored as SQL NULL rather than 0.
            cmd.Parameters.AddWithValue("@dependLeg", dependLegId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@stopLoss", stopLossPct ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@takeProfit", takeProfitPct ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@slUseHigh", stopLossUseHigh);
            cmd.Parameters.AddWithValue("@slippage", slippage ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@dslExitJson", dslExitJson ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CreateLegAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Leg erstellt: {ExecType} {OptType} für LegGroup {GroupId}", executionType, optionType, groupId);
            return cmd.LastInsertedId;
        });
    }

    /// <summary>
    /// Lists the legs of one group in id order on a fresh connection. The two criterion values are
    /// read without null checks, while the optional exit settings map SQL NULL to null and NULL
    /// stop_loss_use_high to false.
    /// </summary>
    public async Task<List<LegInfo>> ListLegsAsync(long groupId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand(@"
            SELECT id, execution_type, option_type, criterion_name, criterion_value1, criterion_value2, 
                   stop_loss_pct, take_profit_pct, stop_loss_use_high, depend_leg_id, slippage, dsl_exit_json
            FROM leg 
            WHERE group_id = @groupId 
            ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@groupId", groupId);

        var result = new List<LegInfo>();
        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] ListLegsAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        while (await reader.ReadAsync())
        {
            result.Add(new LegInfo
            {
                Id = reader.GetInt64("id"),
                ExecutionType = reader.GetString("execution_type"),
                OptionType = reader.GetString("option_type"),
                CriterionName = reader.GetString("criterion_name"),
                CriterionValue1 = reader.GetDecimal("criterion_value1"),
                CriterionValue2 = reader.GetDecimal("criterion_value2"),
                StopLossPct = reader.IsDBNull("stop_loss_pct") ? null : reader.GetDecimal("stop_loss_pct"),
                TakeProfitPct = reader.IsDBNull("take_profit_pct") ? null : reader.GetDecimal("take_profit_pct"),
                StopLossUseHigh = !reader.IsDBNull("stop_loss_use_high")
                    && reader.GetBoolean("stop_loss_use_high"),
                DependLegId = reader.IsDBNull("depend_leg_id") ? null : reader.GetInt64("depend_leg_id"),
                Slippage = reader.IsDBNull("slippage") ? null : reader.GetDecimal("slippage"),
                DslExitJson = reader.IsDBNull("dsl_exit_json") ? null : reader.GetString("dsl_exit_json")
            });
        }
        return result;
    }

    /// <summary>
    /// Partial update of a leg. Criterion values are normalized like on create, and each clear flag
    /// wins over its value argument.
    /// </summary>
    public async Task<bool> UpdateLegAsync(
        long legId,
        string? executionType = null,
        string? optionType = null,
        string? criterionName = null,
        decimal? criterionValue1 = null,
        decimal? criterionValue2 = null,
        bool? highestInRange = null,
        long? dependLegId = null,
        decimal? stopLossPct = null,
        decimal? takeProfitPct = null,
        bool? stopLossUseHigh = null,
        decimal? slippage = null,
        string? dslExitJson = null,
        bool clearDependLeg = false,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        bool clearStopLossUseHigh = false,
        bool clearSlippage = false,
        bool clearDslExitJson = false,
        MySqlTransaction? transaction = null)
    {
        var updates = new List<string>();
        using var cmd = new MySqlCommand();

        // Load missing context if we need to normalize criterion values during a partial update
        var effectiveExec = executionType ?? "";
        // Starts from the supplied type and name values; blanks are filled from the stored row
        // below only if normalization needs them.
        var effectiveOpt = optionType ?? "";
        var effectiveCrit = criterionName ?? "";

        // The stored row is read only when a criterion value is changing and at least one of
        // execution type, option type or criterion name was not supplied, because the sign rules
        // need all three.
        if ((criterionValue1.HasValue || criterionValue2.HasValue) &&
            (string.IsNullOrWhiteSpace(effectiveExec) || string.IsNullOrWhiteSpace(effectiveOpt) || string.IsNullOrWhiteSpace(effectiveCrit)))
        {
            // Reuse the provided transaction connection when present
            await WithUserConnectionAsync(transaction, async conn0 =>
            {
                // The lookup runs on the caller's transaction connection when there is one, so it
                // sees that transaction's uncommitted changes; otherwise it uses a short-lived
                // connection of its own.
                using var loadCmd = new MySqlCommand(@"
                    SELECT execution_type, option_type, criterion_name
                    FROM leg
                    WHERE id = @id
                    LIMIT 1", conn0) { Transaction = transaction };
                loadCmd.Parameters.AddWithValue("@id", legId);
                using var reader = await loadCmd.ExecuteReaderAsync();
                // An unknown leg id leaves the blanks empty, so normalization changes nothing and
                // the later UPDATE matches no row and returns false.
                if (await reader.ReadAsync())
                {
                    // Supplied values take precedence, and the stored ones fill only blanks.
                    // Passing optionType C for a stored PUT therefore normalizes as a CALL.
                    if (string.IsNullOrWhiteSpace(effectiveExec)) effectiveExec = reader.GetString("execution_type");
                    if (string.IsNullOrWhiteSpace(effectiveOpt)) effectiveOpt = reader.GetString("option_type");
                    if (string.IsNullOrWhiteSpace(effectiveCrit)) effectiveCrit = reader.GetString("criterion_name");
                }
            });
        }

        if (criterionValue1.HasValue || criterionValue2.HasValue)
        {
            // A value that was not supplied enters normalization as 0 only to complete the pair,
            // and the lines below write back only supplied values. Example: only criterionValue1
            // 0.4 for a stored Sell PUT Delta leg writes -0.4 and leaves criterion_value2
            // untouched.
            var cv1 = criterionValue1 ?? 0m;
            var cv2 = criterionValue2 ?? 0m;
            var normalized = NormalizeLegCriterionValues(effectiveExec, effectiveOpt, effectiveCrit, cv1, cv2);

            if (criterionValue1.HasValue) criterionValue1 = normalized.criterionValue1;
            if (criterionValue2.HasValue) criterionValue2 = normalized.criterionValue2;

            foreach (var note in normalized.notes)
            {
                _logger.LogInformation("Leg normalization (Update): {Note}", note);
            }
        }

        // These columns are written as passed, apart from the normalization context built above,
        // which is not saved.
        if (executionType != null) { updates.Add("execution_type = @execType"); cmd.Parameters.AddWithValue("@execType", executionType); }
        if (optionType != null) { updates.Add("option_type = @optType"); cmd.Parameters.AddWithValue("@optType", optionType); }
        if (criterionName != null) { updates.Add("criterion_name = @critName"); cmd.Parameters.AddWithValue("@critName", criterionName); }
        if (criterionValue1.HasValue) { updates.Add("criterion_value1 = @critVal1"); cmd.Parameters.AddWithValue("@critVal1", criterionValue1.Value); }
        if (criterionValue2.HasValue) { updates.Add("criterion_value2 = @critVal2"); cmd.Parameters.AddWithValue("@critVal2", criterionValue2.Value); }
        if (highestInRange.HasValue) { updates.Add("highest_in_range = @highestInRange"); cmd.Parameters.AddWithValue("@highestInRange", highestInRange.Value); }
        
        // clearDependLeg writes NULL and ignores any dependLegId passed alongside.
        if (clearDependLeg) updates.Add("depend_leg_id = NULL");
        else if (dependLegId.HasValue) { updates.Add("depend_leg_id = @dependLeg"); cmd.Parameters.AddWithValue("@dependLeg", dependLegId.Value); }

        if (clearStopLoss) updates.Add("stop_loss_pct = NULL");
        else if (stopLossPct.HasValue) { updates.Add("stop_loss_pct = @stopLoss"); cmd.Parameters.AddWithValue("@stopLoss", stopLossPct.Value); }

        if (clearTakeProfit) updates.Add("take_profit_pct = NULL");
        else if (takeProfitPct.HasValue) { updates.Add("take_profit_pct = @takeProfit"); cmd.Parameters.AddWithValue("@takeProfit", takeProfitPct.Value); }

        // As with leg groups, clearing stop_loss_use_high writes 0, not NULL.
        if (clearStopLossUseHigh) updates.Add("stop_loss_use_high = 0");
        else if (stopLossUseHigh.HasValue) { updates.Add("stop_loss_use_high = @slUseHigh"); cmd.Parameters.AddWithValue("@slUseHigh", stopLossUseHigh.Value); }

        if (clearSlippage) updates.Add("slippage = NULL");
        else if (slippage.HasValue) { updates.Add("slippage = @slippage"); cmd.Parameters.AddWithValue("@slippage", slippage.Value); }

        if (clearDslExitJson) updates.Add("dsl_exit_json = NULL");
        else if (dslExitJson != null) { updates.Add("dsl_exit_json = @dslExitJson"); cmd.Parameters.AddWithValue("@dslExitJson", dslExitJson); }

        // No clause collected means false without an UPDATE. The earlier context lookup may still
        // have run if only blank type strings were supplied, but it writes nothing.
        if (updates.Count == 0) return false;

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            cmd.Connection = conn;
            cmd.Transaction = transaction;
            cmd.CommandText = $"UPDATE leg SET {string.Join(", ", updates)} WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", legId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] UpdateLegAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Leg {Id} aktualisiert: {Fields}", legId, string.Join(", ", updates));
            return affected > 0;
        });
    }

    /// <summary>
    /// Deletes one leg by id, optionally inside the caller's transaction; it returns false when the
    /// id matched nothing.
    /// </summary>
    public async Task<bool> DeleteLegAsync(long legId, MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand("DELETE FROM leg WHERE id = @id", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@id", legId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] DeleteLegAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Leg {Id} gelöscht", legId);
            return affected > 0;
        });
    }

    /// <summary>
    /// Returns the non-blank keys stored for one entity type and strategy, ordered by key as the
    /// database sorts them.
    /// </summary>
    public async Task<List<string>> ListMcpEntityKeysForStrategyAsync(
        string entityType,
        long strategyId,
        MySqlTransaction? transaction = null)
    {
        // A null or blank entity type returns an empty list without querying.
        if (string.IsNullOrWhiteSpace(entityType))
        {
            return new List<string>();
        }

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                SELECT entity_key
                FROM mcp_entity_key
                WHERE entity_type = @type
                  AND strategy_id = @sid
                ORDER BY entity_key",
                conn);
            cmd.Transaction = transaction;
            // The type is trimmed before matching, so ' indicator ' finds rows stored as
            // 'indicator'.
            cmd.Parameters.AddWithValue("@type", entityType.Trim());
            cmd.Parameters.AddWithValue("@sid", strategyId);

            var result = new List<string>();
            using var reader = await cmd.ExecuteReaderAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] ListMcpEntityKeysForStrategyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await reader.ReadAsync())
            {
                // NULL keys and whitespace-only keys are dropped, and the others are returned
                // trimmed.
                var key = reader.IsDBNull(0) ? "" : reader.GetString(0);
                key = key.Trim();
                if (key.Length > 0)
                {
                    result.Add(key);
                }
            }
            return result;
        });
    }

    // ========== INDIKATOR OPERATIONS ==========

    public async Task<long> CreateIndicatorAsync(
        long strategyId,
        string name,
        string type,
        string? indicatorType = null,
        int? accuracyMs = null,
        string? configJson = null,
        MySqlTransaction? transaction = null)
    {
        // Inserts one indicator for a strategy and returns its auto-increment id; missing
        // indicatorType, accuracyMs or configJson are stored as SQL NULL.
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                INSERT INTO strategy_indicator 
                (strategy_id, name, type, indicator_type, accuracy_ms, config_json)
                VALUES 
                (@strategyId, @name, @type, @indicatorType, @accuracyMs, @config)", conn);

            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@strategyId", strategyId);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@type", type);
            cmd.Parameters.AddWithValue("@indicatorType", indicatorType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@accuracyMs", accuracyMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@config", configJson ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CreateIndicatorAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Indikator erstellt: {Name} ({Type}) für Strategie {StrategyId}", name, type, strategyId);
            return cmd.LastInsertedId;
        });
    }

    /// <summary>
    /// Lists a strategy's indicators in id order without their config_json; GetIndicatorDetailAsync
    /// returns that column along with strategy_id.
    /// </summary>
    public async Task<List<IndicatorInfo>> ListIndicatorsAsync(long strategyId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand(@"
            SELECT id, name, type, indicator_type, accuracy_ms 
            FROM strategy_indicator 
            WHERE strategy_id = @strategyId 
            ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@strategyId", strategyId);

        var result = new List<IndicatorInfo>();
        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] ListIndicatorsAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        while (await reader.ReadAsync())
        {
            result.Add(new IndicatorInfo
            {
                Id = reader.GetInt64("id"),
                Name = reader.GetString("name"),
                Type = reader.GetString("type"),
                IndicatorType = reader.IsDBNull("indicator_type") ? null : reader.GetString("indicator_type"),
                AccuracyMs = reader.IsDBNull("accuracy_ms") ? null : reader.GetInt32("accuracy_ms")
            });
        }
        return result;
    }

    /// <summary>
    /// Loads one indicator including strategy_id and config_json on a fresh connection, or returns
    /// null when the id matches nothing.
    /// </summary>
    public async Task<BBT_IndicatorDetail?> GetIndicatorDetailAsync(long indicatorId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand(@"
            SELECT id, strategy_id, name, type, indicator_type, accuracy_ms, config_json
            FROM strategy_indicator
            WHERE id = @id
            LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@id", indicatorId);

        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] GetIndicatorDetailAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new BBT_IndicatorDetail
        {
            Id = reader.GetInt64("id"),
            StrategyId = reader.GetInt64("strategy_id"),
            Name = reader.GetString("name"),
            Type = reader.GetString("type"),
            IndicatorType = reader.IsDBNull("indicator_type") ? null : reader.GetString("indicator_type"),
            AccuracyMs = reader.IsDBNull("accuracy_ms") ? null : reader.GetInt32("accuracy_ms"),
            ConfigJson = reader.IsDBNull("config_json") ? null : reader.GetString("config_json")
        };
    }

    /// <summary>
    /// Partial update of an indicator. Only name, accuracy_ms and config_json can change here, and
    /// a null argument leaves its column unchanged.
    /// </summary>
    public async Task<bool> UpdateIndicatorAsync(
        long indicatorId,
        string? name = null,
        int? accuracyMs = null,
        string? configJson = null,
        MySqlTransaction? transaction = null)
    {
        var updates = new List<string>();
        using var cmd = new MySqlCommand();

        if (name != null) { updates.Add("name = @name"); cmd.Parameters.AddWithValue("@name", name); }
        if (accuracyMs.HasValue) { updates.Add("accuracy_ms = @accuracyMs"); cmd.Parameters.AddWithValue("@accuracyMs", accuracyMs.Value); }
        if (configJson != null) { updates.Add("config_json = @config"); cmd.Parameters.AddWithValue("@config", configJson); }

        if (updates.Count == 0) return false;

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            cmd.Connection = conn;
            cmd.Transaction = transaction;
            cmd.CommandText = $"UPDATE strategy_indicator SET {string.Join(", ", updates)} WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", indicatorId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] UpdateIndicatorAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Indikator {Id} aktualisiert: {Fields}", indicatorId, string.Join(", ", updates));
            return affected > 0;
        });
    }

    /// <summary>
    /// Deletes one indicator by id, optionally inside the caller's transaction; it returns false
    /// when the id matched nothing.
    /// </summary>
    public async Task<bool> DeleteIndicatorAsync(long indicatorId, MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand("DELETE FROM strategy_indicator WHERE id = @id", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@id", indicatorId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] DeleteIndicatorAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Indikator {Id} gelöscht", indicatorId);
            return affected > 0;
        });
    }

    // ========== TRIGGER OPERATIONS ==========

    public async Task<long> CreateTriggerAsync(
        long indicatorId,
        string triggerName,
        string triggerType,
        string? triggerJson = null,
        MySqlTransaction? transaction = null)
    {
        // A new GUID string is generated once per call and stored as trigger_id, separate from the
        // numeric row id this method returns.
        var triggerId = Guid.NewGuid().ToString();
        
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                INSERT INTO strategy_indicator_trigger 
                (indicator_id, trigger_id, trigger_name, trigger_type, trigger_json)
                VALUES 
                (@indicatorId, @triggerId, @triggerName, @triggerType, @triggerJson)", conn);

            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@indicatorId", indicatorId);
            cmd.Parameters.AddWithValue("@triggerId", triggerId);
            cmd.Parameters.AddWithValue("@triggerName", triggerName);
            cmd.Parameters.AddWithValue("@triggerType", triggerType);
            cmd.Parameters.AddWithValue("@triggerJson", triggerJson ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CreateTriggerAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Trigger erstellt: {Name} ({Type}) für Indikator {IndicatorId}", triggerName, triggerType, indicatorId);
            // Returns the numeric auto-increment id. That id, not the GUID, is what
            // UpdateTriggerAsync and DeleteTriggerAsync expect.
            return cmd.LastInsertedId;
        });
    }

    /// <summary>
    /// Lists one indicator's triggers in id order, returning both the numeric id and the GUID
    /// trigger_id for each.
    /// </summary>
    public async Task<List<TriggerInfo>> ListTriggersAsync(long indicatorId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand(@"
            SELECT id, trigger_id, trigger_name, trigger_type, trigger_json 
            FROM strategy_indicator_trigger 
            WHERE indicator_id = @indicatorId 
            ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@indicatorId", indicatorId);

        var result = new List<TriggerInfo>();
        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] ListTriggersAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        while (await reader.ReadAsync())
        {
            result.Add(new TriggerInfo
            {
                Id = reader.GetInt64("id"),
                TriggerId = reader.GetString("trigger_id"),
                TriggerName = reader.GetString("trigger_name"),
                TriggerType = reader.GetString("trigger_type"),
                TriggerJson = reader.IsDBNull("trigger_json") ? null : reader.GetString("trigger_json")
            });
        }
        return result;
    }

    /// <summary>
    /// triggerId here is the numeric row id, matched against the id column, not the GUID text from
    /// CreateTriggerAsync. A null argument leaves its column unchanged.
    /// </summary>
    public async Task<bool> UpdateTriggerAsync(
        long triggerId,
        string? triggerName = null,
        string? triggerJson = null,
        MySqlTransaction? transaction = null)
    {
        var updates = new List<string>();
        using var cmd = new MySqlCommand();

        if (triggerName != null) { updates.Add("trigger_name = @triggerName"); cmd.Parameters.AddWithValue("@triggerName", triggerName); }
        if (triggerJson != null) { updates.Add("trigger_json = @triggerJson"); cmd.Parameters.AddWithValue("@triggerJson", triggerJson); }

        if (updates.Count == 0) return false;

        return await WithUserConnectionAsync(transaction, async conn =>
        {
            cmd.Connection = conn;
            cmd.Transaction = transaction;
            cmd.CommandText = $"UPDATE strategy_indicator_trigger SET {string.Join(", ", updates)} WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", triggerId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] UpdateTriggerAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Trigger {Id} aktualisiert: {Fields}", triggerId, string.Join(", ", updates));
            return affected > 0;
        });
    }

    /// <summary>
    /// Deletes by numeric row id, optionally inside the caller's transaction; it returns false when
    /// nothing matched.
    /// </summary>
    public async Task<bool> DeleteTriggerAsync(long triggerId, MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand("DELETE FROM strategy_indicator_trigger WHERE id = @id", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@id", triggerId);

            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] DeleteTriggerAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            _logger.LogInformation("Trigger {Id} gelöscht", triggerId);
            return affected > 0;
        });
    }

    // ========== MCP KEY OPERATIONS ==========

    public async Task<bool> DeleteMcpEntityKeyAsync(
        string entityType,
        long strategyId,
        string entityKey,
        MySqlTransaction? transaction = null)
    {
        // Removes one key mapping, matching type, strategy and key exactly as passed without
        // trimming. It returns true only when a row was deleted.
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                DELETE FROM mcp_entity_key
                WHERE entity_type = @type AND strategy_id = @sid AND entity_key = @key", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@type", entityType);
            cmd.Parameters.AddWithValue("@sid", strategyId);
            cmd.Parameters.AddWithValue("@key", entityKey);
            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] DeleteMcpEntityKeyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            return affected > 0;
        });
    }

    /// <summary>
    /// Deletes the key mappings of one strategy whose target no longer exists and returns how many
    /// rows both statements removed together. Running it inside the caller's transaction ties the
    /// cleanup to that transaction's deletes.
    /// </summary>
    public async Task<int> CleanupMcpEntityKeysForStrategyAsync(
        long strategyId,
        MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync(transaction, async conn =>
        {
            var deletedTotal = 0;
            // An indicator key is removed when no strategy_indicator row has its entity_id inside
            // the same strategy. That covers a deleted indicator and one now belonging to another
            // strategy.
            using var cmdIndicators = new MySqlCommand(@"
                DELETE mek
                FROM mcp_entity_key mek
                LEFT JOIN strategy_indicator si ON si.id = mek.entity_id AND si.strategy_id = mek.strategy_id
                WHERE mek.entity_type = 'indicator' AND mek.strategy_id = @sid AND si.id IS NULL", conn);
            cmdIndicators.Transaction = transaction;
            cmdIndicators.Parameters.AddWithValue("@sid", strategyId);
            deletedTotal += await cmdIndicators.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CleanupMcpEntityKeysForStrategyAsync indicators", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

            // A trigger key is removed when its trigger row is gone, or when the trigger's
            // indicator is missing or belongs to a different strategy. Example: trigger 9 under
            // indicator 4 of strategy 2 loses its key under strategy 1.
            using var cmdTriggers = new MySqlCommand(@"
                DELETE mek
                FROM mcp_entity_key mek
                LEFT JOIN strategy_indicator_trigger t ON t.id = mek.entity_id
                LEFT JOIN strategy_indicator si ON si.id = t.indicator_id AND si.strategy_id = mek.strategy_id
                WHERE mek.entity_type = 'trigger' AND mek.strategy_id = @sid AND (t.id IS NULL OR si.id IS NULL)", conn);
            cmdTriggers.Transaction = transaction;
            cmdTriggers.Parameters.AddWithValue("@sid", strategyId);
            deletedTotal += await cmdTriggers.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] CleanupMcpEntityKeysForStrategyAsync triggers", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

            // Sum of both deletes; 0 when every mapping still resolves.
            return deletedTotal;
        });
    }

    /// <summary>
    /// Stellt sicher, dass die Tabelle mcp_entity_key im aktuellen User-Schema existiert (Migration prüfen).
    /// </summary>
    public async Task RequireMcpEntityKeyTableAsync()
    {
        // Probes the table with a one-row select on a fresh connection. Any MySqlException is
        // turned into one of two domain exceptions, and other exception types propagate unchanged.
        try
        {
            // The connection open happens inside this try, so a failed login or an unreachable
            // server also lands in the catch below.
            await WithUserConnectionAsync(null, async conn =>
            {
                using var cmd = new MySqlCommand("SELECT 1 FROM mcp_entity_key LIMIT 1", conn);
                await cmd.ExecuteScalarAsync();
                BBT_FileLogger.Log($"[SQL_EXECUTE] RequireMcpEntityKeyTableAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            });
        }
        catch (MySqlException ex)
        {
            var schema = GetUserSchemaName();
            var msg = ex.Message ?? "";
            // The check ignores case and includes the bare word Table, so any server message
            // mentioning a table is reported as schema not migrated rather than as a connection
            // failure.
            if (msg.Contains("doesn't exist", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Unknown table", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Table", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(ex,
                    "Schema nicht migriert: Tabelle mcp_entity_key fehlt oder ist nicht lesbar (Schema={Schema}).",
                    schema);

                throw new BBT_SchemaNotMigratedException(
                    schema,
                    $"Schema '{schema}' ist nicht migriert: Tabelle 'mcp_entity_key' fehlt oder ist nicht lesbar. Bitte führe das Schema-Deployment/Migration aus (siehe www/bbt_Gardazo_Edit/PelviTecTableCreateSchemas.sql).",
                    ex);
            }

            // Every other MySqlException becomes a connection failure whose message carries the
            // schema name and the server's text, with the original exception kept as inner
            // exception.
            _logger.LogError(ex, "DB Connection failed while checking schema migration (Schema={Schema}).", schema);
            throw new BBT_DbConnectionFailedException($"DB Connection failed (Schema='{schema}'): {msg}", ex);
        }
    }

    /// <summary>
    /// Resolves a key to its stored entity_id for one type and strategy. It returns null when no
    /// mapping exists or entity_id is NULL.
    /// </summary>
    public async Task<long?> GetMcpEntityIdByKeyAsync(
        string entityType,
        long strategyId,
        string entityKey,
        MySqlTransaction? transaction = null)
    {
        return await WithUserConnectionAsync<long?>(transaction, async conn =>
        {
            using var cmd = new MySqlCommand(@"
                SELECT entity_id
                FROM mcp_entity_key
                WHERE entity_type = @type AND strategy_id = @sid AND entity_key = @key
                LIMIT 1", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@type", entityType);
            cmd.Parameters.AddWithValue("@sid", strategyId);
            cmd.Parameters.AddWithValue("@key", entityKey);
            var scalar = await cmd.ExecuteScalarAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] GetMcpEntityIdByKeyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            // ExecuteScalarAsync yields null for no row and DBNull for a NULL column, and both map
            // to null.
            if (scalar == null || scalar == DBNull.Value) return null;
            return Convert.ToInt64(scalar);
        });
    }

    /// <summary>
    /// Inserts a key mapping or, when the insert collides with an existing unique key on the table,
    /// repoints that row to the new entity id. Calling it twice with the same values is harmless.
    /// </summary>
    public async Task UpsertMcpEntityKeyAsync(
        string entityType,
        long strategyId,
        string entityKey,
        long entityId,
        MySqlTransaction? transaction = null)
    {
        await WithUserConnectionAsync(transaction, async conn =>
        {
            // On a duplicate only entity_id is overwritten, so type, strategy and key of the
            // existing row stay as they were.
            using var cmd = new MySqlCommand(@"
                INSERT INTO mcp_entity_key (entity_type, strategy_id, entity_key, entity_id)
                VALUES (@type, @sid, @key, @eid)
                ON DUPLICATE KEY UPDATE entity_id = VALUES(entity_id)", conn);
            cmd.Transaction = transaction;
            cmd.Parameters.AddWithValue("@type", entityType);
            cmd.Parameters.AddWithValue("@sid", strategyId);
            cmd.Parameters.AddWithValue("@key", entityKey);
            cmd.Parameters.AddWithValue("@eid", entityId);
            await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] UpsertMcpEntityKeyAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        });
    }

    /// <summary>
    /// Reverse lookup from entity id to key on a fresh connection. With several keys for one id,
    /// LIMIT 1 without ORDER BY returns whichever row the server reads first.
    /// </summary>
    public async Task<string?> GetMcpEntityKeyByIdAsync(string entityType, long strategyId, long entityId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        using var cmd = new MySqlCommand(@"
            SELECT entity_key
            FROM mcp_entity_key
            WHERE entity_type = @type AND strategy_id = @sid AND entity_id = @eid
            LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@type", entityType);
        cmd.Parameters.AddWithValue("@sid", strategyId);
        cmd.Parameters.AddWithValue("@eid", entityId);
        var scalar = await cmd.ExecuteScalarAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] GetMcpEntityKeyByIdAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        if (scalar == null || scalar == DBNull.Value) return null;
        return Convert.ToString(scalar);
    }

    // ==================== STRATEGY RUNS (READ-ONLY) ====================

    public async Task<List<BBT_StrategyRunInfo>> ListStrategyRunsAsync(
        long? strategyId = null,
        string? status = null,
        int limit = 50)
    {
        // Clamps limit into 1..500, so 0 becomes 1 and 1000 becomes 500.
        if (limit < 1) limit = 1;
        if (limit > 500) limit = 500;

        await using var conn = await CreateOpenUserConnectionAsync();

        var whereParts = new List<string>();
        var cmd = new MySqlCommand();
        cmd.Connection = conn;

        // A null or non-positive strategyId adds no filter, so the list then spans all strategies.
        if (strategyId.HasValue && strategyId.Value > 0)
        {
            whereParts.Add("sr.strategy_id = @strategyId");
            cmd.Parameters.AddWithValue("@strategyId", strategyId.Value);
        }

        // A blank status adds no filter, and a given status is trimmed and compared ignoring case.
        if (!string.IsNullOrWhiteSpace(status))
        {
            whereParts.Add("LOWER(sr.status) = LOWER(@status)");
            cmd.Parameters.AddWithValue("@status", status.Trim());
        }

        // With both filters the clause reads WHERE sr.strategy_id = @strategyId AND
        // LOWER(sr.status) = LOWER(@status). With neither, no WHERE is emitted and only ORDER BY
        // and LIMIT apply.
        var whereSql = whereParts.Count > 0 ? "WHERE " + string.Join(" AND ", whereParts) : "";

        cmd.CommandText = $@"
            SELECT
                sr.id,
                sr.strategy_id,
                s.name AS strategy_name,
                sr.started_at,
                sr.finished_at,
                sr.status,
                sr.progress_percent,
                sr.exit_mode
            FROM strategy_run sr
            LEFT JOIN strategy s ON s.id = sr.strategy_id
            {whereSql}
            ORDER BY sr.id DESC
            LIMIT @limit";
        cmd.Parameters.AddWithValue("@limit", limit);

        var result = new List<BBT_StrategyRunInfo>();
        using (var reader = await cmd.ExecuteReaderAsync())
        {
            BBT_FileLogger.Log($"[SQL_EXECUTE] ListStrategyRunsAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await reader.ReadAsync())
            {
                // The LEFT JOIN keeps runs whose strategy row no longer exists, and for those
                // StrategyName is null.
                result.Add(new BBT_StrategyRunInfo
                {
                    Id = reader.GetInt64("id"),
                    StrategyId = reader.GetInt64("strategy_id"),
                    StrategyName = reader.IsDBNull("strategy_name") ? null : reader.GetString("strategy_name"),
                    StartedAt = reader.GetDateTime("started_at"),
                    FinishedAt = reader.IsDBNull("finished_at") ? null : reader.GetDateTime("finished_at"),
                    Status = reader.GetString("status"),
                    ProgressPercent = reader.IsDBNull("progress_percent") ? null : reader.GetDecimal("progress_percent"),
                    ExitMode = reader.IsDBNull("exit_mode") ? null : reader.GetString("exit_mode")
                });
            }
        }

        return result;
    }

    public async Task<BBT_StrategyRunInfo?> GetStrategyRunByIdAsync(long runId)
    {
        // Non-positive ids return null without a query. An existing id also yields params_json and
        // summary_json, which ListStrategyRunsAsync omits.
        if (runId <= 0)
        {
            return null;
        }

        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            SELECT
                sr.id,
                sr.strategy_id,
                s.name AS strategy_name,
                sr.started_at,
                sr.finished_at,
                sr.status,
                sr.progress_percent,
                sr.exit_mode,
                sr.params_json,
                sr.summary_json
            FROM strategy_run sr
            LEFT JOIN strategy s ON s.id = sr.strategy_id
            WHERE sr.id = @runId
            LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@runId", runId);

        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] GetStrategyRunByIdAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new BBT_StrategyRunInfo
        {
            Id = reader.GetInt64("id"),
            StrategyId = reader.GetInt64("strategy_id"),
            StrategyName = reader.IsDBNull("strategy_name") ? null : reader.GetString("strategy_name"),
            StartedAt = reader.GetDateTime("started_at"),
            FinishedAt = reader.IsDBNull("finished_at") ? null : reader.GetDateTime("finished_at"),
            Status = reader.GetString("status"),
            ProgressPercent = reader.IsDBNull("progress_percent") ? null : reader.GetDecimal("progress_percent"),
            ExitMode = reader.IsDBNull("exit_mode") ? null : reader.GetString("exit_mode"),
            ParamsJson = reader.IsDBNull("params_json") ? null : reader.GetString("params_json"),
            SummaryJson = reader.IsDBNull("summary_json") ? null : reader.GetString("summary_json")
        };
    }

    // ==================== RUN QUEUE (V1 SCHEMA) ====================

    public async Task<BBT_EnqueueJobResult> EnqueueStrategyRunAsync(long strategyId, long? userId = null, int priority = 0)
    {
        // Rejects a non-positive strategy id with Ok false before any database access.
        if (strategyId <= 0)
        {
            return new BBT_EnqueueJobResult { Ok = false, Error = "strategy_id muss > 0 sein." };
        }

        // Check if strategy already has an active run (running or queued) - work in auth context
        await using var authConn = await CreateOpenAuthConnectionAsync();

        // Check for duplicate in job_queue
        using (var dupCmd = new MySqlCommand(@"
            SELECT id, status, priority, created_at
            FROM job_queue
            WHERE strategy_id = @strategyId
              AND status IN ('queued','running')
              AND ( (@userId IS NULL AND user_id IS NULL) OR user_id = @userId )
            ORDER BY id DESC
            LIMIT 1", authConn))
        {
            dupCmd.Parameters.AddWithValue("@strategyId", strategyId);
            // A userId of zero or below is bound as NULL. The SQL then matches only jobs without a
            // user, while a real user id matches only that user's jobs, so identical strategy ids
            // of different users do not collide.
            dupCmd.Parameters.AddWithValue("@userId", (userId.HasValue && userId.Value > 0) ? userId.Value : DBNull.Value);

            await using var dupReader = await dupCmd.ExecuteReaderAsync();
            // Only the newest queued or running job is considered. Its status decides between
            // returning it and refusing.
            if (await dupReader.ReadAsync())
            {
                var existingJobId = dupReader.GetInt64("id");
                var existingStatus = dupReader.GetString("status");

                // A queued duplicate counts as success: the existing job id and its current
                // position come back with Note already_queued, and no second row is inserted.
                if (string.Equals(existingStatus, "queued", StringComparison.OrdinalIgnoreCase))
                {
                    // The duplicate reader holds the connection; it is closed before the position query.
                    await dupReader.DisposeAsync();
                    var position = await GetQueuedPositionAsync(authConn, existingJobId);
                    return new BBT_EnqueueJobResult { Ok = true, JobId = existingJobId, Position = position, Note = "already_queued" };
                }

                // A running job_queue entry refuses the request with Ok false. RunningRunId stays
                // null because no strategy_run row was read.
                return new BBT_EnqueueJobResult { Ok = false, Error = "Strategie läuft bereits. Bitte warten bis der aktuelle Run beendet ist." };
            }
        }

        // Check for running strategy_run
        await using var userConn = await CreateOpenUserConnectionAsync();

        // This second check searches the user schema by strategy alone, without any user filter,
        // for runs in preparing or running state.
        using (var runCmd = new MySqlCommand(@"
            SELECT id, status
            FROM strategy_run
            WHERE strategy_id = @strategyId
              AND status IN ('preparing','running')
            ORDER BY id DESC
            LIMIT 1", userConn))
        {
            runCmd.Parameters.AddWithValue("@strategyId", strategyId);

            await using var runReader = await runCmd.ExecuteReaderAsync();
            if (await runReader.ReadAsync())
            {
                // The blocking run's id is returned both inside the message and as RunningRunId
                // for callers that want to link to it.
                var runningRunId = runReader.GetInt64("id");
                return new BBT_EnqueueJobResult
                {
                    Ok = false,
                    Error = $"Strategie läuft bereits (Run #{runningRunId}).",
                    RunningRunId = runningRunId
                };
            }
        }

        // Insert job into job_queue
        var schema = GetUserSchemaName();
        // args_json records only the user schema name, as taken from the user connection string.
        var argsJson = "{\"schema\":\"" + schema + "\"}";

        var insertCmd = new MySqlCommand(@"
            INSERT INTO job_queue (user_id, strategy_id, args_json, priority)
            VALUES (@userId, @strategyId, @argsJson, @priority)", authConn);
        // The same NULL rule for non-positive user ids as in the duplicate check, so a later
        // enqueue with the same arguments finds this row.
        insertCmd.Parameters.AddWithValue("@userId", (userId.HasValue && userId.Value > 0) ? userId.Value : DBNull.Value);
        insertCmd.Parameters.AddWithValue("@strategyId", strategyId);
        insertCmd.Parameters.AddWithValue("@argsJson", argsJson);
        insertCmd.Parameters.AddWithValue("@priority", priority);

        await insertCmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] EnqueueStrategyRunAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);

        // LastInsertedId of the insert on authConn is the new job's id, which feeds the position
        // query on the same connection.
        var jobId = insertCmd.LastInsertedId;
        var jobPosition = await GetQueuedPositionAsync(authConn, jobId);

        return new BBT_EnqueueJobResult { Ok = true, JobId = jobId, Position = jobPosition };
    }

    /// <summary>
    /// Counts queued jobs that precede jobId: a higher priority, or the same priority and a
    /// strictly earlier created_at. Running jobs and the job itself are not counted. Example:
    /// queued jobs with priorities 5 and 0, both older, ahead of a new priority-0 job give 2 ahead
    /// and position 3.
    /// </summary>
    private static async Task<int> GetQueuedPositionAsync(MySqlConnection authConn, long jobId)
    {
        // Calculate position based on priority, created_at... (only count queued jobs)
        var positionCmd = new MySqlCommand(@"
            SELECT COUNT(*) AS ahead
            FROM job_queue q
            JOIN (SELECT priority, created_at FROM job_queue WHERE id = @jobId) me ON 1=1
            WHERE q.status = 'queued'
              AND (q.priority > me.priority OR (q.priority = me.priority AND q.created_at < me.created_at))", authConn);
        positionCmd.Parameters.AddWithValue("@jobId", jobId);

        var aheadObj = await positionCmd.ExecuteScalarAsync();
        // An id missing from job_queue makes the join empty, so COUNT returns 0 and the position
        // is 1.
        var ahead = aheadObj != null ? Convert.ToInt32(aheadObj) : 0;
        return ahead + 1;
    }

    // ==================== PORTFOLIOS ====================

    public async Task<List<BBT_PortfolioInfo>> ListPortfoliosAsync(int limit = 100)
    {
        // Clamps limit into 1..500 and returns portfolios newest id first on a fresh connection; a
        // NULL description becomes null.
        if (limit < 1) limit = 1;
        if (limit > 500) limit = 500;

        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            SELECT id, name, description, created_at, updated_at
            FROM portfolio
            ORDER BY id DESC
            LIMIT @limit", conn);
        cmd.Parameters.AddWithValue("@limit", limit);

        var result = new List<BBT_PortfolioInfo>();
        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] ListPortfoliosAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        while (await reader.ReadAsync())
        {
            result.Add(new BBT_PortfolioInfo
            {
                Id = reader.GetInt64("id"),
                Name = reader.GetString("name"),
                Description = reader.IsDBNull("description") ? null : reader.GetString("description"),
                CreatedAt = reader.GetDateTime("created_at"),
                UpdatedAt = reader.GetDateTime("updated_at")
            });
        }

        return result;
    }

    public async Task<BBT_PortfolioInfo?> GetPortfolioByIdAsync(long portfolioId)
    {
        // Non-positive ids return null without a query.
        if (portfolioId <= 0)
        {
            return null;
        }

        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            SELECT id, name, description, created_at, updated_at
            FROM portfolio
            WHERE id = @id
            LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@id", portfolioId);

        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] GetPortfolioByIdAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new BBT_PortfolioInfo
        {
            Id = reader.GetInt64("id"),
            Name = reader.GetString("name"),
            Description = reader.IsDBNull("description") ? null : reader.GetString("description"),
            CreatedAt = reader.GetDateTime("created_at"),
            UpdatedAt = reader.GetDateTime("updated_at")
        };
    }

    /// <summary>
    /// Inserts a portfolio and returns its auto-increment id. The name is stored as passed, without
    /// trimming.
    /// </summary>
    public async Task<long> CreatePortfolioAsync(string name, string? description)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            INSERT INTO portfolio (name, description)
            VALUES (@name, @description)", conn);
        cmd.Parameters.AddWithValue("@name", name);
        // A null or whitespace-only description is stored as SQL NULL; any other description is
        // trimmed first, so '  Income  ' becomes 'Income'.
        cmd.Parameters.AddWithValue("@description", !string.IsNullOrWhiteSpace(description) ? description.Trim() : DBNull.Value);

        await cmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] CreatePortfolioAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        _logger.LogInformation("Portfolio erstellt: {Name}", name);
        return cmd.LastInsertedId;
    }

    /// <summary>
    /// Partial update of a portfolio on a fresh connection. A null argument leaves its column
    /// unchanged, and a given name is trimmed before storing.
    /// </summary>
    public async Task<bool> UpdatePortfolioAsync(
        long portfolioId,
        string? name = null,
        string? description = null,
        bool clearDescription = false)
    {
        var updates = new List<string>();
        var cmd = new MySqlCommand();

        if (name != null)
        {
            updates.Add("name = @name");
            cmd.Parameters.AddWithValue("@name", name.Trim());
        }

        // clearDescription wins over any description passed with it.
        if (clearDescription)
        {
            updates.Add("description = NULL");
        }
        else if (description != null)
        {
            var normalized = description.Trim();
            // A description of only whitespace also clears the column, so '   ' writes NULL,
            // exactly like clearDescription.
            if (normalized.Length == 0)
            {
                updates.Add("description = NULL");
            }
            else
            {
                updates.Add("description = @description");
                cmd.Parameters.AddWithValue("@description", normalized);
            }
        }

        if (updates.Count == 0)
        {
            return false;
        }

        await using var conn = await CreateOpenUserConnectionAsync();

        cmd.Connection = conn;
        cmd.CommandText = $"UPDATE portfolio SET {string.Join(", ", updates)} WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", portfolioId);

        var affected = await cmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] UpdatePortfolioAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        _logger.LogInformation("Portfolio {Id} aktualisiert: {Fields}", portfolioId, string.Join(", ", updates));
        return affected > 0;
    }

    /// <summary>
    /// Deletes a portfolio by id on its own connection; it returns false when the id matched
    /// nothing.
    /// </summary>
    public async Task<bool> DeletePortfolioAsync(long portfolioId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand("DELETE FROM portfolio WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", portfolioId);

        var affected = await cmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] DeletePortfolioAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        return affected > 0;
    }

    /// <summary>
    /// Lists the runs mapped to one portfolio, newest run id first, with limit clamped into
    /// 1..1000. AddedAt comes from the mapping row, not from the run.
    /// </summary>
    public async Task<List<BBT_PortfolioRunInfo>> ListPortfolioRunsAsync(long portfolioId, int limit = 200)
    {
        if (limit < 1) limit = 1;
        if (limit > 1000) limit = 1000;

        await using var conn = await CreateOpenUserConnectionAsync();

        // The INNER JOIN drops mappings whose strategy_run row is missing, while the LEFT JOIN
        // still returns runs whose strategy was deleted, with a null name.
        var cmd = new MySqlCommand(@"
            SELECT
                sr.id AS run_id,
                sr.strategy_id,
                s.name AS strategy_name,
                sr.started_at,
                sr.finished_at,
                sr.status,
                prm.created_at AS added_at
            FROM portfolio_run_map prm
            INNER JOIN strategy_run sr ON sr.id = prm.run_id
            LEFT JOIN strategy s ON s.id = sr.strategy_id
            WHERE prm.portfolio_id = @portfolioId
            ORDER BY sr.id DESC
            LIMIT @limit", conn);
        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);
        cmd.Parameters.AddWithValue("@limit", limit);

        var result = new List<BBT_PortfolioRunInfo>();
        using var reader = await cmd.ExecuteReaderAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] ListPortfolioRunsAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        while (await reader.ReadAsync())
        {
            result.Add(new BBT_PortfolioRunInfo
            {
                PortfolioId = portfolioId,
                RunId = reader.GetInt64("run_id"),
                StrategyId = reader.GetInt64("strategy_id"),
                StrategyName = reader.IsDBNull("strategy_name") ? null : reader.GetString("strategy_name"),
                StartedAt = reader.GetDateTime("started_at"),
                FinishedAt = reader.IsDBNull("finished_at") ? null : reader.GetDateTime("finished_at"),
                Status = reader.GetString("status"),
                AddedAt = reader.GetDateTime("added_at")
            });
        }

        return result;
    }

    /// <summary>
    /// Maps a run to a portfolio. A constraint violation on insert is reported as AlreadyExists,
    /// and any other database error is rethrown.
    /// </summary>
    public async Task<BBT_AddRunToPortfolioResult> AddRunToPortfolioAsync(long portfolioId, long runId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            INSERT INTO portfolio_run_map (portfolio_id, run_id)
            VALUES (@portfolioId, @runId)", conn);
        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);
        cmd.Parameters.AddWithValue("@runId", runId);

        try
        {
            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] AddRunToPortfolioAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            return new BBT_AddRunToPortfolioResult { Added = affected > 0, AlreadyExists = false };
        }
        catch (MySqlException ex)
        {
            // Error 1062 is MySQL's duplicate-key code. SQLSTATE 23000 is the general
            // integrity-constraint class, so any constraint error carrying that state also returns
            // AlreadyExists.
            if (ex.Number == 1062 || string.Equals(ex.SqlState, "23000", StringComparison.OrdinalIgnoreCase))
            {
                return new BBT_AddRunToPortfolioResult { Added = false, AlreadyExists = true };
            }

            throw;
        }
    }

    /// <summary>
    /// Removes one portfolio-run mapping; it returns false when the pair was not mapped.
    /// </summary>
    public async Task<bool> RemoveRunFromPortfolioAsync(long portfolioId, long runId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            DELETE FROM portfolio_run_map
            WHERE portfolio_id = @portfolioId AND run_id = @runId", conn);
        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);
        cmd.Parameters.AddWithValue("@runId", runId);

        var affected = await cmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] RemoveRunFromPortfolioAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        return affected > 0;
    }

    /// <summary>
    /// Removes every run mapping of a portfolio and returns the number removed, 0 for an empty or
    /// unknown portfolio. The portfolio row itself stays.
    /// </summary>
    public async Task<int> RemoveAllRunsFromPortfolioAsync(long portfolioId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();

        var cmd = new MySqlCommand(@"
            DELETE FROM portfolio_run_map
            WHERE portfolio_id = @portfolioId", conn);
        cmd.Parameters.AddWithValue("@portfolioId", portfolioId);

        var affected = await cmd.ExecuteNonQueryAsync();
        BBT_FileLogger.Log($"[SQL_EXECUTE] RemoveAllRunsFromPortfolioAsync", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
        return affected;
    }

    /// <summary>
    /// Builds the trade list for run statistics in three reads on one connection. It first reads
    /// the strategy's symbol, config and run-level exit mode, then classifies each leg group as
    /// group, leg or none. Next, closed group runs become group trades where the mode says group.
    /// Finally, closed leg runs become leg trades unless their group run already produced a group
    /// trade. Non-positive ids return null.
    /// </summary>
    public async Task<BBT_RunTradesPayload?> GetRunTradesForStatisticsAsync(long runId)
    {
        if (runId <= 0)
        {
            return null;
        }

        await using var connection = await CreateOpenUserConnectionAsync();

        // Get strategy symbol and exit_mode for multiplier
        var strategyCommand = new MySqlCommand(@"
            SELECT s.option_symbol, s.config_json, sr.strategy_id, sr.exit_mode
            FROM strategy_run sr
            INNER JOIN strategy s ON sr.strategy_id = s.id
            WHERE sr.id = @runId
            LIMIT 1", connection);
        strategyCommand.Parameters.AddWithValue("@runId", runId);

        // These defaults stand when the run or its strategy is missing: symbol SPXW, no config, no
        // strategy id and an empty exit mode. The later queries then still run but find no
        // leg-group data.
        var optionSymbol = "SPXW";
        string? configJson = null;
        long? strategyId = null;
        string globalExitMode = "";
        // The reader is closed at the end of this using block so the connection is free for the
        // following commands.
        using (var reader = (MySqlDataReader)await strategyCommand.ExecuteReaderAsync())
        {
            BBT_FileLogger.Log($"[SQL_EXECUTE] GetRunTradesForStatisticsAsync(strategy)", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            if (await reader.ReadAsync())
            {
                optionSymbol = reader.IsDBNull(reader.GetOrdinal("option_symbol")) ? "SPXW" : reader.GetString("option_symbol");
                configJson = reader.IsDBNull(reader.GetOrdinal("config_json")) ? null : reader.GetString("config_json");
                strategyId = reader.IsDBNull(reader.GetOrdinal("strategy_id")) ? null : reader.GetInt64("strategy_id");
                globalExitMode = reader.IsDBNull(reader.GetOrdinal("exit_mode")) ? "" : reader.GetString("exit_mode");
            }
        }

        // SPXW, compared ignoring case, gets a contract multiplier of 100 and every other symbol
        // 1, so a price move of 1.20 on SPXW is worth 120 per contract.
        var multiplier = string.Equals(optionSymbol, "SPXW", StringComparison.OrdinalIgnoreCase) ? 100 : 1;
        
        // Determine exit_type for each leg_group: "group" if group has group_exit, "leg" if group has legs with leg-level exits
        var legGroupExitTypes = new Dictionary<long, string>(); // legGroupId -> "group" or "leg"
        // Without a strategy id, the map stays empty and every group run later defaults to leg
        // level unless the run's exit mode says group.
        if (strategyId.HasValue && strategyId.Value > 0)
        {
            // For each leg group of the strategy, returns its own exit columns and the number of
            // distinct legs that carry any exit setting. The LEFT JOIN keeps groups without legs,
            // with a count of 0.
            var exitTypeCommand = new MySqlCommand(@"
                SELECT 
                    lg.id as leg_group_id,
                    lg.stop_loss_pct as group_sl,
                    lg.take_profit_pct as group_tp,
                    lg.early_exit_ms as group_ee,
                    lg.itmp_exit_ms as group_itmp,
                    COUNT(DISTINCT CASE 
                        WHEN l.stop_loss_pct IS NOT NULL 
                            OR l.take_profit_pct IS NOT NULL 
                            OR l.early_exit_ms IS NOT NULL 
                            OR l.itmp_exit_ms IS NOT NULL 
                        THEN l.id 
                        ELSE NULL 
                    END) as legs_with_exit
                FROM leg_group lg
                LEFT JOIN leg l ON l.group_id = lg.id
                WHERE lg.strategy_id = @strategyId
                GROUP BY lg.id, lg.stop_loss_pct, lg.take_profit_pct, lg.early_exit_ms, lg.itmp_exit_ms", connection);
            exitTypeCommand.Parameters.AddWithValue("@strategyId", strategyId.Value);

            using var exitReader = (MySqlDataReader)await exitTypeCommand.ExecuteReaderAsync();
            BBT_FileLogger.Log($"[SQL_EXECUTE] GetRunTradesForStatisticsAsync(legGroupExitTypes)", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await exitReader.ReadAsync())
            {
                var legGroupId = exitReader.GetInt64("leg_group_id");
                // A group counts as having a group exit when any one of its four group-level exit
                // columns is set, regardless of the leg settings.
                var hasGroupExit = !exitReader.IsDBNull(exitReader.GetOrdinal("group_sl")) ||
                                   !exitReader.IsDBNull(exitReader.GetOrdinal("group_tp")) ||
                                   !exitReader.IsDBNull(exitReader.GetOrdinal("group_ee")) ||
                                   !exitReader.IsDBNull(exitReader.GetOrdinal("group_itmp"));
                var legsWithExit = exitReader.IsDBNull(exitReader.GetOrdinal("legs_with_exit")) ? 0L : exitReader.GetInt64("legs_with_exit");
                var hasLegExit = legsWithExit > 0;
                
                // Group-level settings take precedence over leg ones. A group with neither is
                // marked none, which the loop below handles like leg.
                var exitType = hasGroupExit ? "group" : (hasLegExit ? "leg" : "none");
                legGroupExitTypes[legGroupId] = exitType;
            }
        }

        // Get group_runs that are closed (for aggregated results)
        var trades = new List<BBT_RunTradeInfo>();
        // Accumulates absolute opening premium over every closed group run, whether its result is
        // reported at group or leg level.
        double totalPremiumSold = 0.0;
        // Records for each closed group run whether it became a group trade (true) or left its
        // legs to be reported (false). The leg loop reads it to avoid counting a group twice.
        var processedGroupRuns = new Dictionary<long, bool>(); // groupRunId -> isGroupLevel

        // Only closed group runs of this run, oldest close first; open ones contribute neither
        // trades nor premium.
        var groupRunsCommand = new MySqlCommand(@"
            SELECT 
                gr.id as group_run_id,
                gr.leg_group_id,
                gr.quantity,
                gr.open_ts,
                gr.close_ts,
                gr.open_signed_mid,
                gr.close_signed_mid,
                gr.exit_price as group_exit_price,
                gr.fees as group_fees,
                gr.slippage as group_run_slippage,
                gr.exit_reason,
                DATE(gr.close_ts) as trade_date
            FROM group_run gr
            WHERE gr.run_id = @runId AND gr.close_ts IS NOT NULL
            ORDER BY gr.close_ts ASC", connection);
        groupRunsCommand.Parameters.AddWithValue("@runId", runId);

        using (var groupReader = (MySqlDataReader)await groupRunsCommand.ExecuteReaderAsync())
        {
            BBT_FileLogger.Log($"[SQL_EXECUTE] GetRunTradesForStatisticsAsync(group_run)", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await groupReader.ReadAsync())
            {
                var groupRunId = groupReader.GetInt64("group_run_id");
                var legGroupId = groupReader.GetInt64("leg_group_id");
                // A NULL quantity counts as 1 contract.
                var quantity = groupReader.IsDBNull(groupReader.GetOrdinal("quantity")) ? 1 : groupReader.GetInt32("quantity");
                
                // Verwende global exit_mode aus strategy_run, falls gesetzt (hat Priorität)
                // Falls nicht gesetzt, leite von Leg Group ab
                string exitType;
                // Only the exact values group or leg, ignoring case, override. Empty, mixed or any
                // other value falls back to the map, and a leg group missing from it, or mapped to
                // none, is handled at leg level.
                if (string.Equals(globalExitMode, "group", StringComparison.OrdinalIgnoreCase))
                {
                    exitType = "group";
                }
                else if (string.Equals(globalExitMode, "leg", StringComparison.OrdinalIgnoreCase))
                {
                    exitType = "leg";
                }
                else
                {
                    // Nicht gesetzt oder "mixed" -> leite von Leg Group ab
                    exitType = legGroupExitTypes.TryGetValue(legGroupId, out var type) ? type : "leg";
                }
                
                // A NULL open_signed_mid reads as 0.0 and adds nothing. Otherwise, for example,
                // -1.75 with quantity 2 and multiplier 100 adds 350 to totalPremiumSold.
                var openSignedMid = groupReader.IsDBNull(groupReader.GetOrdinal("open_signed_mid")) ? 0.0 : Convert.ToDouble(groupReader.GetDecimal("open_signed_mid"));
                
                // Calculate totalPremiumSold for return on premium metric (for all trades, group and leg)
                totalPremiumSold += Math.Abs(openSignedMid * quantity * multiplier);
                
                // Verarbeite als Group-Level-Trade, wenn global exit_mode = "group" ODER wenn Leg Group group-level stops hat
                if (exitType == "group")
                {
                    var closeSignedMid = groupReader.IsDBNull(groupReader.GetOrdinal("close_signed_mid")) ? 0.0 : Convert.ToDouble(groupReader.GetDecimal("close_signed_mid"));
                    // Without a recorded exit price the closing signed mid serves as the exit
                    // price; NULL fees and slippage count as 0.
                    var exitPrice = groupReader.IsDBNull(groupReader.GetOrdinal("group_exit_price")) ? closeSignedMid : Convert.ToDouble(groupReader.GetDecimal("group_exit_price"));
                    var fees = groupReader.IsDBNull(groupReader.GetOrdinal("group_fees")) ? 0.0 : Convert.ToDouble(groupReader.GetDecimal("group_fees"));
                    var slippage = groupReader.IsDBNull(groupReader.GetOrdinal("group_run_slippage")) ? 0.0 : Convert.ToDouble(groupReader.GetDecimal("group_run_slippage"));
                    
                    // Calculate P&L for group-level trade
                    // P&L = (open_signed_mid - exit_price - slippage) * quantity * multiplier - fees
                    var basePnl = (openSignedMid - exitPrice - slippage) * quantity * multiplier - fees;
                    // Worked example: open 2.50, exit 1.00, slippage 0.05, quantity 2, multiplier
                    // 100 and fees 3 give 1.45 × 200 − 3 = 287. Rounding is to whole units with
                    // halves away from zero, so 12.5 becomes 13 and −12.5 becomes −13.
                    basePnl = Math.Round(basePnl, 0, MidpointRounding.AwayFromZero);

                    // The group trade's Id is the group_run id, and LegRunId and LegId stay null
                    // to mark it as group level.
                    var trade = new BBT_RunTradeInfo
                    {
                        Id = groupRunId, // Use group_run_id as unique identifier
                        LegRunId = null, // Group-level trade
                        GroupRunId = groupRunId,
                        LegGroupId = legGroupId,
                        LegId = null, // No specific leg
                        OpenTs = groupReader.IsDBNull(groupReader.GetOrdinal("open_ts")) ? null : groupReader.GetDateTime("open_ts"),
                        CloseTs = groupReader.IsDBNull(groupReader.GetOrdinal("close_ts")) ? null : groupReader.GetDateTime("close_ts"),
                        OpenMid = openSignedMid,
                        CloseMid = closeSignedMid,
                        ExitPrice = exitPrice,
                        Fees = fees,
                        Quantity = quantity,
                        ExecutionType = "Group",
                        Pnl = basePnl,
                        OpenSignedMid = openSignedMid,
                        StrikeValue = null,
                        TradeDate = groupReader.IsDBNull(groupReader.GetOrdinal("trade_date")) ? null : groupReader.GetDateTime("trade_date").ToString("yyyy-MM-dd"),
                        Slippage = slippage,
                        ExitReason = groupReader.IsDBNull(groupReader.GetOrdinal("exit_reason")) ? null : groupReader.GetString("exit_reason"),
                        ExitType = "group",
                        CloseSignedMid = closeSignedMid
                    };
                    trades.Add(trade);
                    // Marks this group run as already reported, so its leg runs are skipped below.
                    processedGroupRuns[groupRunId] = true;
                }
                else
                {
                    // Global exit_mode = "leg" ODER Leg Group hat keine group-level stops -> verarbeite als Leg-Level-Trades
                    processedGroupRuns[groupRunId] = false;
                }
            }
        }

        // Get leg_runs for legs without group-level stops
        var legRunsCommand = new MySqlCommand(@"
            SELECT 
                lr.id,
                lr.group_run_id,
                lr.leg_id,
                lr.open_ts,
                lr.close_ts,
                lr.open_mid,
                lr.close_mid,
                lr.exit_price,
                lr.fees,
                lr.slippage as leg_run_slippage,
                lr.exit_reason,
                lr.strike_value,
                l.execution_type,
                l.option_type,
                l.group_id as leg_group_id,
                gr.quantity as group_quantity,
                gr.open_signed_mid,
                DATE(lr.close_ts) as trade_date
            FROM leg_run lr
            INNER JOIN leg l ON lr.leg_id = l.id
            INNER JOIN group_run gr ON lr.group_run_id = gr.id
            WHERE gr.run_id = @runId AND lr.close_ts IS NOT NULL
            ORDER BY lr.close_ts ASC", connection);
        legRunsCommand.Parameters.AddWithValue("@runId", runId);

        // Leg runs are selected when the leg run itself is closed, whether or not its group run
        // is. The reader is closed at the end of this block before the payload is built.
        using (var legReader = (MySqlDataReader)await legRunsCommand.ExecuteReaderAsync())
        {
            BBT_FileLogger.Log($"[SQL_EXECUTE] GetRunTradesForStatisticsAsync(leg_run)", BBT_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (await legReader.ReadAsync())
            {
                // A group run absent from processedGroupRuns, for instance one still open while
                // this leg closed, is not skipped, so its leg appears as a leg-level trade.
                var groupRunId = legReader.GetInt64("group_run_id");
                
                // Skip if this group_run has group-level trade
                if (processedGroupRuns.TryGetValue(groupRunId, out var wasProcessedAsGroup) && wasProcessedAsGroup)
                {
                    continue;
                }

                var legRunId = legReader.GetInt64("id");
                var legId = legReader.GetInt64("leg_id");
                var legGroupId = legReader.GetInt64("leg_group_id");
                var openMid = legReader.IsDBNull(legReader.GetOrdinal("open_mid")) ? 0.0 : Convert.ToDouble(legReader.GetDecimal("open_mid"));
                var closeMid = legReader.IsDBNull(legReader.GetOrdinal("close_mid")) ? 0.0 : Convert.ToDouble(legReader.GetDecimal("close_mid"));
                var exitPrice = legReader.IsDBNull(legReader.GetOrdinal("exit_price")) ? 0.0 : Convert.ToDouble(legReader.GetDecimal("exit_price"));
                var fees = legReader.IsDBNull(legReader.GetOrdinal("fees")) ? 0.0 : Convert.ToDouble(legReader.GetDecimal("fees"));
                // Quantity comes from the group run, not the leg; NULL means 1.
                var quantity = legReader.IsDBNull(legReader.GetOrdinal("group_quantity")) ? 1 : legReader.GetInt32("group_quantity");
                // A missing execution type is treated as Sell, which selects the open-minus-exit
                // formula below.
                var executionType = legReader.IsDBNull(legReader.GetOrdinal("execution_type")) ? "Sell" : legReader.GetString("execution_type");

                // Buy-Legs mit nahezu wertlosem CloseMid (zwischen 0 und 0.05) werden als verfallen behandelt:
                // ExitPrice wird auf 0 gesetzt, close_mid bleibt unverändert für die Anzeige.
                if (string.Equals(executionType, "Buy", StringComparison.OrdinalIgnoreCase) && closeMid > 0.0 && closeMid < 0.05)
                {
                    exitPrice = 0.0;
                }
                var slippage = legReader.IsDBNull(legReader.GetOrdinal("leg_run_slippage")) ? 0.0 : Convert.ToDouble(legReader.GetDecimal("leg_run_slippage"));
                
                // Calculate P&L for leg-level trade
                // P&L = (open_mid - exit_price - slippage) * quantity * multiplier - fees
                var basePnl = (openMid - exitPrice - slippage) * quantity * multiplier - fees;
                // For sell legs: PnL is positive when exit_price < open_mid
                // For buy legs: PnL is positive when exit_price > open_mid
                // Flip the price difference for Buy legs; slippage and fees stay costs
                if (string.Equals(executionType, "Buy", StringComparison.OrdinalIgnoreCase))
                {
                    // Buy example: open 1.00, exit 1.60, slippage 0.05, quantity 1, multiplier 100
                    // and fees 1.30 give 0.55 × 100 − 1.30 = 53.7, rounded to 54. A Buy closing at
                    // mid 0.03 from an open of 0.30 uses exit 0 and, without fees or slippage,
                    // gives −30.
                    basePnl = (exitPrice - openMid - slippage) * quantity * multiplier - fees;
                }
                // Same whole-unit rounding, with halves away from zero, as for group trades.
                basePnl = Math.Round(basePnl, 0, MidpointRounding.AwayFromZero);

                // The leg trade's Id is the leg_run id. OpenSignedMid comes from the parent group
                // run and may be null, while the group trade above always sets it.
                var trade = new BBT_RunTradeInfo
                {
                    Id = legRunId, // Use leg_run.id as unique identifier
                    LegRunId = legRunId,
                    GroupRunId = groupRunId,
                    LegGroupId = legGroupId,
                    LegId = legId,
                    OpenTs = legReader.IsDBNull(legReader.GetOrdinal("open_ts")) ? null : legReader.GetDateTime("open_ts"),
                    CloseTs = legReader.IsDBNull(legReader.GetOrdinal("close_ts")) ? null : legReader.GetDateTime("close_ts"),
                    OpenMid = openMid,
                    CloseMid = closeMid,
                    ExitPrice = exitPrice,
                    Fees = fees,
                    Quantity = quantity,
                    ExecutionType = executionType,
                    OptionType = legReader.IsDBNull(legReader.GetOrdinal("option_type")) ? null : legReader.GetString("option_type"),
                    StrikeValue = legReader.IsDBNull(legReader.GetOrdinal("strike_value")) ? null : Convert.ToDouble(legReader.GetDecimal("strike_value")),
                    Pnl = basePnl,
                    OpenSignedMid = legReader.IsDBNull(legReader.GetOrdinal("open_signed_mid")) ? null : Convert.ToDouble(legReader.GetDecimal("open_signed_mid")),
                    TradeDate = legReader.IsDBNull(legReader.GetOrdinal("trade_date")) ? null : legReader.GetDateTime("trade_date").ToString("yyyy-MM-dd"),
                    Slippage = slippage,
                    ExitReason = legReader.IsDBNull(legReader.GetOrdinal("exit_reason")) ? null : legReader.GetString("exit_reason"),
                    ExitType = "leg"
                };
                trades.Add(trade);
            }
        }

        // Returns the trades in the order they were collected: all group trades by close time,
        // followed by leg trades by close time. The multiplier, premium total, config, run exit
        // mode and per-group exit map come along for the statistics step.
        return new BBT_RunTradesPayload
        {
            Trades = trades,
            Multiplier = multiplier,
            OptionSymbol = optionSymbol,
            TotalPremiumSold = totalPremiumSold,
            ConfigJson = configJson,
            ExitMode = globalExitMode,
            LegGroupExitTypes = legGroupExitTypes
        };
    }

    public void Dispose()
    {
        // User-scoped connections are opened/closed per call.
    }
}
