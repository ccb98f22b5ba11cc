namespace Dalsanix.Mail.Services;

/// <summary>組込みフォルダの雛形を提供する静的クラス。</summary>
public static class FolderTemplate
{
    /// <summary>組込みフォルダの定義順を返す。<c>SortOrder</c> の昇順がリスト順。</summary>
    public static IReadOnlyList<FolderTemplateEntry> SystemFolders { get; } = new[]
    {
        new FolderTemplateEntry("inbox", "受信トレイ", 0),
        new FolderTemplateEntry("sent",  "送信済み",   1),
        new FolderTemplateEntry("trash", "ごみ箱",     2),
        new FolderTemplateEntry("junk",  "迷惑メール", 3),
        new FolderTemplateEntry("draft", "下書き",     4),
    };
}

/// <summary>組込みフォルダ雛形の 1 エントリ。</summary>
/// <param name="FolderType">フォルダ種別の値（<c>inbox</c> 等の小文字）。</param>
/// <param name="DefaultName">既定の表示名（例: 受信トレイ）。</param>
/// <param name="SortOrder">表示順（昇順）。</param>
public sealed record FolderTemplateEntry(string FolderType, string DefaultName, int SortOrder);
