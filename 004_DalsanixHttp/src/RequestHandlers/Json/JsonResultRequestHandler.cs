/*
 * Reuses the JavaScript handler's whole pipeline and hooks, changing only the Content-Type to JSON
 * with a UTF-8 charset.
 */
using Dalsanix.Http.RequestHandlers.Js;

namespace Dalsanix.Http.RequestHandlers.Json;

/// <summary>
/// Httpサーバで使用するJSONを返すハンドラ
/// </summary>
public class JsonResultRequestHandler : JavaScriptResultRequestHandler
{
    protected override string ContentType => "application/json; charset=utf-8";

    public JsonResultRequestHandler()
    {}
}
