/*
 * Serves a fixed 401 page through the HTML handler pipeline. ProcessData sets the status and text,
 * and the REST handler base uses this page for authentication failures.
 */
using Dalsanix.Http.Constants;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Html;

namespace Dalsanix.Http.RequestHandlers.Error;

public class UnauthorizedErrorRequestHandler : HtmlResultRequestHandler
{
    public UnauthorizedErrorRequestHandler()
    {
        
    }
    
    protected override void ProcessHeaders(HttpRequestInfo info)
    {
    }
        
    protected override void ProcessData(HttpRequestInfo info)
    {
        StatusCode = EnumHttpStatusCode.UNAUTHORIZED;
        Content = "401 Unauthorized";
    }
}
