namespace Dalsanix.Mail.Services;

/// <summary>メール件数の集計値。</summary>
/// <param name="Total">総件数。</param>
/// <param name="Unread">未読件数。</param>
/// <param name="Starred">スター付き件数。</param>
/// <param name="Trash">ごみ箱の件数。</param>
/// <param name="Sent">送信済みの件数。</param>
/// <param name="Junk">迷惑メールの件数。</param>
/// <param name="Draft">下書きの件数。</param>
public readonly record struct MailCounts(long Total, long Unread, long Starred, long Trash, long Sent, long Junk, long Draft);
