/*
 * Decides whether a host name belongs to a fixed set of known service domains, matching either the
 * whole name or any subdomain of a listed entry. The set is built once and only read afterwards. A
 * lookup first tries an exact hash hit and then scans every entry for a dot-separated suffix.
 */
using System;
using System.Collections.Generic;

namespace CupperSpam;

/// <summary>
/// ドメインが「既知の正常サービス」と一致するかを判定する静的ホワイトリスト。
/// ドメイン完全一致、およびサブドメイン一致を対象とし（<c>github.com</c> は <c>api.github.com</c> も安全）、
/// <c>github.com.fake.xyz</c> のような部分一致の罠は末尾の <c>"."</c> 区切りを確認して安全と判定しない。
/// </summary>
/// <remarks>利用環境で必要なドメインは本クラスの一覧に追加してください。</remarks>
public static class SpamAllowlist
{
    /// <summary>既知の正常サービスのドメイン（必要なら適宜追加してください）。</summary>
    private static readonly HashSet<string> SafeDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        // IT・開発
        "github.com", "gitlab.com", "bitbucket.org", "atlassian.com", "atlassian.net",
        // Google
        "google.com", "gmail.com", "googlemail.com", "youtube.com", "accounts.google.com",
        // Microsoft
        "microsoft.com", "office.com", "office365.com", "outlook.com", "live.com", "hotmail.com",
        // Apple
        "apple.com", "icloud.com",
        // Amazon
        "amazon.com", "amazon.co.jp", "aws.amazon.com",
        // 世界的大手SaaS
        "paypal.com", "stripe.com", "cloudflare.com", "adobe.com", "dropbox.com", "slack.com",
        "notion.so", "zoom.us", "linkedin.com", "meta.com", "facebook.com", "instagram.com", "x.com", "twitter.com",
        // AI
        "openai.com", "anthropic.com",
        // 日本大手
        "rakuten.co.jp", "rakuten.com", "mercari.com", "mercari.jp",
        "yahoo.co.jp", "yahoo-corp.jp", "lycorp.co.jp", "line.me", "paypay.ne.jp",
        "docomo.ne.jp", "softbank.jp", "kddi.com", "au.com",
        "sakura.ad.jp", "sakura.ne.jp", "onamae.com",
        // 金融
        "smbc.co.jp", "smbc-card.com", "vpass.ne.jp", "mufg.jp", "bk.mufg.jp", "mizuhobank.co.jp",
        "jcb.co.jp", "americanexpress.com", "aeon.co.jp", "eposcard.co.jp", "saisoncard.co.jp", "viewcard.co.jp",
        // 公共・物流
        "jreast.co.jp", "kuronekoyamato.co.jp", "yamato-hd.co.jp", "sagawa-exp.co.jp",
        "japanpost.jp", "jp-bank.japanpost.jp", "eki-net.com", "nta.go.jp", "etc-meisai.jp",
    };

    /// <summary>ドメインが既知の正常サービス（一覧と完全一致、またはいずれかのサブドメイン）と一致するか。null・空文字列・空白のみは <see langword="false"/>。末尾のピリオド（<c>"."</c>）は除去し、小文字化して比較します。</summary>
    public static bool IsSafe(string? host)
    {
        // Whitespace-only input passes this check and is rejected after trimming below.
        if (string.IsNullOrEmpty(host)) return false;
        // Whitespace is trimmed before trailing dots, so "GitHub.com. " becomes "github.com".
        // Lower-casing matters for the ordinal suffix test below, because the set's ignore-case
        // comparer only covers the exact lookup.
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (h.Length == 0) return false;

        if (SafeDomains.Contains(h)) return true;

        // The scan is linear in the number of entries and stops at the first suffix match.
        // Overlapping entries such as google.com and accounts.google.com give the same answer.
        foreach (var safe in SafeDomains)
        {
            // サブドメインは「安全ドメイン名の直前に '.'」で区切られている場合のみ正常（部分一致で "github.com.fake.xyz" を誤判定しない）
            if (h.Length > safe.Length + 1
                && h.EndsWith("." + safe, StringComparison.Ordinal))
            {
                // For example, "api.github.com" (14 characters) is longer than 10+1 and ends with
                // ".github.com", so it matches. ".github.com" alone is exactly 11 characters, so
                // it fails the length test.
                return true;
            }
        }
        return false;
    }
}
