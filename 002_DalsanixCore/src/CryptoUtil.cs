/*
 * Encrypts and decrypts strings with AES-CBC under a 32-byte key that Init loads from a file, or
 * creates randomly and saves. Encrypt and Decrypt throw InvalidOperationException until Init has
 * run. Encrypt puts a fresh random IV in front of every ciphertext, and Decrypt splits the first
 * 16 bytes back off as that IV.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalsanix.Core;

/// <summary>
/// key.dat の鍵による AES 暗号化。出力は Base64（IV + 暗号文）。
/// </summary>
public static class CryptoUtil
{
    private static readonly object _lock = new();
    private static byte[]? _key;

    /// <summary>Init 済みの鍵ファイルのパス。未初期化なら null。</summary>
    public static string? InitializedKeyPath { get; private set; }

    /// <summary>鍵ファイルを読み込む。無ければ乱数で作って保存する。</summary>
    public static void Init(string keyPath)
    {
        lock (_lock)
        {
            byte[] key;
            if (File.Exists(keyPath))
            {
                key = File.ReadAllBytes(keyPath);
                // Any length other than 32 bytes (an AES-256 key) is rejected rather than used.
                if (key.Length != 32) throw new CryptographicException($"鍵ファイルが不正です: {keyPath}");
            }
            else
            {
                key = RandomNumberGenerator.GetBytes(32);
                var dir = Path.GetDirectoryName(Path.GetFullPath(keyPath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(keyPath, key);
            }
            _key = key;
            InitializedKeyPath = keyPath;
        }
    }

    public static string Encrypt(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        // Null input encrypts as an empty string. With the default PKCS7 padding, "abc" fills one
        // 16-byte block, so IV plus block is 32 bytes, or 44 Base64 characters.
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain ?? string.Empty), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string Decrypt(string encrypted)
    {
        // Surrounding whitespace is trimmed before Base64 decoding.
        var data = Convert.FromBase64String(encrypted.Trim());
        using var aes = Aes.Create();
        aes.Key = Key;
        var iv = data.AsSpan(0, 16);
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), iv));
    }

    /// <summary>
    /// Compares full paths case-insensitively, so relative and absolute spellings of the same file
    /// match.
    /// </summary>
    public static bool PathsEqual(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static byte[] Key
        => _key ?? throw new InvalidOperationException("CryptoUtil.Init が呼ばれていません。");
}
