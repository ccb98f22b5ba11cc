/*
 * Restores a mail by clearing its deleted flag: RunAsync calls SetDeletedAsync with false for the
 * stored id and returns the service's bool unchanged, opening no transaction of its own.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 메일 복원 커맨드 — 성공 시 true
/// </summary>
public sealed class RestoreMailUnitCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _mailId;
    private readonly IDbMailService _dbMail;

    public RestoreMailUnitCommand(long mailId, IDbMailService dbMail)
    {
        _mailId = mailId;
        _dbMail = dbMail;
    }

    public override string Name => "RestoreMail";

    protected override Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.SetDeletedAsync(conn, _mailId, false, ct);
}
