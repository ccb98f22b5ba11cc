/*
 * Runs a background task per account with its own IMAP connection, calling a callback whenever the
 * server reports a change in inbox message count or flags. RunLoopAsync retries WatchOnceAsync
 * after a failure and a fixed delay, and stops on cancellation or once an attempt returns
 * normally. Each attempt builds a fresh client, opens the inbox read-only and repeats IDLE until
 * the stop token fires.
 */
using System.Diagnostics.CodeAnalysis;
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Models;
using MailKit;
using MailKit.Net.Imap;

namespace Dalsanix.Mail.Services.Imap;

/// <summary>IMAP IDLE（RFC 2177）でメールボックス変更を監視する専用の長寿命ワーカー。</summary>
public sealed class ImapIdleWatcher : CupperTask
{
    private readonly long _accountId;
    private readonly BaseAccountDTO _baseacc;
    private readonly ImapAccountDTO _imapacc;
    /// <summary>
    /// The callback receives no detail of which message changed or how.
    /// </summary>
    private readonly Action _onChanged;

    // サーバ実装差で IDLE が静かに終了しても INBOX を常時監視するための再発行間隔（RFC 推奨の約 29 分より短い値）。
    private static readonly TimeSpan IdleReissueInterval = TimeSpan.FromMinutes(28);
    // 切断後に再接続して IDLE を再開するまでの待ち時間（再試行ループ）。
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(30);

    public ImapIdleWatcher(long accountId, BaseAccountDTO baseacc, ImapAccountDTO imapacc, Action onChanged)
        : base($"ImapIdle[{accountId}]")
    {
        _accountId = accountId;
        _baseacc = baseacc;
        _imapacc = imapacc;
        _onChanged = onChanged;
    }

    protected override string Kind => "ImapIdle";

    /// <summary>切断・認証失敗などで死んでも所定間隔で再接続して IDLE を再開する。WatchOnceAsync が失敗したら自然に抜けて再試行する。</summary>
    protected override async Task RunLoopAsync()
    {
        while (!StopToken.IsCancellationRequested)
        {
            try
            {
                await WatchOnceAsync().ConfigureAwait(false);
                // A normal return also ends the watcher, for example when the server lacks IDLE,
                // so that case is not retried.
                return; // WatchOnceAsync は通常キャンセルで終わる
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                OnFailure("ImapIdle", ex);
                // Example: a dropped connection is logged through OnFailure, then the loop waits
                // 30 seconds and connects again; a stop request during the wait ends the loop.
                try { await Task.Delay(ReconnectDelay, StopToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>接続→SELECT→IDLE を行い、キャンセルされるまで IdleReissueInterval 刻みで IDLE を再発行し続ける。</summary>
    private async Task WatchOnceAsync()
    {
        // A new client per attempt means a broken connection is never reused; using disposes it
        // after the finally block has disconnected.
        using var client = new ImapClient();
        await ImapConnection.ConnectAndAuthenticateAsync(client, _baseacc, _imapacc, _accountId, StopToken).ConfigureAwait(false);

        if (!client.Capabilities.HasFlag(ImapCapabilities.Idle))
        {
            CpLog.Info($"[IMAP4] IDLE 非対応のサーバのため IDLE 監視を行いません（受信はポーリングのみで動作します）(acct={_accountId})。");
            return;
        }

        var inbox = client.Inbox ?? throw new InvalidOperationException("IMAP の INBOX を取得できませんでした。");
        await inbox.OpenAsync(FolderAccess.ReadOnly, StopToken).ConfigureAwait(false);

        // Handlers are attached before the first IDLE and removed in finally on every exit path,
        // so a failed attempt leaves none behind.
        inbox.CountChanged += OnMailboxChanged;
        inbox.MessageFlagsChanged += OnMailboxChanged;
        try
        {
            CpLog.Debug($"[IMAP4] IDLE 監視を開始しました(acct={_accountId})。");

            while (!StopToken.IsCancellationRequested)
            {
                // doneToken のキャンセルで「IDLE を終了（DONE）して再発行する」。IdleReissueInterval で周期的に実行する。
                using var doneCts = CancellationTokenSource.CreateLinkedTokenSource(StopToken);
                doneCts.CancelAfter(IdleReissueInterval);

                // When doneCts fires after 28 minutes, IDLE ends normally and the loop issues a
                // new one; when StopToken fires, the call is cancelled and the loop exits.
                await client.IdleAsync(doneCts.Token, StopToken).ConfigureAwait(false);
            }
        }
        finally
        {
            inbox.CountChanged -= OnMailboxChanged;
            inbox.MessageFlagsChanged -= OnMailboxChanged;

            try
            {
                if (client.IsConnected)
                    await client.DisconnectAsync(quit: true, StopToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CpLog.Warn($"[IMAP4] IDLE 監視の切断に失敗しました(acct={_accountId}): {ex.Message}");
            }
        }
    }

    private void OnMailboxChanged(object? sender, EventArgs e) => _onChanged();
}
