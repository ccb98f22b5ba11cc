/*
 * Turns request and response body text into a database value and back: bodies of 64 or more
 * characters become UTF-8 bytes, Deflate-compressed behind a one-byte marker, while shorter ones
 * stay plain strings. Decode accepts either shape, plus null and DBNull.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Dalsanix.Core;

/// <summary>
/// 请求/响应正文（请求体、响应体、测试用例 body）的压存储入口。
/// 阈值 &gt;= 64 字符才压（小正文压缩反而多 1 字节 + 头）。
/// 存储格式：Byte[] = [0x01 压缩][DeflateStream 原始流]；&lt; 64 字符回退为裸字符串。
/// 与旧数据（裸字符串）兼容。
/// </summary>
public static class BodyCodec
{
    private const byte MarkerDeflate = 1;
    /// <summary>
    /// The length is counted in UTF-16 chars, not bytes, so a 63-char body stays a string even if
    /// its UTF-8 form is much longer.
    /// </summary>
    private const int MinCompressLength = 64;

    /// <summary>编码正文字符串为可安全写库的值。&gt;= 64 字符则 Deflate 压缩；否则原样返回。</summary>
    public static object Encode(string? text) {
        if (string.IsNullOrEmpty(text) || text.Length < MinCompressLength)
            return text ?? string.Empty;

        var raw = Encoding.UTF8.GetBytes(text);

        using var ms = new MemoryStream(raw.Length / 2 + 8);
        ms.WriteByte(MarkerDeflate);
        using (var deflate = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true)) {
            deflate.Write(raw, 0, raw.Length);
        }
        // The compressed array is returned even when it is longer than the UTF-8 input.
        return ms.ToArray();
    }

    /// <summary>从数据库取出的值解码为正文字符串。兼容 Byte[](压缩/裸字节) 和 string(旧数据)。</summary>
    public static string Decode(object? dbValue) {
        switch (dbValue) {
            case null or DBNull: return string.Empty;
            case string s: return s;
            case byte[] b when b.Length >= 1 && b[0] == MarkerDeflate:
                using (var ms = new MemoryStream(b, 1, b.Length - 1))
                using (var deflate = new DeflateStream(ms, CompressionMode.Decompress))
                using (var dest = new MemoryStream()) {
                    deflate.CopyTo(dest);
                    return Encoding.UTF8.GetString(dest.ToArray());
                }
            // Unmarked byte arrays, including empty ones, are read as plain UTF-8.
            case byte[] b: return Encoding.UTF8.GetString(b); // 裸字节（兜底）
            default: return dbValue.ToString() ?? string.Empty;
        }
    }
}
