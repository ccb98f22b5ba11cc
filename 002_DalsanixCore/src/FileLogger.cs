/*
 * Appends UTF-8 lines to one file and creates its folder at construction. A per-instance lock
 * keeps concurrent lines whole, and each call opens and closes the file.
 */
using System.Text;

namespace Dalsanix.Core;

/// <summary>
/// 1 ファイルに行を追記するロガー。ディレクトリが無ければ作る。
/// </summary>
public sealed class FileLogger
{
    private readonly object _lock = new();

    private string FilePath { get; }

    public FileLogger(string dir, string fileName)
    {
        Directory.CreateDirectory(dir);
        FilePath = Path.Combine(dir, fileName);
    }

    public void WriteLine(string line)
    {
        lock (_lock) File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
    }
}
