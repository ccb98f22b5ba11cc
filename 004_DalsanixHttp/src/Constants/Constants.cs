/*
 * Enumerations shared by the HTTP layer. EnumHttpStatusCode values equal the numeric HTTP codes,
 * for example NOT_FOUND is 404.
 */
namespace Dalsanix.Http.Constants;

public enum EnumContentType
{
    Unknown,
    TextPlain,
    FormUrlEncoded,
    Json,
    MultipartFormData,
}

public enum EnumHttpServerEvent
{
    StartListen,
    Accepted,
    RequestReceived,
    Stopped,
}

public enum EnumHttpStatusCode
{
    Unknown = 0,
    OK = 200,
    UNAUTHORIZED = 401,
    NOT_FOUND = 404,
    INTERNAL_SERVER_ERROR = 500
}

public enum EnumRestApiResultCode
{
    Unknown,
    OK,
    NG,
}
