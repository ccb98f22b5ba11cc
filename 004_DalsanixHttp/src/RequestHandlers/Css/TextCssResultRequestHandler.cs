/*
 * Serves the CSS text held in Content as a UTF-8 response with caching disabled. HandleRequest
 * first calls Reset, then runs the ProcessHeaders and ProcessData hooks that subclasses may
 * override. It then sets StatusMessage from StatusCode, calls SetUpResponse, adds the headers and
 * writes the body. UnauthorizedException is answered with 401 and any unexpected exception with
 * 500. Disposed-object, listener and I/O exceptions are only logged as warnings, with no error
 * response.
 */
using System.Net;
using System.Text;

using Dalsanix.Core;
using Dalsanix.Http.Constants;
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.Http;

namespace Dalsanix.Http.RequestHandlers.Css;

public class TextCssResultRequestHandler : RequestHandlerBase, PathRequestHandler
{
    private string _content = string.Empty;

    public string Content
    {
        get => _content;
        set => _content = value;
    }

    /// <summary>
    /// Overrides the base ContentType with text/css.
    /// </summary>
    protected override string ContentType => "text/css";

    public TextCssResultRequestHandler()
    : base()
    {
    }

    protected virtual void ProcessHeaders(HttpRequestInfo info)
    {
    }

    protected virtual void ProcessData(HttpRequestInfo info)
    {
    }

    public void HandleRequest(HttpRequestInfo info, HttpServerResponse response)
    {
        try
        {
            CpLog.Debug($"CSS Request : {info} ");

            // The hooks run after Reset and before StatusMessage is set, so a StatusCode chosen by
            // a hook is reflected in the status message.
            Reset();
            ProcessHeaders(info);
            ProcessData(info);
            StatusMessage = HttpStatusMessages.FromStatusCode(StatusCode);
            SetUpResponse(response);

            // Date and Last-Modified both hold the current UTC time, formatted as RFC 1123 by the
            // "r" format.
            response.AddHeader("Date", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");

            // The length comes from the encoded bytes rather than the string, because non-ASCII
            // characters take more than one byte in UTF-8.
            byte[] buffer = Encoding.UTF8.GetBytes(_content);
            response.ContentLength64 = buffer.Length;
            // The using declaration disposes the output stream when the try block ends.
            using var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Flush();
        }
        catch (UnauthorizedException ex)
        {
            CpLog.Err("UnauthorizedException: " + ex.Message, ex);
            TryWriteSimpleErrorResponse(response, 401, "401 Unauthorized");
        }
        catch (ObjectDisposedException ex)
        {
            CpLog.Warn("ObjectDisposedException: " + ex.Message);
            CpLog.Warn(ex.ToString());
        }
        catch (HttpListenerException ex)
        {
            CpLog.Warn("HttpListenerException: " + ex.Message);
            CpLog.Warn(ex.ToString());
        }
        catch (IOException ex)
        {
            CpLog.Warn("IOException: " + ex.Message);
            CpLog.Warn(ex.ToString());
        }
        catch (Exception ex)
        {
            CpLog.Err("Exception: " + ex.Message, ex);
            TryWriteSimpleErrorResponse(response, 500, "500 Internal Server Error");
        }
    }
}
