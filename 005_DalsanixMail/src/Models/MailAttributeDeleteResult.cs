/*
 * Result of deleting one attribute: success, rejection because views reference it, or plain
 * failure. The rejection state is derived from the list of referencing view names, not stored
 * separately.
 */
namespace Dalsanix.Mail.Models;
/// <summary>
/// 属性削除の結果。参照されている場合は真偽値で返さず、拒否理由と明細を返す。
/// </summary>
public sealed record MailAttributeDeleteResult
{
    public bool Deleted { get; init; }

    public IReadOnlyList<string> ReferencingViewNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True only when at least one view name is present, so Rejected with a null or empty list is
    /// neither deleted nor rejected by reference.
    /// </summary>
    public bool RejectedByReference => ReferencingViewNames.Count > 0;

    /// <summary>
    /// 確認ダイアログ・エラーダイアログの共通メッセージ。
    /// </summary>
    public string Message { get; init; }

    /// <summary>
    /// Success leaves Message null.
    /// </summary>
    public static MailAttributeDeleteResult Success() => new() { Deleted = true };

    public static MailAttributeDeleteResult Rejected(IReadOnlyList<string> referencingViewNames)
    {
        var names = referencingViewNames ?? Array.Empty<string>();
        return new()
        {
            Deleted = false,
            ReferencingViewNames = names,
            Message = BuildRejectionMessage(names),
        };
    }

    /// <summary>
    /// No view names are set here, so RejectedByReference stays false. For example, ID 42 gives
    /// "(ID=42)".
    /// </summary>
    public static MailAttributeDeleteResult NotDeleted(long attributeId)
        => new() { Deleted = false, Message = $"削除に失敗しました (ID={attributeId})。" };

    /// <summary>
    /// Null names are treated as an empty list, which leaves empty brackets in the message.
    /// </summary>
    public static string BuildRejectionMessage(IReadOnlyList<string> referencingViewNames)
        => "この属性はビューの条件から参照されているため削除できません（"
           + string.Join("、", referencingViewNames ?? Array.Empty<string>())
           + "）。先に該当ビューの条件を変更するか、ビューを削除してください。";
}
