/*
 * Stores and loads mail accounts in the accounts table, using connections the caller opens and
 * keeps. AddCommonParameters flattens each nested DTO into one row, writing enums as strings and
 * encrypting the password with CryptoUtil. Map rebuilds the base, POP3, IMAP and SMTP parts from a
 * row. It decrypts the password through DecryptPasswordSafe and reads enums by name or number
 * through GetEnum. DeleteAsync removes the account's dependent rows in other tables, child tables
 * first, before the account row itself. SaveAccountAsync updates when dto.ID names an existing row
 * and otherwise inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Core;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// accounts テーブルへのアクセスを担当するサービス実装。
///
/// 設計方針:
///
///   - 生SQLは使用しない。
///     StringBuilder や Query 部品へ分解した SQL 生成は行わず、
///     DB依存部分のみを C# / ADO.NET で記述する。
///
///   - DB接続の生成・破棄は行わない。
///     ConnectionProvider / OpenedConnection から受け取った接続を利用する。
/// </summary>
public class DbAccountService : DbServiceBase, IDbAccountService
{
    /// <summary>
    /// Hands the provider to DbServiceBase; every method here uses the connection passed in as an
    /// argument.
    /// </summary>
    public DbAccountService(ConnectionProvider provider)
        : base(provider)
    {
    }

    #region Public Methods

    /// <summary>
    /// アカウントを新規登録する。
    /// </summary>
    public async Task<long> InsertAsync(OpenedConnection conn, AccountDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // ID is left for the database to assign, and last_insert_rowid() in the same command text
        // returns it on this connection.
        cmd.CommandText = @"
INSERT INTO accounts
(
    account_type,
    account_name,
    mail_address,
    password,

    pop3_host,
    pop3_port,
    pop3_ssl,

    imap_host,
    imap_port,
    imap_ssl,

    smtp_host,
    smtp_port,
    smtp_ssl
)
VALUES
(
    @account_type,
    @account_name,
    @mail_address,
    @password,

    @pop3_host,
    @pop3_port,
    @pop3_ssl,

    @imap_host,
    @imap_port,
    @imap_ssl,

    @smtp_host,
    @smtp_port,
    @smtp_ssl
);
SELECT last_insert_rowid();";

        // The password is encrypted while parameters are bound, without assigning back into the
        // dto, which keeps the plain value.
        AddCommonParameters(cmd, dto);

        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        // A null scalar would convert to 0.
        return Convert.ToInt64(id);
    }

    /// <summary>
    /// ID を指定してアカウント情報を取得する。
    /// </summary>
    public async Task<AccountDTO?> GetByIdAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT
    ID,
    account_type,
    account_name,
    mail_address,
    password,

    pop3_host,
    pop3_port,
    pop3_ssl,

    imap_host,
    imap_port,
    imap_ssl,

    smtp_host,
    smtp_port,
    smtp_ssl
FROM accounts
WHERE ID = @id;";

        AddParameter(cmd, "@id", id);

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // Only the first row is read, and an unknown ID gives null.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return Map(reader);
    }

    /// <summary>
    /// 全アカウント一覧を取得する。
    /// </summary>
    public async Task<List<AccountDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        var list = new List<AccountDTO>();

        await using DbCommand cmd = conn.CreateCommand();
        // Each row goes through Map, so a row whose password cannot be decrypted still loads with
        // an empty Password, and the whole list is still returned.
        cmd.CommandText = @"
SELECT
    ID,
    account_type,
    account_name,
    mail_address,
    password,

    pop3_host,
    pop3_port,
    pop3_ssl,

    imap_host,
    imap_port,
    imap_ssl,

    smtp_host,
    smtp_port,
    smtp_ssl
FROM accounts
ORDER BY ID;";

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(Map(reader));
        }

        return list;
    }

    /// <summary>
    /// DTO に含まれる ID を使って更新する。
    /// </summary>
    public async Task<bool> UpdateAsync(OpenedConnection conn, AccountDTO dto, CancellationToken cancellationToken = default)
    {
        // Delegates with dto.ID as the key; false when no row has that ID.
        return await UpdateByIdAsync(conn, dto.ID, dto, cancellationToken);
    }

    /// <summary>
    /// 明示的な ID を指定して更新する。
    ///
    /// DTO 内の ID より引数 id を優先したいケース用。
    /// </summary>
    public async Task<bool> UpdateByIdAsync(OpenedConnection conn, long id, AccountDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // All fourteen non-ID columns are rewritten, password included. Whatever Password the dto
        // holds replaces the stored one, so a dto loaded after a failed decryption writes its
        // empty Password back.
        cmd.CommandText = @"
UPDATE accounts
SET
    account_type = @account_type,
    account_name = @account_name,
    mail_address = @mail_address,
    password = @password,

    pop3_host = @pop3_host,
    pop3_port = @pop3_port,
    pop3_ssl = @pop3_ssl,

    imap_host = @imap_host,
    imap_port = @imap_port,
    imap_ssl = @imap_ssl,

    smtp_host = @smtp_host,
    smtp_port = @smtp_port,
    smtp_ssl = @smtp_ssl
WHERE ID = @id;";

        // Only this argument selects the row; dto.ID is not bound.
        AddParameter(cmd, "@id", id);
        AddCommonParameters(cmd, dto);

        int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        return affected > 0;
    }

    /// <summary>
    /// ID を指定して削除する。
    /// </summary>
    public async Task<bool> DeleteAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default)
    {
        // アカウントに結び付くメール（添付・フィールド・属性値）、取得ログ、フォルダ、オプションも消す
        foreach (string sql in new[]
                 {
                     "DELETE FROM attachments WHERE mail_id IN (SELECT ID FROM mails WHERE account_id = @id);",
                     "DELETE FROM mail_fields WHERE mail_id IN (SELECT ID FROM mails WHERE account_id = @id);",
                     "DELETE FROM mail_attribute_values WHERE mail_id IN (SELECT ID FROM mails WHERE account_id = @id);",
                     "DELETE FROM mails WHERE account_id = @id;",
                     "DELETE FROM sync_logs WHERE account_id = @id;",
                     "DELETE FROM folder_rules WHERE folder_id IN (SELECT ID FROM folders WHERE account_id = @id);",
                     "DELETE FROM folders WHERE account_id = @id;",
                     "DELETE FROM account_options WHERE account_id = @id;",
                 })
        {
            // Order matters. Attachment, field and attribute rows are found through
            // mails.account_id, so they must go before the mails they hang off, and folder_rules
            // must go before folders for the same reason. Each statement gets its own command with
            // the same @id, and its row count is ignored.
            await using DbCommand child = conn.CreateCommand();
            child.CommandText = sql;
            AddParameter(child, "@id", id);
            await child.ExecuteNonQueryAsync(cancellationToken);
        }

        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
DELETE FROM accounts
WHERE ID = @id;";

        AddParameter(cmd, "@id", id);

        // False when no account row had that ID, even though the dependent deletes above have
        // already run.
        int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        return affected > 0;
    }

    /// <summary>
    /// メールアドレスを指定して取得する。
    ///
    /// メール受信時に送信元/送信先から対象アカウントを特定する用途を想定。
    /// </summary>
    public async Task<AccountDTO?> GetByMailAddressAsync(OpenedConnection conn, string mailAddress, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // The address is compared with = in SQL and this code applies no case folding. If several
        // rows share an address, only the first one read is returned.
        cmd.CommandText = @"
SELECT
    ID,
    account_type,
    account_name,
    mail_address,
    password,

    pop3_host,
    pop3_port,
    pop3_ssl,

    imap_host,
    imap_port,
    imap_ssl,

    smtp_host,
    smtp_port,
    smtp_ssl
FROM accounts
WHERE mail_address = @mail_address;";

        AddParameter(cmd, "@mail_address", mailAddress);

        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return Map(reader);
    }

    /// <summary>
    /// 既存アカウントを更新しつつ ID を取得する補助メソッド。
    ///
    /// DTO.ID は既存アカウントのIDとして扱う。
    /// </summary>
    public async Task<long> SaveAccountAsync(OpenedConnection conn, AccountDTO dto, CancellationToken cancellationToken = default)
    {
        // Example: dto.ID = 7 with row 7 present updates row 7 and returns 7. dto.ID = 7 with no
        // such row, or dto.ID = 0, inserts and returns the newly assigned ID. Unlike the options
        // service, there is no second lookup by another column.
        if (dto.ID > 0)
        {
            AccountDTO? existing = await GetByIdAsync(conn, dto.ID, cancellationToken);
            if (existing != null)
            {
                await UpdateByIdAsync(conn, dto.ID, dto, cancellationToken);
                return dto.ID;
            }
        }

        return await InsertAsync(conn, dto, cancellationToken);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// INSERT / UPDATE 両方で共通利用するパラメータ設定。
    /// </summary>
    private static void AddCommonParameters(DbCommand cmd, AccountDTO dto)
    {
        // Enums are stored through ToString(), which gives the member name, or the number for an
        // undefined value. GetEnum accepts either form when reading back.
        AddParameter(cmd, "@account_type", dto.BaseAccount.AccountType.ToString());
        AddParameter(cmd, "@account_name", dto.BaseAccount.AccountName);
        AddParameter(cmd, "@mail_address", dto.BaseAccount.MailAddress);
        // Only the encrypted form reaches the database; Map reverses it through
        // DecryptPasswordSafe.
        AddParameter(cmd, "@password", CryptoUtil.Encrypt(dto.BaseAccount.Password));

        AddParameter(cmd, "@pop3_host", dto.Pop3Account.Pop3Host);
        AddParameter(cmd, "@pop3_port", dto.Pop3Account.Pop3Port);
        AddParameter(cmd, "@pop3_ssl", dto.Pop3Account.Pop3Ssl.ToString());

        AddParameter(cmd, "@imap_host", dto.ImapAccount.ImapHost);
        AddParameter(cmd, "@imap_port", dto.ImapAccount.ImapPort);
        AddParameter(cmd, "@imap_ssl", dto.ImapAccount.ImapSsl.ToString());

        AddParameter(cmd, "@smtp_host", dto.SmtpAccount.SmtpHost);
        AddParameter(cmd, "@smtp_port", dto.SmtpAccount.SmtpPort);
        AddParameter(cmd, "@smtp_ssl", dto.SmtpAccount.SmtpSsl.ToString());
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
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// 保存済みパスワードが復号不能になっても、一覧読込を止めない。
    /// </summary>
    private static string DecryptPasswordSafe(string stored)
    {
        // Any exception from decryption is logged as a warning with its message and becomes an
        // empty string. One unreadable password therefore does not fail Map, GetAllAsync or the
        // single-row lookups. A NULL column reaches this method as an empty string from GetString.
        try
        {
            return CryptoUtil.Decrypt(stored);
        }
        catch (Exception ex)
        {
            CpLog.Warn(
                $"アカウントのパスワード復号に失敗しました（再設定が必要な可能性）: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// DbDataReader から DTO へ変換。
    /// </summary>
    private static AccountDTO Map(DbDataReader reader)
    {
        // Every nested DTO is created even when its columns are NULL, so callers get empty
        // strings, port 0 and default enums, never null sub-objects.
        return new AccountDTO
        {
            ID = GetInt64(reader, "ID"),
            BaseAccount = new BaseAccountDTO
            {
                AccountType = GetEnum<EnumAccountType>(reader, "account_type"),
                AccountName = GetString(reader, "account_name"),
                MailAddress = GetString(reader, "mail_address"),
                Password = DecryptPasswordSafe(GetString(reader, "password")),
            },
            Pop3Account = new Pop3AccountDTO
            {
                Pop3Host = GetString(reader, "pop3_host"),
                Pop3Port = GetInt32(reader, "pop3_port"),
                Pop3Ssl = GetEnum<EnumSslOption>(reader, "pop3_ssl"),
            },
            ImapAccount = new ImapAccountDTO
            {
                ImapHost = GetString(reader, "imap_host"),
                ImapPort = GetInt32(reader, "imap_port"),
                ImapSsl = GetEnum<EnumSslOption>(reader, "imap_ssl"),
            },
            SmtpAccount = new SmtpAccountDTO
            {
                SmtpHost = GetString(reader, "smtp_host"),
                SmtpPort = GetInt32(reader, "smtp_port"),
                SmtpSsl = GetEnum<EnumSslOption>(reader, "smtp_ssl"),
            },
        };
    }

    private static string GetString(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // NULL host, name or address columns read as an empty string.
        if (reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        return Convert.ToString(reader.GetValue(ordinal)) ?? string.Empty;
    }

    private static int GetInt32(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // A NULL port reads as 0; values outside the int range make Convert.ToInt32 throw.
        if (reader.IsDBNull(ordinal))
        {
            return 0;
        }

        return Convert.ToInt32(reader.GetValue(ordinal));
    }

    private static long GetInt64(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // A NULL ID reads as 0.
        if (reader.IsDBNull(ordinal))
        {
            return 0L;
        }

        return Convert.ToInt64(reader.GetValue(ordinal));
    }

    private static TEnum GetEnum<TEnum>(DbDataReader reader, string name)
        where TEnum : struct, Enum
    {
        // NULL gives default, which is the enum value 0.
        int ordinal = reader.GetOrdinal(name);
        if (reader.IsDBNull(ordinal))
        {
            return default;
        }

        object value = reader.GetValue(ordinal);
        if (value is string text)
        {
            // Blank text is treated the same as NULL.
            if (string.IsNullOrWhiteSpace(text))
            {
                return default;
            }

            // Names match in any letter case, so the strings written by AddCommonParameters parse
            // back to the same member.
            if (Enum.TryParse(text, ignoreCase: true, out TEnum parsedByName))
            {
                return parsedByName;
            }

            // Digits stored as text, such as "2", become the enum value 2; text that is neither a
            // name nor a number falls through to default.
            if (int.TryParse(text, out int numberText))
            {
                return (TEnum)Enum.ToObject(typeof(TEnum), numberText);
            }

            return default;
        }

        // A stored integer is cast without checking that it is defined, so 99 becomes an enum
        // value with no named member.
        int numberValue = Convert.ToInt32(value);
        return (TEnum)Enum.ToObject(typeof(TEnum), numberValue);
    }

    #endregion
}
