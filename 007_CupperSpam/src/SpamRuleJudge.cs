/*
 * Scores one email against fixed heuristic rules and separately classifies how trustworthy its
 * sender authentication looks. Evaluate reads the first From entry, the subject, the text and HTML
 * bodies and the headers, then adds fixed points for each rule that fires and records one reason
 * string per hit. IsAuthenticatedAligned and EvaluateSenderAuth read only the From entry and the
 * first Authentication-Results header. HasDisplayNameSpoof uses the same brand and display-name
 * domain tests as Evaluate. Every entry point depends on the same private parsing helpers and
 * static lookup tables, and none of them keeps state between calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using Dalsanix.Mail.Models;

namespace CupperSpam;

public static class SpamRuleJudge
{
    /// <summary>
    /// A brand display-name spoof (60) on its own equals this value.
    /// </summary>
    public const int SpamThreshold = 60;

    /// <summary>
    /// Each weight is added at most once per mail, because the link rules set a flag inside the URL
    /// loop and are scored after it.
    /// </summary>
    private const int ScoreSenderSuspiciousTld = 45;
    private const int ScoreLinkSuspiciousTld = 25;
    private const int ScoreBrandSpoof = 60;
    private const int ScoreDisplayNameDomainSpoof = 40;
    private const int ScoreReplyToMismatch = 25;
    private const int ScoreAuthFail = 10;
    private const int ScoreUrlShortener = 25;
    private const int ScoreIpUrl = 40;
    private const int ScorePunycode = 30;
    /// <summary>
    /// With 15 per hit and a cap of 30, at most two subject keywords count toward the score.
    /// </summary>
    private const int ScoreKeywordEach = 15;
    private const int ScoreKeywordCap = 30;
    private const int ScoreHtmlOnlyWithLinks = 10;
    private const int ScoreManyUrls = 10;
    private const int ScoreAllCapsSubject = 10;
    private const int ScoreSenderLinkDomainMismatch = 10;
    /// <summary>
    /// The URL-count rule fires at this many distinct parsed URLs or more.
    /// </summary>
    private const int ManyUrlsCount = 15;

    /// <summary>
    /// Compared case-insensitively against the last dot-separated label of a host only.
    /// </summary>
    private static readonly HashSet<string> SuspiciousTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "shop", "top", "bet", "vip", "click", "loan", "gq", "cf", "tk", "ml",
        "cfd", "sbs", "icu", "monster", "rest", "hair", "beauty", "skin", "makeup",
        "mom", "lol", "bond", "autos", "boats", "cyou", "cam", "quest", "date", "bid",
        "stream", "download", "racing", "review", "trade", "accountant", "faith",
        "science", "party", "win", "men", "work", "uno", "fun",
    };

    /// <summary>
    /// Matched against the whole lower-cased host, so a subdomain of a listed host does not match.
    /// </summary>
    private static readonly HashSet<string> UrlShortenerHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "bit.ly", "tinyurl.com", "t.co", "is.gd", "cutt.ly", "rebrand.ly", "ow.ly",
        "buff.ly", "rb.gy", "shorturl.at", "tiny.cc", "goo.gl", "x.gd",
    };

    /// <summary>
    /// A display name containing Brand passes only if the sender domain contains one of
    /// AllowedDomains as a plain substring anywhere, not as a registrable domain.
    /// </summary>
    private static readonly (string Brand, string[] AllowedDomains)[] BrandTable =
    [
        ("amazon", ["amazon"]),
        ("アマゾン", ["amazon"]),
        ("rakuten", ["rakuten"]),
        ("楽天", ["rakuten"]),
        ("paypal", ["paypal"]),
        ("apple", ["apple"]),
        ("microsoft", ["microsoft"]),
        ("netflix", ["netflix"]),
        ("mercari", ["mercari"]),
        ("メルカリ", ["mercari"]),
        ("ヤマト運輸", ["yamato", "kuronekoyamato"]),
        ("クロネコ", ["yamato", "kuronekoyamato"]),
        ("佐川急便", ["sagawa"]),
        ("日本郵便", ["japanpost"]),
        ("ゆうちょ", ["japanpost", "jp-bank"]),
        ("えきねっと", ["eki-net"]),
        ("american express", ["americanexpress", "aexp"]),
        ("アメリカン・エキスプレス", ["americanexpress", "aexp"]),
        ("mastercard", ["mastercard"]),
        ("マスターカード", ["mastercard"]),
        ("visa", ["visa"]),
        ("jcb", ["jcb"]),
        ("三井住友", ["smbc", "smcc", "smbc-card", "vpass", "smbc-fc"]),
        ("三菱ufj", ["mufg"]),
        ("みずほ", ["mizuho"]),
        ("イオンカード", ["aeon"]),
        ("エポス", ["eposcard"]),
        ("セゾン", ["saisoncard"]),
        ("etc利用", ["etc-meisai"]),
        ("ｅｔｃ利用", ["etc-meisai"]),
        ("docomo", ["docomo"]),
        ("ドコモ", ["docomo"]),
        ("softbank", ["softbank"]),
        ("ソフトバンク", ["softbank"]),
        ("国税庁", ["nta.go.jp"]),
        ("国税局", ["nta.go.jp"]),
        ("e-tax", ["nta.go.jp"]),
        ("paypay", ["paypay"]),
        ("お名前.com", ["onamae"]),
        ("さくらインターネット", ["sakura.ad.jp", "sakura.ne.jp"]),
        ("metamask", ["metamask.io"]),
        ("エポスカード", ["eposcard"]),
        ("ビューカード", ["viewcard", "jreast"]),
        ("yahoo", ["yahoo", "lycorp", "linecorp", "yahoo-corp"]),
        ("ヤフー", ["yahoo", "lycorp", "linecorp", "yahoo-corp"]),
    ];

    /// <summary>
    /// Compared case-insensitively against the NFKC-normalized, lower-cased subject, in table
    /// order.
    /// </summary>
    private static readonly string[] SubjectKeywords =
    [
        "当選", "無料プレゼント", "副業", "高収入", "未納", "滞納", "法的措置",
        "アカウント停止", "アカウントが停止", "利用停止", "凍結", "本人確認が必要",
        "お支払い方法を更新", "支払い情報を更新", "セキュリティ警告", "督促",
        "verify your account", "account suspended", "act now", "limited time",
        "congratulations", "you won", "winner", "100% free", "risk free",
        "viagra", "casino", "crypto profit", "reward", "gift card",
        "you've been selected", "claim your", "last reminder",
    ];

    /// <summary>
    /// A match ends at whitespace, a quote, an angle bracket, a parenthesis or a square bracket, so
    /// URLs inside href attributes stop at the closing quote.
    /// </summary>
    private static readonly Regex UrlRegex = new(
        @"https?://[^\s""'<>()\[\]]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Four dot-separated groups of one to three digits, with nothing before or after.
    /// </summary>
    private static readonly Regex IpHostRegex = new(
        @"^\d{1,3}(\.\d{1,3}){3}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Consulted only when the last label has two letters, so "co" in "example.co.jp" makes the
    /// registrable domain three labels long.
    /// </summary>
    private static readonly HashSet<string> SecondLevelTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "co", "ne", "or", "ac", "go", "ed", "lg", "gr", "ad",
        "com", "net", "org", "gov", "edu",
    };

    /// <summary>
    /// The lazy [^;]* keeps header.d inside the same semicolon-separated clause as dkim=pass; group
    /// 1 captures the signing domain.
    /// </summary>
    private static readonly Regex DkimPassRegex = new(
        @"dkim=pass[^;]*?header\.d=([a-z0-9.\-]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Takes the first word-bounded dotted token that ends in one of the listed suffixes, e.g.
    /// "support example.co.jp" yields "example.co.jp".
    /// </summary>
    private static readonly Regex DomainLikeRegex = new(
        @"\b([a-z0-9-]+(\.[a-z0-9-]+)*\.(?:jp|com|net|org|io|co|ne|shop|top|info|biz))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>ルールスコアでの評価（件名/本文/URL/送信者ドメイン/Authentication-Results を使う）。</summary>
    public static SpamRuleVerdict Evaluate(EmailDTO mail)
    {
        ArgumentNullException.ThrowIfNull(mail);

        var score = 0;
        var reasons = new List<string>();
        // Every rule except the subject keywords goes through Add, which updates the score and the
        // reason text together, e.g. "短縮URL(+25)".
        void Add(int points, string reason) { score += points; reasons.Add($"{reason}(+{points})"); }

        // --- 送信者まわり ---
        var from = mail.From is { Count: > 0 } ? mail.From[0] ?? string.Empty : string.Empty;
        // Only the first From entry is used; a missing or null entry gives an empty address,
        // domain and display name, which disables every sender-based rule below.
        var senderAddress = ExtractAddress(from);
        var senderDomain = ExtractDomain(senderAddress);
        var senderRegistrable = GetRegistrableDomain(senderDomain);
        var displayName = NormalizeText(ExtractDisplayName(from));

        // 送信者TLDが怪しい
        var senderTld = GetTld(senderDomain);
        // GetTld returns empty for a domain with no dot, so such a domain never matches.
        if (senderTld.Length > 0 && SuspiciousTlds.Contains(senderTld))
        {
            Add(ScoreSenderSuspiciousTld, $"差出人TLD .{senderTld}");
        }

        // punycode（偽装ドメイン）
        if (senderDomain.Contains("xn--", StringComparison.OrdinalIgnoreCase))
        {
            Add(ScorePunycode, $"差出人ドメインにpunycode({senderDomain})");
        }

        // --- 件名/本文/URL ---
        var subject = mail.Subject ?? string.Empty;
        var normSubject = NormalizeText(subject);
        var text = mail.TextBody ?? string.Empty;
        var html = mail.HtmlBody ?? string.Empty;

        // URLs come from the subject, text body and HTML body combined, with duplicates dropped,
        // so a link present in both bodies is counted once.
        var urls = CollectUrls(subject, text, html);
        var hasSuspiciousLinkTld = false;
        var hasPunycodeLink = false;
        var hasIpLink = false;
        var hasShortener = false;
        var hasLinkDomainMatchingSender = false;
        var linkUrlCount = 0;

        // The loop only sets flags; each kind of link adds its points once below, however many
        // links share it.
        foreach (var url in urls)
        {
            var host = url.Host.ToLowerInvariant();
            linkUrlCount++;

            if (IpHostRegex.IsMatch(host))
            {
                hasIpLink = true;
            }

            if (host.Contains("xn--"))
            {
                hasPunycodeLink = true;
            }

            if (UrlShortenerHosts.Contains(host))
            {
                hasShortener = true;
            }

            var tld = GetTld(host);
            if (tld.Length > 0 && SuspiciousTlds.Contains(tld))
            {
                hasSuspiciousLinkTld = true;
            }

            if (senderRegistrable.Length > 0 && GetRegistrableDomain(host) == senderRegistrable)
            {
                hasLinkDomainMatchingSender = true;
            }
        }

        if (hasSuspiciousLinkTld)
        {
            Add(ScoreLinkSuspiciousTld, "リンク先TLDが怪しい");
        }

        if (hasShortener)
        {
            Add(ScoreUrlShortener, "短縮URL");
        }

        if (hasIpLink)
        {
            Add(ScoreIpUrl, "IPアドレス直リンク");
        }

        if (hasPunycodeLink)
        {
            Add(ScorePunycode, "リンク先にpunycode");
        }

        if (urls.Count >= ManyUrlsCount)
        {
            Add(ScoreManyUrls, $"URL多数({urls.Count})");
        }

        // Fires only when at least one link exists, a sender domain exists and no link shares its
        // registrable domain.
        if (linkUrlCount > 0 && senderRegistrable.Length > 0 && !hasLinkDomainMatchingSender)
        {
            Add(ScoreSenderLinkDomainMismatch, "差出人ドメインとリンク先ドメイン不一致");
        }

        // --- ブランド表示名偽装（表示名にブランド名を含むのに送信者ドメインが合致しない）---
        var brandSpoofed = false;
        // Both rules in this block need a display name and a sender domain, so a bare address in
        // From skips them.
        if (displayName.Length > 0 && senderDomain.Length > 0)
        {
            foreach (var (brand, allowedDomains) in BrandTable)
            {
                if (!displayName.Contains(brand, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A brand whose allowed substring appears in the sender domain is passed over and
                // the scan continues with the next brand.
                var allowed = allowedDomains.Any(d => senderDomain.Contains(d, StringComparison.OrdinalIgnoreCase));
                if (!allowed)
                {
                    Add(ScoreBrandSpoof, $"ブランド表示名偽装({brand})");
                    brandSpoofed = true;
                    // The first failing brand ends the scan, so several spoofed brands still add
                    // 60 only once.
                    break;
                }
            }

            // 表示名にドメインらしき文字列を含むのに、送信者ドメインと異なる（正規を名乗るフィッシング）
            if (!brandSpoofed && senderRegistrable.Length > 0)
            {
                // Checked only when no brand spoof was found, so the two display-name rules never
                // add together.
                var token = ExtractDomainLikeToken(displayName);
                if (token.Length > 0 && GetRegistrableDomain(token) != senderRegistrable)
                {
                    Add(ScoreDisplayNameDomainSpoof, $"表示名ドメイン偽装({token})");
                }
            }
        }

        // --- Reply-To 乖離 ---
        var replyTo = FindHeader(mail.Headers, "Reply-To");
        // A Reply-To without a parsable domain gives an empty string and the rule is skipped.
        var replyToDomain = GetRegistrableDomain(ExtractDomain(ExtractAddress(replyTo)));
        if (replyToDomain.Length > 0 && senderRegistrable.Length > 0 && replyToDomain != senderRegistrable)
        {
            Add(ScoreReplyToMismatch, $"Reply-To乖離({replyToDomain})");
        }

        // --- 認証失敗 ---
        var authResults = FindHeader(mail.Headers, "Authentication-Results");
        if (authResults.Length > 0)
        {
            var lower = authResults.ToLowerInvariant();
            // A single fail for any of the three mechanisms, anywhere in the first
            // Authentication-Results header, adds 10; several fails still add 10.
            if (lower.Contains("spf=fail") || lower.Contains("dkim=fail") || lower.Contains("dmarc=fail"))
            {
                Add(ScoreAuthFail, "SPF/DKIM/DMARC失敗");
            }
        }

        // --- 件名キーワード（カテゴリ無関係。上限あり）---
        var keywordScore = 0;
        // Reasons are written directly here rather than through Add, and the score is added once
        // after the loop.
        foreach (var keyword in SubjectKeywords)
        {
            if (normSubject.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                keywordScore += ScoreKeywordEach;
                reasons.Add($"件名キーワード({keyword})(+{ScoreKeywordEach})");
                if (keywordScore >= ScoreKeywordCap)
                {
                    break;
                }
            }
        }
        // The loop stops as soon as the cap is reached, so with these weights this sum is at most
        // 30.
        score += Math.Min(keywordScore, ScoreKeywordCap);

        // HTMLのみでリンクあり（テキスト本文なし）
        if (mail.BodyFetched && text.Trim().Length == 0 && html.Length > 0 && urls.Count > 0)
        {
            // The condition needs the body to have been fetched, a text body that is empty after
            // trimming, a non-empty HTML body and at least one URL.
            Add(ScoreHtmlOnlyWithLinks, "HTMLのみでリンクあり");
        }

        // 件名ALL CAPS（英字8文字以上、すべて大文字）
        var subjectLetters = subject.Where(char.IsLetter).ToArray();
        if (subjectLetters.Length >= 8 && subjectLetters.All(c => !char.IsLower(c)) && subjectLetters.All(c => c < 256))
        {
            Add(ScoreAllCapsSubject, "件名が全大文字");
        }

        // The score is the plain sum of fired weights; comparing it with SpamThreshold is left to
        // the caller.
        return new SpamRuleVerdict(score, reasons);
    }

    /// <summary>SPF/DKIM整合 または DMARC pass（本物の送信元）を判定する。</summary>
    public static bool IsAuthenticatedAligned(EmailDTO mail)
    {
        ArgumentNullException.ThrowIfNull(mail);

        // Returns false when there is no Authentication-Results header or no sender domain, so
        // mails without these headers never count as aligned.
        var authResults = FindHeader(mail.Headers, "Authentication-Results");
        if (authResults.Length == 0)
        {
            return false;
        }

        var from = mail.From is { Count: > 0 } ? mail.From[0] ?? string.Empty : string.Empty;
        var senderRegistrable = GetRegistrableDomain(ExtractDomain(ExtractAddress(from)));
        if (senderRegistrable.Length == 0)
        {
            return false;
        }

        var lower = authResults.ToLowerInvariant();
        // Any dmarc=pass substring in the header is accepted without checking which domain it
        // refers to.
        if (lower.Contains("dmarc=pass"))
        {
            return true;
        }

        // Otherwise a DKIM pass counts only if its header.d reduces to the sender's registrable
        // domain, e.g. d=mail.example.com for a sender at example.com.
        foreach (Match m in DkimPassRegex.Matches(lower))
        {
            if (GetRegistrableDomain(m.Groups[1].Value) == senderRegistrable)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Authentication-Results に基づく送受信ドメイン認証評価。</summary>
    public static SenderAuthVerdict EvaluateSenderAuth(EmailDTO mail)
    {
        ArgumentNullException.ThrowIfNull(mail);

        // Checks in fixed order: a display-name spoof or dmarc=fail returns Spoofed before
        // alignment is looked at, so a header holding both dmarc=fail and a matching DKIM pass
        // still gives Spoofed.
        if (HasDisplayNameSpoof(mail))
        {
            return SenderAuthVerdict.Spoofed;
        }

        var authResults = FindHeader(mail.Headers, "Authentication-Results");
        if (authResults.Length > 0 && authResults.Contains("dmarc=fail", StringComparison.OrdinalIgnoreCase))
        {
            return SenderAuthVerdict.Spoofed;
        }

        if (IsAuthenticatedAligned(mail))
        {
            return SenderAuthVerdict.Safe;
        }

        return SenderAuthVerdict.Suspect;
    }

    /// <summary>
    /// Repeats Evaluate's two display-name tests as a yes/no answer, returning true on the first
    /// brand without an allowed substring.
    /// </summary>
    private static bool HasDisplayNameSpoof(EmailDTO mail)
    {
        var from = mail.From is { Count: > 0 } ? mail.From[0] ?? string.Empty : string.Empty;
        var senderDomain = ExtractDomain(ExtractAddress(from));
        if (senderDomain.Length == 0)
        {
            return false;
        }

        var displayName = NormalizeText(ExtractDisplayName(from));
        if (displayName.Length == 0)
        {
            return false;
        }

        foreach (var (brand, allowedDomains) in BrandTable)
        {
            if (!displayName.Contains(brand, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var allowed = allowedDomains.Any(d => senderDomain.Contains(d, StringComparison.OrdinalIgnoreCase));
            if (!allowed)
            {
                return true;
            }
        }

        // Reached only when no brand failed, mirroring the brandSpoofed guard in Evaluate.
        var registrable = GetRegistrableDomain(senderDomain);
        if (registrable.Length > 0)
        {
            var token = ExtractDomainLikeToken(displayName);
            if (token.Length > 0 && GetRegistrableDomain(token) != registrable)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>疑わしいTLD・punycode のドメインかを判定する。</summary>
    public static bool IsSuspiciousDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return false;
        }

        // A trailing root dot is removed first so "example.top." still yields the TLD "top".
        var host = domain.Trim().TrimEnd('.').ToLowerInvariant();
        if (host.Contains("xn--", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var tld = GetTld(host);
        return tld.Length > 0 && SuspiciousTlds.Contains(tld);
    }

    private static string NormalizeText(string? s)
    {
        // FormKC folds full-width letters and digits into their ASCII forms before lower-casing,
        // so full-width input matches the half-width table entries.
        return string.IsNullOrEmpty(s) ? string.Empty : s.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
    }

    private static string ExtractAddress(string from)
    {
        if (string.IsNullOrWhiteSpace(from))
        {
            return string.Empty;
        }

        var lt = from.LastIndexOf('<');
        var gt = from.LastIndexOf('>');
        if (lt >= 0 && gt > lt)
        {
            return from.Substring(lt + 1, gt - lt - 1).Trim();
        }

        return from.Trim();
    }

    private static string ExtractDisplayName(string from)
    {
        if (string.IsNullOrWhiteSpace(from))
        {
            return string.Empty;
        }

        var lt = from.IndexOf('<');
        var name = lt > 0 ? from.Substring(0, lt) : string.Empty;
        return name.Trim().Trim('"').Trim();
    }

    private static string ExtractDomainLikeToken(string displayName)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return string.Empty;
        }

        var m = DomainLikeRegex.Match(displayName);
        if (!m.Success)
        {
            return string.Empty;
        }

        // Lower-cased so it can be compared with the lower-case registrable sender domain.
        return m.Groups[1].Value.ToLowerInvariant();
    }

    private static string ExtractDomain(string address)
    {
        // An address without '@' or ending in '@' yields no domain.
        var at = address.LastIndexOf('@');
        if (at < 0 || at >= address.Length - 1)
        {
            return string.Empty;
        }

        var domain = address.Substring(at + 1).Trim().TrimEnd('.', ',', ';');
        return domain.Any(char.IsWhiteSpace) ? string.Empty : domain.ToLowerInvariant();
    }

    private static string GetTld(string host)
    {
        var dot = host.LastIndexOf('.');
        // Empty when there is no dot or the host ends with a dot.
        return dot >= 0 && dot < host.Length - 1 ? host.Substring(dot + 1) : string.Empty;
    }

    private static string GetRegistrableDomain(string host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return string.Empty;
        }

        var parts = host.Split('.');
        if (parts.Length <= 2)
        {
            return host;
        }

        var tld = parts[parts.Length - 1];
        var sld = parts[parts.Length - 2];
        var takeN = tld.Length == 2 && SecondLevelTlds.Contains(sld) ? 3 : 2;
        return string.Join('.', parts[^Math.Min(takeN, parts.Length)..]);
    }

    private static string FindHeader(IReadOnlyList<string>? headers, string name)
    {
        if (headers is null)
        {
            return string.Empty;
        }

        // The colon in the prefix stops a longer header name sharing the same start from matching,
        // and only the first matching line is returned.
        var prefix = name + ":";
        foreach (var h in headers)
        {
            if (h != null && h.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return h.Substring(prefix.Length).Trim();
            }
        }

        return string.Empty;
    }

    private static List<Uri> CollectUrls(params string[] texts)
    {
        // Duplicates are detected case-insensitively on the trimmed match text before parsing, so
        // two spellings that differ only in case count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<Uri>();
        foreach (var t in texts)
        {
            if (string.IsNullOrEmpty(t))
            {
                continue;
            }

            foreach (Match m in UrlRegex.Matches(t))
            {
                // Removes sentence punctuation that the regex captures after a URL at the end of a
                // sentence.
                var u = m.Value.TrimEnd('.', ',', ';', '!', '?');
                if (!seen.Add(u))
                {
                    continue;
                }

                // Text that fails to parse as an absolute http or https URI is dropped, yet it
                // stays in the seen set.
                if (Uri.TryCreate(u, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    list.Add(uri);
                }
            }
        }

        return list;
    }
}
