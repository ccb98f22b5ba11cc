/*
 * Serialises one account's IMAP work on a single owned ImapClient. The public methods wrap each
 * request in a command and queue it with Enqueue. Commands call back into the internal members to
 * connect, open the inbox, report progress and yield to high-priority work. The processor starts
 * itself in the constructor and hands a five-minute IdleTimeout to the base class, whose idle hook
 * logs out. Credentials from UpdateCredentials are read on the next connect or login, which
 * happens only while the client is disconnected or unauthenticated.
 */
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Commands.Imap;
using MailKit;
using MailKit.Net.Imap;

namespace Dalsanix.Mail.Services.Imap;

/// <summary>IMAP アカウント専用の処理スレッド（1 アカウント 1 スレッド）。所有する 1 本の IMAP セッションを直列に扱う。</summary>
public sealed class ImapProcessor : CupperProcessor<ImapClient>
{
    private static readonly TimeSpan IdleTimeoutValue = TimeSpan.FromMinutes(5);

    private readonly long _accountId;
    /// <summary>
    /// The client lives as long as the processor and is shared by every command through Resource;
    /// it is disposed only in DisposeAsync.
    /// </summary>
    private readonly ImapClient _client = new();
    // UpdateCredentials で別スレッドから差し替えられるため volatile。
    private volatile BaseAccountDTO _baseacc;
    private volatile ImapAccountDTO _imapacc;

    /// <summary>受信・一括処理の進捗通知（アカウント名, 現在位置, 総数）。</summary>
    public event Action<string, int, int>? Progress;

    public ImapProcessor(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc)
        : base($"IMAP[{accountId}]")
    {
        _accountId = accountId;
        _baseacc = baseacc;
        _imapacc = imapacc;
        Start();
    }

    protected override ImapClient Resource => _client;

    protected override TimeSpan IdleTimeout => IdleTimeoutValue;

    /// <summary>
    /// Disconnecting with quit sends LOGOUT, so the next command connects and logs in again through
    /// EnsureConnectedAsync or EnsureInboxAsync.
    /// </summary>
    protected override Task OnIdleAsync() => SafeDisconnectAsync(quit: true);

    public void UpdateCredentials(BaseAccountDTO baseacc, ImapAccountDTO imapacc)
    {
        // Only the stored values change here; no reconnect is triggered.
        _baseacc = baseacc;
        _imapacc = imapacc;
    }

    // ---- スコープ付きコマンド登録（所有者に固定されたファサード） ----

    /// <summary>指定 UID の本文を取得する。</summary>
    public Task<EmailDTO?> FetchBodyAsync(string uid, CancellationToken ct)
        => Enqueue<EmailDTO?>(new ImapFetchBodyCommand(this, uid, ct));

    /// <summary>受信トレイのメールを受信する。</summary>
    public Task<int> ReceiveHeadersAsync(ISet<string> existingUids, Func<EmailDTO, Task> onReceived, string accountName)
        => Enqueue<int>(new ImapReceiveHeadersCommand(this, existingUids, onReceived, accountName));

    /// <summary>指定システムフォルダを受信（送信済みトレイ / スパム / ゴミ箱 / アーカイビング）。</summary>
    public Task<int> ReceiveSystemFolderAsync(EnumImapSystemFolder folder, ISet<string> existingUids, Func<EmailDTO, Task> onReceived, string accountName)
        => Enqueue<int>(new ImapReceiveSystemFolderCommand(this, folder, existingUids, onReceived, accountName));

    /// <summary>指定メールの本文を先読み取得する。</summary>
    public Task<int> PrefetchBodiesAsync(IReadOnlyList<(long Id, string Uid)> targets, Func<long, EmailDTO, Task> onFetched, CancellationToken ct)
        => Enqueue<int>(new ImapPrefetchBodiesCommand(this, targets, onFetched, ct));

    /// <summary>削除対象と判定されたメールをサーバから削除する。</summary>
    public Task<int> ApplyRetentionAsync(Func<string, bool> shouldDelete, Func<EmailDTO, Task> saveBeforeDelete, CancellationToken ct)
        => Enqueue<int>(new ImapApplyRetentionCommand(this, shouldDelete, saveBeforeDelete, ct));

    /// <summary>指定 UID のフラグ（既読／スター）をサーバから取得する。</summary>
    public Task<Dictionary<string, (bool IsRead, bool IsStarred)>> FetchFlagsAsync(IReadOnlyCollection<string> uids, CancellationToken ct)
        => Enqueue<Dictionary<string, (bool, bool)>>(new ImapFetchFlagsCommand(this, uids, ct));

    /// <summary>フラグをサーバへ反映し、成否を返す。</summary>
    public Task<bool> PushFlagsAsync(string uid, bool? seen, bool? starred, CancellationToken ct)
        => Enqueue<bool>(new ImapPushFlagsCommand(this, uid, seen, starred, ct));

    // ---- コマンドへ公開する委譲メソッド ----

    internal long AccountId => _accountId;
    internal Task DrainHighAsync(CancellationToken ct) => DrainHighPriorityAsync(ct);
    internal void RaiseProgress(string accountName, int current, int total) => Progress?.Invoke(accountName, current, total);
    /// <summary>
    /// The parameterless overload asks for read-only access, which never downgrades an inbox
    /// already opened for writing.
    /// </summary>
    internal Task<IMailFolder> EnsureInboxAsync(CancellationToken ct) => EnsureInboxAsync(FolderAccess.ReadOnly, ct);
    internal Task EnsureConnectedAsync(CancellationToken ct) => ImapConnection.ConnectAndAuthenticateAsync(_client, _baseacc, _imapacc, _accountId, ct);

    /// <summary>受信トレイを開いて返す（必要なら接続・認証・フォルダ取得・指定アクセスでの OPEN）。</summary>
    internal async Task<IMailFolder> EnsureInboxAsync(FolderAccess access, CancellationToken ct)
    {
        // The idempotent connect and login run first, so every inbox request also reconnects a
        // dropped client.
        await ImapConnection.ConnectAndAuthenticateAsync(_client, _baseacc, _imapacc, _accountId, ct).ConfigureAwait(false);

        var inbox = _client.Inbox ?? throw new InvalidOperationException("IMAP の INBOX を取得できませんでした。");

        // IMailFolder.IsOpen は IMAP の SELECT/EXAMINE 両方で true になるため、書き込み要求（ReadWrite）で
        // 未オープン、または読み取り専用(EXAMINE)の状態の場合は明示的に開き直す必要がある（フラグ更新等で使用）。
        if (!inbox.IsOpen || (access == FolderAccess.ReadWrite && inbox.Access != FolderAccess.ReadWrite))
            await inbox.OpenAsync(access, ct).ConfigureAwait(false);

        return inbox;
    }

    /// <summary>
    /// Errors are logged and swallowed, so a failed logout does not throw; no token is passed, so
    /// the disconnect cannot be cancelled.
    /// </summary>
    internal async Task SafeDisconnectAsync(bool quit)
    {
        try { if (_client.IsConnected) await _client.DisconnectAsync(quit).ConfigureAwait(false); }
        catch (Exception ex) { CpLog.Warn($"[IMAP4] IMAP切断に失敗(acct={_accountId}): {ex.Message}"); }
    }

    public override async ValueTask DisposeAsync()
    {
        // The base class is disposed before the client, so the client is released only after base
        // disposal has finished.
        await base.DisposeAsync().ConfigureAwait(false);
        _client.Dispose();
    }
}
