/*
 * Tests SpamRuleJudge on EmailDTO objects that Mail builds in memory; BayesSpamModelTests reuses
 * Mail for its probe mails. The cases are a clean authenticated mail, a mail that hits many rules
 * at once, alignment failure versus display-name spoofing, and the suspicious-domain check.
 */
using CupperSpam;
using Dalsanix.Mail.Models;

namespace CupperSpam.Tests;

public class SpamRuleJudgeTests
{
    /// <summary>
    /// Each extra string becomes one raw header line, such as an Authentication-Results line.
    /// </summary>
    internal static EmailDTO Mail(string from, string subject, string text, params string[] headers) => new()
    {
        From = new List<string> { from },
        Subject = subject,
        TextBody = text,
        Headers = headers.ToList(),
        BodyFetched = true,
    };

    [Fact]
    public void AlignedAuthenticatedPlainMailIsNotFlagged()
    {
        // The From domain, SPF mailfrom and DKIM header.d are all github.com, with dmarc=pass, so
        // authentication is aligned and no rule fires.
        var mail = Mail("GitHub <noreply@github.com>", "[cupper] New issue opened", "See https://github.com/owner/cupper/issues/7",
            "Authentication-Results: mx.local; spf=pass smtp.mailfrom=github.com; dkim=pass header.d=github.com; dmarc=pass");

        var verdict = SpamRuleJudge.Evaluate(mail);

        Assert.False(verdict.IsSpam);
        Assert.Empty(verdict.Reasons);
        Assert.Equal(SenderAuthVerdict.Safe, SpamRuleJudge.EvaluateSenderAuth(mail));
    }

    [Fact]
    public void FailedAuthSpoofedSenderBadLinksAndWordingScoreAsSpam()
    {
        var mail = Mail("\"Amazon.co.jp\" <security@amaz0n-support.top>", "アカウント停止のお知らせ verify your account",
            "Sign in at http://amaz0n-login.click/verify or http://bit.ly/abc",
            "Reply-To: help@collect-desk.ru",
            "Authentication-Results: mx.local; spf=fail smtp.mailfrom=amaz0n-support.top; dkim=fail; dmarc=fail");

        var verdict = SpamRuleJudge.Evaluate(mail);

        Assert.True(verdict.IsSpam);
        Assert.True(verdict.Score >= SpamRuleJudge.SpamThreshold);
        // Reasons are matched by prefix only, so the detail after each prefix can change without
        // failing the test.
        foreach (var reason in new[] { "差出人TLD .top", "ブランド表示名偽装(amazon)", "Reply-To乖離(collect-desk.ru)",
                     "SPF/DKIM/DMARC失敗", "リンク先TLDが怪しい", "短縮URL", "件名キーワード(アカウント停止)" })
            Assert.Contains(verdict.Reasons, r => r.StartsWith(reason));
    }

    /// <summary>
    /// A DKIM domain under the From domain aligns, while an unrelated one does not. The last three
    /// rows show that passing DMARC still gives Spoofed when the display name names a brand or
    /// another domain.
    /// </summary>
    [Theory]
    [InlineData("Shop <news@example.co.jp>", "dkim=pass header.d=mail.example.co.jp", true, SenderAuthVerdict.Safe)]
    [InlineData("Shop <news@example.co.jp>", "dkim=pass header.d=other.co.jp", false, SenderAuthVerdict.Suspect)]
    [InlineData("Shop <news@example.com>", "", false, SenderAuthVerdict.Suspect)]
    [InlineData("Shop <news@example.com>", "spf=pass; dmarc=fail", false, SenderAuthVerdict.Spoofed)]
    [InlineData("PayPal Service <info@example.com>", "dmarc=pass", true, SenderAuthVerdict.Spoofed)]
    [InlineData("\"billing.example.net\" <info@example.com>", "dmarc=pass", true, SenderAuthVerdict.Spoofed)]
    [InlineData("\"example.net\" <info@example.com>", "dmarc=pass", true, SenderAuthVerdict.Spoofed)]
    public void SenderAuthSeparatesAlignmentFailureAndDisplayNameSpoof(string from, string auth, bool aligned, SenderAuthVerdict expected)
    {
        // An empty auth string means no Authentication-Results header at all, which the third row
        // expects to be Suspect.
        var mail = auth.Length == 0 ? Mail(from, "hello", "hi") : Mail(from, "hello", "hi", "Authentication-Results: mx.local; " + auth);

        Assert.Equal(aligned, SpamRuleJudge.IsAuthenticatedAligned(mail));
        Assert.Equal(expected, SpamRuleJudge.EvaluateSenderAuth(mail));
    }

    /// <summary>
    /// The check ignores case and a trailing dot and flags xn-- punycode; a bare TLD on its own is
    /// not flagged.
    /// </summary>
    [Theory]
    [InlineData("EXAMPLE.CLICK.", true)]
    [InlineData("xn--pple-43d.com", true)]
    [InlineData("example.com", false)]
    [InlineData("top", false)]
    [InlineData(null, false)]
    public void IsSuspiciousDomainFlagsBadTldsAndPunycode(string? domain, bool expected)
        => Assert.Equal(expected, SpamRuleJudge.IsSuspiciousDomain(domain));
}
