/*
 * Brings an ImapClient to the authenticated state from one account's settings. Connect and login
 * steps that are already done are skipped, so callers can run it before every operation.
 */
using Dalsanix.Core;
using Dalsanix.Mail.Models;
using MailKit.Net.Imap;

namespace Dalsanix.Mail.Services.Imap;

internal static class ImapConnection
{
    /// <summary>IMAP サーバへ接続し、まだ認証されていなければ認証する（冪等）。</summary>
    public static async Task ConnectAndAuthenticateAsync(
        ImapClient client, BaseAccountDTO baseacc, ImapAccountDTO imapacc, long accountId, CancellationToken ct)
    {
        // The host is checked first, so a missing host fails even on a client that is already
        // connected.
        if (string.IsNullOrWhiteSpace(imapacc.ImapHost))
            throw new InvalidOperationException("IMAP ホスト名が指定されていません。");

        if (!client.IsConnected)
            await client.ConnectAsync(imapacc.ImapHost, imapacc.ImapPort, Pop3.Pop3Protocol.ToSecureSocketOptions(imapacc.ImapSsl), ct)
                  .ConfigureAwait(false);

        // Because login is skipped while the client stays authenticated, changed credentials only
        // take effect after a disconnect.
        if (!client.IsAuthenticated)
        {
            CpLog.Info($"IMAP認証を試行: user='{baseacc.MailAddress}', host={imapacc.ImapHost}:{imapacc.ImapPort}, ssl={imapacc.ImapSsl} (acct={accountId})");

            // SSL/STARTTLS が未確立なら平文認証になるため警告する。
            if (!client.IsSecure)
                CpLog.Warn($"[IMAP4] 暗号化されていない接続で認証します。パスワードが平文で送信されます(acct={accountId}, host={imapacc.ImapHost}:{imapacc.ImapPort}, ssl={imapacc.ImapSsl})。SSL/StartTLS の使用を強く推奨します。");

            // SASL の AUTHENTICATE を使わず、直接 LOGIN で認証する。
            client.AuthenticationMechanisms.Clear();
            await client.AuthenticateAsync(baseacc.MailAddress, baseacc.Password, ct).ConfigureAwait(false);
        }
    }
}
