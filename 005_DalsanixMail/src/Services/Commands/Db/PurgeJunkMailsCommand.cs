/*
 * Physically removes old junk mail for one account in one transaction. Every DELETE reuses the
 * same ID subquery with the same three parameters: child tables first, mails last. The count
 * returned is the number of mails rows removed, and any failure rolls everything back.
 */
using System.Data.Common;
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 迷惑メールフォルダ（削除されていない spam_status = 2）のうち、受信日時が cutoff ティック（UTC）より
/// 前のメールを、添付・拡張フィールド・属性値ごと物理削除する（トランザクション原子）。削除件数を返す。
/// </summary>
public sealed class PurgeJunkMailsCommand : CommandBase<OpenedConnection, long>
{
    /// <summary>
    /// Drafts and rows already marked deleted are excluded. The comparison is strict, so a mail
    /// received exactly at the cutoff tick is kept.
    /// </summary>
    private const string Target = @"
SELECT ID FROM mails
WHERE account_type = @account_type AND account_id = @account_id
  AND is_deleted = 0 AND is_draft = 0 AND spam_status = 2
  AND received_date_tick < @cutoff";

    private readonly string _accountType;
    private readonly long _accountId;
    private readonly long _cutoffTick;

    public PurgeJunkMailsCommand(string accountType, long accountId, long cutoffTick)
    {
        _accountType = accountType;
        _accountId = accountId;
        _cutoffTick = cutoffTick;
    }

    public override string Name => "PurgeJunkMails";

    protected override async Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // 子の行を先に消し、最後にメール行を消す（件数はメール行の数）
            await ExecAsync(conn, "DELETE FROM attachments WHERE mail_id IN (" + Target + ");", ct);
            await ExecAsync(conn, "DELETE FROM mail_fields WHERE mail_id IN (" + Target + ");", ct);
            await ExecAsync(conn, "DELETE FROM mail_attribute_values WHERE mail_id IN (" + Target + ");", ct);
            long purged = await ExecAsync(conn, "DELETE FROM mails WHERE ID IN (" + Target + ");", ct);
            trans.Commit();
            return purged;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }

    private async Task<int> ExecAsync(OpenedConnection conn, string sql, CancellationToken ct)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        AddParameter(cmd, "@account_type", _accountType);
        AddParameter(cmd, "@account_id", _accountId);
        AddParameter(cmd, "@cutoff", _cutoffTick);
        // Returns the rows affected by this one statement; for the final DELETE on mails, that is
        // the purge count.
        return await cmd.ExecuteNonQueryAsync(ct);
    }
}
