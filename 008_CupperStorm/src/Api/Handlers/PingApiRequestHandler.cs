/*
 * Answers the ping endpoint with a PingResult built from the running process: local time, HTTP
 * port, process id and version, so a caller can check that the service is up and see where it
 * listens.
 */
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Rest;
using CupperStorm.Api.Models;

namespace CupperStorm.Api.Handlers;

/// <summary>
/// v1のPingApiRequestHandler。サービスが生きているか＋接続情報の返却
/// /api/ping
/// </summary>
public class PingApiRequestHandler : RestApiResultRequestHandlerBase<PingResult>
{
    protected override string ContentType => "text/json; charset=UTF-8";

    protected override void ProcessHeaders(HttpRequestInfo info)
    {
        // Pingは認証なしで受ける
    }

    protected override void ProcessData(HttpRequestInfo info)
    {
        // Time uses the round-trip "o" format, an ISO 8601 string that carries the local UTC
        // offset.
        base.SetSuccessResponse(new PingResult
        {
            Time = DateTime.Now.ToString("o")
            , Port = CupperStormApplication.HttpServerPortNo
            , Pid = Environment.ProcessId
            , Version = CupperStormApplication.Version
        });
    }
}
