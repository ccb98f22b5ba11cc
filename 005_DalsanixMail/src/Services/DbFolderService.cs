/*
 * Reads and writes rows of the folders table through a connection the caller has already opened.
 * GetByAccountAsync returns an account's folders as one flat list, grouped by parent.
 * EnsureSystemFoldersAsync seeds the top-level system folders from the template, and InsertAsync
 * adds any other folder and returns its new row ID. The single-row queries answer yes/no or lookup
 * questions about a folder by ID. DeleteViewFolderAsync applies its own system and type checks in
 * SQL, so it does not depend on callers checking first.
 */
using System.Data.Common;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// folders テーブルのサービス実装。システムフォルダは <see cref="FolderTemplate.SystemFolders"/> から作る。
/// </summary>
public class DbFolderService : DbServiceBase, IDbFolderService
{
    /// <summary>
    /// Each method below works on the OpenedConnection it is given, not on this provider.
    /// </summary>
    public DbFolderService(ConnectionProvider provider)
        : base(provider)
    {
    }

    /// <summary>アカウントのフォルダ一覧（親 → 表示順 → ID の順）。</summary>
    public async Task<List<FolderDTO>> GetByAccountAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default)
    {
        var list = new List<FolderDTO>();
        await using DbCommand cmd = conn.CreateCommand();
        // Ordering by parent_id groups each parent's children together, and top-level rows with
        // parent_id 0 sort ahead of rows under a positive folder ID. ID breaks ties between equal
        // sort_order values, so repeated calls return the same order.
        cmd.CommandText = @"
SELECT ID, account_id, parent_id, folder_type, name, sort_order, is_system, created_at
FROM folders
WHERE account_id = @account_id
ORDER BY parent_id, sort_order, ID;";
        AddParameter(cmd, "@account_id", accountId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // created_at is copied into CreatedAtTick unchanged, as the raw ticks the insert
            // methods stored.
            list.Add(new FolderDTO
            {
                ID = GetInt64(reader, "ID"),
                AccountId = GetInt64(reader, "account_id"),
                ParentId = GetInt64(reader, "parent_id"),
                FolderType = GetString(reader, "folder_type"),
                Name = GetString(reader, "name"),
                SortOrder = GetInt32(reader, "sort_order"),
                IsSystem = GetBool(reader, "is_system"),
                CreatedAtTick = GetInt64(reader, "created_at"),
            });
        }
        return list;
    }

    /// <summary>雛形のシステムフォルダのうち、アカウント直下に無い種別だけを作る（何度呼んでも 1 つずつ）。</summary>
    public async Task EnsureSystemFoldersAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default)
    {
        // Each template entry gets its own INSERT. The NOT EXISTS guard makes the insert affect 0
        // rows when that type is already present, so a second call adds nothing. Example: if one
        // of the template types already exists, only the missing types are added.
        foreach (FolderTemplateEntry entry in FolderTemplate.SystemFolders)
        {
            await using DbCommand cmd = conn.CreateCommand();
            // The guard matches only top-level rows (parent_id 0) with is_system 1. A user folder
            // of the same type, or a nested one, does not stop the system folder from being
            // created.
            cmd.CommandText = @"
INSERT INTO folders (account_id, parent_id, folder_type, name, sort_order, is_system, created_at)
SELECT @account_id, 0, @folder_type, @name, @sort_order, 1, @created_at
WHERE NOT EXISTS (
    SELECT 1 FROM folders
    WHERE account_id = @account_id AND parent_id = 0 AND folder_type = @folder_type AND is_system = 1
);";
            AddParameter(cmd, "@account_id", accountId);
            AddParameter(cmd, "@folder_type", entry.FolderType);
            AddParameter(cmd, "@name", entry.DefaultName);
            AddParameter(cmd, "@sort_order", entry.SortOrder);
            // The current time is read for each entry, so folders created in one call can differ
            // slightly in created_at.
            AddParameter(cmd, "@created_at", DateTime.UtcNow.Ticks);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public async Task<long> InsertAsync(OpenedConnection conn, FolderDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // The INSERT and last_insert_rowid() run as one batch on the same connection.
        // ExecuteScalarAsync returns the SELECT's single value, which is the new row ID.
        cmd.CommandText = @"
INSERT INTO folders (account_id, parent_id, folder_type, name, sort_order, is_system, created_at)
VALUES (@account_id, @parent_id, @folder_type, @name, @sort_order, @is_system, @created_at);
SELECT last_insert_rowid();";
        AddParameter(cmd, "@account_id", dto.AccountId);
        AddParameter(cmd, "@parent_id", dto.ParentId);
        // An empty type defaults to a view folder, and a non-positive CreatedAtTick defaults to
        // the current UTC ticks. As a result, a DTO carrying only AccountId, ParentId and Name
        // still produces a complete row.
        AddParameter(cmd, "@folder_type", string.IsNullOrEmpty(dto.FolderType) ? FolderTypeNames.View : dto.FolderType);
        AddParameter(cmd, "@name", dto.Name ?? string.Empty);
        AddParameter(cmd, "@sort_order", dto.SortOrder);
        AddParameter(cmd, "@is_system", dto.IsSystem ? 1 : 0);
        AddParameter(cmd, "@created_at", dto.CreatedAtTick > 0 ? dto.CreatedAtTick : DateTime.UtcNow.Ticks);
        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    public async Task<long?> GetAccountIdAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT account_id FROM folders WHERE ID = @id;";
        AddParameter(cmd, "@id", folderId);
        object? value = await cmd.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync yields null when no row has this ID, and DBNull when account_id is
        // NULL. Both cases return null.
        return value == null || value is DBNull ? null : Convert.ToInt64(value);
    }

    public async Task<bool> HasChildrenAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // One matching child is enough, so LIMIT 1 stops at the first hit. Any non-null scalar
        // then means the folder has at least one child.
        cmd.CommandText = "SELECT 1 FROM folders WHERE parent_id = @id LIMIT 1;";
        AddParameter(cmd, "@id", folderId);
        object? value = await cmd.ExecuteScalarAsync(cancellationToken);
        return value != null && value is not DBNull;
    }

    public async Task<bool> IsSystemAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT is_system FROM folders WHERE ID = @id;";
        AddParameter(cmd, "@id", folderId);
        object? value = await cmd.ExecuteScalarAsync(cancellationToken);
        // A missing folder and a non-system folder both return false, so this result alone does
        // not tell the two apart.
        return value != null && value is not DBNull && Convert.ToInt64(value) != 0;
    }

    /// <summary>システムフォルダではないビューフォルダだけを削除する。</summary>
    public async Task<bool> DeleteViewFolderAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // The system flag and the view type are both checked in the WHERE clause. A system folder,
        // a non-view folder and an unknown ID therefore all give 0 rows and a false result. Only
        // this one row is deleted; rows whose parent_id points at it are not touched.
        cmd.CommandText = "DELETE FROM folders WHERE ID = @id AND is_system = 0 AND folder_type = @view;";
        AddParameter(cmd, "@id", folderId);
        AddParameter(cmd, "@view", FolderTypeNames.View);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }
}
