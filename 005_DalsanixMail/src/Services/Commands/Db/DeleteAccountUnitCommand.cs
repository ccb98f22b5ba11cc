using Dalsanix.Core.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 메일 계정 삭제 커맨드
/// </summary>
public sealed class DeleteAccountUnitCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _accountId;
    private readonly IDbAccountService _dbAccount;

    public DeleteAccountUnitCommand(long accountId, IDbAccountService dbAccount)
    {
        _accountId = accountId;
        _dbAccount = dbAccount;
    }

    public override string Name => "DeleteAccount";

    /// <summary>
    /// DeleteAsync removes the account row with its mails, sync logs, folders and options.
    /// </summary>
    protected override Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbAccount.DeleteAsync(conn, _accountId, ct);
}
