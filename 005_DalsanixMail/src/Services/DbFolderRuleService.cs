/*
 * Reads and writes folder_rules rows for a view folder over a caller's OpenedConnection. Rules are
 * returned ordered by sort_order, then ID. ReplaceForFolderAsync deletes all of a folder's rules
 * and reinserts the given list, with sort_order 0, 1, 2 and so on taken from list position. It
 * runs separate statements and opens no transaction of its own, so keeping the delete and inserts
 * together depends on the caller's transaction.
 */
using System.Data.Common;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// folder_rules（ビューフォルダの絞り込み条件）テーブルのサービス実装。
/// </summary>
public class DbFolderRuleService : DbServiceBase, IDbFolderRuleService
{
    public DbFolderRuleService(ConnectionProvider provider)
        : base(provider)
    {
    }

    public async Task<List<FolderRuleDTO>> GetByFolderAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default)
    {
        var list = new List<FolderRuleDTO>();
        await using DbCommand cmd = conn.CreateCommand();
        // ID breaks ties when rules share a sort_order.
        cmd.CommandText = @"
SELECT ID, folder_id, field, operator, value, conj, sort_order
FROM folder_rules
WHERE folder_id = @folder_id
ORDER BY sort_order, ID;";
        AddParameter(cmd, "@folder_id", folderId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new FolderRuleDTO
            {
                ID = GetInt64(reader, "ID"),
                FolderId = GetInt64(reader, "folder_id"),
                Field = GetString(reader, "field"),
                Operator = GetString(reader, "operator"),
                Value = GetString(reader, "value"),
                Conj = GetString(reader, "conj"),
                SortOrder = GetInt32(reader, "sort_order"),
            });
        }
        return list;
    }

    public async Task<long> InsertAsync(OpenedConnection conn, FolderRuleDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO folder_rules (folder_id, field, operator, value, conj, sort_order)
VALUES (@folder_id, @field, @operator, @value, @conj, @sort_order);
SELECT last_insert_rowid();";
        AddParameter(cmd, "@folder_id", dto.FolderId);
        AddParameter(cmd, "@field", dto.Field ?? string.Empty);
        // A null or empty operator is stored as RuleOperatorNames.Equal, and conj goes through
        // RuleConjNames.Normalize before storing.
        AddParameter(cmd, "@operator", string.IsNullOrEmpty(dto.Operator) ? RuleOperatorNames.Equal : dto.Operator);
        AddParameter(cmd, "@value", dto.Value ?? string.Empty);
        AddParameter(cmd, "@conj", RuleConjNames.Normalize(dto.Conj));
        AddParameter(cmd, "@sort_order", dto.SortOrder);
        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    /// <summary>フォルダのルールを全削除してから、渡された順（sort_order = 並び順）で入れ直す。</summary>
    public async Task ReplaceForFolderAsync(OpenedConnection conn, long folderId, IReadOnlyList<FolderRuleDTO> rules, CancellationToken cancellationToken = default)
    {
        await DeleteByFolderAsync(conn, folderId, cancellationToken);
        int order = 0;
        foreach (FolderRuleDTO rule in rules ?? Array.Empty<FolderRuleDTO>())
        {
            // The copy overrides FolderId and SortOrder, so the rule's own values are ignored:
            // three rules get 0, 1 and 2 under this folder. A null list leaves the folder with no
            // rules.
            await InsertAsync(conn, rule with { FolderId = folderId, SortOrder = order++ }, cancellationToken);
        }
    }

    public async Task DeleteByFolderAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM folder_rules WHERE folder_id = @folder_id;";
        AddParameter(cmd, "@folder_id", folderId);
        // The row count is discarded, so a folder with no rules is not an error.
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
