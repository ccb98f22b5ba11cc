/*
 * Copies an EmailDTO member by member: Clone keeps the source ID by passing it to CloneWithId,
 * which builds the new object. Only Headers is copied into a new list via LINQ ToList; every other
 * member is assigned as is.
 */
using System.Linq;

namespace Dalsanix.Mail.Models;

/// <summary>
/// 邮件数据传输对象扩展方法
/// </summary>
public static class EmailDTOExtensions
{
    /// <summary>
    /// 复制邮件数据传输对象，保持 ID 不变
    /// </summary>
    /// <param name="src">源邮件数据传输对象</param>
    /// <returns>复制的邮件数据传输对象</returns>
    public static EmailDTO Clone(this EmailDTO src)
    {
        // Reading src.ID here means a null source throws before CloneWithId runs.
        return src.CloneWithId(src.ID);
    }

    /// <summary>
    /// 复制邮件数据传输对象，设置新的 ID
    /// </summary>
    /// <param name="src">源邮件数据传输对象</param>
    /// <param name="id">新的邮件 ID</param>
    /// <returns>复制的邮件数据传输对象</returns>
    public static EmailDTO CloneWithId(this EmailDTO src, long id)
    {
        // Adding a header to the copy leaves the source's Headers untouched, but a null Headers
        // makes ToList throw.
        return new EmailDTO
        {
            ID = id,
            AccountType = src.AccountType,
            AccountID = src.AccountID,
            Headers = src.Headers.ToList(),
            MessageId = src.MessageId,
            Pop3Uid = src.Pop3Uid,
            BodyFetched = src.BodyFetched,
            OriginHash = src.OriginHash,
            IsRead = src.IsRead,
            IsStarred = src.IsStarred,
            IsSent = src.IsSent,
            IsDraft = src.IsDraft,
            Fields = src.Fields,
            From = src.From,
            To = src.To,
            Cc = src.Cc,
            Subject = src.Subject,
            TextBody = src.TextBody,
            HtmlBody = src.HtmlBody,
            SentDate = src.SentDate,
            ReceivedDate = src.ReceivedDate
        };
    }
}
