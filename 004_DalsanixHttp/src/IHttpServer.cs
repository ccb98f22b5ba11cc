using System.Threading.Tasks;

namespace Dalsanix.Http;

public interface IHttpServer
{
    /// <summary>
    /// This server's WebRoot
    /// </summary>
    string WebRoot { get; }

    int Port { get; }

    /// <summary>
    /// The returned bool reports whether startup succeeded.
    /// </summary>
    Task<bool> StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Implemented by handlers that write the full response for a request themselves.
/// </summary>
public interface PathRequestHandler
{
    /// <summary>
    /// Handle this request
    /// </summary>
    void HandleRequest(Http.HttpRequestInfo info, HttpServerResponse response);
}
