/*
 * Saves one mail in one transaction and returns its new ID. The mail row is written first, then
 * its extra fields keyed by that ID, then each attachment as a new row. Any exception rolls back
 * and rethrows; a debug line is logged only after commit.
 */
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 受信・送信したメール 1 通の保存コマンド（メール行 → 拡張フィールド → 添付、トランザクション原子）。メール ID を返す。
/// </summary>
public sealed class SaveMailUnitCommand : CommandBase<OpenedConnection, long>
{
    private readonly EmailDTO _mail;
    private readonly string _accountName;
    private readonly IDbMailService _dbMail;
    private readonly IDbMailFieldService _dbField;
    private readonly IDbAttachmentService _dbAttachment;

    public SaveMailUnitCommand(
        EmailDTO mail,
        string accountName,
        IDbMailService dbMail,
        IDbMailFieldService dbField,
        IDbAttachmentService dbAttachment)
    {
        _mail = mail;
        _accountName = accountName;
        _dbMail = dbMail;
        _dbField = dbField;
        _dbAttachment = dbAttachment;
    }

    public override string Name => "SaveMailUnit";

    protected override async Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            var id = await _dbMail.SaveEmailAsync(conn, _mail, ct);
            // Fields and attachments need the id returned by SaveEmailAsync, so the mail row must
            // be saved first; a null Fields is saved as an empty dictionary.
            await _dbField.SaveFieldsAsync(conn, id, _mail.Fields ?? new Dictionary<string, string>(), ct);
            // 同名の添付が複数あっても 1 件ずつ残るよう、ここでは常に追加する
            foreach (var att in _mail.Attachments ?? new List<AttachmentDto>())
            {
                // The copy sets ID to 0 and MailId to the new mail, and InsertAsync is used
                // instead of the upsert, so repeated file names each get a row.
                await _dbAttachment.InsertAsync(conn, att with { ID = 0, MailId = id }, ct);
            }
            trans.Commit();
            CpLog.Debug($"メールを保存しました(account={_accountName}, id={id}, uid=\"{_mail.Pop3Uid}\")");
            return id;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}
