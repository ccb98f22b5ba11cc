namespace Dalsanix.Mail.Models;

/// <summary>
/// 添付ファイル 1 件（attachments 行）。中身は Base64 文字列で持ち、保存時に AttachmentCodec で BLOB 化する。
/// </summary>
public record AttachmentDto
{
    public long ID { get; set; }
    public long MailId { get; set; }
    public string Base64Content { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>デコード後のバイト数。</summary>
    public long FileSize { get; set; }
    public string CreatedDateText { get; set; } = string.Empty;
    public long CreatedDateTick { get; set; }
    /// <summary>ウィルススキャンの状態値（0 = 未スキャン）。</summary>
    public int ScanStatus { get; set; }
}
