using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dalsanix.Data;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Constants;

namespace Dalsanix.Mail.Services;

/// <summary>
/// Mail storage; accountType together with accountId scopes the queries.
/// </summary>
public interface IDbMailService
{
    Task<long> SaveEmailAsync(OpenedConnection conn, EmailDTO dto, CancellationToken cancellationToken = default);
    Task<long> InsertAsync(OpenedConnection conn, EmailDTO dto, CancellationToken cancellationToken = default);
    Task<long> UpsertDraftAsync(OpenedConnection conn, EmailDTO draft, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(OpenedConnection conn, EmailDTO dto, CancellationToken cancellationToken = default);
    Task<EmailDTO> GetByIdAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default);
    Task<EmailDTO> GetByMessageIdAsync(OpenedConnection conn, string messageId, CancellationToken cancellationToken = default);
    Task<List<EmailDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default);
    /// <summary>
    /// offset and length page through results; folderType takes a FolderTypeNames string.
    /// </summary>
    Task<List<EmailDTO>> FindByPage(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        long offset,
        long length,
        string folderType = "inbox",
        CancellationToken cancellationToken = default);

    /// <summary>View folder의 부모 폴더에서 규칙으로 필터링한 메일 목록.</summary>
    Task<List<EmailDTO>> FindByViewFolderAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        string parentFolderType,
        ViewFolderQuery query,
        long offset,
        long length,
        CancellationToken cancellationToken = default);

    /// <summary>View folder 총 건수.</summary>
    Task<long> CountByViewFolderAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        string parentFolderType,
        ViewFolderQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 메일을 검색한다. query 앞에 "from:", "to:", "subject:" 접두어
    /// (예: "from:user@mail.example")를 쓰면 해당 필드만 검색한다.
    /// accountId가 null이면 계정 구분 없이 전체에서 검색한다.
    /// isDeleted는 삭제 상태 필터로, false(기본)이면 삭제되지 않은 것만,
    /// true이면 삭제된 것만, null이면 삭제 여부와 무관하게 전체에서 검색한다.
    /// </summary>
    Task<List<EmailDTO>> SearchAsync(OpenedConnection conn, string query, int limit = 200, long? accountId = null, bool? isDeleted = false, CancellationToken cancellationToken = default);

    /// <summary>본문이 아직 받아지지 않은 메일 중 prefetch 대상 최대 limit건.</summary>
    Task<List<(long Id, string ImapUid)>> GetUnfetchedTargetsAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Total mail count for an account.
    /// </summary>
    Task<long> CountAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        CancellationToken cancellationToken = default);

    Task<MailCounts> GetCountsAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an int id, while SetDeletedAsync and the other setters take long ids.
    /// </summary>
    Task<bool> DeleteAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// originHash defaults to empty.
    /// </summary>
    Task<bool> UpdateBodyAsync(OpenedConnection conn, long id, string textBody, string htmlBody, string originHash = "", CancellationToken cancellationToken = default);

    /// <summary>
    /// Provides the data for retention decisions: UID, received time (UTC ticks), and whether the mail is starred
    /// (see SaveAndKeepStarred).
    /// </summary>
    Task<List<(long Id, string ImapUid, long ReceivedAt, bool Starred)>> GetRetentionInfoAsync(
        OpenedConnection conn,
        long accountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Local read and star flags per UID, used for comparison with the server.
    /// </summary>
    Task<List<(long Id, string ImapUid, bool IsRead, bool IsStarred)>> GetFlagSyncInfoAsync(
        OpenedConnection conn,
        long accountId,
        CancellationToken cancellationToken = default);
    Task<bool> SetStarredAsync(OpenedConnection conn, long id, bool starred, CancellationToken cancellationToken = default);
    Task<bool> SetReadAsync(OpenedConnection conn, long id, bool read, CancellationToken cancellationToken = default);

    /// <summary>스팸 판정 상태를 갱신한다.</summary>
    Task<bool> SetSpamStatusAsync(OpenedConnection conn, long id, int status, CancellationToken cancellationToken = default);

    /// <summary>아직 스팸 판정을 거치지 않은 메일 대상건을 조회한다.</summary>
    Task<List<EmailDTO>> GetSpamCheckPendingAsync(OpenedConnection conn, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Marks a mail deleted or restored; SearchAsync filters on this flag.
    /// </summary>
    Task<bool> SetDeletedAsync(OpenedConnection conn, long id, bool deleted, CancellationToken cancellationToken = default);
    /// <summary>
    /// Passed as existingUids to the receive calls so known mail is skipped.
    /// </summary>
    Task<HashSet<string>> GetExistingUidsAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// POP3 receives also use message ids, since UIDs alone may not be enough there.
    /// </summary>
    Task<HashSet<string>> GetExistingMessageIdsAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default);
}
