/*
 * Serves a fixed 404 page through the HTML handler pipeline. Only ProcessData does work, setting
 * the status and text that the base class writes.
 */
using Dalsanix.Http.Constants;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Html;

namespace Dalsanix.Http.RequestHandlers.Error;

public class NotFoundRequestHandler : HtmlResultRequestHandler
{
    public NotFoundRequestHandler()
    {
        
    }
    
    protected override void ProcessHeaders(HttpRequestInfo info)
    {
    }
        
    protected override void ProcessData(HttpRequestInfo info)
    {
        StatusCode = EnumHttpStatusCode.NOT_FOUND;
        Content = "404 Not Found";
    }
}
