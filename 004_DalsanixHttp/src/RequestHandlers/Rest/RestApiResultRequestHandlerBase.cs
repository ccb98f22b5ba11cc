/*
 * Base for REST endpoints that reply with a RestApiResult<T> serialised to JSON. A subclass
 * implements both hooks, and ProcessData records the outcome through SetSuccessResponse or
 * SetFailureResponse. Under HandleLock, HandleRequest then resets, runs the hooks, sets headers
 * and writes _result.ToJson() as UTF-8. Failures are answered by the HTML error handlers, and the
 * stream is closed in every case.
 */
using System.Text;
using System.Text.Encodings.Web;
using Dalsanix.Core;
using Dalsanix.Core.Object.Json;
using Dalsanix.Http.API;
using Dalsanix.Http.Constants;
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Error;

namespace Dalsanix.Http.RequestHandlers.Rest;

/// <summary>
///  HttpServerで使用する「REST API」用のハンドラを実装する基底クラス
/// </summary>
 public abstract class RestApiResultRequestHandlerBase<T> : RequestHandlerBase, PathRequestHandler
    where T : JsonObject
{
    /// <summary>
    /// Both hooks are abstract, so every concrete endpoint must supply them; throwing
    /// UnauthorizedException from either one produces the 401 page.
    /// </summary>
    protected abstract void ProcessHeaders(HttpRequestInfo info);
    protected abstract void ProcessData(HttpRequestInfo info);

    //
    // REST API関連
    //
    protected RestApiResult<T> Result
    {
        get => _result;
        set => _result = value;
    }

    //-----------------------------------------------------------------
    // Protected properties.
    //-----------------------------------------------------------------
    protected override string ContentType => "text/json; charset=UTF-8";

    /// <summary>
    /// Lives on the instance, and HandleRequest does not replace it itself, so ProcessData is
    /// expected to set it on each request through Result or the two Set methods.
    /// </summary>
    private RestApiResult<T> _result = new ();
    
    /// <summary>
    /// 慣例。　PathRequestHandlerとして、スタートアップ時に登録したディレクトリごとにインスタンスが作られる。
    /// </summary>
    public RestApiResultRequestHandlerBase()
    {}
    
    //
    // REST APIの場合のレスポンス。文字列型のレスポンスが返る。文字列の解析は 呼出し元（クライアント側）で行う。
    //

    /// <summary>
    /// エラー時の独自レスポンス
    /// </summary>
    /// <param name="error_message"></param>
    protected void SetFailureResponse(string error_message)
    {
        // A new object replaces the old one, so a payload from an earlier success never carries
        // into an NG reply.
        _result = new RestApiResult<T>()
        {
            Result = EnumRestApiResultCode.NG,
            Message = error_message,
            Payload = null
        };
    }

    /// <summary>
    /// 成功時のレスポンス。
    /// </summary>
    /// <param name="result"></param>
    protected void SetSuccessResponse(T? result = null)
    {
        _result = new RestApiResult<T>()
        {
            Result = EnumRestApiResultCode.OK,
            Message = "OK",
            Payload = result
        };
    }

    /// <summary>
    /// リクエスト処理のメイン関数。
    /// </summary>
    /// <param name="info"></param>
    /// <param name="response"></param>
    /// <exception cref="UnauthorizedException"></exception>
    public void HandleRequest(HttpRequestInfo info, HttpServerResponse response)
    {
        // Calls that lock the same HandleLock object run one at a time, so the shared _result and
        // status values between Reset and the write are not mixed between requests.
        lock (HandleLock) // ★スレッドセーフ
        {
            // 例外処理。
            // 1. 途中で、認証エラーした場合
            // 2. そのた、 web key が解除されて、 null reference になったとき
            try
            {
                CpLog.Debug($"REST API Request : {info} ", ConsoleColor.Gray);

                // リセット
                Reset();

                // http header の解析　authは、root handler1 を use するhandlerで利用する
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

                // HTTPサーバのレスポンス作成  　write bodyの値は上記のProcessData()で入力されたresult値
                var jsonString = _result.ToJson();
                // Logs the character count; the Content-Length sent below is the UTF-8 byte count,
                // which is larger when the JSON holds multibyte text.
                CpLog.Debug($"HandleRequest result(json): {jsonString.Length} chars", ConsoleColor.Gray);

                // writeするための文字列をバイトデータに変換する
                var buffer = Encoding.UTF8.GetBytes(jsonString);
                
                // まず、bodyのサイズをContent-Lengthヘッダで通知
                response.ContentLength64 = buffer.Length;
                // bodyを送信
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.OutputStream.Flush();
            }
            catch (UnauthorizedException ex)
            {
                // 401 認証エラー
                var handler = new UnauthorizedErrorRequestHandler();
                // The delegated handler writes an HTML 401 page to the same response, so a client
                // expecting JSON gets text/html on this path.
                handler.HandleRequest(info, response);
                CpLog.Err("Exception: " + ex.Message, ex, ConsoleColor.Red);
            }
            catch (ObjectDisposedException ex)
            {
                // "アプリが終了しました。"
                CpLog.Warn("Exception: " + ex.Message, ConsoleColor.Yellow);
                CpLog.Warn(ex.ToString(), ConsoleColor.Yellow);
            }
            catch (Exception ex)
            {
                // 500 内部サーバエラー
                var handler = new ServerErrorRequestHandler();
                // Every other exception, from the hooks, serialisation or the write, is turned
                // into the HTML 500 page by a fresh handler.
                handler.HandleRequest(info, response);
                CpLog.Err("Exception: " + ex.Message, ex, ConsoleColor.Red);
            }
            finally
            {
                // Runs on success and after every caught failure, which is why this handler closes
                // the stream here rather than with a using block.
                response.OutputStream.Close();
            }
        }
    }

    
}
