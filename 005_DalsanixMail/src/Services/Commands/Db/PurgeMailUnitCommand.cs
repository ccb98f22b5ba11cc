/*
 * Purges one mail in a single transaction: the mail's attachment rows are deleted first, then the
 * mail row, and the mail delete's result becomes the command's result.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 메일 완전 삭제 커맨드 (첨부파일 → 메일 레코드 순서, 트랜잭션 원자)
/// </summary>
public sealed class PurgeMailUnitCommand : CommandBase<OpenedConnection, bool>
{
    private readonly int _mailId;
    private readonly IDbMailService _dbMail;
    private readonly IDbAttachmentService _dbAttachment;

    public PurgeMailUnitCommand(
        int                 mailId,
        IDbMailService       dbMail,
        IDbAttachmentService dbAttachment)
    {
        _mailId       = mailId;
        _dbMail       = dbMail;
        _dbAttachment = dbAttachment;
    }

    public override string Name => "PurgeMail";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            await _dbAttachment.DeleteByMailIdAsync(conn, _mailId, ct);
            // A false result from DeleteAsync is still committed; only an exception leads to
            // rollback.
            var result = await _dbMail.DeleteAsync(conn, _mailId, ct);
            trans.Commit();
            return result;
        }
        catch
        {
            // Any failure, including one thrown by Commit, rolls back and rethrows, so the caller
            // sees the original exception rather than a false result.
            trans.Rollback();
            throw;
        }
    }
}
