/*
 * Two database commands for drafts, each running in one transaction that commits on success, and
 * rolls back and rethrows on any exception. Saving upserts the mail row, then replaces its extra
 * fields and attachments wholesale, and returns the row ID. Deleting first checks that the row is
 * a draft, then removes its attachments, its fields and finally the mail row.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 下書き保存コマンド（新規なら追加、既存の下書きなら同じ行を更新）。拡張フィールド（bcc / 返信情報）と
/// 添付は保存のたびに入れ直す。下書き ID を返す。
/// </summary>
public sealed class UpsertDraftCommand : CommandBase<OpenedConnection, long>
{
    private readonly EmailDTO _draft;
    private readonly IDbMailService _dbMail;
    private readonly IDbMailFieldService _dbField;
    private readonly IDbAttachmentService _dbAttachment;

    public UpsertDraftCommand(EmailDTO draft, IDbMailService dbMail, IDbMailFieldService dbField, IDbAttachmentService dbAttachment)
    {
        _draft = draft;
        _dbMail = dbMail;
        _dbField = dbField;
        _dbAttachment = dbAttachment;
    }

    public override string Name => "UpsertDraft";

    protected override async Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // The returned ID is used for every child row, so a new draft's fields and attachments
            // attach to the row just created.
            var id = await _dbMail.UpsertDraftAsync(conn, _draft, ct);
            // Deleting before saving makes the stored fields match the draft exactly, which also
            // removes fields the user has cleared.
            await _dbField.DeleteByMailIdAsync(conn, id, ct);
            await _dbField.SaveFieldsAsync(conn, id, _draft.Fields ?? new Dictionary<string, string>(), ct);
            await _dbAttachment.DeleteByMailIdAsync(conn, id, ct);
            foreach (var att in _draft.Attachments ?? new List<AttachmentDto>())
            {
                // The with-copy resets ID and points MailId at this draft, leaving the caller's
                // attachment objects unchanged.
                await _dbAttachment.InsertAsync(conn, att with { ID = 0, MailId = id }, ct);
            }
            trans.Commit();
            return id;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>
/// 下書き削除コマンド（添付 → 拡張フィールド → メール行、トランザクション原子）— 削除できたら true
/// </summary>
public sealed class DeleteDraftCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _draftId;
    private readonly IDbMailService _dbMail;
    private readonly IDbMailFieldService _dbField;
    private readonly IDbAttachmentService _dbAttachment;

    public DeleteDraftCommand(long draftId, IDbMailService dbMail, IDbMailFieldService dbField, IDbAttachmentService dbAttachment)
    {
        _draftId = draftId;
        _dbMail = dbMail;
        _dbField = dbField;
        _dbAttachment = dbAttachment;
    }

    public override string Name => "DeleteDraft";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // 下書きでない行（受信・送信済みメール）は消さない
            var draft = await _dbMail.GetByIdAsync(conn, (int)_draftId, ct);
            // A missing row or a non-draft rolls back and returns false, with nothing deleted.
            if (draft is null || !draft.IsDraft)
            {
                trans.Rollback();
                return false;
            }
            // Children are removed first so that no attachment or field row is left pointing at a
            // deleted mail.
            await _dbAttachment.DeleteByMailIdAsync(conn, _draftId, ct);
            await _dbField.DeleteByMailIdAsync(conn, _draftId, ct);
            var result = await _dbMail.DeleteAsync(conn, (int)_draftId, ct);
            trans.Commit();
            return result;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}
