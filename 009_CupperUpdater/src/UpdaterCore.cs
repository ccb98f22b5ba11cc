/*
 * Takes an update from a URL into an installation directory in three stages. DownloadPackageAsync
 * streams the package to disk and can check its SHA-256. ExtractToTemp validates every zip entry
 * and unpacks it into a scratch directory, setting aside entries under the updater's own folder.
 * CopyToRoot then copies that tree over the root, sharing a list of backed-up relative paths with
 * Rollback, which replays it to restore or remove files when a step fails. Apply chains extraction
 * and copying with no progress or cancellation. Failures come back as null or as a result record
 * with a message.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace CupperUpdater;

/// <summary>
/// 更新パッケージのダウンロード・SHA-256 検証・検証つき展開・自己スキップつきコピー。
/// UI から分離し、戻り値と早期リターンのみで失敗を伝える（例外を UI へ漏らさない）。
/// 安全要件:
///   * SHA-256 不一致は判定失敗（呼出側で中止）
///   * パス走査対策（ZipSlip）: 絶対パス・ドット連なりエントリは拒否
///   * 置換前に作業ディレクトリへ一括展開し、コピー中断時は戻す
/// </summary>
public static class UpdaterCore
{
    /// <summary>コピー時に実行中でも上書きできないことがある（他プロセスの一瞬のロック）ため、短時間リトライする。</summary>
    private const int CopyRetries = 5;
    /// <summary>
    /// Five attempts with 400 ms between them means at most four waits, about 1.6 seconds, before a
    /// locked file counts as failed.
    /// </summary>
    private const int CopyRetryDelayMs = 400;

    /// <summary>ファイルの SHA-256 を小文字 16 進で返す。</summary>
    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // SHA-256 gives 64 hex characters, and lowercasing them lets DownloadPackageAsync compare
        // with ordinal equality.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// パッケージを destPath へダウンロードし、期待値があれば SHA-256 を照合する。
    /// 成功時は destPath、失敗・キャンセル時は null を返す（失敗時は書きかけのファイルを消す）。
    /// </summary>
    public static async Task<string?> DownloadPackageAsync(
        HttpClient http, string url, string? expectedSha256, string destPath,
        Action<long, long>? progress, Action? onVerifying, Action<string> log, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(http);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            // ResponseHeadersRead returns once headers arrive, so the body is streamed in 80 KB
            // chunks rather than buffered in memory first.
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header the total is -1, and progress callbacks receive
                // that as an unknown size.
                var total = resp.Content.Headers.ContentLength ?? -1L;
                using var src = await resp.Content.ReadAsStreamAsync(ct);
                using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    progress?.Invoke(done, total);
                }
            }

            // Hashing runs only after the using block has closed the write stream, because its
            // FileShare.None would otherwise block File.OpenRead; a null or blank expected hash
            // skips the check.
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                onVerifying?.Invoke();
                var actual = ComputeSha256(destPath);
                // The expected value is trimmed and lowercased first, so " AB12… " matches the
                // computed "ab12…".
                if (!string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    log($"更新パッケージの SHA-256 が一致しません（期待={expectedSha256} 実際={actual}）。適用を中止します。");
                    TryDelete(destPath);
                    return null;
                }
                log("SHA-256 照合 OK");
            }

            log("更新パッケージをダウンロードしました: " + destPath);
            return destPath;
        }
        catch (OperationCanceledException)
        {
            // Cancellation deletes the partial file without logging; an HttpClient timeout also
            // raises TaskCanceledException and takes this silent path.
            TryDelete(destPath);
            return null;
        }
        catch (Exception ex)
        {
            // Other failures, such as a non-success status thrown by EnsureSuccessStatusCode or a
            // disk error, are logged and reduced to null.
            log("更新パッケージのダウンロードに失敗しました: " + ex.Message);
            TryDelete(destPath);
            return null;
        }
    }

    /// <summary>絶対パス・ドライブ指定・「..」を含むエントリがあればその説明を、無ければ null を返す。</summary>
    public static string? ValidateEntries(ZipArchive zip)
    {
        foreach (var entry in zip.Entries)
        {
            // Backslashes are folded to '/' first, so an entry such as "..\x" is checked the same
            // way as "../x".
            var name = entry.FullName.Replace('\\', '/');
            if (name.Length == 0) continue;

            // A leading '/' or a colon anywhere in the name rejects the entry, which covers both
            // "/etc/x" and "C:/x".
            if (name.StartsWith('/') || name.Contains(':'))
            {
                return "不正なエントリパス（絶対パス/ドライブ指定）: " + entry.FullName;
            }
            // Only whole ".." segments are rejected: "a/../b" fails but a file named "a..b"
            // passes.
            if (name.Split('/').Any(p => p == ".."))
            {
                return "不正なエントリパス（..）: " + entry.FullName;
            }
        }
        return null;
    }

    /// <summary>
    /// zip を検証してから tempDir へ展開する。selfDirRelative 配下のエントリ（更新ツール自身）は展開せず数えるだけにする。
    /// </summary>
    public static ExtractResult ExtractToTemp(
        string zipPath, string tempDir, string selfDirRelative, Action<int, int>? progress, Action<string> log, CancellationToken ct)
    {
        // The trailing slash keeps matching to whole folder names: "updater\" becomes "updater/",
        // which matches "Updater/x.exe" case-insensitively but not "updater2/x.exe"; an empty
        // value yields "/", which no normalized entry starts with, so nothing is skipped.
        var selfPrefix = NormalizeRel(selfDirRelative).TrimEnd('/') + "/";
        var extracted = 0;
        var skippedSelf = 0;

        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            // Every entry is validated before any is extracted, so a bad entry means nothing is
            // written to tempDir.
            var invalid = ValidateEntries(zip);
            if (invalid != null)
            {
                return new ExtractResult(false, "パッケージ検証エラー: " + invalid, 0, 0);
            }

            // Entries ending in a separator are directories and are left out, so total counts file
            // entries only.
            var files = zip.Entries.Where(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\')).ToList();
            var total = files.Count;
            Directory.CreateDirectory(tempDir);

            foreach (var entry in files)
            {
                ct.ThrowIfCancellationRequested();
                var rel = NormalizeRel(entry.FullName);
                if (rel.Length == 0) continue;

                if (rel.StartsWith(selfPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    skippedSelf++;
                    // Skipped entries still advance progress, so the count reaches total even when
                    // the updater's own files are set aside.
                    progress?.Invoke(extracted + skippedSelf, total);
                    continue;
                }

                // The resolved-path prefix test is a second guard on top of ValidateEntries.
                var dest = Path.GetFullPath(Path.Combine(tempDir, rel));
                if (!dest.StartsWith(Path.GetFullPath(tempDir), StringComparison.OrdinalIgnoreCase))
                {
                    return new ExtractResult(false, "展開先が作業ディレクトリ外を指しています: " + rel, extracted, skippedSelf);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
                // net48（Mono）の ExtractToFile は Unix の実行ビットを落とす（.NET 6 以降は保持する）。
                // zip に記録された実行ビットを戻し、再起動対象のスクリプトが起動できるようにする。
                var unixMode = (entry.ExternalAttributes >> 16) & 0x1FF;
                // The upper 16 bits of ExternalAttributes hold the Unix mode: 0x81ED0000 gives
                // 0x1ED (rwxr-xr-x), and 0x1ED & 0x49, the three execute bits, is nonzero, so the
                // mode is applied; where the separator is not '/' the step is skipped.
                if (Path.DirectorySeparatorChar == '/' && (unixMode & 0x49) != 0) File.SetUnixFileMode(dest, (UnixFileMode)unixMode);
                extracted++;
                progress?.Invoke(extracted + skippedSelf, total);
            }

            log($"展開完了: {extracted} ファイル（自己スキップ {skippedSelf}）");
            return new ExtractResult(true, "OK", extracted, skippedSelf);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and exceptions still report the counts reached before the stop.
            return new ExtractResult(false, "キャンセルされました", extracted, skippedSelf);
        }
        catch (Exception ex)
        {
            return new ExtractResult(false, "展開中に例外: " + ex.Message, extracted, skippedSelf);
        }
    }

    /// <summary>
    /// 展開先（tempDir）から適用先（root）へファイルをコピーする。
    /// コピー直前に置換対象の旧ファイルを backupDir にバックアップし、途中失敗時は
    /// バックアップ済みの分をすべて元に戻して戻る（ロールバック）ため、アプリ本体が
    /// 半端に更新された壊れた状態のまま残ることはない。
    /// </summary>
    public static ApplyResult CopyToRoot(
        string tempDir, string root, string backupDir, Action<int, int>? progress, Action<string> log, CancellationToken ct)
    {
        var rootFull = Path.GetFullPath(root);
        var tempFull = Path.GetFullPath(tempDir);

        // (rel, hadOld): ロールバック用の置換前スナップショット。エントリ集合が空の
        // 場合、戻すべきものは無く Rollback は正しく何もしない。
        var backedUp = new List<(string rel, bool hadOld)>();
        var copied = 0;

        try
        {
            // A missing tempDir yields no files, and the method then reports success with zero
            // copied.
            var allSrc = Directory.Exists(tempFull) ? Directory.GetFiles(tempFull, "*", SearchOption.AllDirectories) : Array.Empty<string>();
            var total = allSrc.Length;
            Directory.CreateDirectory(backupDir);

            foreach (var src in allSrc)
            {
                // Cancellation is polled once per file before it is touched, so a copy in progress
                // always finishes first.
                if (ct.IsCancellationRequested)
                {
                    return Rollback(backedUp, backupDir, rootFull, log,
                        new ApplyResult(false, "キャンセルされました", copied, 0));
                }
                var rel = Path.GetRelativePath(tempFull, src).Replace('\\', '/');
                var dest = Path.GetFullPath(Path.Combine(rootFull, rel));
                if (!dest.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    return Rollback(backedUp, backupDir, rootFull, log,
                        new ApplyResult(false, "適用先がルート外を指しています: " + rel, copied, 0));
                }

                // 置換／新規いずれの場合も、旧ファイルがあれば必ず先にバックアップを記録する。
                // キャンセル・コピー失敗・例外いずれのロールバックもこの記録に依存するため、
                // コピー結果の成否に関わらず突き放さず記録してから操作する。
                var hadOld = File.Exists(dest);
                if (hadOld)
                {
                    // The backup mirrors the relative layout under backupDir, so Rollback finds it
                    // again from the same rel.
                    var backupPath = Path.Combine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(dest, backupPath, overwrite: true);
                }
                // hadOld false tells Rollback to delete the new file instead of restoring one.
                backedUp.Add((rel, hadOld));

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Because the entry was recorded before the copy, Rollback also covers the file
                // whose copy just failed.
                if (!CopyWithRetry(src, dest, log))
                {
                    return Rollback(backedUp, backupDir, rootFull, log,
                        new ApplyResult(false, "コピーに失敗しました（リトライ超過）: " + rel, copied, 0));
                }
                copied++;
                progress?.Invoke(copied, total);
            }

            log($"適用完了: {copied} ファイル");
            return new ApplyResult(true, "OK", copied, 0);
        }
        catch (Exception ex)
        {
            // Exceptions from enumeration, backup or directory creation get the same rollback,
            // with copied as the count so far.
            return Rollback(backedUp, backupDir, rootFull, log,
                new ApplyResult(false, "適用中に例外: " + ex.Message, copied, 0));
        }
    }

    /// <summary>作業ディレクトリへの展開と適用先へのコピーを一括で行う。</summary>
    public static ApplyResult Apply(string zipPath, string root, string selfDirRelative, string backupDir, Action<string> log)
    {
        // The scratch directory sits beside backupDir with a random suffix, e.g. "k3x9q2ab.f1z"
        // gives "extract_k3x9q2ab".
        var tempDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(backupDir))!, "extract_" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
        try
        {
            var ext = ExtractToTemp(zipPath, tempDir, selfDirRelative, null, log, CancellationToken.None);
            // An extraction failure returns before CopyToRoot, so the root is not touched and
            // nothing needs rolling back.
            if (!ext.Ok) return new ApplyResult(false, ext.Message, 0, ext.SkippedSelfCount);

            var result = CopyToRoot(tempDir, root, backupDir, null, log, CancellationToken.None);
            // selfDirRelative をスキップした件数は ExtractToTemp 側で数えているので引き継ぐ。
            return result with { SkippedSelfCount = ext.SkippedSelfCount };
        }
        finally
        {
            // The scratch tree is removed on success, failure and exception alike, with deletion
            // errors swallowed.
            TryDeleteDirectory(tempDir);
        }
    }

    /// <summary>相対パスを / に正規化し先頭の / を除く（判定用）。</summary>
    private static string NormalizeRel(string p) => p.Replace('\\', '/').TrimStart('/');

    private static bool CopyWithRetry(string src, string dest, Action<string> log)
    {
        // IOException and UnauthorizedAccessException are retried only while attempts remain; on
        // attempt 5 they fall to the second catch, are logged and return false, as does any other
        // exception at once.
        for (var attempt = 1; attempt <= CopyRetries; attempt++)
        {
            try
            {
                File.Copy(src, dest, overwrite: true);
                return true;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < CopyRetries)
            {
                log($"コピー再試行 {attempt}/{CopyRetries}: {dest}（{ex.Message}）");
                Thread.Sleep(CopyRetryDelayMs);
            }
            catch (Exception ex)
            {
                log($"コピー失敗: {dest}（{ex.Message}）");
                return false;
            }
        }
        return false;
    }

    /// <summary>バックアップ済みのファイルを元に戻し、新規に置いたファイルは消してから failure を返す。</summary>
    private static ApplyResult Rollback(
        List<(string rel, bool hadOld)> backedUp, string backupDir, string rootFull, Action<string> log, ApplyResult failure)
    {
        log($"適用を中止しロールバックします（対象 {backedUp.Count} ファイル）: {failure.Message}");
        // Entries are replayed in copy order; an error on one is logged and the loop moves on, so
        // one stuck file does not stop the others from being restored.
        foreach (var (rel, hadOld) in backedUp)
        {
            try
            {
                var dest = Path.Combine(rootFull, rel);
                if (hadOld)
                {
                    File.Copy(Path.Combine(backupDir, rel), dest, overwrite: true);
                }
                else if (File.Exists(dest))
                {
                    File.Delete(dest);
                }
            }
            catch (Exception ex)
            {
                log($"ロールバック失敗（手動確認が必要）: {rel}（{ex.Message}）");
            }
        }
        // The failure passed in is returned unchanged, so callers see the original reason, not a
        // rollback error.
        return failure;
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so cleanup cannot turn the null result into an exception.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }
}
