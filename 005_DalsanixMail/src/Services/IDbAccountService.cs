/*
 * Data access for mail accounts over an OpenedConnection the caller opens and owns. It offers
 * plain create, read, update and delete by id, plus a lookup by mail address and SaveAccountAsync,
 * which returns an id.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

public interface IDbAccountService
{
    Task<long> InsertAsync(OpenedConnection conn, AccountDTO dto, CancellationToken cancellationToken = default);
    Task<AccountDTO> GetByIdAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default);
    Task<List<AccountDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(
        OpenedConnection conn,
        AccountDTO dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The row to update is chosen by the separate id argument, not by the DTO.
    /// </summary>
    Task<bool> UpdateByIdAsync(
        OpenedConnection conn,
        long id,
        AccountDTO dto,
        CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(OpenedConnection conn, long id, CancellationToken cancellationToken = default);

    Task<AccountDTO> GetByMailAddressAsync(OpenedConnection conn, string mailAddress, CancellationToken cancellationToken = default);
    Task<long> SaveAccountAsync(OpenedConnection conn, AccountDTO dto, CancellationToken cancellationToken = default);
}
