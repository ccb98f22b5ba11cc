/*
 * Splits a Content-Type header on semicolons into a media type and name=value attributes, and
 * returns them as a ContentType. A null header gives the text/plain default.
 */
using System.Linq;

using Dalsanix.Http.Constants;

namespace Dalsanix.Http.Http;

public class ContentTypeHeaderParser
{
    public static ContentType Parse(string? header_value)
    {
        if (header_value == null)
        {
            return ContentType.Default;
        }

        var items = header_value.Split(';');
        var ctype = ContentType.FromString(items.FirstOrDefault() ?? string.Empty);

        for (int i = 1; i < items.Length; i++)
        {
            var item = items[i];
            var eq_index = item.IndexOf('=');
            // A segment with no '=', or with '=' as its first character, is skipped. When a key
            // repeats, the later value overwrites the earlier one.
            if (eq_index > 0)
            {
                var key = item.Substring(0, eq_index).Trim();
                // The segment ' boundary="abc"' gives the key boundary and the value abc. Keys
                // keep their original case.
                var value = item.Substring(eq_index + 1).Trim().Trim('"');
                if (key.Length > 0)
                {
                    ctype.Attributes[key] = value;
                }
            }
        }

        return ctype;
    }

}
