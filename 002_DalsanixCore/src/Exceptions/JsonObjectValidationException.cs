/*
 * Exception that carries only a message, thrown by the validation helpers of validatable JSON
 * objects.
 */
namespace Dalsanix.Core.Exceptions;
/// <summary>
/// JsonObjectクラスのValidateメソッドで投げられる例外
/// </summary>
public class JsonObjectValidationException : Exception
{
    public JsonObjectValidationException(string message) : base(message) { }
}
