/*
 * Reports the outcome of a batch attribute save. A success carries the IDs of the inserted rows. A
 * rejection carries the delete IDs that views still reference, plus a message for the user.
 * BuildRejectionMessage hands the case of zero or one ID to MailAttributeDeleteResult, so
 * single-item wording stays the same across both result types.
 */
namespace Dalsanix.Mail.Models;
/// <summary>
/// 一括保存の実行結果。参照されている属性はトランザクションを落とさず、個別に
/// <see cref="MailAttributeDeleteResult"/> を返して他の更新・登録を確定させる。
/// </summary>
public sealed record MailAttributeBatchResult(
    bool Applied,
    IReadOnlyList<long> RejectedDeleteIds,
    string Message,
    IReadOnlyList<long> InsertedIds)
{
    /// <summary>
    /// Success leaves Message null and turns null inserted IDs into an empty list.
    /// </summary>
    public static MailAttributeBatchResult Success(IReadOnlyList<long> insertedIds)
        => new(true, Array.Empty<long>(), null, insertedIds ?? Array.Empty<long>());

    public static MailAttributeBatchResult Rejected(
        IReadOnlyList<long> rejectedDeleteIds,
        IReadOnlyList<string> referencingViewNames)
    {
        var ids = rejectedDeleteIds ?? Array.Empty<long>();
        return new(false, ids, BuildRejectionMessage(ids, referencingViewNames), Array.Empty<long>());
    }

    /// <summary>
    /// 参照拒否メッセージを生成する。1 件の場合は <see cref="MailAttributeDeleteResult"/> と同じ
    /// 文言を維持し、複数件の場合は件数を付け加える。
    /// </summary>
    public static string BuildRejectionMessage(
        IReadOnlyList<long> rejectedDeleteIds,
        IReadOnlyList<string> referencingViewNames)
    {
        var ids = rejectedDeleteIds ?? Array.Empty<long>();
        var views = referencingViewNames ?? Array.Empty<string>();
        // For zero or one ID, the single-attribute wording is reused. For example, two IDs with
        // views A and B give "2 件の…（A、B）。…".
        if (ids.Count <= 1)
        {
            return MailAttributeDeleteResult.BuildRejectionMessage(views);
        }

        return $"{ids.Count} 件の属性がビューの条件から参照されているため削除できません"
               + $"（{string.Join("、", views)}）。"
               + "先に該当ビューの条件を変更するか、ビューを削除してください。";
    }

    /// <summary>
    /// This depends only on RejectedDeleteIds, so Rejected called with an empty ID list yields
    /// Applied false but RejectedByReference false.
    /// </summary>
    public bool RejectedByReference => RejectedDeleteIds.Count > 0;
}
