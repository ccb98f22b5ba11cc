using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services;

/// <summary>
/// Free-form key/value fields per mail.
/// </summary>
public interface IDbMailFieldService
{
    /// <summary>메일의 확장 필드를 저장한다.</summary>
    Task SaveFieldsAsync(OpenedConnection conn, long mailId, IReadOnlyDictionary<string, string> fields, CancellationToken cancellationToken = default);

    /// <summary>메일의 확장 필드를 모두 조회한다.</summary>
    Task<Dictionary<string, string>> GetFieldsAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default);

    /// <summary>메일에 달린 확장 필드를 모두 삭제하고 삭제된 건수를 반환한다.</summary>
    Task<int> DeleteByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default);
}
