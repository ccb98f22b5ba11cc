/*
 * Copies an ASP.NET Core HttpRequest into a plain object. The copy covers the URL, method,
 * headers, client address, TLS and WebSocket flags, keep-alive, protocol version, a shortened
 * User-Agent and cookies. The query and body parameters are parsed elsewhere and passed in by the
 * caller as GetData and PostData. ToString prints the main fields one per line for logging; it
 * leaves out Headers and Cookies.
 */
using System.Net;
using System.Net.Http;

using Dalsanix.Core;

using Microsoft.AspNetCore.Http;

namespace Dalsanix.Http.Http;

public class HttpRequestInfo
{
    /// <summary>
    /// A User-Agent longer than this is cut to its first 1000 characters.
    /// </summary>
    private const int USERAGENT_MAX_TOSTRING_LENGTH = 1000;

    public string? RawUrl { get; set; }
    public Uri? Url { get; set; }

    /// <summary>
    /// リクエストで要求された HTTP メソッドを取得。
    /// </summary>
    public HttpMethod? HttpMethod { get; set; }

    public GetData GetData { get; set; }
    public PostData PostData { get; set; }
    public HttpRequestHeaders Headers { get; set; }
    public IPAddress IPAddress { get; set; }
    public bool IsSSL { get; set; }
    public bool IsWebSocket { get; set; }
    public bool KeepAlive { get; set; }
    public Version ProtocolVersion { get; set; }
    public string UserAgent { get; set; }
    public CookieCollection Cookies { get; set; }

    public HttpRequestInfo(HttpRequest request, GetData get_data, PostData post_data)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // Holds the path and query without scheme or host. With PathBase /app, Path /items and
        // query ?id=3 it is /app/items?id=3.
        RawUrl = request.PathBase + request.Path + request.QueryString;
        // An absolute URI built from the same parts plus scheme and host. If the Host text is not
        // valid in a URI, the Uri constructor throws.
        Url = new Uri($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}");
        HttpMethod = new HttpMethod(request.Method);
        GetData = get_data;
        PostData = post_data;

        Headers = new HttpRequestHeaders();
        // A header with several values is stored as the comma-joined text that
        // StringValues.ToString produces.
        foreach (var pair in request.Headers)
        {
            Headers[pair.Key] = pair.Value.ToString();
        }

        // When the connection reports no remote address, IPAddress.None is used.
        IPAddress = request.HttpContext.Connection.RemoteIpAddress ?? IPAddress.None;
        IsSSL = request.IsHttps;
        IsWebSocket = request.HttpContext.WebSockets.IsWebSocketRequest;
        // Keep-alive is assumed unless the whole Connection header equals "close", ignoring case.
        // A value such as "keep-alive, close" therefore still counts as keep-alive.
        KeepAlive = !string.Equals(request.Headers.Connection, "close", StringComparison.OrdinalIgnoreCase);
        ProtocolVersion = ParseProtocolVersion(request.Protocol);
        var user_agent = request.Headers.UserAgent.ToString();
        UserAgent = user_agent.Length <= USERAGENT_MAX_TOSTRING_LENGTH
            ? user_agent
            : user_agent[..USERAGENT_MAX_TOSTRING_LENGTH];

        Cookies = [];
        foreach (var cookie in request.Cookies)
        {
            Cookies.Add(new Cookie(cookie.Key, cookie.Value));
        }
    }

    /// <summary>
    /// Version.TryParse accepts "1.1" but rejects a bare "2", so for HTTP/2 the second branch
    /// returns 2.0. Any text that does not start with HTTP/ and parse falls back to HTTP/1.1.
    /// </summary>
    private static Version ParseProtocolVersion(string protocol)
    {
        if (protocol.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
        {
            var version_text = protocol["HTTP/".Length..];
            if (Version.TryParse(version_text, out var version))
            {
                return version;
            }

            if (int.TryParse(version_text, out var major) && major >= 0)
            {
                return new Version(major, 0);
            }
        }

        return HttpVersion.Version11;
    }

    public override string ToString()
    {
        List<String> list =
        [
            "RawUrl: " + RawUrl,
            "Url: "   + Url?.ToString(),
            "HttpMethod: "  + HttpMethod?.ToString(),
            "GetData: " + this.GetData?.ToString(),
            "PostData: " + this.PostData?.ToString(),
            "IPAddress: " + IPAddress?.ToString(),
            "IsSecure: " + (IsSSL ? "Yes" : "No"),
            "IsWebSocket: " + (IsWebSocket ? "Yes" : "No"),
            "KeepAlive: " + (KeepAlive ? "Yes" : "No"),
            "ProtocolVersion: " + ProtocolVersion?.ToString(),
            "UserAgent: " + UserAgent
        ];
        return string.Join("\n", list);
    }
}
