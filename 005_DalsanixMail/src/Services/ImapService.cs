/*
 * Sends each IMAP operation for an account to that account's processor, obtained through
 * GetProcessor. GetProcessor creates the processor on first use, wires its progress into
 * MailLoadingProgress and refreshes its credentials on every call. The public operations simply
 * return the processor's task. Separately, at most one IDLE watcher per account is kept in a
 * dictionary guarded by _idleLock: StartIdleWatch adds and starts a watcher, and
 * StopIdleWatchAsync removes and disposes it. GetProcessors returns processors and watchers as one
 * task list, and DisposeAsync shuts down the processors first, then the watchers.
 */
using Dalsanix.Core.DI;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Services.Imap;
using Dalsanix.Mail.Events;

namespace Dalsanix.Mail.Services;

/// <summary>
/// アカウント単位の IMAP 処理を排他制御する IMAP サービス。アカウントごとに
/// <see cref="ImapProcessor"/> を保持し、同一アカウントでの並列実行を防止する。
/// </summary>
/// <remarks>
/// アカウント間は <see cref="ExclusiveProcessorMap{TKey, TValue}"/> により独立に並列実行できる。
/// 結果はコールバック（<c>Func&lt;EmailDTO, Task&gt;</c>）で呼び出し側に渡す。
/// </remarks>
public class ImapService : Service, IImapService, IAsyncDisposable
{
    /// <summary>取得件数等の進捗を通知するイベント。</summary>
    public event EventHandler<MailLoadingProgressEventArg> MailLoadingProgress = delegate { };

    /// <summary>アカウントごとの <see cref="ImapProcessor"/> を排他的に保持するマップ。</summary>
    private readonly ExclusiveProcessorMap<long, ImapProcessor> _processors = new();

    /// <summary>IDLE 監視ウォッチャ（アカウントごと 1 本）の生存期間管理用ロック。</summary>
    private readonly object _idleLock = new();

    /// <summary>アカウント ID をキーとする IDLE 監視ウォッチャの対応。</summary>
    private readonly Dictionary<long, ImapIdleWatcher> _idleWatchers = new();

    /// <summary>
    /// <see cref="ImapService"/> のインスタンスを初期化する。
    /// </summary>
    public ImapService()
    {
    }

    /// <summary>
    /// アカウント ID から <see cref="ImapProcessor"/> を取得し、UI へ進捗を転送するハンドラを
    /// 登録する。既存インスタンスには <c>UpdateCredentials</c> で現在の認証情報を同期する。
    /// </summary>
    /// <param name="accountId">アカウント ID。</param>
    /// <param name="baseacc">基底アカウント設定（認証情報を上書きするため都度同期する）。</param>
    /// <param name="imapacc">IMAP 固有の設定。</param>
    /// <returns>アカウント専用の <see cref="ImapProcessor"/>。</returns>
    private ImapProcessor GetProcessor(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc)
    {
        ImapProcessor proc = _processors.GetOrAdd(accountId, id =>
        {
            // The factory captures the settings of the call that creates the processor. Later
            // calls with new settings depend on UpdateCredentials below.
            var p = new ImapProcessor(id, baseacc, imapacc);
            // Subscribed once, when the processor is created, so repeated lookups do not stack
            // handlers. Each event is re-raised with this service as the sender.
            p.Progress += (account, current, total) =>
                MailLoadingProgress(this, new MailLoadingProgressEventArg { Account = account, Current = current, Total = total });
            return p;
        });
        // Runs for both new and existing processors, so changed account settings take effect on
        // the next operation. For a new processor it repeats the values it was constructed with.
        proc.UpdateCredentials(baseacc, imapacc);
        return proc;
    }

    /// <inheritdoc/>
    public Task<int> ReceiveMailListAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        ISet<string> existingUids,
        Func<EmailDTO, Task> onReceived)
        => GetProcessor(accountId, baseacc, imapacc).ReceiveHeadersAsync(existingUids, onReceived, baseacc.AccountName);

    /// <inheritdoc/>
    public Task<int> ReceiveSystemFolderMailListAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        EnumImapSystemFolder folder,
        ISet<string> existingUids,
        Func<EmailDTO, Task> onReceived)
        => GetProcessor(accountId, baseacc, imapacc).ReceiveSystemFolderAsync(folder, existingUids, onReceived, baseacc.AccountName);

    /// <inheritdoc/>
    public Task<EmailDTO?> FetchMailBodyAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        string uid,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, imapacc).FetchBodyAsync(uid, cancellationToken);

    /// <inheritdoc/>
    public Task<int> PrefetchMailBodiesAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        IReadOnlyList<(long Id, string ImapUid)> targets,
        Func<long, EmailDTO, Task> onFetched,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, imapacc).PrefetchBodiesAsync(targets, onFetched, cancellationToken);

    /// <inheritdoc/>
    public Task<int> ApplyRetentionAsync(
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        long accountId,
        Func<string, bool> shouldDelete,
        Func<EmailDTO, Task> saveFullBeforeDelete,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, imapacc)
            .ApplyRetentionAsync(shouldDelete, saveFullBeforeDelete, cancellationToken);

    /// <inheritdoc/>
    public Task<Dictionary<string, (bool IsRead, bool IsStarred)>> FetchFlagsAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        IReadOnlyCollection<string> uids,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, imapacc).FetchFlagsAsync(uids, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> PushFlagsAsync(
        long accountId,
        BaseAccountDTO baseacc,
        ImapAccountDTO imapacc,
        string uid,
        bool? seen,
        bool? starred,
        CancellationToken cancellationToken = default)
        => GetProcessor(accountId, baseacc, imapacc).PushFlagsAsync(uid, seen, starred, cancellationToken);

    /// <inheritdoc/>
    public void StartIdleWatch(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc,
                               Action onChanged)
    {
        // The check, insert and Start happen under one lock, so two concurrent calls for the same
        // account cannot create two watchers. The later call returns and its onChanged and
        // settings are not used.
        lock (_idleLock)
        {
            if (_idleWatchers.ContainsKey(accountId)) return;
            var w = new ImapIdleWatcher(accountId, baseacc, imapacc, onChanged);
            _idleWatchers[accountId] = w;
            w.Start();
        }
    }

    /// <inheritdoc/>
    public async Task StopIdleWatchAsync(long accountId)
    {
        ImapIdleWatcher? w;
        // The entry is removed under the lock, but disposal is awaited outside it because await
        // cannot occur inside a lock statement. A StartIdleWatch that runs in between can register
        // a fresh watcher.
        lock (_idleLock)
        {
            if (!_idleWatchers.TryGetValue(accountId, out w)) return;
            _idleWatchers.Remove(accountId);
        }
        await w.DisposeAsync().ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public IReadOnlyCollection<CupperTask> GetProcessors()
    {
        // The watchers are copied under _idleLock because the dictionary is also changed by the
        // start and stop methods.
        var list = new List<CupperTask>(_processors.All);
        lock (_idleLock) { list.AddRange(_idleWatchers.Values); }
        return list;
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Processors are released first. The watchers are then snapshotted and cleared under the
        // lock and disposed one by one outside it.
        await _processors.DisposeAsync().ConfigureAwait(false);
        List<ImapIdleWatcher> watchers;
        lock (_idleLock)
        {
            watchers = new List<ImapIdleWatcher>(_idleWatchers.Values);
            _idleWatchers.Clear();
        }
        foreach (var w in watchers) { await w.DisposeAsync().ConfigureAwait(false); }
    }
}
