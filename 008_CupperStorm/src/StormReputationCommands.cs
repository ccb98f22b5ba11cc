/*
 * Backs the reputation pipe commands with the application's shared reputation scanner. UpdateAsync
 * refreshes the scanner's data and maps its status to success or failure. CheckAsync takes a
 * domain or URL argument and evaluates it. It then flags whether the domain is in the mail
 * database's allowed-domain table and reports the result. GetString reads that argument from
 * either a positional key or a named key.
 */
using Dalsanix.Core.Ipc;
using Dalsanix.Data;
using Dalsanix.Http;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Services;
using Microsoft.Extensions.Options;

namespace CupperStorm;

/// <summary>
/// [CupperPro] レピュテーションのコマンド。
/// </summary>
internal static class StormReputationCommands
{
    /// <summary>
    /// フィードを取得して許可ドメイン集合を再構築する。
    /// </summary>
    public static async Task<PipeResponse> UpdateAsync()
    {
        var result = await CupperStormApplication.ReputationScanner.UpdateAsync();
        // Only Failed and FetchFailed become failures; any other status is a success that carries
        // its name, message and dbVersion.
        return result.Status switch
        {
            EnumReputationUpdateStatus.Failed or EnumReputationUpdateStatus.FetchFailed
                => PipeResponse.Failure(result.Message),
            _ => PipeResponse.Success(new
            {
                status = result.Status.ToString(),
                message = result.Message,
                dbVersion = result.DbVersion,
            }),
        };
    }

    /// <summary>
    /// ドメインまたは URL のレピュテーションを参照する。
    /// </summary>
    public static async Task<PipeResponse> CheckAsync(Dictionary<string, object?> args)
    {
        // The positional "_1" takes precedence over "target" when both hold a value.
        var target = GetString(args, "_1", "target");
        if (string.IsNullOrWhiteSpace(target)) {
            return PipeResponse.Failure("ドメインまたは URL が必要です（例: cupper reputation check example.com）。");
        }

        List<string> domains;
        List<string>? urls = null;
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)) {
                return PipeResponse.Failure("URL を解釈できません: " + target);
            }

            domains = new List<string> { uri.Host };
            urls = new List<string> { target };
        } else {
            domains = new List<string> { target };
        }

        var scanner = CupperStormApplication.ReputationScanner;
        var policies = await scanner.EvaluateAsync(domains, urls);
        using var conn = MailDbConnection.OpenConnection();
        var allowed = await new DbAllowedDomainService(MailDbConnection.Provider).GetAllAsync(conn);
        // The response is built from the first policy in Values, with Allowed set from the table.
        // When the scanner returns no policies, control falls through to the failure below.
        foreach (var p in policies.Values) {
            p.Allowed = allowed.Contains(p.Domain);
            return PipeResponse.Success(new
            {
                isAvailable = scanner.IsAvailable,
                domain = p.Domain,
                reputation = p.Reputation.ToString(),
                score = p.Score,
                allowed = p.Allowed,
            });
        }

        return PipeResponse.Failure("評価できませんでした: " + target);
    }

    /// <summary>_1 / target 等の位置指定引数と通常のキー名の両形式を受け付ける。</summary>
    private static string? GetString(Dictionary<string, object?>? args, params string[] keys)
    {
        if (args is null) {
            return null;
        }

        // Keys are tried in order, and a key whose value is null is skipped, so {"_1": null,
        // "target": "a.com"} yields "a.com".
        foreach (var key in keys) {
            if (!args.TryGetValue(key, out var value)) {
                continue;
            }

            if (value is null) {
                continue;
            }

            // A non-string JsonElement comes back as its JSON text, so the number 5 becomes "5";
            // other values use ToString.
            return value is System.Text.Json.JsonElement element
                      && element.ValueKind != System.Text.Json.JsonValueKind.String
                      ? element.ToString()
                      : value.ToString();
        }

        return null;
    }
}
