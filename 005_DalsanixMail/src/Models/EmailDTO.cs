using Dalsanix.Mail.Constants;

namespace Dalsanix.Mail.Models;

/// <summary>
/// メール 1 通の DTO（mails 行 + mail_fields + attachments）。
/// Lists and the field map start empty rather than null.
/// </summary>
public record EmailDTO
{
    public long ID { get; set; }
    public EnumAccountType AccountType { get; set; } = EnumAccountType.None;
    public long AccountID { get; set; }

    /// <summary>生ヘッダ（"Name: value" の 1 行ずつ）。</summary>
    public List<string> Headers { get; set; } = new();

    public string MessageId { get; set; } = string.Empty;

    /// <summary>POP3 の UIDL、IMAP の UID。</summary>
    public string Pop3Uid { get; set; } = string.Empty;

    /// <summary>本文まで取得済みか（false はヘッダのみ）。</summary>
    public bool BodyFetched { get; set; }

    /// <summary>受信した生メッセージのハッシュ。</summary>
    public string OriginHash { get; set; } = string.Empty;

    public bool IsRead { get; set; }
    public bool IsStarred { get; set; }
    public bool IsSent { get; set; }
    public bool IsDraft { get; set; }

    /// <summary>mail_fields に入る稀なヘッダ由来の項目（in_reply_to / references / bcc 等）。</summary>
    public Dictionary<string, string> Fields { get; set; } = new();

    public List<string> From { get; set; } = new();
    public List<string> To { get; set; } = new();
    public List<string> Cc { get; set; } = new();
    public string Subject { get; set; } = string.Empty;
    public string TextBody { get; set; } = string.Empty;
    public string HtmlBody { get; set; } = string.Empty;
    public DateTime SentDate { get; set; }
    public DateTime ReceivedDate { get; set; }

    public List<AttachmentDto> Attachments { get; set; } = new();
}
