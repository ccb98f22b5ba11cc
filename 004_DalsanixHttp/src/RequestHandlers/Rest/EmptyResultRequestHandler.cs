/*
 * Answers 200 with an empty body. Reset runs first so a status left on this instance by an earlier
 * call is not reused.
 */
using Dalsanix.Http.Http;

namespace Dalsanix.Http.RequestHandlers.Rest;

/// <summary>
/// 本文なしの 200 を返すハンドラ。
/// </summary>
public class EmptyResultRequestHandler : RequestHandlerBase, PathRequestHandler
{
    public void HandleRequest(HttpRequestInfo info, HttpServerResponse response)
    {
        lock (HandleLock)
        {
            Reset();
            SetUpResponse(response);
            response.ContentLength64 = 0;
        }
    }
}
