/*
 * Turns a flat rule expression into an ordered list of rule DTOs. Tokenize splits the text into
 * words, quoted strings and symbol operators. Parse then walks those tokens in a fixed field,
 * operator, value, connector cycle, using NormalizeField and ResolveOperator to put each part into
 * canonical form. Each rule records the connector that came before it (AND for the first) and its
 * position as SortOrder. Malformed input surfaces as a FormatException built by Err.
 */
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// フォルダ振り分けルールの DSL を <see cref="FolderRuleDTO"/> 群にパースする静的クラス。
/// </summary>
/// <remarks>
/// 文法は <c>&lt;field&gt; &lt;operator&gt; &lt;value&gt;</c> を <c>AND</c>/<c>OR</c> で順に連結したフラットな式
/// （括弧・NOT なし）。トークン化 → 各トークンのフィールド/演算子/値を検証 →
/// 各条件の <c>Conj</c> に直前の接続演算子を積んだ DTO 列を返す。
/// フィールド名は <see cref="NormalizeField(string)"/> で正規形に揃え、
/// 演算子は <see cref="NormalizeOperator(string)"/> で文字列に解決する。
/// 不正時は <see cref="FormatException"/>。
/// </remarks>
/// <example>
/// <code>
/// // "from contains zai AND subject contains 支払"
/// var parsed = FolderRuleParser.Parse("from contains zai AND subject contains 支払");
/// // =&gt; [ { Field="from", Operator="contains", Value="zai", Conj="AND" },
/// //        { Field="subject", Operator="contains", Value="支払", Conj="AND" } ]
/// </code>
/// </example>
/// <seealso cref="FolderRuleDTO"/>
public static class FolderRuleParser
{
    /// <summary>DSL 文字列をトークン化し種別でタグ付けする内部トークン。</summary>
    /// <param name="Kind">トークン種別。</param>
    /// <param name="Text">引用符・空白を除いたトークン原文。</param>
    private readonly record struct Tok(TokKind Kind, string Text);

    /// <summary>トークンの種別。単語（フィールド名・AND/OR・英字演算子等）／文字列（引用中身）／記号演算子。</summary>
    private enum TokKind
    {
        /// <summary>空白区切りの無引用の単語。</summary>
        Word,
        /// <summary>引用符（<c>"</c> / <c>'</c>）で括られた文字列。</summary>
        String,
        /// <summary>記号演算子（<c>=</c> <c>!=</c> <c>&gt;</c> <c>&lt;</c> <c>&gt;=</c> <c>&lt;=</c>）。</summary>
        Op,
    }

    /// <summary>
    /// 条件式をルール DTO 列にパースする。
    /// </summary>
    /// <param name="dsl">条件式（フラット式、括弧・NOT なし）。</param>
    /// <returns>連結順の <see cref="FolderRuleDTO"/> 列（先頭の Conj は "AND" 固定）。</returns>
    /// <exception cref="FormatException">条件式が不正（空・不完全・未知のフィールド/演算子）の場合。</exception>
    public static List<FolderRuleDTO> Parse(string dsl)
    {
        // Null becomes an empty string. A null, empty or whitespace-only input therefore produces
        // no tokens and ends at the empty-condition error below.
        var toks = Tokenize(dsl ?? string.Empty);
        var rules = new List<FolderRuleDTO>();
        // Holds the connector read after the previous rule, so each DTO carries the operator that
        // joins it to its predecessor. The first rule gets AND.
        string conj = "AND";
        int i = 0;
        while (i < toks.Count)
        {
            // A quoted string or a symbol cannot start a condition. For example, "= x" fails here
            // on '='.
            if (toks[i].Kind != TokKind.Word)
            {
                throw Err($"フィールド名が必要です: '{toks[i].Text}'");
            }
            string field = NormalizeField(toks[i++].Text);

            if (i >= toks.Count)
            {
                throw Err($"演算子が必要です（フィールド '{field}' の後）。");
            }
            // A String token also goes through NormalizeOperator, so a quoted "contains" is
            // accepted as the operator.
            string op = ResolveOperator(toks[i++]);

            string value = string.Empty;
            // is_empty takes no operand, so Value stays empty. For example, "subject is_empty OR
            // from = a" yields two rules, and the second has Conj "OR".
            if (op != "is_empty")
            {
                // Both words and quoted strings can be values, but a symbol cannot. "from = = x"
                // fails here, while "from = AND" stores "AND" as the value.
                if (i >= toks.Count || toks[i].Kind == TokKind.Op)
                {
                    throw Err($"値が必要です（'{field} {op}' の後）。");
                }
                value = toks[i++].Text;
            }

            // SortOrder is read before Add, so the rules are numbered 0, 1, 2… in the order they
            // appear in the text.
            rules.Add(new FolderRuleDTO
            {
                Field = field,
                Operator = op,
                Value = value,
                Conj = conj,
                SortOrder = rules.Count,
            });

            if (i < toks.Count)
            {
                var conn = toks[i++];
                // The connector must be an unquoted word, matched case-insensitively. "and" and
                // "Or" are accepted, but a quoted "AND" is rejected.
                if (conn.Kind != TokKind.Word || (!Ci(conn.Text, "AND") && !Ci(conn.Text, "OR")))
                {
                    throw Err($"AND または OR が必要です: '{conn.Text}'");
                }
                // The connector is normalized to upper case and stored for the next rule, not the
                // one just added.
                conj = Ci(conn.Text, "OR") ? "OR" : "AND";
            }
        }
        // This is reached only when there were no tokens, because any token either produces a rule
        // or throws before the loop ends.
        if (rules.Count == 0)
        {
            throw Err("条件が空です。");
        }
        return rules;
    }

    /// <summary>条件式文字列を空白区切り／引用符区切りの <see cref="Tok"/> 列にトークン化する。</summary>
    /// <param name="s">トークン化対象の文字列（<c>null</c> は空として呼び出し側で吸収済み）。</param>
    /// <returns>トークン列。</returns>
    /// <exception cref="FormatException">引用符が閉じていない／<c>!</c> が単独記号の場合。</exception>
    private static List<Tok> Tokenize(string s)
    {
        // Scans one character at a time. Each branch moves i past everything it consumed, so the
        // outer loop always advances.
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            // Quoted text ends only at the same quote character, with no escapes, and keeps its
            // inner spaces. 'a b' becomes one String token "a b", and '' becomes an empty one.
            if (c == '"' || c == '\'')
            {
                char q = c;
                i++;
                var sb = new System.Text.StringBuilder();
                while (i < s.Length && s[i] != q)
                {
                    sb.Append(s[i++]);
                }
                // Running off the end means the closing quote was never found.
                if (i >= s.Length)
                {
                    throw Err("引用符が閉じていません。");
                }
                i++;
                list.Add(new Tok(TokKind.String, sb.ToString()));
                continue;
            }
            // Symbols are read greedily from the left. ">=" is one token, "=>" becomes "=" then
            // ">", and "==" becomes two "=" tokens.
            if (c == '!' || c == '<' || c == '>' || c == '=')
            {
                string sym;
                if (c == '!')
                {
                    if (i + 1 < s.Length && s[i + 1] == '=')
                    {
                        sym = "!=";
                        i += 2;
                    }
                    else
                    {
                        throw Err("'!' は '!=' として使ってください。");
                    }
                }
                else if ((c == '>' || c == '<') && i + 1 < s.Length && s[i + 1] == '=')
                {
                    sym = c + "=";
                    i += 2;
                }
                else
                {
                    sym = c.ToString();
                    i++;
                }
                list.Add(new Tok(TokKind.Op, sym));
                continue;
            }
            var wsb = new System.Text.StringBuilder();
            // Words also stop at quotes and operator characters, so "from=x" splits into from, =,
            // x without any spaces.
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '!' && s[i] != '<' && s[i] != '>' && s[i] != '=' && s[i] != '"' && s[i] != '\'')
            {
                wsb.Append(s[i++]);
            }
            list.Add(new Tok(TokKind.Word, wsb.ToString()));
        }
        return list;
    }

    /// <summary>生フィールド名を検証・正規化する。
    /// 組み込みはキー文字列（<c>subject</c>/<c>from</c>/<c>to</c>/<c>date</c>/<c>is_read</c>/<c>is_starred</c>/<c>has_attachment</c>/<c>replied</c> の英字小文字、大文字小文字は無視）、
    /// ユーザ定義ヘッダーは <c>attr:&lt;id&gt;</c> で指定し、<see cref="RuleFieldNames.ForAttribute(long)"/> の正規形に解決する。</summary>
    public static string NormalizeField(string raw)
    {
        string t = raw.Trim();
        // The prefix is matched case-insensitively and the rest must parse as a long. "ATTR:12"
        // resolves through ForAttribute(12), while "attr:" or "attr:x" throws.
        if (t.StartsWith("attr:", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(t.Substring("attr:".Length), out var id))
            {
                return RuleFieldNames.ForAttribute(id);
            }
            throw Err($"attr:<id> の id が不正です: '{raw}'");
        }
        // Built-in names are matched case-insensitively and returned in lower case, so "Subject"
        // becomes "subject".
        switch (t.ToLowerInvariant())
        {
            case "subject": return "subject";
            case "from": return "from";
            case "to": return "to";
            case "date": return "date";
            case "is_read": return "is_read";
            case "is_starred": return "is_starred";
            case "has_attachment": return "has_attachment";
            case "replied": return "replied";
            default:
                throw Err($"未知のフィールド: '{raw}'（subject/from/to/date/is_read/is_starred/has_attachment/replied/attr:<id>）");
        }
    }

    /// <summary>演算子トークンを文字列に解決する（記号はそのまま、word は別名解決）。</summary>
    private static string ResolveOperator(Tok t)
    {
        // Symbol tokens skip validation because Tokenize only ever produces the six symbols the
        // parser accepts.
        return t.Kind == TokKind.Op ? t.Text : NormalizeOperator(t.Text);
    }

    /// <summary>生演算子文字列を DSL が定める文字列に解決する。記号はそのまま、英 word は小文字化した別名。</summary>
    public static string NormalizeOperator(string raw)
    {
        // Null is tolerated here because the method is public. Symbols must match exactly, while
        // words are lower-cased first, so "CONTAINS" becomes "contains".
        string t = (raw ?? string.Empty).Trim();
        if (t == "=" || t == "!=" ||
            t == ">" || t == "<" ||
            t == ">=" || t == "<=")
        {
            return t;
        }
        switch (t.ToLowerInvariant())
        {
            case "contains": return "contains";
            case "starts_with": return "starts_with";
            case "ends_with": return "ends_with";
            case "between": return "between";
            case "is_empty": return "is_empty";
            default:
                throw Err($"未知の演算子: '{raw}'（= != contains starts_with ends_with > < >= <= between is_empty）");
        }
    }

    /// <summary>大文字小文字無視で文字列を比較する（AND/OR 判定用）。</summary>
    private static bool Ci(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>パースエラーを表す <see cref="FormatException"/> を生成する。</summary>
    /// <param name="msg">エラーメッセージ。</param>
    private static FormatException Err(string msg) => new FormatException(msg);
}
