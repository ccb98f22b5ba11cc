/*
 * Contract for POP3 access per account. It follows IImapService for listing, body fetch, prefetch
 * and retention, but has no system folders, flag sync or change watch.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Events;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

public interface IPop3Service : IAsyncDisposable
{
    event EventHandler<MailLoadingProgressEventArg> MailLoadingProgress;
    IReadOnlyCollection<CupperTask> GetProcessors();
    /// <summary>
    /// Unlike the IMAP listing, this one also takes known Message-IDs, which
    /// IDbMailService.GetExistingMessageIdsAsync can supply.
    /// </summary>
    Task<int> ReceiveMailListAsync(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc,
        ISet<string> existingUids,
        ISet<string> existingMessageIds,
        Func<EmailDTO, Task> onReceived);
    Task<EmailDTO> FetchMailBodyAsync(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc, string uid,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Targets pair a stored mail id with a Uid, and onFetched receives that id.
    /// </summary>
    Task<int> PrefetchMailBodiesAsync(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc,
        IReadOnlyList<(long Id, string Uid)> targets, Func<long, EmailDTO, Task> onFetched,
        CancellationToken cancellationToken = default);
    Task<int> ApplyRetentionAsync(
        BaseAccountDTO baseacc,
        Pop3AccountDTO pop3acc,
        long accountId,
        Func<string, bool> shouldDelete,
        Func<EmailDTO, Task> saveFullBeforeDelete,
        CancellationToken cancellationToken = default);
}
