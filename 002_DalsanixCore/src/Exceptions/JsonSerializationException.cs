/*
 * Exception that CpJsonSerializer throws when serializing or deserializing fails, with the
 * underlying error kept as the inner exception.
 */
namespace Dalsanix.Core.Exceptions;
/// <summary>
/// CpObjectなどが不正なJSONだった場合のエラー
/// </summary>
public class JsonSerializationException : Exception
{
    public JsonSerializationException() { }
    public JsonSerializationException(string message) : base(message) { }
    public JsonSerializationException(string message,Exception inner) : base(message,inner) { }
}
