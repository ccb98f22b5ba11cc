/*
 * Converts a request body into a flat PostData map according to its ContentType. URL-encoded forms
 * are decoded with HttpUtility.ParseQueryString. A JSON object body is read one level deep. Plain
 * text, multipart and unknown types give an empty map. Invalid JSON is swallowed and leaves the
 * map empty, because JsonDocument.Parse fails before any entry is added.
 */
using System.Text;
using System.Text.Json;
using System.Web;

using Dalsanix.Http.Constants;

namespace Dalsanix.Http.Http;

public class PostDataParser
{
    public static PostData Parse(string request_body, ContentType ctype)
    {
        var post = new PostData();

        if (ctype == null)
        {
            return post; // nothing to parse
        }

        switch (ctype.Type)
        {
            case EnumContentType.TextPlain:
                break;

            case EnumContentType.FormUrlEncoded:
                {
                    var items = HttpUtility.ParseQueryString(request_body);
                    // A repeated key arrives as one comma-joined value, so a=1&a=2 gives a =
                    // "1,2". A segment with no name, such as a bare "flag", has a null key and is
                    // dropped.
                    foreach (var key in items.AllKeys)
                    {
                        var value = items[key] ?? string.Empty;
                        if (key != null && key != string.Empty)
                        {
                            post[key] = value;
                        }
                    }
                }
                break;

            case EnumContentType.Json:
                ParseJsonBody(request_body, post);
                break;

            case EnumContentType.MultipartFormData:
                break;
        }

        return post;
    }

    private static void ParseJsonBody(string request_body, PostData data)
    {
        if (string.IsNullOrWhiteSpace(request_body))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(request_body);
            // A top-level array or scalar produces no entries.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (var property in doc.RootElement.EnumerateObject())
            {
                // Only scalars are kept. Strings are stored as decoded text, numbers as their raw
                // JSON text (so 1.50 stays "1.50"), and booleans as true or false. Nulls, arrays
                // and nested objects are skipped.
                var value = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null
                };

                // If a property name repeats, the last value wins.
                if (value != null && !string.IsNullOrEmpty(property.Name))
                {
                    data[property.Name] = value;
                }
            }
        }
        catch (JsonException)
        {
            // 不正な JSON は無視する
        }
    }

    /// <summary>
    /// Encodes the input with from_encoding, converts those bytes to to_encoding, then decodes them
    /// with to_encoding.
    /// </summary>
    private static string ConvertEncoding(string input, Encoding from_encoding, Encoding to_encoding)
    {
        return to_encoding.GetString(Encoding.Convert(from_encoding, to_encoding, from_encoding.GetBytes(input)));
    }

}
