/*
 * Holds one labelled training row and builds the normalized text a model reads for a mail. The
 * EmailDTO overload collects sender, subject and bodies, then calls the string overload. That
 * overload prefers the text body, falls back to tag-stripped HTML and keeps at most 2000
 * characters. The result goes through the same NFKC, lower-case and whitespace-collapse step, so
 * training and inference receive identically shaped text.
 */
using System.Text.RegularExpressions;
using Dalsanix.Mail.Models;

namespace CupperSpam;

/// <summary>1通のメールを表す学習用サンプル（教師データ行）。</summary>
public sealed class SpamSample
{
    /// <summary>スパム（真値）なら true、正当メールなら false。</summary>
    public bool IsSpam { get; set; }

    /// <summary>モデル入力テキスト（送信者 + 件名 + 本文 + HTML抽出）。</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// EmailDTO から学習・推論用テキストを構築する。
    /// 実メールで用いる情報（送信者・件名・本文・HTML）のみを使い、
    /// 架空メタ情報（受信日時・サイズ・フォルダ・ヘッダー数値）は含めない。
    /// </summary>
    /// <param name="mail">元の EmailDTO。null は渡さない。</param>
    /// <returns>正規化済みテキスト。</returns>
    public static string BuildText(EmailDTO mail)
    {
        ArgumentNullException.ThrowIfNull(mail);

        // 差出人（表示名 + アドレス）
        var from = mail.From is { Count: > 0 } ? string.Join(' ', mail.From) : string.Empty;

        // All From entries are joined with spaces, unlike SpamRuleJudge, which reads only the
        // first entry.
        return BuildText(
            from: from,
            subject: mail.Subject ?? string.Empty,
            textBody: mail.TextBody ?? string.Empty,
            htmlBody: mail.HtmlBody ?? string.Empty);
    }

    /// <summary>
    /// 生データから学習・推論用テキストを構築する。
    /// 使用するのは送信者、件名、本文（テキスト→HTML抽出の順）のみ。
    /// </summary>
    /// <param name="from">送信者（EmailDTO.From の生表示値など）。</param>
    /// <param name="subject">件名。</param>
    /// <param name="textBody">テキスト本文。</param>
    /// <param name="htmlBody">HTML本文。</param>
    /// <returns>正規化済みテキスト。</returns>
    public static string BuildText(string from, string subject, string textBody, string htmlBody)
    {
        // 本文はテキストを優先し、空なら HTML からタグを除去した文字列を採用する
        var body = textBody ?? string.Empty;
        // A text body made only of whitespace counts as empty, so HTML is used instead.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrEmpty(htmlBody))
        {
            body = StripHtml(htmlBody);
        }

        // 本文は先頭2000文字に制限
        if (body.Length > 2000)
        {
            // The cut happens before normalization, so the final body length can differ from 2000.
            body = body.Substring(0, 2000);
        }

        // 送信者 + 件名 + 本文
        var combined = $"{from} \n {subject} \n {body}";
        // The newline separators fall under the whitespace collapse in Normalize, so sender,
        // subject and body end up separated by single spaces.
        return Normalize(combined);
    }

    /// <summary>HTML を簡易的にプレーンテキスト化する。</summary>
    /// <param name="html">HTML 文字列。</param>
    /// <returns>タグ除去・実体参照デコード済み文字列。</returns>
    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        // Tags become spaces so that words in adjacent elements stay apart; entities are decoded
        // only afterwards, so an encoded "&lt;b&gt;" survives as literal text.
        var noTags = TagRegex.Replace(html, " ");
        return System.Net.WebUtility.HtmlDecode(noTags);
    }

    /// <summary>NFKC正規化 → 小文字化 → 連続空白圧縮 → Trim。</summary>
    private static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        var nfkc = s.Normalize(System.Text.NormalizationForm.FormKC);
        var lower = nfkc.ToLowerInvariant();
        return WsRegex.Replace(lower, " ").Trim();
    }

    /// <summary>
    /// Static fields of this class that are read only inside methods, so their place after the
    /// methods has no effect on initialization.
    /// </summary>
    private static readonly Regex TagRegex = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex WsRegex = new(@"\s+", RegexOptions.Compiled);
}
