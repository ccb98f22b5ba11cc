/*
 * Folds text for full-text search: NFKC, then lowercase, then each run of whitespace or control
 * characters reduced to one space, with none kept at either end.
 */
using System.Text;

namespace Dalsanix.Data
{
    /// <summary>
    /// 全文検索用の正規化文字列（mails.search_text）を作る。
    /// 全角/半角の揺れ（NFKC）と大文字/小文字を揃え、空白を 1 つにまとめる。
    /// 検索語も同じ Normalize を通してから trigram FTS に掛ける。
    /// </summary>
    public static class SearchTextNormalizer
    {
        public static string Normalize(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var folded = text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            var sb = new StringBuilder(folded.Length);
            bool space = false;
            foreach (char c in folded)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    // Leading runs are dropped because space stays false while nothing has been
                    // written yet. Trailing runs are dropped because a space is only written
                    // before the next kept character. Example: "  Ｈｅｌｌｏ\t\tWorld " becomes "hello
                    // world".
                    space = sb.Length > 0;
                    continue;
                }
                if (space) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>件名・差出人・宛先・本文を正規化して 1 行にまとめる。</summary>
        public static string BuildSearchText(string? subject, string? from, string? to, string? body)
            => Normalize(string.Join(" ", subject, from, to, body));
    }
}
