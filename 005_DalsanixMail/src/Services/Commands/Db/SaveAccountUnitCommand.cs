/*
 * Saves an account, its optional options and its system folders in one transaction, returning the
 * id that SaveAccountAsync produced. The account is written first because the later steps need its
 * id.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 메일 계정 + 옵션 원자 저장 커맨드
/// </summary>
public sealed class SaveAccountUnitCommand : CommandBase<OpenedConnection, long>
{
    private readonly AccountDTO _account;
    private readonly AccountOptionsDTO? _options;
    private readonly IDbAccountService _dbAccount;
    private readonly IDbAccountOptionsService _dbOptions;
    private readonly IDbFolderService _dbFolder;

    public SaveAccountUnitCommand(
        AccountDTO account,
        AccountOptionsDTO? options,
        IDbAccountService dbAccount,
        IDbAccountOptionsService dbOptions,
        IDbFolderService dbFolder)
    {
        _account   = account;
        _options   = options;
        _dbAccount = dbAccount;
        _dbOptions = dbOptions;
        _dbFolder  = dbFolder;
    }

    public override string Name => "SaveAccountUnit";

    protected override async Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            var id = await _dbAccount.SaveAccountAsync(conn, _account, ct);

            if (_options is not null)
            {
                // The options DTO is changed in place to point at the saved account, and that
                // change stays on the object even if the transaction later rolls back.
                _options.AccountId = id;
                await _dbOptions.SaveAsync(conn, _options, ct);
            }

            // 시스템 폴더 생성
            await _dbFolder.EnsureSystemFoldersAsync(conn, id, ct);

            trans.Commit();
            return id;
        }
        catch
        {
            // A failure in any step, including the folder step or Commit, rolls everything back
            // and rethrows, so no id is returned.
            trans.Rollback();
            throw;
        }
    }
}
