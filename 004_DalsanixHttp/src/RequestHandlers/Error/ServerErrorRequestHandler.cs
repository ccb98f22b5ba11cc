/*
 * Serves a fixed 500 page through the HTML handler pipeline. Only ProcessData does work, setting
 * the status and plain text body that the base class writes out.
 */
using Dalsanix.Http.Constants;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Html;

namespace Dalsanix.Http.RequestHandlers.Error;

public class ServerErrorRequestHandler : HtmlResultRequestHandler
{
    public ServerErrorRequestHandler()
    {
        
    }
    
    protected override void ProcessHeaders(HttpRequestInfo info)
    {
    }
        
    protected override void ProcessData(HttpRequestInfo info)
    {
        StatusCode = EnumHttpStatusCode.INTERNAL_SERVER_ERROR;
        Content = "500 Internal Server Error";
    }
}
