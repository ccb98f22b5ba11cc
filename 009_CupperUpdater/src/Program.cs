/*
 * Command-line updater that replaces the files under a root folder with the contents of a zip
 * package while a progress window is shown. Main parses the arguments, opens a daily log under
 * Updater/logs, and once the form is shown runs RunAsync on a worker thread; its return value
 * becomes the process exit code. RunAsync waits for the launching process and for matching
 * processes under root, then downloads or verifies the package. It extracts the package to a
 * timestamped folder, checks that the relaunch target exists there, copies into root with a
 * backup, prunes old backups, logs a version check and relaunches. Failures show a dialog and
 * relaunch, cancellation does not, and every step writes through the one static log writer that
 * Main disposes at exit.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using CupperUpdater.UI;

namespace CupperUpdater;

internal static class Program
{
    /// <summary>
    /// Process names scanned by FindTargetProcesses; a match counts only if its executable lives
    /// under root.
    /// </summary>
    private static readonly string[] TargetProcessNames = ["CupperAgent", "CupperStorm", "CupperControl", "cupper"];
    /// <summary>
    /// HttpClient timeout, which covers the whole download rather than each read.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);
    /// <summary>Wait up to this long for the parent (the app that launched us) to exit.</summary>
    private const int ProcessWaitTimeoutSec = 30;

    /// <summary>
    /// Shared daily log writer; it stays null if OpenLog failed, and then Log writes to the console
    /// only.
    /// </summary>
    private static StreamWriter? _log;

    [STAThread]
    private static int Main(string[] args)
    {
        var o = Parse(args);
        // Root plus one package source is required; if both --package and --package-url are given,
        // the local file wins because RunAsync downloads only when PackagePath is null.
        if (o is null || string.IsNullOrWhiteSpace(o.Root)
            || (string.IsNullOrWhiteSpace(o.PackagePath) && string.IsNullOrWhiteSpace(o.PackageUrl)))
        {
            ShowUsage("使い方: CupperUpdater --root <ROOT> (--package-url <url> | --package <zip>) [--sha <sha256>] [--wait-pid <pid>] [--relaunch <root相対exe>] [--lang <ja|en|zh-CN|zh-TW>] [--version <更新先バージョン>]");
            return 1;
        }
        // Root is made absolute here so the StartsWith containment checks in Relaunch and
        // FindTargetProcesses compare full paths.
        o.Root = Path.GetFullPath(o.Root);
        if (o.PackagePath is not null && !File.Exists(o.PackagePath))
        {
            ShowUsage("パッケージが見つかりません: " + o.PackagePath);
            return 1;
        }

        // Problems reported before this point go only to stderr and a message box, not to the log
        // file.
        OpenLog(o.Root);
        var s = UpdaterStrings.For(o.Lang);
        var exitCode = 0;
        try
        {
            Log($"CupperUpdater {typeof(Program).Assembly.GetName().Version} 開始:"
                + $" root={o.Root} package={o.PackageUrl ?? o.PackagePath} version={o.Version ?? "(未指定)"}");
            ApplicationConfiguration.Initialize();
            using var form = new UpdateProgressForm(s, o.Version);
            // Work starts on Shown so the window is visible first; RunAsync runs on a thread-pool
            // thread so the message loop keeps pumping, and exitCode is read after Application.Run
            // returns.
            form.Shown += async (_, _) =>
            {
                exitCode = await Task.Run(() => RunAsync(form, o, s));
                // Closing the form ends Application.Run, which lets Main log the code and return.
                if (!form.IsDisposed) form.CloseByWorker();
            };
            Application.Run(form);
            Log($"CupperUpdater 終了: code={exitCode}");
            return exitCode;
        }
        catch (Exception ex)
        {
            Log("予期しないエラー: " + ex);
            // Exit code 3 is also used by RunAsync for unexpected errors.
            return 3;
        }
        finally
        {
            _log?.Dispose();
        }
    }

    private static async Task<int> RunAsync(UpdateProgressForm form, Options o, UpdaterStrings s)
    {
        // Cancellation comes from the form; the token is checked after each stage and maps to exit
        // code 5.
        var ct = form.CancellationToken;
        var updaterDir = Path.Combine(o.Root, "Updater");
        // One local-time stamp names the extract folder, the backup folder and the downloaded zip;
        // its yyyyMMdd_HHmmss form sorts chronologically as a string, which PruneBackups relies
        // on.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var tempDir = Path.Combine(updaterDir, "extract_" + stamp);
        var backupDir = Path.Combine(updaterDir, "backup_" + stamp);
        var downloaded = false;

        try
        {
            // 1) 呼び出し元プロセスの終了待ち
            form.SetStage(s.WaitingExit, indeterminate: false);
            // WaitPid is 0 when --wait-pid is absent or unparsable, so the wait is skipped.
            if (o.WaitPid > 0) await WaitPidExitAsync(o.WaitPid, ct);
            if (ct.IsCancellationRequested) return Canceled(form, o, relaunch: false);

            // 2) 安全弁: 対象プロセスが落ちていなければ上書きしない
            if (!WaitTargetProcesses(o.Root, ct))
            {
                // A false result may come from cancellation rather than stuck processes, so the
                // token is checked first to return 5 instead of 4.
                if (ct.IsCancellationRequested) return Canceled(form, o, relaunch: false);
                Log("対象プロセスの停止に失敗しました。更新を中止します。");
                return Fail(form, o, s, s.ErrorApply, 4);
            }

            var package = o.PackagePath;
            if (package is null)
            {
                // 3) ダウンロード
                form.SetStage(s.Downloading, indeterminate: true);
                package = Path.Combine(updaterDir, "download", "CupperUpdate-" + stamp + ".zip");
                // The client is disposed when the download branch ends.
                using var http = new HttpClient { Timeout = DownloadTimeout };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("CupperUpdater/1.1");
                var downloadedPath = await UpdaterCore.DownloadPackageAsync(
                    http, o.PackageUrl!, o.Sha ?? string.Empty, package,
                    (done, total) => ReportBytes(form, s, done, total),
                    onVerifying: () => form.SetStage(s.Verifying, indeterminate: false),
                    log: Log, ct);
                if (ct.IsCancellationRequested) return Canceled(form, o, relaunch: false);
                // A null path means the download or its hash check failed and maps to exit code 2.
                if (downloadedPath is null) return Fail(form, o, s, s.ErrorDownload, 2);
                // Marks the zip as created by this run, so it is deleted after success; a file
                // passed with --package is never deleted.
                downloaded = true;
            }
            else if (!string.IsNullOrWhiteSpace(o.Sha))
            {
                // ローカル指定ファイルでも検証する
                form.SetStage(s.Verifying, indeterminate: false);
                var actual = UpdaterCore.ComputeSha256(package);
                // The expected hash is trimmed and lowercased before the ordinal comparison, so
                // "AB12 " and "ab12" are equal; a match needs ComputeSha256 to return lowercase
                // hex.
                if (!string.Equals(actual, o.Sha.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    Log($"SHA-256 不一致のため中止します（期待={o.Sha} 実際={actual}）");
                    return Fail(form, o, s, s.ErrorDownload, 2);
                }
                Log("SHA-256 照合 OK");
            }

            // 4) 検証済みパッケージを一時領域へ展開
            form.SetStage(s.Extracting, indeterminate: true);
            // The updater's own root-relative folder is handed to ExtractToTemp, whose result
            // reports how many self entries were skipped.
            var selfRelative = ResolveSelfRelative(o.Root);
            var ext = UpdaterCore.ExtractToTemp(package, tempDir, selfRelative,
                (done, total) => ReportCount(form, s, done, total), Log, ct);
            if (ct.IsCancellationRequested) return Canceled(form, o, relaunch: false);
            if (!ext.Ok)
            {
                Log("展開に失敗しました: " + ext.Message);
                return Fail(form, o, s, s.ErrorApply, 3);
            }

            // 4.5) 展開ツリーに再起動対象が無いなら、1 ファイルも適用せずに止める。
            if (!RelaunchTargetExistsInPackage(tempDir, o.Relaunch))
            {
                // This check runs before anything is written to root, so a package lacking the
                // relaunch executable leaves the installation untouched; exit code 6.
                Log("配置が自動更新の前提を満たしません（--relaunch="
                    + o.Relaunch + " が展開済みツリーに存在しない）。"
                    + "1 ファイルも適用せず中止します。");
                return Fail(form, o, s, s.ErrorLayout, 6);
            }

            // 5) バックアップ → ロールバック付きコピー
            form.SetStage(s.Copying, indeterminate: true);
            // Copying reports file counts to the form; a failed result is logged and returns 3,
            // and the finally block still removes the extract folder.
            var copy = UpdaterCore.CopyToRoot(tempDir, o.Root, backupDir,
                (done, total) => ReportCount(form, s, done, total), Log, ct);
            if (ct.IsCancellationRequested) return Canceled(form, o, relaunch: false);
            if (!copy.Ok)
            {
                Log("更新失敗: " + copy.Message);
                return Fail(form, o, s, s.ErrorApply, 3);
            }

            // 6) 後始末
            TryDeleteDirectory(tempDir);
            // Only a zip downloaded by this run is removed.
            if (downloaded) TryDelete(package);
            // Keeps the three newest backup folders.
            PruneBackups(updaterDir, keep: 3);

            // 7) 版数検証（再起動対象の版数と更新先版数を照合し、ログに記録する）
            VerifyRelaunchVersion(o);

            // 8) 再起動
            form.SetCompleted(s.Launching);
            // The form is closed by Main's Shown handler after RunAsync returns, not here.
            Relaunch(o);
            Log("更新が完了しました。");
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown from inside awaited calls lands here with the same code 5 and no
            // relaunch.
            return Canceled(form, o, relaunch: false);
        }
        catch (Exception ex)
        {
            Log("予期しないエラー: " + ex);
            return Fail(form, o, s, s.ErrorApply, 3);
        }
        finally
        {
            // Runs on every path; on success the folder is already gone and this does nothing, and
            // deletion errors are swallowed.
            TryDeleteDirectory(tempDir);
        }
    }

    private static void ShowUsage(string message)
    {
        Console.Error.WriteLine(message);
        // Any failure of the dialog is ignored because the message has already gone to stderr.
        try { MessageBox.Show(message, "CupperUpdater", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch { /* ignore */ }
    }

    /// <summary>ユーザーキャンセル: エラーダイアログは出さない。relaunch 指定時のみ再起動する。</summary>
    private static int Canceled(UpdateProgressForm form, Options o, bool relaunch)
    {
        Log("ユーザーによりキャンセルされました。Cupper は起動しません。");
        if (relaunch) Relaunch(o);
        // Exit code 5 signals cancellation to the caller.
        return 5;
    }

    /// <summary>障害時: 原因をダイアログで表示してから再起動する。</summary>
    private static int Fail(UpdateProgressForm form, Options o, UpdaterStrings s, string message, int code)
    {
        try
        {
            // Fail runs on the worker thread, so the dialog is marshalled to the UI thread; the
            // worker blocks until the user closes it, and only then relaunches.
            form.Invoke(() => MessageBox.Show(form, message + "\n\n" + s.ErrorContinue,
                s.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning));
        }
        catch (Exception ex) { Log("エラーダイアログの表示に失敗: " + ex.Message); }
        // Every failure path relaunches the app, unlike Canceled.
        Relaunch(o);
        return code;
    }

    private static void ReportBytes(UpdateProgressForm form, UpdaterStrings s, long done, long total)
    {
        if (total > 0)
        {
            // Multiplying before dividing keeps precision in long arithmetic, e.g. 5,242,880 of
            // 20,971,520 bytes gives 25 percent.
            var pct = (int)(done * 100 / total);
            form.SetProgress(pct, string.Format(s.DetailMegabytes, done / 1048576.0, total / 1048576.0));
        }
        else
        {
            // With an unknown length (total 0 or less) only the bytes received are shown, at 0
            // percent.
            form.SetProgress(0, string.Format(s.DetailMegabytes, done / 1048576.0, 0.0));
        }
    }

    private static void ReportCount(UpdateProgressForm form, UpdaterStrings s, int done, int total)
    {
        // The 100L promotes the product to long so it cannot overflow int, e.g. 7 of 20 files
        // gives 35.
        var pct = total > 0 ? (int)(done * 100L / total) : 0;
        form.SetProgress(pct, string.Format(s.DetailFiles, done, total));
    }

    /// <summary>
    /// 自身の配置（root 相対、'/' 区切り）。root の外から起動された場合は bin/updater とみなす。
    /// </summary>
    private static string ResolveSelfRelative(string root)
    {
        var rel = Path.GetRelativePath(root, AppContext.BaseDirectory).Replace('\\', '/');
        return rel.StartsWith("..") ? "bin/updater" : rel;
    }

    /// <summary>
    /// 展開済みツリーに再起動対象（root 相対）が含まれるか。空指定は「対象なし」として通す。
    /// </summary>
    internal static bool RelaunchTargetExistsInPackage(string tempDir, string? relaunchRelative)
    {
        if (string.IsNullOrWhiteSpace(relaunchRelative)) return true; // 再起動対象なし＝検査対象もなし
        // Leading slashes are removed so Path.Combine does not treat the value as rooted and
        // discard tempDir.
        var rel = relaunchRelative.Replace('\\', '/').TrimStart('/');
        if (rel.Length == 0) return true;
        var treeFull = Path.GetFullPath(tempDir);
        var target = Path.GetFullPath(Path.Combine(treeFull, rel));
        // GetFullPath resolves ".." segments, so "../x.exe" lands outside the extract folder,
        // fails this prefix check and returns false.
        if (!target.StartsWith(treeFull, StringComparison.OrdinalIgnoreCase)) return false; // 木の外 → 怪しい
        // Only a file counts; a directory with that name fails.
        return File.Exists(target);
    }

    /// <summary>
    /// 再起動対象の版数照合（付加情報）。--version の更新先版数と、再起動対象の
    /// FileVersion を比較し、後退していればログに警告を出す。
    /// </summary>
    private static void VerifyRelaunchVersion(Options o)
    {
        // Both --version and --relaunch are needed; otherwise nothing is logged.
        if (string.IsNullOrWhiteSpace(o.Version) || string.IsNullOrWhiteSpace(o.Relaunch)) return;
        try
        {
            // Runs after copying, so it reads the file now in root.
            var target = Path.GetFullPath(Path.Combine(o.Root, o.Relaunch));
            if (!File.Exists(target))
            {
                Log($"版数検証: 再起動対象が見つかりません（{target}）。");
                return;
            }
            var fileVersion = FileVersionInfo.GetVersionInfo(target).FileVersion;
            // FileVersion may be null or carry extra text that Version.TryParse rejects; then the
            // mismatch is only logged.
            if (!Version.TryParse(fileVersion, out var actual) || !Version.TryParse(o.Version, out var expected))
            {
                Log($"版数検証: 比較できませんでした（実体={fileVersion ?? "(不明)"} 期待={o.Version}）。");
                return;
            }
            if (actual < expected)
                Log($"版数検証: 警告 — 更新後も版数が上がっていません（実体={actual} 期待={expected}）。更新先と実行中実体がずれている可能性があります。");
            else
                Log($"版数検証 OK: {actual}（期待 {expected} 以上）");
        }
        catch (Exception ex)
        {
            Log("版数検証に失敗しました: " + ex.Message);
        }
    }

    private static void Relaunch(Options o)
    {
        if (string.IsNullOrWhiteSpace(o.Relaunch)) return;
        try
        {
            var exe = Path.GetFullPath(Path.Combine(o.Root, o.Relaunch));
            // A relaunch path such as ..\other.exe that resolves outside root is not started; Root
            // is already a full path from Main.
            if (File.Exists(exe) && exe.StartsWith(o.Root, StringComparison.OrdinalIgnoreCase))
            {
                Log("アプリを再起動します: " + exe);
                // Started through the shell as an independent process, with its own folder as the
                // working directory.
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe)!,
                    UseShellExecute = true
                });
            }
            else
            {
                Log("再起動対象が見つかりません: " + exe);
            }
        }
        catch (Exception ex)
        {
            Log("再起動に失敗しました: " + ex.Message);
        }
    }

    private static Options? Parse(string[] args)
    {
        var o = new Options();
        // The loop stops before the last argument, so each option that reads args[++i] has a
        // value; a trailing option without one, or any unknown token, is skipped.
        for (var i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--root": o.Root = args[++i]; break;
                case "--package": o.PackagePath = args[++i]; break;
                case "--package-url": o.PackageUrl = args[++i]; break;
                case "--sha": o.Sha = args[++i]; break;
                case "--relaunch": o.Relaunch = args[++i]; break;
                case "--lang": o.Lang = args[++i]; break;
                case "--version": o.Version = NormalizeVersion(args[++i]); break;
                // An unparsable pid leaves 0, which disables the wait.
                case "--wait-pid": int.TryParse(args[++i], out var pid); o.WaitPid = pid; break;
            }
        }
        return o;
    }

    /// <summary>
    /// 版数表記の正規化。解釈できる版数は 4 要素（例: "1.1.2" → "1.1.2.0"）に整える。
    /// 解釈できない文字列は制御文字を除き、32 文字までに丸め込む。
    /// </summary>
    internal static string? NormalizeVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        if (Version.TryParse(trimmed, out var parsed))
            return $"{parsed.Major}.{Math.Max(parsed.Minor, 0)}." +
                   $"{Math.Max(parsed.Build, 0)}.{Math.Max(parsed.Revision, 0)}";
        // Control characters inside the text are dropped, then the result is cut to 32 characters.
        var cleaned = new string(trimmed.Where(c => !char.IsControl(c)).ToArray());
        if (cleaned.Length == 0) return null;
        return cleaned.Length <= 32 ? cleaned : cleaned[..32];
    }

    private static async Task WaitPidExitAsync(int pid, CancellationToken ct)
    {
        Process? proc;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // treated as already exited.
            proc = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return; // 既に終了
        }

        using (proc)
        {
            Log($"呼び出し元プロセス（PID {pid}）の終了を待ちます…");
            // The 30-second limit is linked with the user's token; the filter below swallows only
            // the timeout, while a user cancel propagates to RunAsync and gives code 5.
            using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(ProcessWaitTimeoutSec));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, waitCts.Token);
            try
            {
                await proc.WaitForExitAsync(linked.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Log($"呼び出し元プロセス（PID {pid}）の終了待ちがタイムアウトしました。");
                // ベストエフォートのため続行する
            }
        }
    }

    /// <summary>
    /// 指定ルート配下で起動中の対象プロセスが終了するのを待つ。タイムアウト後は
    /// 対象プロセスを強制終了し、再検査する。
    /// </summary>
    /// <returns>ルート配下に残っているプロセスが無ければ true。</returns>
    private static bool WaitTargetProcesses(string root, CancellationToken ct)
    {
        // Polls once a second for up to 30 seconds before killing anything.
        var deadline = DateTime.UtcNow.AddSeconds(ProcessWaitTimeoutSec);
        while (true)
        {
            if (ct.IsCancellationRequested) return false;
            var targets = FindTargetProcesses(root);
            if (targets.Count == 0) return true;

            // After the deadline each remaining process tree is killed, then root is scanned once
            // more.
            if (DateTime.UtcNow > deadline)
            {
                // タイムアウト後は対象プロセスを強制終了し、少し待って再検査する。
                foreach (var p in targets)
                {
                    try
                    {
                        Log($"強制終了します: {p.ProcessName} (PID {p.Id})");
                        p.Kill(entireProcessTree: true);
                        // Allows up to 5 seconds per process for the kill to take effect.
                        p.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        Log($"強制終了に失敗: {p.ProcessName}（{ex.Message}）");
                    }
                    finally { p.Dispose(); }
                }
                // 強制終了後も残っていれば失敗させる
                var left = FindTargetProcesses(root);
                // The new scan's handles are disposed; success needs none left.
                foreach (var p in left) p.Dispose();
                return left.Count == 0;
            }

            Log("対象プロセスの終了を待機中: " + string.Join(", ", targets.Select(p => p.ProcessName)));
            // Each poll gets fresh Process objects from FindTargetProcesses, so the old handles
            // are released here.
            foreach (var p in targets) p.Dispose();
            Thread.Sleep(1000);
        }
    }

    private static List<Process> FindTargetProcesses(string root)
    {
        var list = new List<Process>();
        foreach (var name in TargetProcessNames)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    // MainModule can throw for a process that cannot be inspected; the catch
                    // disposes it, so such a process is never counted.
                    var main = p.MainModule?.FileName;
                    // Only processes whose executable lives under root count, so another
                    // installation with the same process name is never waited on or killed. The
                    // trailing separator keeps out a sibling folder whose name starts with root's.
                    if (main is not null && main.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        list.Add(p);
                    else
                        p.Dispose();
                }
                catch
                {
                    p.Dispose();
                }
            }
        }
        return list;
    }

    /// <summary>新しい順に一定世代の backup_日時 だけを残し、それより古いものを削除する</summary>
    private static void PruneBackups(string updaterDir, int keep)
    {
        try
        {
            if (!Directory.Exists(updaterDir)) return;
            // Names sort descending by their timestamp suffix, so Skip(keep) leaves the newest
            // folders and yields the older ones for deletion.
            var dirs = Directory.GetDirectories(updaterDir, "backup_*")
                .OrderByDescending(d => d)
                .Skip(keep);
            foreach (var d in dirs)
            {
                // A failed deletion is logged and the remaining folders are still tried.
                try { Directory.Delete(d, recursive: true); Log("古いバックアップを削除: " + d); }
                catch (Exception ex) { Log($"バックアップ削除に失敗: {d}（{ex.Message}）"); }
            }
        }
        catch (Exception ex)
        {
            Log("バックアップ整理に失敗: " + ex.Message);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    private static void OpenLog(string root)
    {
        try
        {
            var logDir = Path.Combine(root, "Updater", "logs");
            Directory.CreateDirectory(logDir);
            // One file per local day; runs on the same day append to it.
            var path = Path.Combine(logDir, $"cupperupdater_{DateTime.Now:yyyyMMdd}.log");
            _log = new StreamWriter(path, append: true, encoding: Encoding.UTF8);
        }
        catch { /* ログ初期化失敗は無視 */ }
    }

    private static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} [I] {message}";
        Console.WriteLine(line);
        // Each line is flushed at once so the log is complete even if the process ends abruptly;
        // write errors are ignored.
        try { _log?.WriteLine(line); _log?.Flush(); } catch { }
    }

    private sealed class Options
    {
        /// <summary>
        /// Defaults to empty so Main rejects a missing --root.
        /// </summary>
        public string Root = string.Empty;
        public string? PackagePath;
        public string? PackageUrl;
        public string? Sha;
        public string? Relaunch;
        public string? Lang;
        /// <summary>更新先の版数（正規化済み）。未指定なら null</summary>
        public string? Version;
        /// <summary>
        /// 0 means no parent process to wait for.
        /// </summary>
        public int WaitPid;
    }
}
