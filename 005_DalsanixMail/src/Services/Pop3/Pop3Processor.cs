/*
 * Serializes all POP3 work for one account onto a single MailKit client. Each public method wraps
 * its request in a command object and hands it to the base processor. The commands call back into
 * the internal members to open a session, report progress and run higher-priority work in between.
 * BeginSessionAsync connects and logs in only when no session is open, and it counts nested
 * sessions in _sessionDepth. Disposing the returned Session lowers that count and sends QUIT when
 * it reaches zero. Credentials can be swapped from another thread and take effect at the next
 * connect.
 */
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Commands.Pop3;
using MailKit.Net.Pop3;

namespace Dalsanix.Mail.Services.Pop3;

/// <summary>POP3 アカウント専用の処理スレッド（1 アカウント 1 スレッド）。所有する 1 本の POP3 接続を直列に扱う。</summary>
/// <remarks>
/// POP3 はログイン時点のメールボックスしか見えず、DELE は QUIT で確定するため、コマンドごとに
/// <see cref="BeginSessionAsync"/> で接続し、セッション終了時に QUIT する。
/// </remarks>
public sealed class Pop3Processor : CupperProcessor<Pop3Client>
{
    private readonly long _accountId;
    private readonly Pop3Client _client = new();
    // UpdateCredentials で別スレッドから差し替えられるため volatile。
    private volatile BaseAccountDTO _baseacc;
    private volatile Pop3AccountDTO _pop3acc;
    // 処理スレッドからのみ触る。DrainHighAsync で入れ子になったコマンドは外側のセッションを共用する。
    private int _sessionDepth;

    /// <summary>受信・一括処理の進捗通知（アカウント名, 現在位置, 総数）。</summary>
    public event Action<string, int, int>? Progress;

    public Pop3Processor(long accountId, BaseAccountDTO baseacc, Pop3AccountDTO pop3acc)
        : base($"POP3[{accountId}]")
    {
        _accountId = accountId;
        _baseacc = baseacc;
        _pop3acc = pop3acc;
        // Start is called last, after the account fields are assigned, so the work it begins sees
        // the settings already in place.
        Start();
    }

    protected override Pop3Client Resource => _client;

    /// <summary>
    /// Only the references are swapped. A session that is already connected keeps its current
    /// login, and the new host, port and password apply at the next outermost BeginSessionAsync.
    /// </summary>
    public void UpdateCredentials(BaseAccountDTO baseacc, Pop3AccountDTO pop3acc)
    {
        _baseacc = baseacc;
        _pop3acc = pop3acc;
    }

    // ---- スコープ付きコマンド登録 ----

    /// <summary>指定 UID の本文を取得する。</summary>
    public Task<EmailDTO?> FetchBodyAsync(string uid, CancellationToken ct)
        => Enqueue<EmailDTO?>(new FetchBodyCommand(this, uid, ct));

    /// <summary>新着メールのヘッダを受信する。</summary>
    public Task<int> ReceiveHeadersAsync(ISet<string> existingUids, ISet<string> existingMessageIds, Func<EmailDTO, Task> onReceived, string accountName)
        => Enqueue<int>(new ReceiveHeadersCommand(this, existingUids, existingMessageIds, onReceived, accountName));

    /// <summary>指定メールの本文を先読み取得する。</summary>
    public Task<int> PrefetchBodiesAsync(IReadOnlyList<(long Id, string Uid)> targets, Func<long, EmailDTO, Task> onFetched, CancellationToken ct)
        => Enqueue<int>(new PrefetchBodiesCommand(this, targets, onFetched, ct));

    /// <summary>削除対象と判定されたメールを、保存してからサーバから削除する。</summary>
    public Task<int> ApplyRetentionAsync(Func<string, bool> shouldDelete, Func<EmailDTO, Task> saveBeforeDelete, CancellationToken ct)
        => Enqueue<int>(new ApplyRetentionCommand(this, shouldDelete, saveBeforeDelete, ct));

    // ---- コマンドへ公開する委譲メソッド ----

    internal long AccountId => _accountId;
    internal Task DrainHighAsync(CancellationToken ct) => DrainHighPriorityAsync(ct);
    internal void RaiseProgress(string accountName, int current, int total) => Progress?.Invoke(accountName, current, total);

    /// <summary>接続・認証してセッションを始める。破棄で（最も外側のセッションなら）QUIT して切断する。</summary>
    internal async Task<IAsyncDisposable> BeginSessionAsync(CancellationToken ct)
    {
        // Only a call at depth 0 connects. A nested call, for example one made at depth 1 from a
        // command run by DrainHighAsync, skips the connect and only raises the depth to 2.
        if (_sessionDepth == 0)
        {
            if (string.IsNullOrWhiteSpace(_pop3acc.Pop3Host))
                throw new InvalidOperationException("POP3 ホスト名が指定されていません。");
            try
            {
                // A connection left over from a failed session is dropped, so the mailbox is seen afresh.
                if (_client.IsConnected) await _client.DisconnectAsync(false, ct).ConfigureAwait(false);
                await _client.ConnectAsync(_pop3acc.Pop3Host, _pop3acc.Pop3Port, Pop3Protocol.ToSecureSocketOptions(_pop3acc.Pop3Ssl), ct)
                             .ConfigureAwait(false);
                if (!_client.IsSecure)
                    CpLog.Warn($"[POP3] 暗号化されていない接続で認証します(acct={_accountId}, host={_pop3acc.Pop3Host}:{_pop3acc.Pop3Port}, ssl={_pop3acc.Pop3Ssl})。");
                // IMAP 側（ImapConnection）と同じく SASL を使わず、USER/PASS で認証する。
                _client.AuthenticationMechanisms.Clear();
                await _client.AuthenticateAsync(_baseacc.MailAddress, _baseacc.Password, ct).ConfigureAwait(false);
            }
            catch
            {
                // On any failure the half-open connection is dropped without QUIT. Because the
                // rethrow skips the increment below, the depth stays at 0 and the next call tries
                // a full connect again.
                await SafeDisconnectAsync(quit: false).ConfigureAwait(false);
                throw;
            }
        }
        _sessionDepth++;
        return new Session(this);
    }

    /// <summary>
    /// Disconnect errors are logged and swallowed, so closing a session or disposing the processor
    /// does not throw over the command's own result or exception.
    /// </summary>
    private async Task SafeDisconnectAsync(bool quit)
    {
        try { if (_client.IsConnected) await _client.DisconnectAsync(quit).ConfigureAwait(false); }
        catch (Exception ex) { CpLog.Warn($"[POP3] POP3切断に失敗(acct={_accountId}): {ex.Message}"); }
    }

    private sealed class Session : IAsyncDisposable
    {
        private readonly Pop3Processor _owner;
        private bool _disposed;
        public Session(Pop3Processor owner) => _owner = owner;

        public async ValueTask DisposeAsync()
        {
            // A second dispose must not lower the depth again. Otherwise an outer session could
            // QUIT while it is still in use.
            if (_disposed) return;
            _disposed = true;
            // QUIT commits the DELE commands of this session.
            if (--_owner._sessionDepth == 0) await _owner.SafeDisconnectAsync(quit: true).ConfigureAwait(false);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync().ConfigureAwait(false);
        await SafeDisconnectAsync(quit: true).ConfigureAwait(false);
        _client.Dispose();
    }
}
