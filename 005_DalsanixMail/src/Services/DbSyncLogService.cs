/*
 * Writes and reads sync-log rows, one row per receive cycle, on a connection the caller has
 * already opened. InsertAsync writes one SyncLogDTO as a row. GetRecentAsync reads the newest rows
 * back into DTOs through the DbSql readers, so NULL columns come back as empty strings or zero.
 */
using System.Data.Common;
using Dalsanix.Data;
using Dalsanix.Mail.Models;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// sync_logs（受信サイクルの記録）テーブルのサービス実装。
/// </summary>
public class DbSyncLogService : DbServiceBase, IDbSyncLogService
{
    public DbSyncLogService(ConnectionProvider provider)
        : base(provider)
    {
    }

    /// <summary>
    /// The caller supplies the open connection and decides how long it lives; only the command is
    /// disposed here.
    /// </summary>
    public async Task InsertAsync(OpenedConnection conn, SyncLogDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO sync_logs
(account_id, account_type, account_name, started_at_tick, finished_at_tick, saved_count, status, message)
VALUES
(@account_id, @account_type, @account_name, @started_at_tick, @finished_at_tick, @saved_count, @status, @message);";
        AddParameter(cmd, "@account_id", dto.AccountId);
        // Null text fields are stored as empty strings rather than NULL, which matches what
        // GetRecentAsync gives back for them.
        AddParameter(cmd, "@account_type", dto.AccountType ?? string.Empty);
        AddParameter(cmd, "@account_name", dto.AccountName ?? string.Empty);
        AddParameter(cmd, "@started_at_tick", dto.StartedAtTick);
        AddParameter(cmd, "@finished_at_tick", dto.FinishedAtTick);
        AddParameter(cmd, "@saved_count", dto.SavedCount);
        AddParameter(cmd, "@status", dto.Status ?? string.Empty);
        AddParameter(cmd, "@message", dto.Message ?? string.Empty);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>新しい順（開始時刻の降順）に最大 limit 件。</summary>
    public async Task<List<SyncLogDTO>> GetRecentAsync(OpenedConnection conn, int limit = 100, CancellationToken cancellationToken = default)
    {
        var list = new List<SyncLogDTO>();
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT ID, account_id, account_type, account_name, started_at_tick, finished_at_tick, saved_count, status, message
FROM sync_logs
ORDER BY started_at_tick DESC, ID DESC
LIMIT @limit;";
        // The limit is bound as a parameter. With the default of 100, at most 100 rows are
        // returned.
        AddParameter(cmd, "@limit", limit);

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new SyncLogDTO
            {
                ID = GetInt64(reader, "ID"),
                AccountId = GetInt64(reader, "account_id"),
                AccountType = GetString(reader, "account_type"),
                AccountName = GetString(reader, "account_name"),
                StartedAtTick = GetInt64(reader, "started_at_tick"),
                FinishedAtTick = GetInt64(reader, "finished_at_tick"),
                SavedCount = GetInt32(reader, "saved_count"),
                Status = GetString(reader, "status"),
                Message = GetString(reader, "message"),
            });
        }
        return list;
    }
}
