/*
 * Reads and writes rows of the account_options table over a connection the caller already holds
 * open. None of the methods here open, close or dispose that connection. Each public method builds
 * one parameterized command through AddParameter, which turns null into DBNull.Value. The methods
 * that return rows pass each reader row through Map, which replaces NULL columns with zero, empty
 * text or fixed fallback strings. SaveAsync chains GetByIdAsync, GetByAccountIdAsync,
 * UpdateByIdAsync and InsertAsync into an upsert. It tries the DTO's ID first, then its
 * account_id, and inserts only when neither matches a row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// アカウントオプションテーブルへのアクセスを担当するサービス実装。
/// 
/// 設計方針:
///   
///   - DB接続は ConnectionProvider や OpenedConnection を利用する前提とし、
///     ここでは接続生成・破棄を行わない。
/// 
///   - SQL への値の埋め込みは行わず、
///     ADO.NET の DbCommand / DbParameter を利用する。
/// </summary>
public class DbAccountOptionsService : DbServiceBase, IDbAccountOptionsService
{
    /// <summary>
    /// Hands the provider to DbServiceBase. The methods below take their connection as an argument
    /// instead of getting one from this provider.
    /// </summary>
    public DbAccountOptionsService(ConnectionProvider provider)
        : base(provider)
    {
    }

    #region Public Methods

    /// <summary>
    /// 設定を新規登録し、採番された ID を返す。
    /// </summary>
    public async Task<long> InsertAsync(OpenedConnection conn, AccountOptionsDTO dto, CancellationToken cancellationToken = default)
    {
        // Only the command is disposed when the method returns; the connection in conn stays open
        // for the caller.
        await using DbCommand cmd = conn.CreateCommand();
        // The INSERT and SQLite's last_insert_rowid() run as one command text, so the scalar is
        // the ID the database just assigned on this same connection. ID is absent from the column
        // list, so any ID already in the dto is ignored.
        cmd.CommandText = @"
INSERT INTO account_options
(
    account_id,
    saving_option,
    mail_saving_days,
    mail_saving_mails,
    mail_format,
    signature,
    view_format,
    detail_header_fields,
    list_columns,
    junk_retention_days
)
VALUES
(
    @account_id,
    @saving_option,
    @mail_saving_days,
    @mail_saving_mails,
    @mail_format,
    @signature,
    @view_format,
    @detail_header_fields,
    @list_columns,
    @junk_retention_days
);
SELECT last_insert_rowid();";

        // Parameters are matched by name, so the order in which they are added need not follow the
        // column list.
        AddCommonParameters(cmd, dto);

        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt64 accepts whatever numeric type the provider returns for the scalar, and a
        // null scalar converts to 0.
        return Convert.ToInt64(id);
    }

    /// <summary>
    /// ID を指定して設定を取得する。
    /// </summary>
    public async Task<AccountOptionsDTO?> GetByIdAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT
    ID,
    account_id,
    saving_option,
    mail_saving_days,
    mail_saving_mails,
    mail_format,
    signature,
    view_format,
    detail_header_fields,
    list_columns,
    junk_retention_days
FROM account_options
WHERE ID = @id;";

        AddParameter(cmd, "@id", id);

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // Only the first row is read; a missing ID gives null rather than an exception.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return Map(reader);
    }

    /// <summary>
    /// account_id を指定して設定を取得する。
    /// 
    /// IMAP などでアカウント単位の設定を扱いたいケース用。
    /// </summary>
    public async Task<AccountOptionsDTO?> GetByAccountIdAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // There is no ORDER BY and only the first row is read, so if several rows share one
        // account_id, the database decides which of them comes back.
        cmd.CommandText = @"
SELECT
    ID,
    account_id,
    saving_option,
    mail_saving_days,
    mail_saving_mails,
    mail_format,
    signature,
    view_format,
    detail_header_fields,
    list_columns,
    junk_retention_days
FROM account_options
WHERE account_id = @account_id;";

        AddParameter(cmd, "@account_id", accountId);

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return Map(reader);
    }

    /// <summary>
    /// 全件取得。
    /// </summary>
    public async Task<List<AccountOptionsDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        // An empty table yields an empty list, never null, and rows arrive in ascending ID order.
        var list = new List<AccountOptionsDTO>();

        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT
    ID,
    account_id,
    saving_option,
    mail_saving_days,
    mail_saving_mails,
    mail_format,
    signature,
    view_format,
    detail_header_fields,
    list_columns,
    junk_retention_days
FROM account_options
ORDER BY ID;";

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(Map(reader));
        }

        return list;
    }

    /// <summary>
    /// DTO の ID を使って更新。
    /// </summary>
    public async Task<bool> UpdateAsync(OpenedConnection conn, AccountOptionsDTO dto, CancellationToken cancellationToken = default)
    {
        // The key is dto.ID; when it matches no row, nothing changes and the result is false.
        return await UpdateByIdAsync(conn, dto.ID, dto, cancellationToken);
    }

    /// <summary>
    /// 明示的な ID を指定して更新。
    /// </summary>
    public async Task<bool> UpdateByIdAsync(OpenedConnection conn, long id, AccountOptionsDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // Every column except ID is overwritten from the dto, account_id included, so fields the
        // dto leaves at their defaults replace the stored values.
        cmd.CommandText = @"
UPDATE account_options
SET
    account_id = @account_id,
    saving_option = @saving_option,
    mail_saving_days = @mail_saving_days,
    mail_saving_mails = @mail_saving_mails,
    mail_format = @mail_format,
    signature = @signature,
    view_format = @view_format,
    detail_header_fields = @detail_header_fields,
    list_columns = @list_columns,
    junk_retention_days = @junk_retention_days
WHERE ID = @id;";

        // The row is chosen by the id argument only; dto.ID is never bound, so the two values may
        // differ.
        AddParameter(cmd, "@id", id);
        AddCommonParameters(cmd, dto);

        int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        // True means at least one row matched the ID and was updated.
        return affected > 0;
    }

    /// <summary>
    /// ID を指定して削除。
    /// </summary>
    public async Task<bool> DeleteAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
DELETE FROM account_options
WHERE ID = @id;";

        AddParameter(cmd, "@id", id);

        int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        // False when no row had that ID.
        return affected > 0;
    }

    /// <summary>
    /// account_id を指定して削除。
    /// </summary>
    public async Task<bool> DeleteByAccountIdAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
DELETE FROM account_options
WHERE account_id = @account_id;";

        AddParameter(cmd, "@account_id", accountId);

        // Removes every row with that account_id and returns true if at least one was deleted.
        int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        return affected > 0;
    }

    /// <summary>
    /// 既存設定を更新しつつ ID を取得する補助メソッド。
    /// 
    /// DTO に ID > 0 があれば更新、なければ account_id で既存行を探す。
    /// いずれも存在しなければ新規登録する。
    /// </summary>
    public async Task<long> SaveAsync(OpenedConnection conn, AccountOptionsDTO dto, CancellationToken cancellationToken = default)
    {
        // Example: dto.ID = 5 with row 5 stored updates row 5 and returns 5. If dto.ID = 5 has no
        // row but AccountId = 3 has row 8, row 8 is updated and 8 is returned. If neither is
        // found, a new row is inserted and its new ID is returned.
        if (dto.ID > 0)
        {
            AccountOptionsDTO? existing = await GetByIdAsync(conn, dto.ID, cancellationToken);
            if (existing != null)
            {
                // dto.ID is returned because the lookup just above found that row.
                await UpdateByIdAsync(conn, dto.ID, dto, cancellationToken);
                return dto.ID;
            }
        }

        if (dto.AccountId > 0)
        {
            AccountOptionsDTO? existingByAccount = await GetByAccountIdAsync(conn, dto.AccountId, cancellationToken);
            if (existingByAccount != null)
            {
                // The found row's own ID drives the update and the return value; dto.ID itself is
                // not changed.
                await UpdateByIdAsync(conn, existingByAccount.ID, dto, cancellationToken);
                return existingByAccount.ID;
            }
        }

        // InsertAsync ignores dto.ID, so a dto whose ID pointed at a missing row still receives a
        // fresh ID.
        return await InsertAsync(conn, dto, cancellationToken);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// INSERT / UPDATE 両方で共通利用するパラメータ設定。
    /// </summary>
    private static void AddCommonParameters(DbCommand cmd, AccountOptionsDTO dto)
    {
        // These ten names must match the @ placeholders in both the INSERT and the UPDATE text,
        // because each parameter ties one dto field to one column.
        AddParameter(cmd, "@account_id", dto.AccountId);
        AddParameter(cmd, "@saving_option", dto.SavingOption);
        AddParameter(cmd, "@mail_saving_days", dto.MailSavingDays);
        AddParameter(cmd, "@mail_saving_mails", dto.MailSavingMails);
        AddParameter(cmd, "@mail_format", dto.MailFormat);
        AddParameter(cmd, "@signature", dto.Signature);
        AddParameter(cmd, "@view_format", dto.ViewFormat);
        AddParameter(cmd, "@detail_header_fields", dto.DetailHeaderFields);
        AddParameter(cmd, "@list_columns", dto.ListColumns);
        AddParameter(cmd, "@junk_retention_days", dto.JunkRetentionDays);
    }

    /// <summary>
    /// DbParameter を生成してコマンドへ追加する。
    /// 
    /// 値が null の場合は DBNull.Value に変換。
    /// </summary>
    private static void AddParameter(DbCommand cmd, string name, object? value)
    {
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = name;
        // ADO.NET providers expect DBNull.Value for SQL NULL, so a null Signature, for example, is
        // stored as NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// DbDataReader から DTO へ変換。
    /// </summary>
    private static AccountOptionsDTO Map(DbDataReader reader)
    {
        // Columns are found by name through GetOrdinal, so any SELECT that lists all eleven
        // columns works in any order. GetOrdinal throws if a column is missing from the SELECT.
        return new AccountOptionsDTO
        {
            ID = GetInt64(reader, "ID"),
            AccountId = GetInt64(reader, "account_id"),
            SavingOption = GetInt32(reader, "saving_option"),
            MailSavingDays = GetInt32(reader, "mail_saving_days"),
            MailSavingMails = GetInt32(reader, "mail_saving_mails"),
            MailFormat = GetString(reader, "mail_format"),
            Signature = GetString(reader, "signature"),
            ViewFormat = GetViewFormat(reader),
            DetailHeaderFields = GetDetailHeaderFields(reader),
            ListColumns = GetListColumns(reader),
            JunkRetentionDays = GetInt32(reader, "junk_retention_days"),
        };
    }

    private static string GetViewFormat(DbDataReader reader)
    {
        string value = GetString(reader, "view_format");
        // NULL and empty view_format both read back as "text", because GetString has already
        // turned NULL into an empty string.
        return string.IsNullOrEmpty(value) ? "text" : value;
    }

    private static string GetDetailHeaderFields(DbDataReader reader)
    {
        string value = GetString(reader, "detail_header_fields");
        // A NULL or empty detail_header_fields reads back as the default list
        // "subject,from,to,date".
        return string.IsNullOrEmpty(value) ? "subject,from,to,date" : value;
    }

    private static string GetListColumns(DbDataReader reader)
    {
        string value = GetString(reader, "list_columns");
        // A NULL or empty list_columns reads back as the default list
        // "starred,subject,from,to,date".
        return string.IsNullOrEmpty(value) ? "starred,subject,from,to,date" : value;
    }

    private static string GetString(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // NULL becomes an empty string, which lets the three helpers above apply their fallbacks.
        // Non-text values go through Convert.ToString, so a stored 12 reads as "12".
        if (reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        return Convert.ToString(reader.GetValue(ordinal)) ?? string.Empty;
    }

    private static int GetInt32(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // NULL becomes 0, so a NULL mail_saving_days cannot be told apart from a stored 0.
        // Convert.ToInt32 throws OverflowException for values outside the int range.
        if (reader.IsDBNull(ordinal))
        {
            return 0;
        }

        return Convert.ToInt32(reader.GetValue(ordinal));
    }

    private static long GetInt64(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // A NULL ID or account_id reads as 0.
        if (reader.IsDBNull(ordinal))
        {
            return 0L;
        }

        return Convert.ToInt64(reader.GetValue(ordinal));
    }

    #endregion
}
