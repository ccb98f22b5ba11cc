/*
 * Starts a real HTTP server on a free loopback port, with a router that maps one REST path to an
 * echo handler, and drives it through HttpClient. The tests check JSON payloads, error pages, a
 * header-driven validation hook, static-file content types, 404 answers and the release of the
 * port. The class fixture creates a temporary web root, builds the server through NewServer,
 * starts it once and tears everything down after the last test. All tests share that server and
 * directory, so a file one test writes stays visible to the others. The validation delegate
 * returns a status code, and 0 lets the request reach the handler.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dalsanix.Core.Object.Json;
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Rest;
using Dalsanix.Http.Routing;

namespace Dalsanix.Http.Tests;

public class EchoResult : JsonObject
{
    public string Get { get; set; } = string.Empty;
    public string Post { get; set; } = string.Empty;
}

/// <summary>GetData の q と PostData の text を返す。fail=auth / fail=boom で失敗させる。</summary>
public class EchoApiRequestHandler : RestApiResultRequestHandlerBase<EchoResult>
{
    /// <summary>
    /// Runs before ProcessData. The auth case throws UnauthorizedException, which the failure test
    /// expects to come back as a 401 error page; any other query passes.
    /// </summary>
    protected override void ProcessHeaders(HttpRequestInfo info)
    {
        if (info.GetData.GetStringValue("fail", "") == "auth") throw new UnauthorizedException("no token");
    }

    /// <summary>
    /// The boom case throws a plain exception, which the failure test expects as a 500 page. A
    /// missing q or text falls back to an empty string rather than failing.
    /// </summary>
    protected override void ProcessData(HttpRequestInfo info)
    {
        if (info.GetData.GetStringValue("fail", "") == "boom") throw new InvalidOperationException("boom");
        SetSuccessResponse(new EchoResult
        {
            Get = info.GetData.GetStringValue("q", ""),
            Post = info.PostData.GetStringValue("text", ""),
        });
    }
}

public class TestRouter : Router
{
    /// <summary>
    /// The base setup call runs inside the constructor, so routing is ready before the router is
    /// handed to the server.
    /// </summary>
    public TestRouter(string wwwroot) : base(wwwroot) => SetupRoutigns();

    public override RoutingMap SetupStaticRoutings()
    {
        var map = new RoutingMap();
        map.Add("/api/echo", new EchoApiRequestHandler());
        return map;
    }
}

public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets its own directory under the temp path; the N format gives 32 hex digits
    /// with no dashes, which keeps the name unique and free of separators.
    /// </summary>
    public string WebRoot { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "httptest_" + Guid.NewGuid().ToString("N"))).FullName;
    public LocalHttpServer Server { get; }
    public HttpClient Client { get; }

    public ServerFixture()
    {
        // X-Status ヘッダがあればその値で拒否する
        Server = LocalHttpServerTests.NewServer(WebRoot,
            info => int.TryParse(info.Headers["X-Status"], out var s) ? s : 0);
        // The client targets the port that NewServer picked, so the tests pass relative paths. The
        // 10-second timeout makes a request that never completes fail the test instead of stalling
        // the run.
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Server.Port}/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Fixture setup fails if StartAsync reports false, so no test runs against a port with no
    /// listener.
    /// </summary>
    public async Task InitializeAsync() => Assert.True(await Server.StartAsync());

    /// <summary>
    /// The client is disposed and the server stopped before the web root is deleted recursively, so
    /// nothing is still serving files from it.
    /// </summary>
    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Server.StopAsync();
        Directory.Delete(WebRoot, true);
    }
}

public class LocalHttpServerTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    internal static LocalHttpServer NewServer(string webRoot, Func<HttpRequestInfo, int> validate)
    {
        // Port 0 makes the OS choose a free loopback port. The probe is stopped right away and
        // only its port number is passed on to the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new LocalHttpServer(webRoot, port, new TestRouter(webRoot), validate);
    }

    /// <summary>
    /// Shared check for a successful REST answer: status 200, this exact content-type string and a
    /// Result of OK. It returns the Payload element so callers can assert single fields.
    /// </summary>
    private static async Task<JsonElement> PayloadOf(HttpResponseMessage res)
    {
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("text/json; charset=UTF-8", res.Content.Headers.ContentType!.ToString());
        var root = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("OK", root.GetProperty("Result").GetString());
        return root.GetProperty("Payload");
    }

    [Fact]
    public async Task RestHandlerAnswersJsonWithQueryValues()
    {
        // The query is percent-encoded UTF-8 with + standing for a space, so the assert checks
        // that both are decoded before the handler reads q.
        var payload = await PayloadOf(await fx.Client.GetAsync("api/echo?q=%E3%81%82+b"));
        Assert.Equal("あ b", payload.GetProperty("Get").GetString());
    }

    [Theory]
    [InlineData("text=h%C3%A9llo+w&x=1", "application/x-www-form-urlencoded")]
    [InlineData("{\"text\":\"héllo w\",\"x\":1}", "application/json")]
    public async Task PostBodyReachesPostData(string body, string contentType)
    {
        // The same text arrives in two encodings, percent-encoded form data and raw JSON. Both
        // must yield the same text value in PostData; the extra x field is ignored by the handler.
        var content = new StringContent(body, Encoding.UTF8, contentType);
        var payload = await PayloadOf(await fx.Client.PostAsync("api/echo", content));
        Assert.Equal("héllo w", payload.GetProperty("Post").GetString());
    }

    [Theory]
    [InlineData("fail=auth", HttpStatusCode.Unauthorized, "401 Unauthorized")]
    [InlineData("fail=boom", HttpStatusCode.InternalServerError, "500 Internal Server Error")]
    public async Task RestHandlerFailureGivesErrorPage(string query, HttpStatusCode status, string body)
    {
        // A failure must come back as a plain page whose whole body is the status text, not the
        // JSON envelope.
        var res = await fx.Client.GetAsync("api/echo?" + query);
        Assert.Equal(status, res.StatusCode);
        Assert.Equal(body, await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NonZeroValidateStatusIsAnswered()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/echo?q=x");
        // The fixture's delegate parses this header as 403. The server must answer with that
        // status itself, so the body never carries a handler payload.
        req.Headers.Add("X-Status", "403");
        var res = await fx.Client.SendAsync(req);
        Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
        Assert.DoesNotContain("Payload", await res.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("index.html", "text/html; charset=UTF-8")]
    [InlineData("css/site.css", "text/css")]
    [InlineData("app.js", "text/javascript")]
    [InlineData("data.json", "application/json; charset=utf-8")]
    [InlineData("img/logo.png", "image/png")]
    [InlineData("favicon.ico", "image/x-icon")]
    [InlineData("icon.svg", "image/svg+xml")]
    public async Task FileUnderWebRootIsServedWithItsHandlersContentType(string file, string contentType)
    {
        // Files are written into the shared web root just before the request, and parent folders
        // are created for nested paths such as css or img.
        var path = Path.Combine(fx.WebRoot, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = Encoding.UTF8.GetBytes("content of " + file);
        File.WriteAllBytes(path, bytes);

        var res = await fx.Client.GetAsync(file);

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal(contentType, res.Content.Headers.ContentType!.ToString());
        // The body must match the written bytes exactly, so the server may not transform the file.
        Assert.Equal(bytes, await res.Content.ReadAsByteArrayAsync());
    }

    [Theory]
    [InlineData("no/such/page.html")]
    [InlineData("notes.txt")]   // 対応する型のハンドラがない
    public async Task UnknownPathGives404(string path)
    {
        // notes.txt exists on disk in both cases, so the second case shows that a present file
        // with no matching type handler still gives 404.
        File.WriteAllText(Path.Combine(fx.WebRoot, "notes.txt"), "x");
        var res = await fx.Client.GetAsync(path);
        Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
    }

    [Fact]
    public async Task PortIsFreeAfterStopAsync()
    {
        // A second server on its own free port, so stopping it leaves the fixture's server
        // running. Its delegate always returns 0, so requests are never rejected.
        var server = NewServer(fx.WebRoot, _ => 0);
        Assert.True(await server.StartAsync());
        using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            // One request proves the listener is live before it is stopped.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"http://127.0.0.1:{server.Port}/none")).StatusCode);
        }

        await server.StopAsync();

        // Start throws if the stopped server still holds the port, which fails the test.
        var listener = new TcpListener(IPAddress.Loopback, server.Port);
        listener.Start();
        listener.Stop();
    }
}
