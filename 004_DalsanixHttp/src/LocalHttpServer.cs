/*
 * Runs a Kestrel server bound to the IPv4 loopback address on the given port. StartAsync builds
 * and starts the app and keeps it only on success; StopAsync stops and disposes it. Each request's
 * query and body become an HttpRequestInfo, which goes to validate and, if accepted, to the
 * handler Router resolves for the path. Dispatcher events fire on start, accept, receipt and stop.
 */
using System.Net;
using System.Text;

using Dalsanix.Core;
using Dalsanix.Http.Constants;
using Dalsanix.Http.@event;
using Dalsanix.Http.Http;
using Dalsanix.Http.Routing;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalsanix.Http;

/// <summary>
/// ループバック（127.0.0.1）だけで待ち受ける Kestrel の HTTP サーバ。
/// 各リクエストを HttpRequestInfo にして validate に通し、Router が選んだハンドラに渡す。
/// </summary>
public class LocalHttpServer(string webRoot, int port, Router router, Func<HttpRequestInfo, int> validate) : IHttpServer
{
    public delegate void HttpServerEventHandler(object sender, HttpServerEventArgs e);

    private readonly Router _router = router;
    private readonly Func<HttpRequestInfo, int> _validate = validate;
    private readonly HttpServerEventDispatcher _dispatcher = new();
    /// <summary>
    /// Null until StartAsync succeeds, and null again after StopAsync.
    /// </summary>
    private WebApplication? _app;

    public string WebRoot { get; } = webRoot;

    public int Port { get; } = port;

    public async Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, Port);
            // ハンドラは OutputStream へ同期で書く
            options.AllowSynchronousIO = true;
        });
        // Ctrl+C などのシグナルはアプリ側のホストに任せる
        builder.Services.AddSingleton<IHostLifetime, EmbeddedLifetime>();
        var app = builder.Build();
        app.Run(HandleAsync);

        try
        {
            await app.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CpLog.Err($"HTTP サーバを 127.0.0.1:{Port} で開始できませんでした: {ex.Message}", ex);
            // On failure the partly built app is disposed and false is returned, leaving _app
            // null.
            await app.DisposeAsync().ConfigureAwait(false);
            return false;
        }

        _app = app;
        CpLog.Info($"HTTP サーバ開始: http://127.0.0.1:{Port}/ (WebRoot={WebRoot})");
        _dispatcher.FireHttpServerEvent(EnumHttpServerEvent.StartListen, $"127.0.0.1:{Port}");
        return true;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var app = _app;
        // Cleared before awaiting, so a second Stop call returns at once instead of stopping the
        // app twice.
        _app = null;
        if (app == null)
        {
            return;
        }

        await app.StopAsync(cancellationToken).ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
        _dispatcher.FireHttpServerEvent(EnumHttpServerEvent.Stopped, $"127.0.0.1:{Port}");
    }

    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        _dispatcher.FireHttpServerEvent(EnumHttpServerEvent.Accepted, context.Connection.RemoteIpAddress?.ToString() ?? string.Empty);
        try
        {
            var get_data = new GetData();
            foreach (var pair in request.Query)
            {
                // Repeated query keys are joined with commas by StringValues.ToString; for
                // example, ?a=1&a=2 gives "1,2".
                get_data[pair.Key] = pair.Value.ToString();
            }

            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            // The whole body is read into memory as UTF-8 before validation runs.
            var body = await reader.ReadToEndAsync(context.RequestAborted).ConfigureAwait(false);
            var post_data = PostDataParser.Parse(body, ContentTypeHeaderParser.Parse(request.ContentType));

            var info = new HttpRequestInfo(request, get_data, post_data);
            _dispatcher.FireHttpServerEvent(EnumHttpServerEvent.RequestReceived, info.RawUrl ?? string.Empty);

            // 0 なら通過、それ以外はそのステータスで応答する
            var status = _validate(info);
            // For example, a validate result of 403 answers "403 Forbidden" as plain text and
            // skips routing.
            if (status != 0)
            {
                await WriteStatusAsync(context.Response, status).ConfigureAwait(false);
                return;
            }

            // An empty path is routed as "/".
            var handler = _router.Resolve(request.Path.HasValue ? request.Path.Value! : "/");
            handler.HandleRequest(info, new HttpServerResponse(context.Response));
        }
        catch (Exception ex) when (!context.RequestAborted.IsCancellationRequested)
        {
            CpLog.Err($"リクエスト処理中に例外が発生しました: {ex.Message}", ex);
            if (!context.Response.HasStarted)
            {
                await WriteStatusAsync(context.Response, 500).ConfigureAwait(false);
            }
        }
    }

    private static Task WriteStatusAsync(HttpResponse response, int status)
    {
        response.StatusCode = status;
        response.ContentType = "text/plain; charset=UTF-8";
        return response.WriteAsync($"{status} {ReasonPhrases.GetReasonPhrase(status)}");
    }

    /// <summary>
    /// シグナルを拾わない IHostLifetime（組み込みサーバ用）。
    /// </summary>
    private sealed class EmbeddedLifetime : IHostLifetime
    {
        /// <summary>
        /// Returning completed tasks means this lifetime neither waits for nor hooks Ctrl+C or
        /// shutdown signals.
        /// </summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
