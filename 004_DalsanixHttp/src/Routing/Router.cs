/*
 * Maps a request path to a handler. An exact match in the table from SetupStaticRoutings wins;
 * otherwise an existing file under wwwroot is served according to its extension; anything else
 * gets NotFound. Derived routers override SetupStaticRoutings and must call SetupRoutigns before
 * Resolve.
 */
using Dalsanix.Http.Exceptions;
using Dalsanix.Http.RequestHandlers.Css;
using Dalsanix.Http.RequestHandlers.Error;
using Dalsanix.Http.RequestHandlers.Html;
using Dalsanix.Http.RequestHandlers.Image;
using Dalsanix.Http.RequestHandlers.Js;
using Dalsanix.Http.RequestHandlers.Json;

namespace Dalsanix.Http.Routing;

/// <summary>
/// パスを、登録済みのハンドラ、wwwroot 配下のファイル、NotFound の順に解決する。
/// </summary>
public class Router(string wwwroot)
{
    /// <summary>
    /// Stored as a full path so that the prefix check in Resolve compares like with like.
    /// </summary>
    private readonly string _wwwroot = Path.GetFullPath(wwwroot);
    private RoutingMap? _static_routings;

    /// <summary>
    /// 派生クラスのコンストラクタから呼び、SetupStaticRoutings の表を取り込む。
    /// </summary>
    public void SetupRoutigns()
    {
        _static_routings = SetupStaticRoutings();
    }

    public virtual RoutingMap SetupStaticRoutings()
    {
        return new RoutingMap();
    }

    public PathRequestHandler Resolve(string path)
    {
        if (_static_routings == null)
        {
            throw new RoutingMapNotInitializedException("SetupRoutigns() が呼ばれていません。");
        }

        // Keys use the dictionary's default ordinal comparison, so "/API/ping" does not match
        // "/api/ping".
        if (_static_routings.TryGetValue(path, out var handler))
        {
            return handler;
        }

        // wwwroot の外を指すパスはファイルとして扱わない
        var file = Path.GetFullPath(Path.Combine(_wwwroot, path.TrimStart('/')));
        // The separator suffix stops a sibling folder such as wwwroot2 from passing the check. A
        // path like "/../secret.txt" resolves outside wwwroot and gets NotFound.
        if (!file.StartsWith(_wwwroot + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            return new NotFoundRequestHandler();
        }

        // Files are read on every call, so edits show on the next request. Extensions are
        // lowercased first, so ".HTML" also works.
        return Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" or ".htm" => new HtmlResultRequestHandler { Content = File.ReadAllText(file) },
            ".css" => new TextCssResultRequestHandler { Content = File.ReadAllText(file) },
            ".js" => new JavaScriptResultRequestHandler { Content = File.ReadAllText(file) },
            ".json" => new JsonResultRequestHandler { Content = File.ReadAllText(file) },
            ".svg" => new SvgResultRequestHandler { Content = File.ReadAllText(file) },
            ".png" => new ImagePngResultRequestHandler().SetSuccessResponse(file),
            ".ico" => new ImageIconResultRequestHandler().SetSuccessResponse(file),
            _ => new NotFoundRequestHandler(),
        };
    }
}
