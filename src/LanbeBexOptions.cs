namespace LanbeBex;

/// <summary>
/// Options for the public (ChatGPT) API.
///
/// NOTE: LanbeBex is intentionally isolated from BBT_Settings.json.
/// Everything it needs should be configured here.
/// </summary>
internal sealed class LanbeBexOptions
{
    public LanbeBexBindOptions Bind { get; set; } = new();

    public LanbeBexDatabaseOptions Database { get; set; } = new();

    /// <summary>
    /// Maps an API key (sent by client) to a user + permissions.
    /// Client must send header: X-API-Key.
    /// </summary>
    public List<LanbeBexApiKeyEntry> ApiKeys { get; set; } = new();
}

/// <summary>
/// Address list the service listens on; the default is local only.
/// </summary>
internal sealed class LanbeBexBindOptions
{
    public string Urls { get; set; } = "http://localhost:5088";
}

/// <summary>
/// DB config for public API.
///
/// IMPORTANT:
/// - We need BOTH DBs.
/// - Auth DB stores user credentials + routing config (user -> user DB name).
/// - User DB stores tables (tbl_bbt_strategyspecs, tbl_bbt_strategys, ...).
///
/// This avoids depending on BBT_Settings.json values like AuthDbConnectionString.
/// </summary>
internal sealed class LanbeBexDatabaseOptions
{
    /// <summary>
    /// Template for connection string to a specific user DB.
    /// Example: "Server=localhost;Database={schema};User ID=root;Password=...;;SslMode=Preferred;Pooling=True;MinimumPoolSize=5;MaximumPoolSize=100".
    /// The {schema} placeholder must be present and will be replaced with the key's UserSchema.
    /// </summary>
    public string UserDbConnectionStringTemplate { get; set; } = string.Empty;

    /// <summary>
    /// Auth DB connection string.
    /// </summary>
    public string AuthDbConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Optional DATA DB connection string.
    ///
    /// Needed by the MCP-DB wrapper for tables that live in the shared data DB
    /// (e.g. tblbinhistorie).
    /// </summary>
    public string DataDbConnectionString { get; set; } = string.Empty;
}

/// <summary>
/// One configured client: the ApiKey value maps to this user, schema and permissions.
/// </summary>
internal sealed class LanbeBexApiKeyEntry
{
    /// <summary>
    /// Compared with the X-API-Key header; Name is what gets logged and scopes idempotency entries,
    /// not the key itself.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    public long UserId { get; set; }

    /// <summary>
    /// Used as api_key_name in the idempotency table, which holds at most 64 characters.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string UserSchema { get; set; } = string.Empty;

    public LanbeBexPermissionsOptions Permissions { get; set; } = new();
}

/// <summary>
/// Permission switches for the public API.
///
/// IMPORTANT: Keep this class named exactly <c>LanbeBexPermissionsOptions</c>
/// so it doesn't collide with the MCP server's permissions model.
/// </summary>
internal sealed class LanbeBexPermissionsOptions
{
    /// <summary>
    /// Both switches default to false, so a key without a Permissions block gets neither right.
    /// </summary>
    public bool AllowDeletes { get; set; } = false;
    public bool AllowDesiredState { get; set; } = false;
}
