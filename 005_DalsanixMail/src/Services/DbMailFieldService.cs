/*
 * Stores free-form name/value pairs per mail in mail_fields and reads them back as a dictionary.
 * SaveFieldsAsync upserts one row per name and leaves other names alone. GetFieldsAsync forwards
 * to the static LoadAsync, which other services can call without an instance. DeleteByMailIdAsync
 * clears every pair of a mail and returns how many rows went.
 */
using System.Data.Common;
using Dalsanix.Data;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// mail_fields（ヘッダ由来の稀な項目、メールごとの名前→値）テーブルのサービス実装。
/// </summary>
public class DbMailFieldService : DbServiceBase, IDbMailFieldService
{
    public DbMailFieldService(ConnectionProvider provider)
        : base(provider)
    {
    }

    /// <summary>名前ごとに UPSERT する（渡されなかった既存の項目は残る）。</summary>
    public async Task SaveFieldsAsync(OpenedConnection conn, long mailId, IReadOnlyDictionary<string, string> fields, CancellationToken cancellationToken = default)
    {
        // Each pair runs as its own statement. An empty name is skipped, and a null value is
        // stored as ''. Example: {"A":"1", "":"z", "B":null} writes two rows, A=1 and B=''.
        foreach (var kv in fields)
        {
            if (string.IsNullOrEmpty(kv.Key))
            {
                continue;
            }
            await using DbCommand cmd = conn.CreateCommand();
            // The conflict target (mail_id, name) relies on a unique key over that pair, so saving
            // a name again replaces its value instead of duplicating the row.
            cmd.CommandText = @"
INSERT INTO mail_fields (mail_id, name, value)
VALUES (@mail_id, @name, @value)
ON CONFLICT(mail_id, name) DO UPDATE SET value = excluded.value;";
            AddParameter(cmd, "@mail_id", mailId);
            AddParameter(cmd, "@name", kv.Key);
            AddParameter(cmd, "@value", kv.Value ?? string.Empty);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public Task<Dictionary<string, string>> GetFieldsAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default)
        => LoadAsync(conn, mailId, cancellationToken);

    /// <summary>メールの拡張フィールド。DbMailService が 1 件取得時にも使う。</summary>
    internal static async Task<Dictionary<string, string>> LoadAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken)
    {
        // The dictionary uses the default string comparer, which is ordinal and case-sensitive. If
        // two rows share a name, the indexer keeps the one read last.
        var result = new Dictionary<string, string>();
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, value FROM mail_fields WHERE mail_id = @mail_id;";
        AddParameter(cmd, "@mail_id", mailId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            result[GetString(reader, "name")] = GetString(reader, "value");
        }
        return result;
    }

    public async Task<int> DeleteByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mail_fields WHERE mail_id = @mail_id;";
        AddParameter(cmd, "@mail_id", mailId);
        // Returns the number of rows removed, 0 when the mail had none.
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
