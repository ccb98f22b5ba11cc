/*
 * Base class for request handlers. Each instance keeps a status code and message that derived
 * handlers change, and HandleLock lets a shared instance serialise its requests. Derived handlers
 * call Reset and then SetUpResponse so the status is sent from a clean state.
 */
using System.Text;

using Dalsanix.Core;
using Dalsanix.Http.Constants;

namespace Dalsanix.Http.RequestHandlers;

/// <summary>
/// すべてのリクエストハンドラの基底クラス。ステータスと Content-Type を持つ。
/// </summary>
public abstract class RequestHandlerBase
{
    /// <summary>
    /// Derived handlers override this to send their own media type.
    /// </summary>
    protected virtual string ContentType => "text/plain; charset=UTF-8";

    protected EnumHttpStatusCode StatusCode { get; set; } = EnumHttpStatusCode.OK;

    protected string StatusMessage { get; set; } = HttpStatusMessages.OK;

    /// <summary>
    /// 同じインスタンスへの同時リクエストを直列化するためのロック。
    /// </summary>
    protected object HandleLock { get; } = new object();

    protected void Reset()
    {
        StatusCode = EnumHttpStatusCode.OK;
        StatusMessage = HttpStatusMessages.OK;
    }

    /// <summary>
    /// ステータスコードと Content-Type をレスポンスに設定する。
    /// </summary>
    protected void SetUpResponse(HttpServerResponse response)
    {
        response.StatusCode = (int)StatusCode;
        response.ContentType = ContentType;
    }

    /// <summary>
    /// text/plain のエラー応答を書く。ヘッダー送信済みなどで書けない場合はログだけ残す。
    /// </summary>
    protected bool TryWriteSimpleErrorResponse(HttpServerResponse response, int status_code, string message)
    {
        try
        {
            var buffer = Encoding.UTF8.GetBytes(message);
            // Setting the status after the response has started throws in ASP.NET Core; that lands
            // in the catch below, which logs a warning and returns false.
            response.StatusCode = status_code;
            response.ContentType = "text/plain; charset=UTF-8";
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.OutputStream.Flush();
            return true;
        }
        catch (Exception ex)
        {
            CpLog.Warn($"エラー応答 {status_code} を書けませんでした: {ex.Message}", ConsoleColor.Yellow);
            return false;
        }
    }
}
