/*
 * Inserts one sync log entry, held from construction, through the sync log service on the
 * connection given to RunAsync.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 동기화 로그 삽입 커맨드
/// </summary>
public sealed class InsertSyncLogCommand : CommandBase<OpenedConnection, bool>
{
    private readonly SyncLogDTO _dto;
    private readonly IDbSyncLogService _dbSyncLog;

    public InsertSyncLogCommand(SyncLogDTO dto, IDbSyncLogService dbSyncLog)
    {
        _dto       = dto;
        _dbSyncLog = dbSyncLog;
    }

    public override string Name => "InsertSyncLog";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        await _dbSyncLog.InsertAsync(conn, _dto, ct);
        // Fixed true once InsertAsync returns; an insert failure reaches the caller as an
        // exception, never as false.
        return true;
    }
}
