/*
 * Data access for mail attachments on an OpenedConnection the caller opens and owns. Rows have
 * their own id, belong to a mail id, and keep a scan status stored as an int.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

public interface IDbAttachmentService
{
    Task<long> SaveAttachmentAsync(OpenedConnection conn, AttachmentDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Finds one attachment by its mail and file name.
    /// </summary>
    Task<AttachmentDto> FindByMailIdAndFileName(OpenedConnection conn, long mailId, string fileName, CancellationToken cancellationToken = default);
    Task<long> InsertAsync(OpenedConnection conn, AttachmentDto dto, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(OpenedConnection conn, AttachmentDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an int id, while inserts and SaveAttachmentAsync return a long.
    /// </summary>
    Task<AttachmentDto> GetByIdAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default);
    Task<List<AttachmentDto>> GetByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default);
    Task<bool> UpdateScanStatusAsync(OpenedConnection conn, long id, int status, CancellationToken cancellationToken = default);
    Task<List<AttachmentDto>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns how many rows were removed, while DeleteAsync returns only a bool.
    /// </summary>
    Task<int> DeleteByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default);
}
