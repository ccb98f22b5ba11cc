/*
 * Groups attribute deletions by ID, updates and inserts, so an edit screen can save them all in
 * one call.
 */
namespace Dalsanix.Mail.Models;
/// <summary>
/// 属性セット・編集画面から一括保存で渡す値。
/// </summary>
public sealed record MailAttributeBatch(
    IReadOnlyList<long> DeleteIds,
    IReadOnlyList<MailAttributeDTO> Updates,
    IReadOnlyList<MailAttributeDTO> Inserts)
{
    public static MailAttributeBatch Empty { get; } = new(Array.Empty<long>(), Array.Empty<MailAttributeDTO>(), Array.Empty<MailAttributeDTO>());

    /// <summary>
    /// A null list counts as empty, so a batch whose three lists are all null or empty reports
    /// IsEmpty true.
    /// </summary>
    public bool IsEmpty => (DeleteIds?.Count ?? 0) == 0
                           && (Updates?.Count ?? 0) == 0
                           && (Inserts?.Count ?? 0) == 0;
}
