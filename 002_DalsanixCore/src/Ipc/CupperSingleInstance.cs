using System.Security.Cryptography;
using System.Text;

namespace Dalsanix.Core.Ipc;

/// <summary>
/// 同一マシン上で起動できる Cupper のインスタンスを制限するための Mutex 名を組み立てます。
/// Mutex 名は <c>Local\</c> スコープに置き、Pipe 名（<see cref="CupperPipe"/>）と
/// テスト上の <see cref="CupperPipe.PipeSuffixEnvVar"/> と整合させています。
/// </summary>
public static class CupperSingleInstance
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session.
    /// </summary>
    private const string Scope = @"Local\";

    /// <summary>パイプ名に対応する Mutex 名を返します。</summary>
    public static string ForPipe(string pipeName) =>
        Scope + (pipeName ?? string.Empty).Trim() + ".single";

    /// <summary>メール DB ファイルを開くアプリを 1 本に制限する Mutex 名を返します。</summary>
    public static string ForMailDb(string mailDbFilePath) =>
        @"Local\cupper.maildb." + HashPath(mailDbFilePath) + ".single";

    /// <summary>
    /// Normalizes to a full, lower-cased path so different spellings of the same file map to one
    /// mutex.
    /// </summary>
    private static string HashPath(string path)
    {
        var normalized = (path ?? string.Empty).Trim();
        try
        {
            if (normalized.Length > 0)
            {
                normalized = Path.GetFullPath(normalized);
            }
        }
        catch (Exception)
        {
            // フルパス化できない場合も、同じ生文字列なら同一 Mutex になるよう元の値を使う。
        }

        normalized = normalized.ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Keeps the first 16 of the 32 hash bytes, giving 32 lower-case hex characters.
        return Convert.ToHexString(bytes, 0, 16).ToLowerInvariant();
    }
}
