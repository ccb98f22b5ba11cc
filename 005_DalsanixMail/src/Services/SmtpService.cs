/*
 * Sends one message over SMTP for an account. SendAsync checks the host, builds the MIME message
 * with BuildMessage and writes it to memory to compute the origin hash. It then opens a fresh
 * SmtpClient, connects, authenticates only when the server advertises AUTH, sends and disconnects.
 * Progress goes to the optional onStage callback as Connecting, Authenticating (only when signing
 * in), Sending and Done. On any exception it logs, reports Failed and rethrows. The returned hash
 * and Message-ID come from the same MimeMessage that is sent.
 */
using Dalsanix.Core;
using Dalsanix.Core.DI;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Pop3;
using Dalsanix.Mail.Services.Smtp;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Utils;

namespace Dalsanix.Mail.Services;

/// <summary>SMTP 送信。1 通ごとに接続し、サーバが AUTH を提示したときだけ認証する。</summary>
public class SmtpService : Service, ISmtpService
{
    /// <inheritdoc/>
    public async Task<SmtpSendResult> SendAsync(
        BaseAccountDTO baseacc,
        SmtpAccountDTO smtpacc,
        SendMessageDTO message,
        Action<SmtpSendStage> onStage = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank host fails before anything is built or any connection is made.
            if (string.IsNullOrWhiteSpace(smtpacc.SmtpHost))
                throw new InvalidOperationException("SMTP ホスト名が指定されていません。");

            var mime = BuildMessage(baseacc, message);
            string originHash;
            using (var raw = new MemoryStream())
            {
                await mime.WriteToAsync(raw, cancellationToken).ConfigureAwait(false);
                // GetBuffer can be longer than the written data, so only the first Length bytes
                // are hashed.
                originHash = RawMessageLoader.ComputeHash(raw.GetBuffer().AsSpan(0, (int)raw.Length));
            }

            using var client = new SmtpClient();
            onStage?.Invoke(SmtpSendStage.Connecting);
            await client.ConnectAsync(smtpacc.SmtpHost, smtpacc.SmtpPort, Pop3Protocol.ToSecureSocketOptions(smtpacc.SmtpSsl), cancellationToken)
                        .ConfigureAwait(false);

            // A relay that offers no AUTH (e.g. a local or trusted-network server) is used without signing in.
            if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            {
                onStage?.Invoke(SmtpSendStage.Authenticating);
                // This only warns; authentication still goes ahead on the unencrypted connection.
                if (!client.IsSecure)
                    CpLog.Warn($"[SMTP] 暗号化されていない接続で認証します(host={smtpacc.SmtpHost}:{smtpacc.SmtpPort}, ssl={smtpacc.SmtpSsl})。");
                await client.AuthenticateAsync(baseacc.MailAddress, baseacc.Password, cancellationToken).ConfigureAwait(false);
            }

            onStage?.Invoke(SmtpSendStage.Sending);
            await client.SendAsync(mime, cancellationToken).ConfigureAwait(false);
            // DisconnectAsync(true) sends QUIT before closing the connection.
            await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);

            onStage?.Invoke(SmtpSendStage.Done);
            return new SmtpSendResult(originHash, mime.MessageId);
        }
        catch (Exception ex)
        {
            CpLog.Err($"[SMTP] 送信に失敗(from={baseacc.MailAddress}, host={smtpacc.SmtpHost}:{smtpacc.SmtpPort}): {ex.Message}", ex);
            onStage?.Invoke(SmtpSendStage.Failed);
            // throw; keeps the original stack trace; SmtpSendProcessor stores ex.Message as the
            // job's error.
            throw;
        }
    }

    /// <summary>送信内容から MIME メッセージを組み立てる（Message-ID は送信者のドメインで生成）。</summary>
    private static MimeMessage BuildMessage(BaseAccountDTO baseacc, SendMessageDTO msg)
    {
        var mime = new MimeMessage();
        // BuildMessage runs inside SendAsync's try, so a parse error here is logged and fails the
        // send like any other error.
        mime.From.Add(MailboxAddress.Parse(baseacc.MailAddress));
        // Each To, Cc or Bcc entry may hold several comma-separated addresses, which
        // InternetAddressList.Parse splits.
        foreach (var to in msg.To) mime.To.AddRange(InternetAddressList.Parse(to));
        foreach (var cc in msg.Cc) mime.Cc.AddRange(InternetAddressList.Parse(cc));
        foreach (var bcc in msg.Bcc) mime.Bcc.AddRange(InternetAddressList.Parse(bcc));
        mime.Subject = msg.Subject ?? string.Empty;
        mime.Date = DateTimeOffset.Now;
        var at = baseacc.MailAddress.LastIndexOf('@');
        mime.MessageId = MimeUtils.GenerateMessageId(at >= 0 ? baseacc.MailAddress.Substring(at + 1) : "localhost");
        if (!string.IsNullOrWhiteSpace(msg.InReplyTo)) mime.InReplyTo = msg.InReplyTo;
        if (!string.IsNullOrWhiteSpace(msg.References))
            foreach (var r in MimeUtils.EnumerateReferences(msg.References)) mime.References.Add(r);

        var body = new BodyBuilder();
        if (msg.IsHtml) body.HtmlBody = msg.Body;
        else body.TextBody = msg.Body;
        foreach (var att in msg.Attachments)
        {
            // Data is Base64; malformed input throws FormatException and fails the whole send.
            var bytes = Convert.FromBase64String(att.Data);
            // An attachment with a Content-ID is an inline resource referenced from the HTML body.
            var parts = string.IsNullOrEmpty(att.ContentId) ? body.Attachments : body.LinkedResources;
            var entity = string.IsNullOrEmpty(att.MimeType)
                ? parts.Add(att.FileName, bytes)
                : parts.Add(att.FileName, bytes, ContentType.Parse(att.MimeType));
            // Copying the Content-ID lets a cid: reference in the HTML body resolve to this part.
            if (!string.IsNullOrEmpty(att.ContentId)) entity.ContentId = att.ContentId;
        }
        mime.Body = body.ToMessageBody();
        return mime;
    }
}
