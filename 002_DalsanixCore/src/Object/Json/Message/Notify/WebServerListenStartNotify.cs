/*
 * Notification with a root and a port. Validation requires a non-empty root and a port of zero or
 * more.
 */
namespace Dalsanix.Core.Object.Json.Message.Notify;


/// <summary>
/// Web Server起動時に通知する
/// </summary>
public class WebServerListenStartNotify: JsonMessage
{
    public string Root { get; set; } = string.Empty;
    public int Port { get; set; } = 0;
    public override void Validate()
    {
        ThrowIfNull(Root, nameof(Root));
        ThrowIfNull(Port,nameof(Port));
        ThrowIfEmpty(Root,nameof(Root));

        ThrowIfMinus(Port,nameof(Port));
    }
}
