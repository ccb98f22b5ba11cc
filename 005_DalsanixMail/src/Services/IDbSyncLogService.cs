/*
 * Writes and reads sync log entries on an OpenedConnection the caller opens and owns.
 * GetRecentAsync takes a limit that defaults to 100.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

public interface IDbSyncLogService
{
    /// <summary>동기화 로그 한 건 기록.</summary>
    Task InsertAsync(OpenedConnection conn, SyncLogDTO dto, CancellationToken cancellationToken = default);

    /// <summary>최근 로그.</summary>
    Task<List<SyncLogDTO>> GetRecentAsync(OpenedConnection conn, int limit = 100, CancellationToken cancellationToken = default);
}
