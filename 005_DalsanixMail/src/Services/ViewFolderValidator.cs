/*
 * Finds the first pair of rules, one inherited and one own, that no mail can satisfy together.
 * DetectContradiction keeps only rules from folders without OR, then compares each inherited rule
 * with each own rule on the same field, choosing text, number, date or bool handling from the
 * field name and the attribute type map. Contradicts checks, in order, bool truth, is_empty
 * against an equality with a value, = against != of the same value, two differing text equalities,
 * and finally non-overlapping numeric or date ranges.
 */
using System.Globalization;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// 親から継承したルール群と、この階層で追加するルール群の矛盾（同時に満たせない条件）を判定する。
/// </summary>
/// <remarks>
/// OR を含むフォルダのルールは確定した制約にならないため判定しない。同じ項目についての
/// 「= a と = b」「= a と != a」「値ありと is_empty」「数値・日付の範囲が交わらない」を矛盾とする。
/// </remarks>
public static class ViewFolderValidator
{
    /// <summary>矛盾した継承ルールと自身のルール、その説明。</summary>
    public sealed record RuleError(FolderRuleDTO Inherited, FolderRuleDTO Own, string Message);

    /// <summary>最初に見つかった矛盾を返す。矛盾がなければ null。</summary>
    public static RuleError DetectContradiction(
        IReadOnlyList<FolderRuleDTO> inherited,
        IReadOnlyList<FolderRuleDTO> own,
        IReadOnlyDictionary<long, string> attributeTypes)
    {
        var inh = Definite(inherited);
        var mine = Definite(own);
        foreach (var i in inh)
        {
            foreach (var o in mine)
            {
                // Fields are trimmed and compared ignoring case, so " subject" and "Subject" count
                // as one field.
                if (!string.Equals(i.Field.Trim(), o.Field.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                if (Contradicts(i, o, KindOf(i.Field.Trim(), attributeTypes)))
                {
                    return new RuleError(i, o,
                        $"継承した条件「{Describe(i)}」と条件「{Describe(o)}」は同時に満たせません。");
                }
            }
        }
        return null;
    }

    private enum Kind { Text, Number, Date, Bool }

    /// <summary>OR を含まないフォルダのルールだけを残す（フォルダ ID ごとに判定）。</summary>
    private static List<FolderRuleDTO> Definite(IReadOnlyList<FolderRuleDTO> rules)
    {
        var list = (rules ?? Array.Empty<FolderRuleDTO>()).Where(r => !string.IsNullOrWhiteSpace(r.Field)).ToList();
        var orFolders = list.GroupBy(r => r.FolderId)
            .Where(g => g.Skip(1).Any(r => RuleConjNames.Normalize(r.Conj) == RuleConjNames.Or))
            .Select(g => g.Key).ToHashSet();
        return list.Where(r => !orFolders.Contains(r.FolderId)).ToList();
    }

    private static Kind KindOf(string field, IReadOnlyDictionary<long, string> attributeTypes)
    {
        if (RuleFieldNames.TryParseAttribute(field, out long id))
        {
            string name = attributeTypes != null && attributeTypes.TryGetValue(id, out var t) ? t : AttributeTypeNames.Text;
            var type = AttributeTypeNames.Parse(name);
            if (AttributeTypeNames.IsNumeric(type)) return Kind.Number;
            return type switch { EnumAttributeType.Bool => Kind.Bool, EnumAttributeType.Date => Kind.Date, _ => Kind.Text };
        }
        return field.ToLowerInvariant() switch
        {
            RuleFieldNames.Date => Kind.Date,
            RuleFieldNames.IsRead or RuleFieldNames.IsStarred or RuleFieldNames.HasAttachment or RuleFieldNames.Replied => Kind.Bool,
            _ => Kind.Text,
        };
    }

    private static bool Contradicts(FolderRuleDTO a, FolderRuleDTO b, Kind kind)
    {
        string opA = Op(a), opB = Op(b);
        if (kind == Kind.Bool)
        {
            // Two bool rules on one field conflict when one needs true and the other false;
            // is_read = true against is_read != true gives true and false.
            return Truth(a) != Truth(b);
        }
        if (opA == RuleOperatorNames.IsEmpty || opB == RuleOperatorNames.IsEmpty)
        {
            var other = opA == RuleOperatorNames.IsEmpty ? b : a;
            // is_empty conflicts only with = and a non-empty value; two is_empty rules, or
            // is_empty with != or a range, do not.
            return Op(other) == RuleOperatorNames.Equal && !string.IsNullOrEmpty(other.Value);
        }
        if ((opA == RuleOperatorNames.Equal && opB == RuleOperatorNames.NotEqual) || (opA == RuleOperatorNames.NotEqual && opB == RuleOperatorNames.Equal))
        {
            return SameValue(a.Value, b.Value, kind);
        }
        if (kind == Kind.Text)
        {
            // For text only a pair of equalities can conflict; contains, starts_with and similar
            // never do.
            return opA == RuleOperatorNames.Equal && opB == RuleOperatorNames.Equal && !SameValue(a.Value, b.Value, kind);
        }
        // 数値・日付：範囲の共通部分が空なら矛盾
        var ra = Range(a, kind);
        var rb = Range(b, kind);
        // An operator without a range, such as != reaching this point, or an unreadable value
        // gives no conflict.
        if (ra == null || rb == null) return false;
        double lo = Math.Max(ra.Value.Lo, rb.Value.Lo);
        double hi = Math.Min(ra.Value.Hi, rb.Value.Hi);
        // Example: > 10 gives [10 + 1e-9, ∞) and <= 10 gives (−∞, 10], so lo exceeds hi and the
        // pair conflicts.
        return lo > hi;
    }

    private static string Op(FolderRuleDTO r) => (r.Operator ?? RuleOperatorNames.Equal).Trim().ToLowerInvariant();

    /// <summary>真偽項目のルールが真を求めるか。</summary>
    private static bool Truth(FolderRuleDTO r)
    {
        bool want = ViewFolderQueryBuilder.ParseBool(r.Value);
        string op = Op(r);
        if (op == RuleOperatorNames.NotEqual) return !want;
        if (op == RuleOperatorNames.IsEmpty) return false;
        return want;
    }

    private static bool SameValue(string x, string y, Kind kind)
    {
        // Values that both parse are compared as numbers, so 1.0 equals 1; otherwise as trimmed
        // text ignoring case.
        if (kind != Kind.Text && TryNumber(x, kind, out var a) && TryNumber(y, kind, out var b)) return a == b;
        return string.Equals((x ?? string.Empty).Trim(), (y ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>ルールが許す閉区間（大小比較の開いた端は、日付は 1 日、数値はごく僅かずらして閉区間にする）。</summary>
    private static (double Lo, double Hi)? Range(FolderRuleDTO r, Kind kind)
    {
        string op = Op(r);
        // Dates are whole day numbers, so an open end moves by one day: date > d allows days from
        // d + 1 on.
        double step = kind == Kind.Date ? 1 : 1e-9;
        if (op == RuleOperatorNames.Between)
        {
            var parts = ViewFolderQueryBuilder.SplitBetween(r.Value);
            if (parts == null || !TryNumber(parts.Value.Lo, kind, out var lo) || !TryNumber(parts.Value.Hi, kind, out var hi)) return null;
            return (lo, hi);
        }
        if (!TryNumber(r.Value, kind, out var v)) return null;
        return op switch
        {
            RuleOperatorNames.Equal => (v, v),
            RuleOperatorNames.GreaterThan => (v + step, double.PositiveInfinity),
            RuleOperatorNames.GreaterEqual => (v, double.PositiveInfinity),
            RuleOperatorNames.LessThan => (double.NegativeInfinity, v - step),
            RuleOperatorNames.LessEqual => (double.NegativeInfinity, v),
            _ => null,
        };
    }

    /// <summary>数値、または日付（日数）として読む。</summary>
    private static bool TryNumber(string value, Kind kind, out double number)
    {
        number = 0;
        if (kind == Kind.Date)
        {
            if (!DateTime.TryParse(value?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return false;
            // Midnight's tick count divided by TicksPerDay gives a whole day number, so only the
            // calendar date matters.
            number = dt.Date.Ticks / TimeSpan.TicksPerDay;
            return true;
        }
        return double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    private static string Describe(FolderRuleDTO r) => $"{r.Field} {r.Operator} {r.Value}".Trim();
}
