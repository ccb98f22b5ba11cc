/*
 * Turns MimeKit messages into EmailDTO records. A header-only DTO is built from a header list
 * alone. A full DTO applies the same header mapping, then adds decoded attachments, the text and
 * HTML bodies and an origin hash. The SSL setting is also mapped to MailKit socket options, and
 * FromHeaders sets AccountType to POP3 on every DTO it builds.
 */
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace Dalsanix.Mail.Services.Pop3;

/// <summary>受信メール（MIME）から EmailDTO を組み立てる。IMAP 側（ImapProtocol）もこれを使い、AccountType だけを差し替える。</summary>
public static class Pop3Protocol
{
    /// <summary>MIME ヘッダ群からヘッダ専用 DTO（本文未取得）を組み立てる。</summary>
    public static EmailDTO BuildHeaderEmail(HeaderList headers, long accountId, string uid)
        => FromHeaders(new MimeMessage(headers), accountId, uid);

    /// <summary>受信した MIME メッセージから、本文と添付を含む保存用の EmailDTO を組み立てる。</summary>
    public static async Task<EmailDTO> BuildFullEmailAsync(MimeMessage message, long accountId, string uid, string originHash = "")
    {
        var attachments = new List<AttachmentDto>();
        // Each attachment is decoded into memory. An attached message is written out as MIME, and
        // any other part has its transfer encoding removed. A part with no content gives a
        // zero-byte attachment.
        foreach (var entity in message.Attachments)
        {
            using var content = new MemoryStream();
            if (entity is MessagePart rfc822) await rfc822.Message.WriteToAsync(content).ConfigureAwait(false);
            else if (entity is MimePart part && part.Content != null) await part.Content.DecodeToAsync(content).ConfigureAwait(false);
            // The decoded bytes set both the Base64 text and FileSize, so FileSize is the decoded
            // length, not the encoded one.
            var bytes = content.ToArray();
            attachments.Add(new AttachmentDto
            {
                Base64Content = Convert.ToBase64String(bytes),
                ContentType = entity.ContentType.MimeType,
                FileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? string.Empty,
                FileSize = bytes.Length,
                CreatedDateText = DateTime.UtcNow.ToString("o"),
                CreatedDateTick = DateTime.UtcNow.Ticks,
            });
        }

        // The header DTO is copied with the body fields set, so header-only and full DTOs always
        // map their headers the same way.
        return FromHeaders(message, accountId, uid) with
        {
            BodyFetched = true,
            OriginHash = originHash ?? string.Empty,
            TextBody = message.TextBody ?? string.Empty,
            HtmlBody = message.HtmlBody ?? string.Empty,
            Attachments = attachments,
        };
    }

    /// <summary>アカウント設定の SSL 指定を MailKit の接続オプションへ変換する（IMAP / SMTP も共用）。</summary>
    public static SecureSocketOptions ToSecureSocketOptions(EnumSslOption ssl) => ssl switch
    {
        EnumSslOption.None => SecureSocketOptions.None,
        EnumSslOption.SslOnConnect => SecureSocketOptions.SslOnConnect,
        EnumSslOption.StartTls => SecureSocketOptions.StartTls,
        EnumSslOption.StartTlsWhenAvailable => SecureSocketOptions.StartTlsWhenAvailable,
        _ => SecureSocketOptions.Auto,
    };

    private static EmailDTO FromHeaders(MimeMessage m, long accountId, string uid)
    {
        var fields = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(m.InReplyTo)) fields["in_reply_to"] = m.InReplyTo;
        // Each reference id is wrapped in angle brackets and joined with spaces. For example, ids
        // a@x and b@y become "<a@x> <b@y>".
        if (m.References.Count > 0) fields["references"] = string.Join(" ", m.References.Select(r => $"<{r}>"));

        return new EmailDTO
        {
            AccountType = EnumAccountType.POP3,
            AccountID = accountId,
            Headers = m.Headers.Select(h => $"{h.Field}: {h.Value}").ToList(),
            MessageId = m.MessageId ?? string.Empty,
            Pop3Uid = uid ?? string.Empty,
            Fields = fields,
            From = m.From.Select(a => a.ToString()).ToList(),
            To = m.To.Select(a => a.ToString()).ToList(),
            Cc = m.Cc.Select(a => a.ToString()).ToList(),
            Subject = m.Subject ?? string.Empty,
            SentDate = m.Date == DateTimeOffset.MinValue ? DateTime.Now : m.Date.LocalDateTime,
            ReceivedDate = ReceivedDateOf(m.Headers),
        };
    }

    /// <summary>最上段の Received ヘッダ（最後の中継＝受信サーバ）の日時。無ければ現在時刻。</summary>
    private static DateTime ReceivedDateOf(HeaderList headers)
    {
        // FirstOrDefault takes the topmost Received header. Its date is the text after the last
        // semicolon: "from a by b; <date>" parses only "<date>". The current local time is
        // returned when there is no Received header, no semicolon, or text that does not parse.
        var received = headers.FirstOrDefault(h => h.Id == HeaderId.Received)?.Value;
        var semi = received?.LastIndexOf(';') ?? -1;
        if (semi >= 0 && DateUtils.TryParse(received!.Substring(semi + 1).Trim(), out var date))
            return date.LocalDateTime;
        return DateTime.Now;
    }
}
