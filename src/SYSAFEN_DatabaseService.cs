using MySql.Data.MySqlClient;

namespace SYSAFEN_McpServer.Services;

/// <summary>
/// Database access for one request: the tenant database of the caller's schema and the auth
/// database. Tables are those of src/tenant_schema.sql; the key table is created on demand.
/// </summary>
internal sealed class SYSAFEN_DatabaseService
{
    private const string RunSelectSql = @"
        SELECT r.id, r.strategy_id, s.name, r.started_at, r.finished_at, r.status,
               r.progress_percent, r.exit_mode, r.params_json, r.summary_json
        FROM tbl_bbt_strategyruns r
        LEFT JOIN tbl_bbt_strategys s ON s.id = r.strategy_id";

    private readonly string _connectionString;
    private readonly string _authDbConnectionString;
    private readonly ILogger<SYSAFEN_DatabaseService> _logger;

    public SYSAFEN_DatabaseService(string connectionString, string authDbConnectionString, ILogger<SYSAFEN_DatabaseService> logger)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        _authDbConnectionString = authDbConnectionString ?? throw new ArgumentNullException(nameof(authDbConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds a command whose parameters are added with AddWithValue; null values go in as NULL.
    /// </summary>
    internal static MySqlCommand Command(MySqlConnection conn, MySqlTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var cmd = new MySqlCommand(sql, conn, transaction);
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>
    /// Opens a connection to the tenant database; the caller disposes it.
    /// </summary>
    public async Task<MySqlConnection> OpenConnectionAsync()
    {
        var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        return conn;
    }

    public async Task ExecuteInAuthDbAsync(Func<MySqlConnection, Task> action)
    {
        await using var conn = new MySqlConnection(_authDbConnectionString);
        await conn.OpenAsync();
        await action(conn);
    }

    /// <summary>
    /// The key table maps (entity type, parent id, key) to an entity id; it lives in each tenant
    /// database, so it is checked per call rather than once per process.
    /// </summary>
    public async Task RequireMcpEntityKeyTableAsync()
    {
        const string sql = @"
            CREATE TABLE IF NOT EXISTS tbl_bbt_mcp_entity_keys (
                id BIGINT NOT NULL AUTO_INCREMENT,
                entity_type VARCHAR(32) NOT NULL,
                parent_id BIGINT NOT NULL,
                entity_key VARCHAR(128) NOT NULL,
                entity_id BIGINT NOT NULL,
                created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                PRIMARY KEY (id),
                UNIQUE KEY uq_mcp_entity_key (entity_type, parent_id, entity_key)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

        await using var conn = await OpenConnectionAsync();
        using var cmd = new MySqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// With a transaction the lookup runs on its connection, so keys mapped inside it are seen.
    /// </summary>
    public async Task<long?> GetMcpEntityIdByKeyAsync(string entityType, long parentId, string key, MySqlTransaction? transaction)
    {
        await using var ownConnection = transaction == null ? await OpenConnectionAsync() : null;
        using var cmd = Command(transaction?.Connection ?? ownConnection!, transaction,
            "SELECT entity_id FROM tbl_bbt_mcp_entity_keys WHERE entity_type = @t AND parent_id = @p AND entity_key = @k LIMIT 1",
            ("@t", entityType), ("@p", parentId), ("@k", key));
        var value = await cmd.ExecuteScalarAsync();
        return value == null || value is DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Queues a waiting job for the backtest engine unless the strategy is missing or running; a
    /// job already waiting for the strategy is reported instead of a second one.
    /// </summary>
    public async Task<SYSAFEN_EnqueueResult> EnqueueStrategyRunAsync(long strategyId, long userId, int priority)
    {
        await using var conn = await OpenConnectionAsync();

        using (var cmd = Command(conn, null, "SELECT COUNT(*) FROM tbl_bbt_strategys WHERE id = @s", ("@s", strategyId)))
        {
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 0)
            {
                return new SYSAFEN_EnqueueResult { Error = $"Strategie #{strategyId} nicht gefunden." };
            }
        }

        using (var cmd = Command(conn, null, "SELECT id FROM tbl_bbt_strategyruns WHERE strategy_id = @s AND status = 'running' ORDER BY id DESC LIMIT 1", ("@s", strategyId)))
        {
            var running = await cmd.ExecuteScalarAsync();
            if (running != null)
            {
                var runId = Convert.ToInt64(running);
                return new SYSAFEN_EnqueueResult { Error = $"Strategie #{strategyId} läuft bereits (Run #{runId}).", RunningRunId = runId };
            }
        }

        var result = new SYSAFEN_EnqueueResult { Ok = true };
        using (var cmd = Command(conn, null, "SELECT id FROM tbl_bbt_strategyrun_queue WHERE strategy_id = @s AND status = 'waiting' ORDER BY id LIMIT 1", ("@s", strategyId)))
        {
            var waiting = await cmd.ExecuteScalarAsync();
            if (waiting != null)
            {
                result.JobId = Convert.ToInt64(waiting);
                result.Note = "Strategie ist bereits in der Warteschlange.";
            }
        }

        if (result.JobId == 0)
        {
            using var cmd = Command(conn, null,
                "INSERT INTO tbl_bbt_strategyrun_queue (strategy_id, user_id, priority, status) VALUES (@s, @u, @p, 'waiting')",
                ("@s", strategyId), ("@u", userId), ("@p", priority));
            await cmd.ExecuteNonQueryAsync();
            result.JobId = cmd.LastInsertedId;
            _logger.LogInformation("Backtest queued: jobId={JobId} strategyId={StrategyId} userId={UserId}", result.JobId, strategyId, userId);
        }

        // Place among the waiting jobs: higher priority first, then older first.
        using (var cmd = Command(conn, null, @"
            SELECT COUNT(*) FROM tbl_bbt_strategyrun_queue q
            JOIN tbl_bbt_strategyrun_queue j ON j.id = @j
            WHERE q.status = 'waiting' AND (q.priority > j.priority OR (q.priority = j.priority AND q.id <= j.id))",
            ("@j", result.JobId)))
        {
            result.Position = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        return result;
    }

    public async Task<SYSAFEN_StrategyRun?> GetStrategyRunByIdAsync(long runId)
    {
        var runs = await ReadRunsAsync(RunSelectSql + " WHERE r.id = @id", ("@id", runId));
        return runs.FirstOrDefault();
    }

    /// <summary>
    /// Newest first; a null strategy id or a blank status does not filter.
    /// </summary>
    public Task<List<SYSAFEN_StrategyRun>> ListStrategyRunsAsync(long? strategyId, string? status, int limit)
    {
        return ReadRunsAsync(
            RunSelectSql + " WHERE (@s IS NULL OR r.strategy_id = @s) AND (@st IS NULL OR r.status = @st) ORDER BY r.started_at DESC, r.id DESC LIMIT @l",
            ("@s", strategyId), ("@st", string.IsNullOrWhiteSpace(status) ? null : status.Trim()), ("@l", limit));
    }

    private async Task<List<SYSAFEN_StrategyRun>> ReadRunsAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var conn = await OpenConnectionAsync();
        using var cmd = Command(conn, null, sql, parameters);
        await using var reader = await cmd.ExecuteReaderAsync();

        var runs = new List<SYSAFEN_StrategyRun>();
        while (await reader.ReadAsync())
        {
            runs.Add(new SYSAFEN_StrategyRun
            {
                Id = reader.GetInt64(0),
                StrategyId = reader.GetInt64(1),
                StrategyName = reader.IsDBNull(2) ? null : reader.GetString(2),
                StartedAt = reader.GetDateTime(3),
                FinishedAt = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                ProgressPercent = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                ExitMode = reader.IsDBNull(7) ? null : reader.GetString(7),
                ParamsJson = reader.IsDBNull(8) ? null : reader.GetString(8),
                SummaryJson = reader.IsDBNull(9) ? null : reader.GetString(9)
            });
        }
        return runs;
    }
}

/// <summary>
/// A row of tbl_bbt_strategyruns with the name of its strategy.
/// </summary>
internal sealed class SYSAFEN_StrategyRun
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string? Status { get; set; }
    public decimal? ProgressPercent { get; set; }
    public string? ExitMode { get; set; }
    public string? ParamsJson { get; set; }
    public string? SummaryJson { get; set; }
}

/// <summary>
/// Outcome of EnqueueStrategyRunAsync; Error and RunningRunId are set only when Ok is false.
/// </summary>
internal sealed class SYSAFEN_EnqueueResult
{
    public bool Ok { get; set; }
    public long JobId { get; set; }
    public int Position { get; set; }
    public string? Note { get; set; }
    public string? Error { get; set; }
    public long? RunningRunId { get; set; }
}
