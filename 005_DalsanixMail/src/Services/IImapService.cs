/*
 * Contract for IMAP access per account. It lists new mail, lists system folders, fetches and
 * prefetches bodies, applies retention, reads and pushes read and starred flags, and watches for
 * changes. Every call is keyed by account id and takes the base and IMAP account settings. Known
 * UIDs are passed in, and mails come back through callbacks, while the methods return counts, so
 * storing the mail is left to the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dalsanix.Mail.Constants;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Events;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

public interface IImapService : IAsyncDisposable
{
    event EventHandler<MailLoadingProgressEventArg> MailLoadingProgress;
    IReadOnlyCollection<CupperTask> GetProcessors();
    Task<int> ReceiveMailListAsync(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc, ISet<string> existingUids,
        Func<EmailDTO, Task> onReceived);
    Task<int> ReceiveSystemFolderMailListAsync(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc,
        EnumImapSystemFolder folder, ISet<string> existingUids, Func<EmailDTO, Task> onReceived);
    Task<EmailDTO> FetchMailBodyAsync(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc, string uid,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Each target pairs a stored mail id with its IMAP UID, and onFetched receives that id with
    /// the fetched mail.
    /// </summary>
    Task<int> PrefetchMailBodiesAsync(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc,
        IReadOnlyList<(long Id, string ImapUid)> targets, Func<long, EmailDTO, Task> onFetched,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller makes the deletion choice through shouldDelete, which takes a UID string.
    /// IDbMailService.GetRetentionInfoAsync gives the UID, received ticks and starred state behind
    /// that choice.
    /// </summary>
    Task<int> ApplyRetentionAsync(
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        long accountId,
        Func<string, bool> shouldDelete,
        Func<EmailDTO, Task> saveFullBeforeDelete,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The result maps a UID to its read and starred state.
    /// </summary>
    Task<Dictionary<string, (bool IsRead, bool IsStarred)>> FetchFlagsAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        IReadOnlyCollection<string> uids,
        CancellationToken cancellationToken = default);
    Task<bool> PushFlagsAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        string uid,
        bool? seen,
        bool? starred,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Starting is synchronous and changes come back only through onChanged. Stopping is keyed by
    /// account id alone.
    /// </summary>
    void StartIdleWatch(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc, Action onChanged);
    Task StopIdleWatchAsync(long accountId);
}
