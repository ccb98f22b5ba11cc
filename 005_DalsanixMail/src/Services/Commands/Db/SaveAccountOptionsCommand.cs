/*
 * Saves one account options DTO through the options service on the connection passed to RunAsync,
 * returning the long that the service produces.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 메일 계정 옵션 저장(UPSERT) 커맨드
/// </summary>
public sealed class SaveAccountOptionsCommand : CommandBase<OpenedConnection, long>
{
    private readonly AccountOptionsDTO _dto;
    private readonly IDbAccountOptionsService _dbOptions;

    public SaveAccountOptionsCommand(
        AccountOptionsDTO dto,
        IDbAccountOptionsService dbOptions)
    {
        _dto       = dto;
        _dbOptions = dbOptions;
    }

    public override string Name => "SaveAccountOptions";

    /// <summary>
    /// Unlike SaveAccountUnitCommand, this sets no AccountId and opens no transaction; the DTO goes
    /// to SaveAsync exactly as constructed.
    /// </summary>
    protected override Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbOptions.SaveAsync(conn, _dto, ct);
}
