/*
 * Immutable event data that pairs an EnumHttpServerEvent with a free-text message.
 */
using Dalsanix.Http.Constants;

namespace Dalsanix.Http.@event;

public class HttpServerEventArgs : EventArgs
{
    private EnumHttpServerEvent _type;
    private string _message;

    public HttpServerEventArgs(EnumHttpServerEvent type, string message)
    {
        _type = type;
        _message = message;
    }

    public EnumHttpServerEvent Type => _type;

    public string Message => _message;
}
