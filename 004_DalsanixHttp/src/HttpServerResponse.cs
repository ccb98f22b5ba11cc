/*
 * Wraps an ASP.NET Core HttpResponse so handlers can set status, content type, length and headers,
 * and write the body, through a listener-style API. Every member reads or writes the wrapped
 * response directly.
 */
using Microsoft.AspNetCore.Http;

namespace Dalsanix.Http;

/// <summary>
/// Kestrel の HttpResponse を、ハンドラが使う HttpListenerResponse 風の形で包む。
/// </summary>
public class HttpServerResponse(HttpResponse response)
{
    private readonly HttpResponse _response = response;

    public int StatusCode
    {
        get => _response.StatusCode;
        set => _response.StatusCode = value;
    }

    public string? ContentType
    {
        get => _response.ContentType;
        set => _response.ContentType = value;
    }

    public long ContentLength64
    {
        // An unset length reads as 0, so an unset length and an explicit zero look the same.
        get => _response.ContentLength ?? 0;
        set => _response.ContentLength = value;
    }

    /// <summary>
    /// 同期書き込みのため、サーバは AllowSynchronousIO を有効にしている。
    /// </summary>
    public Stream OutputStream => _response.Body;

    /// <summary>
    /// 同名のヘッダーは置き換える。
    /// </summary>
    public void AddHeader(string name, string value)
    {
        _response.Headers[name] = value;
    }
}
