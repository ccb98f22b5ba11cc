/*
 * Keeps a list of allowed domains in the allowed_domains table, writing them in lower case and
 * answering membership checks. AddAsync stores a domain with the current UTC time in ticks and
 * leaves an existing entry untouched. IsAllowedAsync looks for one matching row. GetAllAsync loads
 * every domain into a set that ignores case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services;

/// <summary>
/// アドレス帳ドメイン許可テーブルのサービス実装。
/// </summary>
public class DbAllowedDomainService : DbServiceBase, IDbAllowedDomainService
{
    public DbAllowedDomainService(ConnectionProvider provider)
        : base(provider)
    {
    }

    public async Task<bool> IsAllowedAsync(OpenedConnection conn, string domain, CancellationToken cancellationToken = default)
    {
        // Null or blank input is never reported as allowed, and no query runs.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return false;
        }

        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM allowed_domains WHERE \"domain\" = @domain LIMIT 1;";
        // Lower-casing here matches AddAsync, so "Example.COM" finds a row stored as
        // "example.com".
        AddParameter(cmd, "@domain", domain.ToLowerInvariant());

        object? result = await cmd.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalar gives null when no row matches, so any value back means the domain is
        // allowed.
        return result != null && result != DBNull.Value;
    }

    public async Task AddAsync(OpenedConnection conn, string domain, CancellationToken cancellationToken = default)
    {
        // Null or blank domains are silently not stored.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return;
        }

        await using DbCommand cmd = conn.CreateCommand();
        // DO NOTHING means adding a domain again keeps its first allowed_at and raises no error.
        cmd.CommandText = @"
INSERT INTO allowed_domains (""domain"", ""allowed_at"")
VALUES (@domain, @allowed_at)
ON CONFLICT(""domain"") DO NOTHING;";

        AddParameter(cmd, "@domain", domain.ToLowerInvariant());
        // Stored as DateTime ticks in UTC, counted in 100-nanosecond steps from year 1, not as
        // Unix time.
        AddParameter(cmd, "@allowed_at", DateTime.UtcNow.Ticks);

        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<HashSet<string>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        // The case-insensitive set lets callers test membership without lower-casing first; NULL
        // domain values are skipped below.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT \"domain\" FROM allowed_domains;";

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            if (!reader.IsDBNull(0))
            {
                result.Add(reader.GetString(0));
            }
        }

        return result;
    }

    private static void AddParameter(DbCommand cmd, string name, object? value)
    {
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
