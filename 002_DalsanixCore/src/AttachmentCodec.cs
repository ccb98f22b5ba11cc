using System;
using System.IO;
using System.IO.Compression;

namespace Dalsanix.Core;

/// <summary>
/// 附件正文（依 content_type 区分是否 Deflate 压缩）的统一存/取入口。
/// 附件以 Base64 文本传入，解码成原始字节后再存。
/// 注意：不是对一切二进制都压——PNG/图片/PDF 已压缩，Deflate 不会变小（反会略胀），
/// 所以只压"可压缩"的内容类型。
/// 存储格式：首字节标记 + 载荷，兼容老库（裸 Base64 字符串）。
/// </summary>
public static class AttachmentCodec
{
    private const byte MarkerRaw = 0;
    private const byte MarkerDeflate = 1;

    /// <summary>
    /// 是否值得压缩：文本类（text/*、XML、JSON、RTF 等）压缩收益大。
    /// 已压缩二进制（图片/视频/压缩包）压缩无效甚至膨胀，跳过。
    /// </summary>
    private static bool IsCompressible(string? contentType) {
        if (string.IsNullOrEmpty(contentType)) return false;
        var ct = contentType;
        var semi = ct.IndexOf(';');
        // Parameters are dropped before matching, so "text/plain; charset=utf-8" is checked as
        // "text/plain".
        if (semi >= 0) ct = ct[..semi];            // 去掉 ";charset=..." 之类参数
        ct = ct.Trim().ToLowerInvariant();
        if (ct.StartsWith("text/")) return true;        // 所有 text/* 都是文本
        return ct is
            "image/svg+xml" or
            "application/xml" or
            "application/rtf" or
            "application/json" or
            "application/yaml" or "application/x-yaml" or
            "application/javascript" or
            "application/xhtml+xml";
    }

    /// <summary>
    /// 把 base64 正文编码成可安全写库的值（BLOB）。
    /// <paramref name="contentType"/> 为 MIME 类型（如 image/png）——关键是依它决定是否压缩：
    /// 已压缩二进制（image/*、video/*、audio/*）压缩无效反而变大，直接落原始字节加一个 raw 标记；
    /// 文本类（text/*、application/json/xml/svg）才 Deflate 压缩。
    /// 无内容（空）原样返回空字符串。
    /// </summary>
    public static object Encode(string? base64Content, string? contentType) {
        // Null or empty input yields a string, which DecodeToBase64 returns unchanged, so empty
        // round-trips as empty.
        if (string.IsNullOrEmpty(base64Content)) return base64Content ?? string.Empty;

        byte[] raw;
        // Input that is not valid Base64 is stored as the original string, and decoding hands it
        // back unchanged.
        try { raw = Convert.FromBase64String(base64Content); }
        catch (FormatException) { return base64Content; } // 不是合法 base64 就原样返回，别让存储整体失败

        // 只对可压缩类型（XML 等文本）试 Deflate；PNG/JPEG/GIF/视频/音频等已压缩二进制
        // 压缩几乎不省还会胀 + 耗 CPU，不压。
        // 压缩结果也要判"是否真的比 raw 存储更小"，否则仍落 raw。
        if (IsCompressible(contentType))
        {
            // deflate 直接流式写（不走中间字节数组）
            using var ms = new MemoryStream(raw.Length / 2 + 8);
            ms.WriteByte(MarkerDeflate);
            // The deflate stream must be disposed before ToArray so its final block is flushed;
            // leaveOpen keeps ms readable.
            using (var deflate = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true)) {
                deflate.Write(raw, 0, raw.Length);
            }
            var packed = ms.ToArray();
            // Both forms carry one marker byte: 100 raw bytes store as 101, so a packed result of
            // 80 bytes wins.
            if (packed.Length < raw.Length + 1) return packed; // Deflate 真的更小才用
        }

        var rawBytes = new byte[raw.Length + 1];
        rawBytes[0] = MarkerRaw;
        Buffer.BlockCopy(raw, 0, rawBytes, 1, raw.Length);
        return rawBytes;
    }

    /// <summary>从数据库取出的值解码为 base64 文本。兼容：raw 标记 / 压缩标记 / 裸字符串或裸字节。</summary>
    public static string DecodeToBase64(object? dbValue) {
        switch (dbValue) {
            case null or DBNull: return string.Empty;
            case string s: return s;             // 裸 Base64 文本（旧格式，兼容）
            // Compressed is tested before raw, so unmarked legacy bytes starting with 0 or 1 are
            // read as marked values.
            case byte[] b when b.Length >= 1 && b[0] == MarkerDeflate:
                using (var ms = new MemoryStream(b, 1, b.Length - 1))
                using (var deflate = new DeflateStream(ms, CompressionMode.Decompress))
                using (var dest = new MemoryStream()) {
                    deflate.CopyTo(dest);
                    return Convert.ToBase64String(dest.ToArray());
                }
            case byte[] b when b.Length >= 1 && b[0] == MarkerRaw:
                return Convert.ToBase64String(b, 1, b.Length - 1);
            case byte[] b: return Convert.ToBase64String(b); // 裸字节（极旧格式，按 base64 解）
            default: return dbValue.ToString() ?? string.Empty;
        }
    }
}
