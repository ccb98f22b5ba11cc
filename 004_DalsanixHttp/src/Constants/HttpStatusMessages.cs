/*
 * Turns EnumHttpStatusCode values into reason phrases for status lines. FromStatusCode looks the
 * code up in a static dictionary and returns "Unknown" for any code it does not contain, including
 * EnumHttpStatusCode.Unknown.
 */
namespace Dalsanix.Http.Constants;

public class HttpStatusMessages
{
    public static readonly string UNKNOWN = "Unknown";
    public static readonly string OK = "OK";
    public static readonly string UNAUTHORIZED = "Unauthorized";
    public static readonly string NOT_FOUND = "Not Found";
    public static readonly string INTERNAL_SERVER_ERROR = "Internal Server Error";

    private static Dictionary<EnumHttpStatusCode, string> _map = new Dictionary<EnumHttpStatusCode, string>(){
        {EnumHttpStatusCode.OK, OK},
        {EnumHttpStatusCode.UNAUTHORIZED, UNAUTHORIZED},
        {EnumHttpStatusCode.NOT_FOUND, NOT_FOUND},
        {EnumHttpStatusCode.INTERNAL_SERVER_ERROR, INTERNAL_SERVER_ERROR}
    };

    public static string FromStatusCode(EnumHttpStatusCode status)
    {
        return _map.ContainsKey(status) ? _map[status] : UNKNOWN;
    }
}
