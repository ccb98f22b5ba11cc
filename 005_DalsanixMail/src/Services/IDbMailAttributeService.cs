using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// Custom attribute definitions plus per-mail values; type names are the AttributeTypeNames
/// strings.
/// </summary>
public interface IDbMailAttributeService
{
    /// <summary>전체 속성 정의.</summary>
    Task<List<MailAttributeDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default);

    /// <summary>속성 정의를 추가한다. Id 반환.</summary>
    Task<long> InsertAsync(OpenedConnection conn, MailAttributeDTO dto, CancellationToken cancellationToken = default);

    /// <summary>속성 정의를 수정한다.</summary>
    Task<bool> UpdateAsync(OpenedConnection conn, MailAttributeDTO dto, CancellationToken cancellationToken = default);

    /// <summary>속성 정의를 삭제한다.</summary>
    Task<bool> DeleteAsync(OpenedConnection conn, long attributeId, CancellationToken cancellationToken = default);

    /// <summary>attributeId -> 타입 이름 맵.</summary>
    Task<Dictionary<long, string>> GetTypeMapAsync(OpenedConnection conn, CancellationToken cancellationToken = default);

    /// <summary>메일 하나의 속성값 목록.</summary>
    Task<List<MailAttributeValueDTO>> GetValuesByMailAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default);

    /// <summary>메일의 속성값을 저장한다.</summary>
    Task SetValueAsync(OpenedConnection conn, long mailId, long attributeId, string value, CancellationToken cancellationToken = default);

    /// <summary>해당 속성을 참조하는 뷰 폴더 이름 목록.</summary>
    Task<List<string>> GetReferencingViewNamesAsync(OpenedConnection conn, long attributeId, CancellationToken cancellationToken = default);

    /// <summary>메일에 딸린 속성값 행을 모두 삭제한다.</summary>
    Task DeleteByMailAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default);
}
