/*
 * Base for handlers that answer with an HTML string. HandleRequest runs these steps in order:
 * Reset, the ProcessHeaders and ProcessData hooks, the status message lookup, header setup and
 * WriteHtmlResponse. It sends whatever Content the hooks left. Subclasses such as the error pages
 * override the hooks. An UnauthorizedException from a hook becomes a 401 reply, while transport
 * failures are only logged.
 */
using System.Net;
using System.Text;
using Dalsanix.Core;
using Dalsanix.Http.Constants;
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.Http;

namespace Dalsanix.Http.RequestHandlers.Html;

/// <summary>
/// Httpサーバで使用するHTMLを返すハンドラのベースクラス
/// </summary>
public class HtmlResultRequestHandler : RequestHandlerBase, PathRequestHandler
{
    /// <summary>
    /// Never holds null, because the setter turns null into an empty string, so WriteHtmlResponse
    /// always has text to encode.
    /// </summary>
    public string Content
    {
        get => _content;
        set => _content = (value ?? "");
    }

    /// <summary>
    /// Sent by WriteHtmlResponse as the Content-Type; its charset matches the UTF-8 encoding of the
    /// body.
    /// </summary>
    protected override string ContentType => "text/html; charset=UTF-8";
    
    private string _content = "";
    
    /// <summary>
    /// 慣例。静的ファイルPathRequestHandlerとして、スタートアップで登録したディレクトリごとにインスタンスが作られる。
    /// </summary>
    public HtmlResultRequestHandler()
    {}
    
    //
    // element
    //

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
        try
        {
            // Reset runs before the hooks, and StatusMessage is derived only after ProcessData, so
            // the message matches the code the hooks settle on.
            CpLog.Debug($"REST API Request : {info} ", ConsoleColor.Gray);

            // リセット
            Reset();

            // ヘッダー処理 (認証等は ProcessHeaders にて実装)
            ProcessHeaders(info);

            // データ記録処理 入力は、info inにセットする、また、DB処理を実行する。result は戻り値のresultにセットする
            ProcessData(info);

            // ステータス
            StatusMessage = HttpStatusMessages.FromStatusCode(StatusCode);

            // ヘッダーとステータスコードのためのレスポンスを作成
            SetUpResponse(response);
            // Both dates are the current UTC time in RFC 1123 form ("r"); together with the
            // Cache-Control below, they tell clients not to reuse the page.
            response.AddHeader("Date", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");

            WriteHtmlResponse(response, _content, StatusCode);
        }
        catch (UnauthorizedException ex)
        {
            // 認証エラー時は、再度アクセスを許可する意図がない限り 401 か 403。（ここでは 401 扱い）
            CpLog.Err("UnauthorizedException: " + ex.Message, ex, ConsoleColor.Red);
            TryWriteSimpleErrorResponse(response, 401, "401 Unauthorized");
        }
        catch (ObjectDisposedException ex)
        {
            // This and the listener and I/O failures below are only logged, and no reply is
            // attempted, unlike the 401 and 500 cases.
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
            // Any other failure from the hooks or the write gets a plain 500 reply. This catch
            // must stay last, since C# rejects a more specific catch placed after it.
            TryWriteSimpleErrorResponse(response, 500, "500 Internal Server Error");
        }
    }

    /// <summary>
    /// HTMLレスポンスを書き込む。ContentLength / ContentType / StatusCode も統一。
    /// </summary>
    /// <param name="response">HttpServerResponse（Kestrel/強化版どちらも相当）</param>
    /// <param name="html">HTML本文</param>
    /// <param name="statusCode">出力ステータスコード</param>
    private void WriteHtmlResponse(HttpServerResponse response, string html, EnumHttpStatusCode statusCode)
    {
        // Length is counted in UTF-8 bytes, not characters: "é" is one char but two bytes, so
        // ContentLength64 below must come from the buffer length.
        var buffer = Encoding.UTF8.GetBytes(html ?? "");

        // ステータスライン
        response.StatusCode = (int)statusCode;

        // Content-Type
        response.ContentType = ContentType;

        // 明示的に長さを通知
        response.ContentLength64 = buffer.Length;

        // 本文書き込み
        using var responseStream = response.OutputStream;
        responseStream.Write(buffer, 0, buffer.Length);
        responseStream.Flush();
    }
}
