namespace Dalsanix.Http.Routing;

/// <summary>
/// パス（"/api/ping" など）からハンドラへの対応表。
/// </summary>
public class RoutingMap : Dictionary<string, PathRequestHandler>
{
}
