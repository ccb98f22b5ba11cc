/*
 * Sends every POP3 request to that account's own Pop3Processor, creating the processor the first
 * time an account id is seen. Each call first refreshes the processor's credentials with the
 * settings passed in, then forwards to the matching processor method and returns its task.
 * Processor progress is re-raised as MailLoadingProgress events, and disposing the service
 * disposes the map of processors.
 */
using Dalsanix.Core.DI;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Pop3;
using Dalsanix.Mail.Events;

namespace Dalsanix.Mail.Services;

/// <summary>
/// アカウント単位の POP3 処理を排他制御する POP3 サービス。アカウントごとに
/// <see cref="Pop3Processor"/> を保持し、同一アカウントでの並列実行を防止する（<see cref="ImapService"/> と同じ構成）。
/// </summary>
public class Pop3Service : Service, IPop3Service, IAsyncDisposable
{
    /// <summary>取得件数等の進捗を通知するイベント。</summary>
    public event EventHandler<MailLoadingProgressEventArg> MailLoadingProgress = delegate { };

    /// <summary>アカウントごとの <see cref="Pop3Processor"/> を排他的に保持するマップ。</summary>
    private readonly ExclusiveProcessorMap<long, Pop3Processor> _processors = new();

    public Pop3Service()
    {
    }

    /// <summary>アカウント ID から <see cref="Pop3Processor"/> を取得し、現在の認証情報を同期する。</summary>
    private Pop3Processor GetProcessor(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc)
    {
        // Progress is wired inside the factory, so a handler is attached when a processor is
        // created rather than on every call to GetProcessor.
        Pop3Processor proc = _processors.GetOrAdd(accountId, id =>
        {
            var p = new Pop3Processor(id, baseacc, pop3acc);
            p.Progress += (account, current, total) =>
                MailLoadingProgress(this, new MailLoadingProgressEventArg { Account = account, Current = current, Total = total });
            return p;
        });
        // Credentials are refreshed on every call. A processor created with older settings
        // therefore picks up a changed host or password at its next connect.
        proc.UpdateCredentials(baseacc, pop3acc);
        return proc;
    }

    /// <inheritdoc/>
    public Task<int> ReceiveMailListAsync(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc,
        ISet<string> existingUids, ISet<string> existingMessageIds, Func<EmailDTO, Task> onReceived)
        => GetProcessor(accountId, baseacc, pop3acc).ReceiveHeadersAsync(existingUids, existingMessageIds, onReceived, baseacc.AccountName);

    /// <inheritdoc/>
    public Task<EmailDTO?> FetchMailBodyAsync(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc, string uid,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, pop3acc).FetchBodyAsync(uid, cancellationToken);

    /// <inheritdoc/>
    public Task<int> PrefetchMailBodiesAsync(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc,
        IReadOnlyList<(long Id, string Uid)> targets, Func<long, EmailDTO, Task> onFetched,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, pop3acc).PrefetchBodiesAsync(targets, onFetched, cancellationToken);

    /// <inheritdoc/>
    public Task<int> ApplyRetentionAsync(BaseAccountDTO baseacc, Pop3AccountDTO pop3acc, long accountId,
        Func<string, bool> shouldDelete, Func<EmailDTO, Task> saveFullBeforeDelete,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, pop3acc).ApplyRetentionAsync(shouldDelete, saveFullBeforeDelete, cancellationToken);

    /// <inheritdoc/>
    public IReadOnlyCollection<CupperTask> GetProcessors() => _processors.All;

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => _processors.DisposeAsync();
}
