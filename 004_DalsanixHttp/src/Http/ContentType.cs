/*
 * Holds a parsed Content-Type value: a media-type enum plus attribute pairs such as charset or
 * boundary. FromString recognises four media types, ignoring case and surrounding whitespace, and
 * turns anything else into Unknown. ContentTypeHeaderParser fills in the attributes afterwards
 * through the mutable Attributes dictionary.
 */
using System.Text;

using Dalsanix.Http.Constants;

namespace Dalsanix.Http.Http;

public class ContentType(EnumContentType type)
{
    private EnumContentType _type = type;
    public EnumContentType Type => _type;

    private Dictionary<string, string> _attributes = [];
    public Dictionary<string, string> Attributes => _attributes;

    /// <summary>
    /// Each access builds a new instance, so attributes added to one default never show up in a
    /// later one.
    /// </summary>
    public static ContentType Default => new ContentType(EnumContentType.TextPlain);

    public string? GetFieldValue(string key, string? default_value = null)
    {
        return _attributes.ContainsKey(key) ? _attributes[key] : default_value;
    }

    public static ContentType FromString(string str)
    {
        // A null string becomes empty and so maps to Unknown. For example, " Application/JSON "
        // maps to Json.
        return (str ?? string.Empty).Trim().ToLower() switch
        {
            "text/plain" => new ContentType(EnumContentType.TextPlain),
            "application/x-www-form-urlencoded" => new ContentType(EnumContentType.FormUrlEncoded),
            "application/json" => new ContentType(EnumContentType.Json),
            "multipart/form-data" => new ContentType(EnumContentType.MultipartFormData),
            _ => new ContentType(EnumContentType.Unknown),
        };
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var key in _attributes.Keys)
        {
            var item = _attributes[key];
            sb.Append($"[{key}]={item};");
        }
        // A Json type with charset=utf-8 prints as "Json;[charset]=utf-8;".
        return $"{_type};{sb}";
    }
}
