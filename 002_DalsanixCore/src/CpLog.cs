/*
 * Writes timestamped lines to the console right away and to the registered file loggers, filtered
 * by level letter. Init clears the loggers and the buffer and turns buffering on. After the
 * AddLogger calls, Flush writes out the held lines. Flush does not change Buffered, so it must be
 * set to false separately, or later lines keep queueing. One lock guards both shared lists.
 */
using System.Text;

namespace Dalsanix.Core;

/// <summary>
/// プロセス全体のログ出力。コンソールと AddLogger で追加したロガーに書き出す。
/// Buffered の間はロガー宛ての行を溜めておき、Flush で書き出す。
/// </summary>
public static class CpLog
{
    private static readonly object _lock = new();
    /// <summary>
    /// Levels is a string of accepted letters; for example "IWE" receives Info, Warn and Err lines
    /// but not Debug.
    /// </summary>
    private static readonly List<(FileLogger Logger, string Levels)> _loggers = new();
    private static readonly List<(char Level, string Line)> _buffer = new();

    /// <summary>true の間、ロガー宛ての行は Flush まで保持される。</summary>
    public static bool Buffered { get; set; }

    /// <summary>ロガーを外し、以後のログを Flush まで溜める状態にする。</summary>
    public static void Init()
    {
        lock (_lock)
        {
            _loggers.Clear();
            _buffer.Clear();
            Buffered = true;
        }
    }

    /// <summary>levels は受け付けるレベルの文字列（I, W, D, E）。</summary>
    public static void AddLogger(FileLogger logger, string levels)
    {
        // A null levels is stored as empty, so that logger receives no lines at all.
        lock (_lock) _loggers.Add((logger, levels ?? string.Empty));
    }

    /// <summary>溜めていた行をロガーに書き出す。</summary>
    public static void Flush()
    {
        lock (_lock)
        {
            foreach (var (level, line) in _buffer) WriteToLoggers(level, line);
            _buffer.Clear();
        }
    }

    public static void Info(string message, ConsoleColor? color = null) => Write('I', message, color);

    public static void Warn(string message, ConsoleColor? color = null) => Write('W', message, color);

    public static void Debug(string message, ConsoleColor? color = null) => Write('D', message, color);

    public static void Err(string message, Exception? ex = null, ConsoleColor? color = null,
                           int? line = null, string? file = null, string? member = null)
    {
        var sb = new StringBuilder(message);
        // The location suffix appears when any of the three is given; Err("x", line: 12, file:
        // "a.cs") yields "x (a.cs:12 )".
        if (line != null || file != null || member != null)
            sb.Append($" ({file}:{line} {member})");
        if (ex != null) sb.Append(Environment.NewLine).Append(ex);
        Write('E', sb.ToString(), color);
    }

    private static void Write(char level, string message, ConsoleColor? color)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (_lock)
        {
            // The colour is set and reset inside the lock so concurrent writers cannot colour each
            // other's lines.
            if (color != null) Console.ForegroundColor = color.Value;
            Console.WriteLine(line);
            if (color != null) Console.ResetColor();

            if (Buffered) _buffer.Add((level, line));
            else WriteToLoggers(level, line);
        }
    }

    private static void WriteToLoggers(char level, string line)
    {
        foreach (var (logger, levels) in _loggers)
        {
            if (levels.IndexOf(level) < 0) continue;
            try { logger.WriteLine(line); } catch { /* ログ出力の失敗で本処理を止めない */ }
        }
    }
}
