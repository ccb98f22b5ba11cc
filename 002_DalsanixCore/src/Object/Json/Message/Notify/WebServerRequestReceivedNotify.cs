/*
 * Notification that describes one received HTTP request by method, URL, protocol version and
 * remote endpoint, all as strings. Validation requires all four to be non-null and non-empty.
 */
namespace Dalsanix.Core.Object.Json.Message.Notify;


/// <summary>
/// Web Serverがリクエストを受けた時の通知
/// </summary>
public class WebServerRequestReceivedNotify: JsonMessage
{
    public string HttpMethod { get; set; } = string.Empty;
    public string URL { get; set; } = string.Empty;
    public string ProtocolVersion { get; set; } = string.Empty;
    public string RemoteEndPoint { get; set; } = string.Empty;
    public override void Validate()
    {
        // The null checks come first because ThrowIfEmpty reads Length and would throw
        // NullReferenceException on a null value left by deserialization.
        ThrowIfNull(HttpMethod, nameof(HttpMethod)); 
        ThrowIfNull(URL,        nameof(URL));
        ThrowIfNull(ProtocolVersion,nameof(ProtocolVersion));
        ThrowIfNull(RemoteEndPoint,nameof(RemoteEndPoint));
        ThrowIfEmpty(HttpMethod, nameof(HttpMethod));
        ThrowIfEmpty(URL,        nameof(URL));
        ThrowIfEmpty(ProtocolVersion, nameof(ProtocolVersion));
        ThrowIfEmpty(RemoteEndPoint,nameof(RemoteEndPoint));

    }
}
