/*
 * Returns an SVG document held as a string in Content, which the caller sets before HandleRequest.
 * There are no ProcessHeaders or ProcessData hooks and no 401 handling. The method resets, derives
 * the status message, sets headers and writes the text encoded as UTF-8.
 */
using System.Net;
using System.Text;
using Dalsanix.Core;
using Dalsanix.Http.Constants;
using Dalsanix.Http.Http;

namespace Dalsanix.Http.RequestHandlers.Image;

/// <summary>
/// SVG画像を返すリクエストハンドラ
/// </summary>
public class SvgResultRequestHandler : RequestHandlerBase, PathRequestHandler
{
    //
    // プロパティ
    //
    public string Content
    {
        get => _content;
        // No null guard here, unlike the HTML handler; a null Content makes Encoding.UTF8.GetBytes
        // throw, which the last catch turns into a 500 reply.
        set => _content = value;
    }

    protected override string ContentType => "image/svg+xml";
    
    private string _content = "";

    /// <summary>
    /// 慣例。静的ファイルPathRequestHandlerとして、スタートアップで登録したディレクトリごとにインスタンスが作られる。
    /// </summary>
    public SvgResultRequestHandler()
    {}

    //
    // Public methods.
    //
    public void HandleRequest(HttpRequestInfo info, HttpServerResponse response)
    {
        // 例外処理。
        try
        {
            // リセット
            Reset();

            // StatusCode is read as Reset left it, since nothing in this handler sets it before
            // the message lookup.
            StatusMessage = HttpStatusMessages.FromStatusCode(StatusCode);
            
            // header のレスポンス作成
            SetUpResponse(response);

            response.AddHeader("Date", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");

            // body を作成
            var buffer = Encoding.UTF8.GetBytes(_content);
            
            // Content-Length counts the UTF-8 bytes of the SVG text, which can exceed its
            // character count when the markup holds non-ASCII text.
            response.ContentLength64 = buffer.Length;
            using var responseStream = response.OutputStream;
            responseStream.Write(buffer, 0, buffer.Length);
            responseStream.Flush();
        }
        catch (ObjectDisposedException ex)
        {
            CpLog.Warn("ObjectDisposedException: " + ex.Message, ConsoleColor.Yellow);
            CpLog.Warn(ex.ToString(), ConsoleColor.Yellow);
        }
        catch (HttpListenerException ex)
        {
            // ★ リスナー停止・レスポンス異常を含む
            CpLog.Warn("HttpListenerException: " + ex.Message, ConsoleColor.Yellow);
            CpLog.Warn(ex.ToString(), ConsoleColor.Yellow);
        }
        catch (IOException ex)
        {
            // ★ クライアント切断など
            CpLog.Warn("IOException: " + ex.Message, ConsoleColor.Yellow);
            CpLog.Warn(ex.ToString(), ConsoleColor.Yellow);
        }
        catch (Exception ex)
        {
            CpLog.Err("Exception: " + ex.Message, ex, ConsoleColor.Red);
            TryWriteSimpleErrorResponse(response, 500, "500 Internal Server Error");            
        }
    }
}
