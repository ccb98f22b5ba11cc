/*
 * Request headers stored as a NameValueCollection, with a lookup that finds a header whose value
 * matches a regular expression.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Dalsanix.Http.Http;

public class HttpRequestHeaders : NameValueCollection
{
    public HttpRequestHeaders()
    : base()
    {
    }

    public HttpRequestHeaders(NameValueCollection headers)
    : base(headers)
    {
    }

    public HttpRequestHeaderMatchResult? Match(string header_key, string pattern)
    {
        // Walks the entries in order and compares names ignoring case. It returns the first entry
        // whose value matches the pattern, or null if none does. A null value is matched as an
        // empty string.
        for (int i = 0; i < Count; i++)
        {
            var key = GetKey(i) ?? string.Empty;
            var value = this[i] ?? string.Empty;

            if (string.Equals(key, header_key, StringComparison.OrdinalIgnoreCase))
            {
                var match = Regex.Match(value, pattern);
                if (match.Success)
                {
                    return new HttpRequestHeaderMatchResult(key, value, match);
                }
            }
        }

        return null;
    }

}
