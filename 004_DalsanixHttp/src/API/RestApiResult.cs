/*
 * JSON envelopes for REST responses, each holding a result code, a message and a payload. The list
 * form's payload is a list type S of JsonObject items; the other form's payload is a single
 * JsonObject.
 */
using System.Text.Json.Serialization;

using Dalsanix.Core.Object.Json;
using Dalsanix.Http.Constants;

namespace Dalsanix.Http.API;

public class RestApiListResult<S, T> : JsonObject
    where S : IList<T>
    where T : JsonObject
{
    /// <summary>
    /// Written as the enum member name, for example "OK" or "NG", not as a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EnumRestApiResultCode Result { get; set; }
    public string Message { get; set; } = string.Empty;
    public S? Payload { get; set; }
}

public class RestApiResult<T> : JsonObject
    where T : JsonObject
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EnumRestApiResultCode Result { get; set; }
    public string Message { get; set; } = string.Empty;
    public T? Payload { get; set; }
}
