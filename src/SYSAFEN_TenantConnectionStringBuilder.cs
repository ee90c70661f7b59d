/*
 * Builds MySQL connection strings from configured database options. A per-tenant user database
 * string is made by inserting a schema name into a template. An auth database string is either
 * configured outright or derived from a user database string.
 */
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;

namespace LanbeBex;

internal sealed class SYSAFEN_TenantConnectionStringBuilder
{
    private readonly LanbeBexDatabaseOptions _dbOptions;

    public SYSAFEN_TenantConnectionStringBuilder(IOptions<LanbeBexOptions> options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        _dbOptions = options.Value?.Database ?? new LanbeBexDatabaseOptions();
    }

    public string BuildUserDbConnectionString(string schema)
    {
        if (string.IsNullOrWhiteSpace(schema)) throw new ArgumentException("schema darf nicht leer sein.", nameof(schema));

        var tpl = (_dbOptions.UserDbConnectionStringTemplate ?? string.Empty).Trim();
        if (!tpl.Contains("{schema}", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("LanbeBex:Database:UserDbConnectionStringTemplate muss '{schema}' enthalten.");
        }

        // Matching ignores case, so '{SCHEMA}' is replaced too, and every occurrence gets the
        // trimmed schema name.
        return tpl.Replace("{schema}", schema.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public string BuildAuthDbConnectionString(string anyUserDbConnectionString)
    {
        var explicitAuth = (_dbOptions.AuthDbConnectionString ?? string.Empty).Trim();
        if (explicitAuth.Length > 0) return explicitAuth;

        // Default: DB "BBT" auf dem gleichen Server wie User-DB.
        var b = new MySqlConnectionStringBuilder(anyUserDbConnectionString);
        b.Database = "BBT";
        return b.ConnectionString;
    }
}
