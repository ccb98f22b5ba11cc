using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// Rules are tied to a view folder.
/// </summary>
public interface IDbFolderRuleService
{
    /// <summary>View folder의 뷰필터 규칙을 반환한다.</summary>
    Task<List<FolderRuleDTO>> GetByFolderAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default);

    /// <summary>규칙 1줄 insert. id 반환.</summary>
    Task<long> InsertAsync(OpenedConnection conn, FolderRuleDTO dto, CancellationToken cancellationToken = default);

    /// <summary>View folder의 규칙을 전체 교체한다.</summary>
    Task ReplaceForFolderAsync(OpenedConnection conn, long folderId, IReadOnlyList<FolderRuleDTO> rules, CancellationToken cancellationToken = default);

    /// <summary>View folder의 규칙을 모두 삭제한다.</summary>
    Task DeleteByFolderAsync(OpenedConnection conn, long folderId, CancellationToken cancellationToken = default);
}
