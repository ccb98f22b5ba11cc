/*
 * Writes a body and attachments fetched later onto an existing mail row inside one transaction.
 * The body update runs first. Attachments are upserted by mail and file name only when
 * UpdateBodyAsync returns true. Any exception rolls back and rethrows, so either all of it is
 * written or none.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 後から取得した本文と添付を既存のメール行へ保存するコマンド（トランザクション原子）。
/// 添付は同じメール・同じファイル名なら更新するので、同じ本文を 2 度保存しても増えない。
/// </summary>
public sealed class SaveBodyUnitCommand : CommandBase<OpenedConnection, bool>
{
    private readonly string _name;
    private readonly long _mailId;
    private readonly string _textBody;
    private readonly string _htmlBody;
    private readonly string _originHash;
    private readonly IReadOnlyList<AttachmentDto> _attachments;
    private readonly IDbMailService _dbMail;
    private readonly IDbAttachmentService _dbAttachment;

    public SaveBodyUnitCommand(
        string name,
        long mailId,
        string textBody,
        string htmlBody,
        string originHash,
        IReadOnlyList<AttachmentDto> attachments,
        IDbMailService dbMail,
        IDbAttachmentService dbAttachment)
    {
        _name = name;
        _mailId = mailId;
        // Null text, HTML and hash become empty strings, and a null attachment list becomes empty,
        // so RunAsync needs no null checks.
        _textBody = textBody ?? string.Empty;
        _htmlBody = htmlBody ?? string.Empty;
        _originHash = originHash ?? string.Empty;
        _attachments = attachments ?? Array.Empty<AttachmentDto>();
        _dbMail = dbMail;
        _dbAttachment = dbAttachment;
    }

    /// <summary>呼び出し元が付けた名前（例: SaveBodyOnDemand）。</summary>
    public override string Name => _name;

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            var ok = await _dbMail.UpdateBodyAsync(conn, _mailId, _textBody, _htmlBody, _originHash, ct);
            // メール行が無ければ（削除済み等）添付も保存しない
            if (ok)
            {
                foreach (var att in _attachments)
                {
                    // The copy resets ID to 0 and points MailId at this mail, so an ID carried in
                    // from elsewhere cannot pick a row; SaveAttachmentAsync then chooses update or
                    // insert by file name.
                    await _dbAttachment.SaveAttachmentAsync(conn, att with { ID = 0, MailId = _mailId }, ct);
                }
            }
            // Commit also runs when ok is false; nothing was written in that case, and false goes
            // back to the caller.
            trans.Commit();
            return ok;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}
