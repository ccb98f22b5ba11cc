namespace CupperUpdater;

/// <summary>
/// CopyToRoot / Apply の結果。FileCount はコピーしたファイル数、SkippedSelfCount は Apply が
/// ExtractResult から引き継ぐ自己スキップ件数。
/// </summary>
public sealed record ApplyResult(bool Ok, string Message, int FileCount, int SkippedSelfCount);
