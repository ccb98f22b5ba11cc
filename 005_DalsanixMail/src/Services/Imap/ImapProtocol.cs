using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Pop3;
using MimeKit;

namespace Dalsanix.Mail.Services.Imap;

/// <summary>IMAP アカウント向けの受信メール DTO 組み立て。MIME→DTO の変換は POP3 と同一なので Pop3Protocol へ委譲し、返される DTO の AccountType だけを IMAP にする。</summary>
public static class ImapProtocol
{
    /// <summary>MIME ヘッダ群からヘッダ専用 DTO を組み立てる。</summary>
    public static EmailDTO BuildHeaderEmail(HeaderList headers, long accountId, string uid)
        => Pop3Protocol.BuildHeaderEmail(headers, accountId, uid) with { AccountType = EnumAccountType.IMAP };

    /// <summary>受信した MIME メッセージから、保存用の完全な EmailDTO を組み立てる。</summary>
    public static async Task<EmailDTO> BuildFullEmailAsync(MimeMessage message, long accountId, string uid, string originHash = "")
        => (await Pop3Protocol.BuildFullEmailAsync(message, accountId, uid, originHash).ConfigureAwait(false)) with { AccountType = EnumAccountType.IMAP };
}
