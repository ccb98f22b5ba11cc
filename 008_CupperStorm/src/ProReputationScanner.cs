/*
 * Looks up domain reputations in a local read-only SQLite file and refreshes that file from a JSON
 * manifest. EvaluateAsync makes one DomainPolicyDTO per distinct domain or URL host and, when the
 * file exists, fills Reputation and Score from the domains table, leaving unlisted domains unset.
 * UpdateAsync reads the local version, fetches and parses the manifest, and only for a newer
 * version downloads to a temporary file, checks size, SHA-256 and user_version against the
 * manifest, then moves it over the live file. The expected failures are returned as a
 * ReputationUpdateResult.
 */
using Dalsanix.Core;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CupperReputation
{
    /// <summary>
    /// 評判DB（reputation.db）によるドメイン判定と、マニフェストに従う評判DBの更新。
    /// </summary>
    /// <remarks>
    /// reputation.db は SQLite。表 <c>domains(domain TEXT PRIMARY KEY, reputation TEXT, score INTEGER)</c>
    /// （reputation は EnumDomainReputation の名前）を持ち、版数は <c>PRAGMA user_version</c>。
    /// マニフェストは JSON <c>{"version": n, "url": "…/reputation.db", "sha256": "hex", "size": bytes}</c>
    /// （url はマニフェスト URL からの相対でもよい）。
    /// </remarks>
    public sealed class ProReputationScanner : IDomainReputationService
    {
        private const string DbFileName = "reputation.db";

        private readonly string _dbDir;
        private readonly HttpClient _http;
        private readonly string _manifestUrl;

        public ProReputationScanner(string dbDir, HttpClient http, string manifestUrl)
        {
            _dbDir = dbDir;
            _http = http;
            _manifestUrl = manifestUrl;
        }

        private string DbPath => Path.Combine(_dbDir, DbFileName);

        /// <summary>評判DBが配置されているか。</summary>
        public bool IsAvailable => File.Exists(DbPath);

        /// <summary>
        /// ドメインごと（URL はそのホスト）に評判DBを引き、DomainPolicyDTO を返す。DBに無いドメインは Unknown。
        /// </summary>
        public async Task<Dictionary<string, DomainPolicyDTO>> EvaluateAsync(
            IReadOnlyCollection<string> domains,
            IReadOnlyCollection<string> urls,
            CancellationToken cancellationToken = default)
        {
            // Keys ignore case, so "Example.com" and "example.com" share one entry; the first
            // spelling stays the key while Domain is stored lower-case.
            var result = new Dictionary<string, DomainPolicyDTO>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in domains ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(d))
                    result[d.Trim()] = new DomainPolicyDTO { Domain = d.Trim().ToLowerInvariant() };
            }
            foreach (var u in urls ?? Array.Empty<string>())
            {
                // A host already present as a domain keeps its entry; a URL that is not absolute
                // is skipped.
                if (Uri.TryCreate(u, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                    && !result.ContainsKey(uri.Host))
                    result[uri.Host] = new DomainPolicyDTO { Domain = uri.Host.ToLowerInvariant() };
            }
            // With no inputs or no database file the entries come back without reputation or
            // score.
            if (result.Count == 0 || !IsAvailable)
                return result;

            await using var conn = OpenDb(DbPath);
            await conn.OpenAsync(cancellationToken);
            foreach (var p in result.Values)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT reputation, score FROM domains WHERE domain = $domain;";
                // = compares exactly, so only a stored lower-case domain matches the lower-cased
                // lookup value.
                cmd.Parameters.AddWithValue("$domain", p.Domain);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    // An unrecognised reputation name becomes Unknown instead of failing the
                    // lookup.
                    p.Reputation = Enum.TryParse<EnumDomainReputation>(reader.GetString(0), true, out var rep)
                        ? rep : EnumDomainReputation.Unknown;
                    p.Score = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                }
            }
            return result;
        }

        /// <summary>
        /// マニフェストを読み、手元より新しい版なら reputation.db を取得して置き換える。
        /// 置換は取得したファイルの大きさ・SHA-256・版数が揃ったときだけ行う。
        /// </summary>
        public async Task<ReputationUpdateResult> UpdateAsync(CancellationToken cancellationToken = default)
        {
            long? localVersion = ReadLocalVersion();
            // Only an absolute http or https manifest URL is accepted; anything else reports
            // Unavailable without any request.
            if (!Uri.TryCreate(_manifestUrl, UriKind.Absolute, out var manifestUri)
                || (manifestUri.Scheme != Uri.UriSchemeHttp && manifestUri.Scheme != Uri.UriSchemeHttps))
            {
                return Result(EnumReputationUpdateStatus.Unavailable, "マニフェスト URL が設定されていません: " + _manifestUrl, localVersion);
            }

            string manifestText;
            try
            {
                // Either error is caught only while the caller has not cancelled, so a timeout,
                // surfacing as TaskCanceledException, becomes FetchFailed and a requested
                // cancellation propagates.
                manifestText = await _http.GetStringAsync(manifestUri, cancellationToken);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return Result(EnumReputationUpdateStatus.FetchFailed, $"マニフェストを取得できません（{manifestUri}）: {ex.Message}", localVersion);
            }

            long version;
            Uri dbUri;
            string? sha256;
            long? size;
            try
            {
                using var doc = JsonDocument.Parse(manifestText);
                var root = doc.RootElement;
                version = root.GetProperty("version").GetInt64();
                // new Uri(base, url) resolves a relative url against the manifest's own address;
                // an absolute url is used as given.
                dbUri = new Uri(manifestUri, root.GetProperty("url").GetString());
                // sha256 and size are optional; when one is absent its check below is skipped.
                sha256 = root.TryGetProperty("sha256", out var h) ? h.GetString() : null;
                size = root.TryGetProperty("size", out var s) ? s.GetInt64() : null;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or UriFormatException or FormatException)
            {
                return Result(EnumReputationUpdateStatus.Failed, "マニフェストを解釈できません: " + ex.Message, localVersion);
            }

            // A missing or unreadable local file has no version, so any manifest version leads to
            // a download.
            if (localVersion is not null && version <= localVersion)
                return Result(EnumReputationUpdateStatus.NoUpdate, $"評判DBは最新です（版 {localVersion}）。", localVersion);

            Directory.CreateDirectory(_dbDir);
            // Downloaded beside the live file under a unique name, so a partial download never
            // replaces it and two concurrent updates do not share a file.
            string tmpPath = Path.Combine(_dbDir, DbFileName + "." + Path.GetRandomFileName() + ".download");
            try
            {
                try
                {
                    // ResponseHeadersRead streams the body into the file instead of buffering it
                    // all in memory first.
                    using var resp = await _http.GetAsync(dbUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    resp.EnsureSuccessStatusCode();
                    await using var fs = File.Create(tmpPath);
                    await resp.Content.CopyToAsync(fs, cancellationToken);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException && !cancellationToken.IsCancellationRequested)
                {
                    return Result(EnumReputationUpdateStatus.FetchFailed, $"評判DBを取得できません（{dbUri}）: {ex.Message}", localVersion);
                }

                long actualSize = new FileInfo(tmpPath).Length;
                if (size is not null && actualSize != size)
                    return Result(EnumReputationUpdateStatus.Failed, $"評判DBの大きさがマニフェストと一致しません（{actualSize} / {size} バイト）。", localVersion);
                if (!string.IsNullOrEmpty(sha256))
                {
                    string actualHash;
                    await using (var rs = File.OpenRead(tmpPath))
                        actualHash = Convert.ToHexString(await SHA256.HashDataAsync(rs, cancellationToken));
                    if (!actualHash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                        return Result(EnumReputationUpdateStatus.Failed, "評判DBの SHA-256 がマニフェストと一致しません。", localVersion);
                }
                // Opening the file as SQLite also confirms it is a readable database; one that
                // fails gives null, which never equals version.
                long? downloadedVersion = ReadVersion(tmpPath);
                if (downloadedVersion != version)
                    return Result(EnumReputationUpdateStatus.Failed, $"取得した評判DBの版（{downloadedVersion}）がマニフェスト（{version}）と一致しません。", localVersion);

                // Reached only when every check passed; overwrite replaces the live file in one
                // move.
                File.Move(tmpPath, DbPath, overwrite: true);
                CpLog.Info($"評判DBを更新しました: 版 {localVersion?.ToString() ?? "なし"} → {version}（{actualSize} バイト）。");
                return Result(EnumReputationUpdateStatus.Updated, $"評判DBを版 {version} に更新しました。", version);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Covers creating, hashing and moving the file; a download IOException was already
                // reported as FetchFailed above.
                return Result(EnumReputationUpdateStatus.Failed, "評判DBを置き換えられません: " + ex.Message, localVersion);
            }
            finally
            {
                // Runs on every exit, including early returns after a failed check; after a
                // successful move the temporary file no longer exists.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); }
                catch (Exception ex) { CpLog.Warn("評判DBの一時ファイルを削除できません: " + ex.Message); }
            }
        }

        private static ReputationUpdateResult Result(EnumReputationUpdateStatus status, string message, long? dbVersion)
            => new ReputationUpdateResult { Status = status, Message = message, DbVersion = dbVersion };

        private long? ReadLocalVersion() => IsAvailable ? ReadVersion(DbPath) : null;

        /// <summary>評判DBの版（user_version）。domains 表を読めないファイルは null。</summary>
        private static long? ReadVersion(string path)
        {
            try
            {
                using var conn = OpenDb(path);
                conn.Open();
                using var check = conn.CreateCommand();
                // Querying domains first makes a file without that table fail here instead of
                // reporting a version.
                check.CommandText = "SELECT COUNT(*) FROM domains;";
                check.ExecuteScalar();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA user_version;";
                // A SQLite file whose version was never set reports user_version 0.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch (SqliteException ex)
            {
                CpLog.Warn($"評判DBを読めません（{path}）: {ex.Message}");
                return null;
            }
        }

        // Pooling is off so no handle stays open on a file that an update is about to replace.
        private static SqliteConnection OpenDb(string path)
            => new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
    }
}
