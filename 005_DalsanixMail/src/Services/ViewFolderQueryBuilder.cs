/*
 * Turns view-folder rules into a SQL WHERE fragment with named parameters. Build drops rules
 * without a Field, groups the rest by FolderId, joins each group's conditions with their own
 * conjunctions and joins the groups with AND. BuildCondition dispatches on the field: attribute
 * fields go to AttributeCondition with the type map, known mail columns to TextCondition,
 * FlagCondition or DateCondition, and anything else becomes the false literal 0. Every value
 * passes through Add, so the fragment text and the shared parameter dictionary are built together.
 * SplitBetween and ParseBool are also used by ViewFolderValidator.
 */
using System.Globalization;
using System.Text;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// ビューフォルダのルール群を <see cref="ViewFolderQuery"/>（SQL 条件 + パラメータ）に変換する。
/// </summary>
/// <remarks>
/// ルールはフォルダ（FolderId）ごとにまとめ、フォルダ内は各ルールの Conj（AND/OR、SQL の優先順位どおり
/// AND が先）で結び、フォルダ同士は AND で結ぶ（子のビューは親のビューをさらに絞り込む）。
/// Field が空のルールは無視し、解釈できないルールは何にも一致しない。
/// </remarks>
public static class ViewFolderQueryBuilder
{
    public static ViewFolderQuery Build(IReadOnlyList<FolderRuleDTO> rules, IReadOnlyDictionary<long, string> attributeTypes)
    {
        // A null rule list is treated as empty.
        var active = (rules ?? Array.Empty<FolderRuleDTO>()).Where(r => !string.IsNullOrWhiteSpace(r.Field)).ToList();
        if (active.Count == 0)
        {
            return ViewFolderQuery.All;
        }

        var parameters = new Dictionary<string, object>();
        var groups = new List<string>();
        // GroupBy keeps groups in the order of their first rule and keeps rule order within each
        // group, so the Conj of a group's first rule is never emitted.
        foreach (var group in active.GroupBy(r => r.FolderId))
        {
            var sb = new StringBuilder();
            foreach (var rule in group)
            {
                if (sb.Length > 0)
                {
                    // No extra parentheses are added, so SQL gives AND precedence: rules a OR b
                    // AND c become (a) OR ((b) AND (c)).
                    sb.Append(' ').Append(RuleConjNames.Normalize(rule.Conj)).Append(' ');
                }
                sb.Append('(').Append(BuildCondition(rule, attributeTypes, parameters)).Append(')');
            }
            // Each group is wrapped so an OR inside one folder stays inside it; a parent rule x
            // and child rules y OR z give ((x)) AND ((y) OR (z)).
            groups.Add("(" + sb + ")");
        }
        return new ViewFolderQuery(string.Join(" AND ", groups), parameters);
    }

    private static string BuildCondition(FolderRuleDTO rule, IReadOnlyDictionary<long, string> attributeTypes, Dictionary<string, object> ps)
    {
        string field = rule.Field.Trim();
        // A missing operator means equality; operators are compared in lower case.
        string op = (rule.Operator ?? RuleOperatorNames.Equal).Trim().ToLowerInvariant();
        string value = rule.Value ?? string.Empty;

        if (RuleFieldNames.TryParseAttribute(field, out long attributeId))
        {
            // An attribute missing from the type map, or a null map, is handled as text.
            string typeName = attributeTypes != null && attributeTypes.TryGetValue(attributeId, out var t) ? t : AttributeTypeNames.Text;
            return AttributeCondition(attributeId, AttributeTypeNames.Parse(typeName), op, value, ps);
        }

        switch (field.ToLowerInvariant())
        {
            case RuleFieldNames.Subject: return TextCondition("\"mails\".\"subject\"", op, value, ps);
            case RuleFieldNames.From: return TextCondition("\"mails\".\"mail_from\"", op, value, ps);
            case RuleFieldNames.To: return TextCondition("\"mails\".\"mail_to\"", op, value, ps);
            case RuleFieldNames.IsRead: return FlagCondition("\"mails\".\"is_read\" = 1", op, value);
            case RuleFieldNames.IsStarred: return FlagCondition("\"mails\".\"is_starred\" = 1", op, value);
            case RuleFieldNames.HasAttachment:
                return FlagCondition("EXISTS (SELECT 1 FROM \"attachments\" a WHERE a.\"mail_id\" = \"mails\".\"ID\")", op, value);
            case RuleFieldNames.Replied:
                return FlagCondition("(\"mails\".\"message_id\" <> '' AND EXISTS (SELECT 1 FROM \"mail_fields\" f WHERE f.\"name\" = 'in_reply_to' AND f.\"value\" = \"mails\".\"message_id\"))", op, value);
            case RuleFieldNames.Date: return DateCondition(op, value, ps);
            // 0 is false in SQL, so an unknown field matches nothing; inside an OR group only that
            // one branch drops out.
            default: return "0";
        }
    }

    /// <summary>文字列列の比較。等号は大文字小文字を区別しない。</summary>
    private static string TextCondition(string col, string op, string value, Dictionary<string, object> ps)
    {
        switch (op)
        {
            case RuleOperatorNames.Equal: return $"{col} = {Add(ps, value)} COLLATE NOCASE";
            case RuleOperatorNames.NotEqual: return $"{col} <> {Add(ps, value)} COLLATE NOCASE";
            // LIKE wildcards in the user's value are escaped with backslash, so 50% matches the
            // literal text instead of anything starting with 50.
            case RuleOperatorNames.Contains: return $"{col} LIKE {Add(ps, "%" + EscapeLike(value) + "%")} ESCAPE '\\'";
            case RuleOperatorNames.StartsWith: return $"{col} LIKE {Add(ps, EscapeLike(value) + "%")} ESCAPE '\\'";
            case RuleOperatorNames.EndsWith: return $"{col} LIKE {Add(ps, "%" + EscapeLike(value))} ESCAPE '\\'";
            // Only the empty string matches; a NULL column compares as unknown and does not.
            case RuleOperatorNames.IsEmpty: return $"{col} = ''";
            // Between and the ordering operators compare as plain text here, with the identity
            // converter.
            default: return Compare(col, op, value, v => v, ps);
        }
    }

    /// <summary>真偽の条件（値 true/1/yes/on が真）。!= は反転する。</summary>
    private static string FlagCondition(string trueExpr, string op, string value)
    {
        bool want = ParseBool(value);
        // Example: is_read != true sets want to false and yields NOT (is_read = 1); operators
        // other than != and is_empty act as equality.
        if (op == RuleOperatorNames.NotEqual) want = !want;
        else if (op == RuleOperatorNames.IsEmpty) want = false;
        return want ? trueExpr : "NOT (" + trueExpr + ")";
    }

    /// <summary>受信日時（received_date_tick、UTC ティック）を日単位で比較する。</summary>
    private static string DateCondition(string op, string value, Dictionary<string, object> ps)
    {
        const string col = "\"mails\".\"received_date_tick\"";
        if (op == RuleOperatorNames.Between)
        {
            var parts = SplitBetween(value);
            if (parts == null || !TryParseDay(parts.Value.Lo, out var lo) || !TryParseDay(parts.Value.Hi, out var hi)) return "0";
            // Both days are included: from the start of the lower day up to, but not including,
            // the start of the day after the upper one.
            return $"{col} >= {Add(ps, lo.Start)} AND {col} < {Add(ps, hi.End)}";
        }
        // A tick value of 0 stands for mail with no received date.
        if (op == RuleOperatorNames.IsEmpty) return $"{col} = 0";
        if (!TryParseDay(value, out var d)) return "0";
        // Each date is a whole local day [Start, End): greater than starts at the next day's
        // start, less-or-equal stops before it.
        return op switch
        {
            RuleOperatorNames.Equal => $"{col} >= {Add(ps, d.Start)} AND {col} < {Add(ps, d.End)}",
            RuleOperatorNames.NotEqual => $"({col} < {Add(ps, d.Start)} OR {col} >= {Add(ps, d.End)})",
            RuleOperatorNames.GreaterThan => $"{col} >= {Add(ps, d.End)}",
            RuleOperatorNames.GreaterEqual => $"{col} >= {Add(ps, d.Start)}",
            RuleOperatorNames.LessThan => $"{col} < {Add(ps, d.Start)}",
            RuleOperatorNames.LessEqual => $"{col} < {Add(ps, d.End)}",
            _ => "0",
        };
    }

    /// <summary>属性値（mail_attribute_values、EAV）の条件。型に応じて CAST して比較する。</summary>
    private static string AttributeCondition(long attributeId, EnumAttributeType type, string op, string value, Dictionary<string, object> ps)
    {
        // Every call of exists registers attributeId as a new parameter, so one condition can hold
        // the same id under several names.
        string exists(string cond)
            => $"EXISTS (SELECT 1 FROM \"mail_attribute_values\" v WHERE v.\"mail_id\" = \"mails\".\"ID\" AND v.\"attribute_id\" = {Add(ps, attributeId)} AND {cond})";

        // Matches mail with no row for the attribute or only rows whose value is empty.
        if (op == RuleOperatorNames.IsEmpty) return "NOT " + exists("v.\"value\" <> ''");

        if (type == EnumAttributeType.Bool)
        {
            // A bool attribute is true when any of its rows holds one of these values in any case;
            // false and != wrap the test in NOT.
            return FlagCondition(exists("lower(v.\"value\") IN ('1','true','yes','on')"), op, value);
        }

        if (AttributeTypeNames.IsNumeric(type))
        {
            string col = type == EnumAttributeType.Int ? "CAST(v.\"value\" AS INTEGER)" : "CAST(v.\"value\" AS REAL)";
            // A value that fails to parse compares as 0 (0L or 0d).
            Func<string, object> conv = type == EnumAttributeType.Int
                ? v => long.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0L
                : v => double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0d;
            // != is a NOT EXISTS of equality, so mail without the attribute also matches; going
            // through Compare would instead need a row with a different value.
            if (op == RuleOperatorNames.NotEqual) return "NOT " + exists($"v.\"value\" <> '' AND {col} = {Add(ps, conv(value))}");
            // Empty values are excluded before the CAST so they do not compare as 0.
            return exists($"v.\"value\" <> '' AND " + Compare(col, op, value, conv, ps));
        }

        // text / enum / date（date は ISO 形式の文字列比較）
        if (op == RuleOperatorNames.NotEqual) return "NOT " + exists($"v.\"value\" = {Add(ps, value)} COLLATE NOCASE");
        // Text, enum and date attributes reuse TextCondition on the value column, so between and
        // ordering compare strings; ISO dates sort correctly as text.
        return exists(TextCondition("v.\"value\"", op, value, ps));
    }

    /// <summary>=、大小比較、between を組み立てる。</summary>
    private static string Compare(string col, string op, string value, Func<string, object> conv, Dictionary<string, object> ps)
    {
        if (op == RuleOperatorNames.Between)
        {
            var parts = SplitBetween(value);
            if (parts == null) return "0";
            // SQL BETWEEN includes both ends.
            return $"{col} BETWEEN {Add(ps, conv(parts.Value.Lo))} AND {Add(ps, conv(parts.Value.Hi))}";
        }
        string sqlOp = op switch
        {
            RuleOperatorNames.Equal => "=",
            RuleOperatorNames.NotEqual => "<>",
            RuleOperatorNames.GreaterThan => ">",
            RuleOperatorNames.LessThan => "<",
            RuleOperatorNames.GreaterEqual => ">=",
            RuleOperatorNames.LessEqual => "<=",
            _ => null,
        };
        // An unknown operator yields 0 and matches nothing.
        return sqlOp == null ? "0" : $"{col} {sqlOp} {Add(ps, conv(value))}";
    }

    private static string Add(Dictionary<string, object> ps, object value)
    {
        // The name follows the dictionary size, so calls get @vf0, @vf1 and so on; names stay
        // unique while entries are only added.
        string name = "@vf" + ps.Count.ToString(CultureInfo.InvariantCulture);
        ps[name] = value;
        return name;
    }

    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>between の値 "下限,上限" を分ける。</summary>
    internal static (string Lo, string Hi)? SplitBetween(string value)
    {
        // Splits at the first comma only: "1,2,3" gives Lo "1" and Hi "2,3"; a value without a
        // comma yields null.
        var parts = (value ?? string.Empty).Split(',', 2);
        return parts.Length == 2 ? (parts[0].Trim(), parts[1].Trim()) : null;
    }

    internal static bool ParseBool(string value)
        => (value ?? string.Empty).Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

    /// <summary>日付（ローカル日付として解釈）をその日の開始・翌日の開始の UTC ティックにする。</summary>
    internal static bool TryParseDay(string value, out (long Start, long End) day)
    {
        day = default;
        // AssumeLocal reads a value without an offset as local time; dt.Date then cuts it to
        // midnight.
        if (!DateTime.TryParse(value?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt)) return false;
        var start = DateTime.SpecifyKind(dt.Date, DateTimeKind.Local);
        // The end comes from the next local midnight, so a day made 23 or 25 hours long by a
        // daylight-saving change gets its true span.
        day = (start.ToUniversalTime().Ticks, start.AddDays(1).ToUniversalTime().Ticks);
        return true;
    }
}
