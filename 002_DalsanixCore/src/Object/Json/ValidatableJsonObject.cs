/*
 * Adds a Validate hook, empty by default, and helper checks that subclasses call from it. Each
 * helper throws JsonObjectValidationException with a message that begins with the runtime type's
 * full name and names the field.
 */
using System.Net;
using Dalsanix.Core.Exceptions;
namespace Dalsanix.Core.Object.Json;
/// <summary>
/// バリデーション機能つきのJsonObject
/// </summary>
public abstract class ValidatableJsonObject : JsonObject
{
    public ValidatableJsonObject() {}
    public ValidatableJsonObject(Guid guid):base(guid){}

    /// <summary>
    /// Does nothing by default, so a subclass that does not override it passes validation.
    /// </summary>
    public virtual void Validate() {}
    
    public void ThrowIfZero(long value, string field_name)
    {
        var type_name = GetType().FullName;
        if (value ==0)
        {
            throw new JsonObjectValidationException($"[{type_name}] '{field_name}' is not allowed to be zero: value={value}");
        }
    }
    public void ThrowIfMinus(long value, string field_name)
    {
        var type_name = GetType().FullName;
        if (value < 0)
        {
            throw new JsonObjectValidationException($"[{type_name}] '{field_name}' is not allowed to be minus: value={value}");
        }
    }
    /// <summary>
    /// Combines the zero and minus checks: 0 and -1 both throw, and 1 passes.
    /// </summary>
    public void ThrowIfZeroOrMinus(long value, string field_name)
    {
        var type_name = GetType().FullName;
        if (value <= 0)
        {
            throw new JsonObjectValidationException($"[{type_name}] '{field_name}' is not allowed to be zero nor minus: value={value}");
        }
    }
    public void ThrowIfNull(object? value, string field_name)
    {
        var type_name = GetType().FullName;
        if (value == null)
        {
            throw new JsonObjectValidationException($"[{type_name}] '{field_name}' is not allowed to be null.");
        }
    }
    /// <summary>
    /// value must not be null, because Length would throw, so callers run ThrowIfNull first.
    /// </summary>
    public void ThrowIfEmpty(string value, string field_name)
    {
        var type_name = GetType().FullName;
        if (value.Length == 0)
        {
            throw new JsonObjectValidationException($"[{type_name}] '{field_name}'(string) is not allowed to be empty.");
        }
    }
    /// <summary>
    /// 与えられた文字列が指定したenum型に含まれているか確認します
    /// </summary>
    public void ThrowIfNotEnumDefined(Type type, string value, string field_name)
    {
        var type_name = GetType().FullName;
        // With a string argument, Enum.IsDefined matches member names case-sensitively, so "high"
        // fails for a member High. It throws ArgumentException if type is not an enum.
        if (!Enum.IsDefined(type, value))
        {
            throw new JsonObjectValidationException($"[{type_name}] '{value}' is not defined in enum: {type}: field='{field_name}'");
        }
    }
    /// <summary>
    /// 与えられた文字列がIPアドレスであるかどうか確認します
    /// </summary>
    /// <exception cref="JsonObjectValidationException"></exception>
    public void ThrowIfNotIpAddress(string value, string field_name)
    {
        var type_name = GetType().FullName;
        if (!IPAddress.TryParse(value, out var address))
        {
            throw new JsonObjectValidationException($"[{type_name}] '{field_name}' must be an IP address.");
        }
    }
}
