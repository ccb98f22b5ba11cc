using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// Folder storage that uses a connection the caller opens and owns.
/// </summary>
public interface IDbFolderService
{
    Task<System.Collections.Generic.List<FolderDTO>> GetByAccountAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default);

    /// <summary>계정의 시스템 폴더가 없으면 생성한다.</summary>
    Task EnsureSystemFoldersAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default);

    /// <summary>폴더 insert. id 반환.</summary>
    Task<long> InsertAsync(OpenedConnection conn, FolderDTO dto, CancellationToken cancellationToken = default);

    /// <summary>폴더가 속한 계정 id. 폴더가 없으면 null.</summary>
    Task<long?> GetAccountIdAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default);

    /// <summary>폴더가 하위 폴더를 갖는지 여부.</summary>
    Task<bool> HasChildrenAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default);

    /// <summary>시스템 폴더 여부.</summary>
    Task<bool> IsSystemAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default);

    /// <summary>뷰 폴더를 삭제한다.</summary>
    Task<bool> DeleteViewFolderAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default);
}
