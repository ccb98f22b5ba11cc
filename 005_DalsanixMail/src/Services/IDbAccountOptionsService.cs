/*
 * Data access for per-account options rows, each call running on an OpenedConnection the caller
 * opens and owns. A row can be reached by its own id or by its owning account id.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;
using System.Collections.Generic;

namespace Dalsanix.Mail.Services;

public interface IDbAccountOptionsService
{
    Task<long> InsertAsync(OpenedConnection conn, AccountOptionsDTO dto, CancellationToken cancellationToken = default);
    Task<AccountOptionsDTO> GetByIdAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default);
    Task<AccountOptionsDTO> GetByAccountIdAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default);
    Task<List<AccountOptionsDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(OpenedConnection conn, AccountOptionsDTO dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// The target id is a separate argument, apart from the DTO.
    /// </summary>
    Task<bool> UpdateByIdAsync(OpenedConnection conn, long id, AccountOptionsDTO dto, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletes by owning account rather than by options id.
    /// </summary>
    Task<bool> DeleteByAccountIdAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default);
    Task<long> SaveAsync(OpenedConnection conn, AccountOptionsDTO dto, CancellationToken cancellationToken = default);
}
