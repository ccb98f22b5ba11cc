using System.Collections.Generic;

namespace CupperSpam;

/// <summary>
/// ルール判定の結果（<strong>不変レコード</strong>）。
/// </summary>
/// <param name="Score">判定の点数。</param>
/// <param name="Reasons">判定理由の列。</param>
public sealed record SpamRuleVerdict(int Score, IReadOnlyList<string> Reasons)
{
    /// <summary>スパムと判定するか（<see cref="Score"/> が 60 以上）。</summary>
    public bool IsSpam => Score >= SpamRuleJudge.SpamThreshold;
}
