namespace Dalsanix.Mail.Models;

/// <summary>
/// ビューフォルダのルールを SQL の条件式にしたもの。<see cref="Where"/> は mails 表の列を
/// "mails"."列" で参照し、値はすべて <see cref="Parameters"/>（名前 → 値）で渡す。
/// </summary>
public sealed record ViewFolderQuery(string Where, IReadOnlyDictionary<string, object> Parameters)
{
    /// <summary>ルールなし（全件一致）。</summary>
    public static ViewFolderQuery All { get; } = new("1=1", new Dictionary<string, object>());
}
