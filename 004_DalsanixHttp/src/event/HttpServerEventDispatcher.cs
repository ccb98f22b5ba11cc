/*
 * Keeps LocalHttpServer.HttpServerEventHandler subscribers and raises server lifecycle events to
 * them, wrapping each event in a new HttpServerEventArgs with an optional message.
 */
using Dalsanix.Core;
using Dalsanix.Http.Constants;

namespace Dalsanix.Http.@event;

public class HttpServerEventDispatcher : EventArgs
{
    private event LocalHttpServer.HttpServerEventHandler? _client_event;

    public HttpServerEventDispatcher()
    {
    }

    public void AddHttpServerEventHandler(LocalHttpServer.HttpServerEventHandler handler)
    {
        _client_event += handler;
    }

    public void FireHttpServerEvent(EnumHttpServerEvent type, string message = "")
    {
        // The field is read once, so the null check and the calls below use the same delegate even
        // if a handler is added in the meantime.
        var handlers = _client_event;
        if (handlers == null)
        {
            return;
        }

        var args = new HttpServerEventArgs(type, message);

        // Each subscriber is called on its own, so an exception from one handler is logged and the
        // remaining handlers still run.
        foreach (LocalHttpServer.HttpServerEventHandler subscriber in handlers.GetInvocationList())
        {
            try
            {
                subscriber.Invoke(this, args);
            }
            catch (Exception ex)
            {
                CpLog.Err($"HttpServerEvent({type}) のハンドラで例外が発生しました: {ex.Message}", ex);
            }
        }
    }
}
