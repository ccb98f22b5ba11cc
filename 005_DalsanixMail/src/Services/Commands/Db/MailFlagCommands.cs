/*
 * Four commands, each changing one flag on one mail row. Each makes a single service call without
 * a transaction of its own and passes the boolean result straight through. Deleting here only sets
 * the deleted flag, so the row remains, unlike the physical purge of junk mail.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// スター付け外しコマンド — 成功時 true
/// </summary>
public sealed class SetStarredCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _mailId;
    private readonly bool _starred;
    private readonly IDbMailService _dbMail;

    public SetStarredCommand(long mailId, bool starred, IDbMailService dbMail)
    {
        _mailId = mailId;
        _starred = starred;
        _dbMail = dbMail;
    }

    public override string Name => "SetStarred";

    /// <summary>
    /// The mail ID and the flag are forwarded unchanged; SetStarredAsync decides what counts as
    /// success.
    /// </summary>
    protected override Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.SetStarredAsync(conn, _mailId, _starred, ct);
}

/// <summary>
/// 既読・未読コマンド — 成功時 true
/// </summary>
public sealed class SetReadCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _mailId;
    private readonly bool _read;
    private readonly IDbMailService _dbMail;

    public SetReadCommand(long mailId, bool read, IDbMailService dbMail)
    {
        _mailId = mailId;
        _read = read;
        _dbMail = dbMail;
    }

    public override string Name => "SetRead";

    protected override Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.SetReadAsync(conn, _mailId, _read, ct);
}

/// <summary>
/// スパム判定状態の更新コマンド（0 = 未判定、2 = 迷惑メール）— 成功時 true
/// </summary>
public sealed class SetSpamStatusCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _mailId;
    private readonly int _status;
    private readonly IDbMailService _dbMail;

    public SetSpamStatusCommand(long mailId, int status, IDbMailService dbMail)
    {
        _mailId = mailId;
        _status = status;
        _dbMail = dbMail;
    }

    public override string Name => "SetSpamStatus";

    /// <summary>
    /// The status is forwarded without a range check; 2 is the value that the junk purge selects.
    /// </summary>
    protected override Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.SetSpamStatusAsync(conn, _mailId, _status, ct);
}

/// <summary>
/// メール削除コマンド（ごみ箱へ移す。行は残り RestoreMailUnitCommand で戻せる）— 成功時 true
/// </summary>
public sealed class DeleteMailUnitCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _mailId;
    private readonly IDbMailService _dbMail;

    public DeleteMailUnitCommand(long mailId, IDbMailService dbMail)
    {
        _mailId = mailId;
        _dbMail = dbMail;
    }

    public override string Name => "DeleteMail";

    /// <summary>
    /// Passes true to SetDeletedAsync, so the row is marked deleted rather than removed.
    /// </summary>
    protected override Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.SetDeletedAsync(conn, _mailId, true, ct);
}
