/*
 * Sends a JavaScript string as the response body and is the base the JSON handler derives from.
 * HandleRequest resets, then runs the overridable ProcessHeaders and ProcessData hooks, where a
 * subclass can fill Content or throw UnauthorizedException. It then derives the status message,
 * adds headers and writes Content as UTF-8. Transport errors are only logged, while authentication
 * and other failures get plain 401 or 500 replies.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using Dalsanix.Core;
using Dalsanix.Http.Constants;
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.Http;

namespace Dalsanix.Http.RequestHandlers.Js;

/// <summary>
/// Httpサーバで使用するJavaScriptを返すハンドラ
/// </summary>
public class JavaScriptResultRequestHandler : RequestHandlerBase, PathRequestHandler
{
    public string Content
    {
        get => _content;
        // Accepts null without substitution; a null here makes the UTF-8 encoding in HandleRequest
        // throw, ending in the 500 catch.
        set => _content = value;
    }

    /// <summary>
    /// The body is always written as UTF-8; JsonResultRequestHandler overrides this value with a
    /// JSON type that names the charset.
    /// </summary>
    protected override string ContentType => "text/javascript";
    
    private string _content = "";

    public JavaScriptResultRequestHandler()
    {}

    /// <summary>
    /// ヘッダー処理
    /// </summary>
    /// <param name="info"></param>
    /// <exception cref="UnauthorizedException"></exception>
    protected virtual void ProcessHeaders(HttpRequestInfo info)
    {
        // ヘッダー処理
    }

    /// <summary>
    /// データ処理
    /// </summary>
    /// <param name="info"></param>
    protected virtual void ProcessData(HttpRequestInfo info)
    {
        // データ記録処理 入力は、info inにセットする、また、DB処理を実行する。result は戻り値のresultにセットする
    }
    
    public void HandleRequest(HttpRequestInfo info, HttpServerResponse response)
    {
        // 例外処理。
        // 1. 途中で、認証エラーした場合
        // 2. そのた、 web key が解除されて、 null reference になったとき
        try
        {
            CpLog.Debug($"JS Request : {info} ", ConsoleColor.Gray);

            // リセット
            Reset();

            // ヘッダー処理　authは、root handler1 を use するhandlerで利用する
            ProcessHeaders(info);

            // データ記録処理 入力は、info inにセットする、また、DB処理を実行する。result は戻り値のresultにセットする
            ProcessData(info);
                
            // ステータス
            StatusMessage = HttpStatusMessages.FromStatusCode(StatusCode);
                
            // ヘッダーとステータスコードのためのレスポンスをあらかじめ作る。本文記載後に、レスポンスを出す。
            SetUpResponse(response);
            response.AddHeader("Date", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");

            // HTTPサーバのレスポンス作成  　write bodyの値は上記のProcessData()で入力された値
            var buffer = Encoding.UTF8.GetBytes(_content);
            
            // Content-Length is the UTF-8 byte count of Content as it stood after ProcessData. The
            // stream is disposed, closing the body, when the method returns.
            response.ContentLength64 = buffer.Length;
            using var responseStream = response.OutputStream;
            responseStream.Write(buffer, 0, buffer.Length);
            responseStream.Flush();
        }
        catch (UnauthorizedException ex)
        {
            CpLog.Err("UnauthorizedException: " + ex.Message, ex, ConsoleColor.Red);
            // When a hook throws this, no body bytes have been written yet, and the client gets a
            // 401 instead.
            TryWriteSimpleErrorResponse(response, 401, "401 Unauthorized");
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
            // Everything not caught above, including a null Content, produces a 500 reply; this
            // catch has to come after the specific ones.
            TryWriteSimpleErrorResponse(response, 500, "500 Internal Server Error");
        }
    }
}
