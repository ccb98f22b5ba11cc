/*
 * Locates storm_proc.dat, decrypts it with CryptoUtil and maps its JSON fields into an Info
 * record, returning null on any failure. ReadValidated chains Read with IsProcessAlive, so a
 * record is returned only while its Pid runs and, where the path is readable, matches ExePath. The
 * key setup in EnsureKey is process-wide static state shared with CryptoUtil and must happen
 * before Decrypt.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Dalsanix.Core;

/// <summary>
/// storm_proc.dat（暗号化 JSON: Port/UpdatedAt/Pid/ExePath/Version/Token）の読み取り。
/// </summary>
public static class StormProcDat
{
    /// <summary>
    /// Serializes key setup so concurrent readers never call CryptoUtil.Init at the same time or
    /// race on _initedKeyPath.
    /// </summary>
    private static readonly object _lock = new();
    private static string? _initedKeyPath;

    public const string FileName = "storm_proc.dat";

    public sealed class Info
    {
        public int Port { get; init; }
        public long UpdatedAt { get; init; }
        public int Pid { get; init; }
        public string ExePath { get; init; } = "";
        public string Version { get; init; } = "";
        public string Token { get; init; } = "";
    }

    /// <summary>
    /// storm_proc.dat を解釈する。ファイル不在/破損等で失敗したら null。
    /// </summary>
    public static Info? Read(string datDir, string keyPath)
    {
        try
        {
            var path = Path.Combine(datDir, FileName);
            // A missing file returns null before any key setup is attempted.
            if (!File.Exists(path)) return null;

            EnsureKey(keyPath);
            var raw = File.ReadAllText(path);
            var json = CryptoUtil.Decrypt(raw);

            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A missing or non-string text field becomes an empty string.
            return new Info
            {
                Port = GetInt(r, "Port"),
                UpdatedAt = GetLong(r, "UpdatedAt"),
                Pid = GetInt(r, "Pid"),
                ExePath = r.TryGetProperty("ExePath", out var e) && e.ValueKind == JsonValueKind.String
                          ? (e.GetString() ?? "")
                          : "",
                Version = r.TryGetProperty("Version", out var vv) && vv.ValueKind == JsonValueKind.String
                          ? (vv.GetString() ?? "")
                          : "",
                Token = r.TryGetProperty("Token", out var tt) && tt.ValueKind == JsonValueKind.String
                          ? (tt.GetString() ?? "")
                          : "",
            };
        }
        catch
        {
            // Key setup, decryption and parse failures, including number reads that throw, all end
            // here as null.
            return null;
        }
    }

    /// <summary>
    /// 記載の Pid が生存しているか。MainModule.FileName を取得できる場合は
    /// ExePath と完全一致するかも検査（PID 再利用対策）。
    /// MainModule 取得失敗時は Pid 生存のみで許容。
    /// </summary>
    public static bool IsProcessAlive(Info info)
    {
        // Zero or negative Pids are rejected without querying the process table.
        if (info.Pid <= 0) return false;

        try
        {
            using var proc = Process.GetProcessById(info.Pid);
            if (proc.HasExited) return false;
            // With no recorded ExePath there is nothing to compare, so liveness alone is accepted.
            if (string.IsNullOrEmpty(info.ExePath)) return true;

            string? procPath = null;
            try { procPath = proc.MainModule?.FileName; } catch { /* アクセス拒否等は無視 */ }
            if (string.IsNullOrEmpty(procPath)) return true;

            // Both paths are normalized with GetFullPath and compared case-insensitively, so
            // relative or differently cased forms of one file match.
            return string.Equals(
                Path.GetFullPath(procPath),
                Path.GetFullPath(info.ExePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Read したうえで Pid 生存チェックを通過したものだけを返す。
    /// </summary>
    public static Info? ReadValidated(string datDir, string keyPath)
    {
        var info = Read(datDir, keyPath);
        if (info == null) return null;
        if (!IsProcessAlive(info)) return null;
        return info;
    }

    private static void EnsureKey(string keyPath)
    {
        lock (_lock)
        {
            // A repeat call with the same path as the last successful Init skips reinitialization.
            if (_initedKeyPath == keyPath) return;
            var curInit = CryptoUtil.InitializedKeyPath;
            if (curInit != null && !CryptoUtil.PathsEqual(curInit, keyPath))
            {
                CpLog.Warn(
                    $"StormProcDat: 既に別の鍵（{curInit}）で初期化済みのため、鍵の差し替えは行いません（要求: {keyPath}）。",
                    ConsoleColor.Yellow);
                // Returns without Init, so Read decrypts with the key CryptoUtil already holds.
                return;
            }
            CryptoUtil.Init(keyPath);
            _initedKeyPath = keyPath;
        }
    }

    /// <summary>
    /// A number like 3.5 yields 0, but a non-number value makes TryGetInt32 throw
    /// InvalidOperationException, which Read turns into null.
    /// </summary>
    private static int GetInt(JsonElement r, string name)
        => r.TryGetProperty(name, out var el) && el.TryGetInt32(out var v) ? v : 0;

    private static long GetLong(JsonElement r, string name)
        => r.TryGetProperty(name, out var el) && el.TryGetInt64(out var v) ? v : 0L;
}
