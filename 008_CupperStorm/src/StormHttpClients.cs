/*
 * Owns one connection handler and the HttpClient built on it for reputation lookups; Create sets
 * both up and Dispose releases both.
 */
using System.Net.Http;

namespace CupperStorm;

/// <summary>
/// レピュテーションスキャナーが使う HTTP クライアントを保持する。
/// </summary>
public sealed class StormHttpClients : IDisposable
{
    /// <summary>
    /// Pooled connections older than five minutes are not reused, so a long-running process opens
    /// fresh connections and picks up DNS changes.
    /// </summary>
    private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5.0d);

    private readonly SocketsHttpHandler _handler;

    private StormHttpClients(SocketsHttpHandler handler, HttpClient reputation)
    {
        _handler = handler;
        Reputation = reputation;
    }

    public HttpClient Reputation { get; }

    public static StormHttpClients Create()
    {
        var handler = new SocketsHttpHandler()
        {
            PooledConnectionLifetime = PooledConnectionLifetime
        };
        // With disposeHandler set to false, the handler is freed only by Dispose below, after the
        // client; each request times out after 60 seconds.
        var reputation = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        reputation.DefaultRequestHeaders.UserAgent.ParseAdd("CupperReputationScanner/1.0");
        return new StormHttpClients(handler, reputation);
    }

    public void Dispose()
    {
        Reputation.Dispose();
        _handler.Dispose();
    }
}
