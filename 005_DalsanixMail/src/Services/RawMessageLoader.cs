/*
 * Reads a raw message stream fully into memory and hashes the exact bytes received. It then parses
 * the MIME from that same buffer, so the hash covers what the server sent rather than a
 * re-serialized message.
 */
using System.Security.Cryptography;
using MimeKit;

namespace Dalsanix.Mail.Services;

/// <summary>サーバから受け取った生メッセージを読み込み、MIME 解析と同時に元データのハッシュ（origin hash）を求める。</summary>
public static class RawMessageLoader
{
    /// <summary>ストリームを最後まで読み、(解析済みメッセージ, 生バイト列の SHA-256 16 進小文字) を返す。</summary>
    public static async Task<(MimeMessage Message, string OriginHash)> LoadWithHashAsync(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
        // GetBuffer can be longer than the data, so the span is cut to buffer.Length. Position is
        // reset before parsing because the copy left it at the end.
        var hash = ComputeHash(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
        buffer.Position = 0;
        var message = await MimeMessage.LoadAsync(buffer, ct).ConfigureAwait(false);
        return (message, hash);
    }

    /// <summary>origin hash の書式（SHA-256 の 16 進小文字）。送信側（SmtpService）も同じ書式を使う。</summary>
    internal static string ComputeHash(ReadOnlySpan<byte> raw) => Convert.ToHexStringLower(SHA256.HashData(raw));
}
