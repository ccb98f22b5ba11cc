/*
 * Serves one image file per handler instance. The file is chosen beforehand with
 * SetSuccessResponse or SetFailureResponse, which store a path that stays on the instance across
 * requests. HandleRequest follows the same Reset, hook, status and header sequence as the other
 * handlers. It then checks the stored path again and either streams the file bytes or answers 404.
 * The Content-Type follows the stored path's extension, so one handler can send an icon or a PNG
 * error image.
 */
using System.Net;
using System.Web;
using Dalsanix.Core;
using Dalsanix.Http.Constants;
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.Http;

namespace Dalsanix.Http.RequestHandlers.Image;

/// <summary>
/// アイコン画像ファイルを返すリクエストハンドラ
/// </summary>
public class ImageIconResultRequestHandler : RequestHandlerBase, PathRequestHandler
{
    //
    // 定数
    //
    private const string ERROR_IMAGE_PATH = "error.png";

    //
    // プロパティ
    //
    private string _image_path = string.Empty;
    /// <summary>
    /// The icon MIME type, or the PNG one when the path points at a PNG such as the default error
    /// image.
    /// </summary>
    protected override string ContentType => _image_path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/x-icon";
    
    /// <summary>
    /// 慣例。静的ファイルPathRequestHandlerとして、スタートアップで登録したディレクトリごとにインスタンスが作られる。
    /// </summary>
    public ImageIconResultRequestHandler()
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

    /// <summary>
    /// エラー時の独自レスポンス。指定の画像が無い場合は既定のエラー画像を使う
    /// </summary>
    /// <param name="error_image_path"></param>
    public PathRequestHandler SetFailureResponse(string error_image_path = ERROR_IMAGE_PATH)
    {
        // A null path also falls back here, since File.Exists returns false for null. The fallback
        // "error.png" is relative to the working directory and is not itself checked; if it is
        // missing, HandleRequest answers 404 later.
        if (error_image_path == string.Empty || !File.Exists(error_image_path))
        {
            error_image_path = ERROR_IMAGE_PATH;
        }

        _image_path = error_image_path;

        // Returns this so the call can be chained where a PathRequestHandler is expected.
        return this;
    }
    
    /// <summary>
    /// 画像ファイルを返す場合はこちら。
    /// </summary>
    /// <param name="image_path"></param>
    public PathRequestHandler SetSuccessResponse(string image_path)
    {
        if (!File.Exists(image_path))
        {
            // On a missing file the previously stored path is kept, because the assignment below
            // is skipped.
            throw new ImageNotFoundException("Image file not found: " + image_path);
        }

        _image_path = image_path;

        return this;
    }

    //
    // Public methods.
    //
    public void HandleRequest(HttpRequestInfo info, HttpServerResponse response)
    {
        // 例外処理。
        try
        {
            CpLog.Debug($"ICO Request : {info} ", ConsoleColor.Gray);

            Reset();

            ProcessHeaders(info);

            ProcessData(info);

            StatusMessage = HttpStatusMessages.FromStatusCode(StatusCode);
            
            // header のレスポンス作成
            SetUpResponse(response);

            response.AddHeader("Date", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("r"));
            response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");

            // body を作成
            if (string.IsNullOrEmpty(_image_path) || !File.Exists(_image_path))
            {
                // The path is rechecked on each request because the file can vanish after a Set
                // call. An unset, empty path also ends here with a 404 and no file read.
                CpLog.Warn($"アイコンファイルが見つかりません: '{_image_path}'", ConsoleColor.Yellow);
                TryWriteSimpleErrorResponse(response, 404, "404 Not Found");
                return;
            }

            // The whole file is read into memory, and its byte count becomes Content-Length; for
            // example, a 1,150-byte icon gives ContentLength64 1150.
            var buffer = File.ReadAllBytes(_image_path);
            
            response.ContentLength64 = buffer.Length;
            // The using declaration closes the stream after the flush when the method returns.
            using var responseStream = response.OutputStream;
            responseStream.Write(buffer, 0, buffer.Length);
            responseStream.Flush();
        }
        catch (UnauthorizedException ex)
        {
            CpLog.Err("UnauthorizedException: " + ex.Message, ex, ConsoleColor.Red);
            // The exception tag on ProcessHeaders marks it as the place a subclass throws this;
            // the client then gets 401 instead of the image.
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
            TryWriteSimpleErrorResponse(response, 500, "500 Internal Server Error");
        }
    }
}
