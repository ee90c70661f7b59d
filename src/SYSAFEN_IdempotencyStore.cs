/*
 * Stores and replays the JSON response for each combination of API key name, operation and
 * idempotency key, so a repeated call can get back its first result. Lookups and writes both go to
 * the auth DB through the database service, and both call EnsureTableAsync first. That method
 * creates the table once per process, using a static flag shared by every instance. StoreAsync
 * upserts on the unique key, so storing again for the same triple overwrites the status and body.
 */
using System.Data;
using System.Text.Json;
using MySql.Data.MySqlClient;
using SYSAFEN_McpServer.Services;

namespace LanbeBex;

internal sealed class SYSAFEN_IdempotencyStore
{
    /// <summary>
    /// _lock and _tableEnsured are static, so the table check runs once per process across all
    /// store instances.
    /// </summary>
    private static readonly object _lock = new();
    private static bool _tableEnsured;

    private readonly SYSAFEN_DatabaseService _databaseService;

    public SYSAFEN_IdempotencyStore(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
    }

    public async Task<(bool found, int statusCode, string bodyJson)> TryGetAsync(
        string apiKeyName,
        string operationName,
        string idempotencyKey)
    {
        // Any blank key part means no lookup, and the caller sees a miss rather than an error.
        if (string.IsNullOrWhiteSpace(apiKeyName)) return (false, 0, string.Empty);
        if (string.IsNullOrWhiteSpace(operationName)) return (false, 0, string.Empty);
        if (string.IsNullOrWhiteSpace(idempotencyKey)) return (false, 0, string.Empty);

        await EnsureTableAsync();

        string? storedJson = null;
        int storedStatus = 0;

        await _databaseService.ExecuteInAuthDbAsync(async conn =>
        {
            const string sql = @"
                SELECT status_code, response_json
                FROM public_api_idempotency
                WHERE api_key_name = @k AND endpoint = @e AND idempotency_key = @i
                LIMIT 1";

            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@k", apiKeyName);
            cmd.Parameters.AddWithValue("@e", operationName);
            cmd.Parameters.AddWithValue("@i", idempotencyKey);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                storedStatus = reader.GetInt32(reader.GetOrdinal("status_code"));
                storedJson = reader.GetString(reader.GetOrdinal("response_json"));
            }
        });

        // A row whose response_json is empty or whitespace is also treated as a miss.
        if (string.IsNullOrWhiteSpace(storedJson))
        {
            return (false, 0, string.Empty);
        }

        return (true, storedStatus, storedJson);
    }

    public async Task StoreAsync(
        string apiKeyName,
        string operationName,
        string idempotencyKey,
        int statusCode,
        object bodyObject)
    {
        // Blank key parts skip storing without an error, matching TryGetAsync, which never looks
        // such keys up.
        if (string.IsNullOrWhiteSpace(apiKeyName)) return;
        if (string.IsNullOrWhiteSpace(operationName)) return;
        if (string.IsNullOrWhiteSpace(idempotencyKey)) return;

        await EnsureTableAsync();

        // Web defaults write camelCase property names, so RequestId is stored as requestId.
        var json = JsonSerializer.Serialize(bodyObject, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = false });

        await _databaseService.ExecuteInAuthDbAsync(async conn =>
        {
            // ON DUPLICATE KEY UPDATE relies on uq_public_api_idem, so a second store for the same
            // triple overwrites the status and body instead of failing.
            const string sql = @"
                INSERT INTO public_api_idempotency (api_key_name, endpoint, idempotency_key, status_code, response_json)
                VALUES (@k, @e, @i, @s, @j)
                ON DUPLICATE KEY UPDATE
                    status_code = VALUES(status_code),
                    response_json = VALUES(response_json)";

            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@k", apiKeyName);
            cmd.Parameters.AddWithValue("@e", operationName);
            cmd.Parameters.AddWithValue("@i", idempotencyKey);
            cmd.Parameters.AddWithValue("@s", statusCode);
            cmd.Parameters.AddWithValue("@j", json);

            await cmd.ExecuteNonQueryAsync();
        });
    }

    private async Task EnsureTableAsync()
    {
        // The flag is set before the CREATE runs and cleared again if it fails, so the next call
        // retries.
        if (_tableEnsured) return;

        // The lock only guards the flag, since await cannot run inside a lock statement.
        // Concurrent callers that arrive while the CREATE is still running return at once and may
        // query before the table exists.
        lock (_lock)
        {
            if (_tableEnsured) return;
            _tableEnsured = true;
        }

        try
        {
            await _databaseService.ExecuteInAuthDbAsync(async conn =>
            {
                // Column widths bound the key parts: 64 characters for api_key_name and endpoint,
                // and 128 for idempotency_key.
                const string sql = @"
                    CREATE TABLE IF NOT EXISTS public_api_idempotency (
                        id BIGINT NOT NULL AUTO_INCREMENT,
                        api_key_name VARCHAR(64) NOT NULL,
                        endpoint VARCHAR(64) NOT NULL,
                        idempotency_key VARCHAR(128) NOT NULL,
                        status_code INT NOT NULL,
                        response_json LONGTEXT NOT NULL,
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        PRIMARY KEY (id),
                        UNIQUE KEY uq_public_api_idem (api_key_name, endpoint, idempotency_key)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

                using var cmd = new MySqlCommand(sql, conn);
                await cmd.ExecuteNonQueryAsync();
            });
        }
        catch
        {
            // If DB creation is not allowed, the endpoints will fail on first use.
            _tableEnsured = false;
        }
    }
}
