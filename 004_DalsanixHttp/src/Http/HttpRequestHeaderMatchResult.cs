/*
 * Immutable result of HttpRequestHeaders.Match: the header name, its value and the regex Match.
 */
using System.Text.RegularExpressions;

namespace Dalsanix.Http.Http;

public class HttpRequestHeaderMatchResult(string key, string value, Match match)
{
    private string _key = key;
    public string Key => _key;

    private string _value = value;
    public string Value => _value;

    private Match _match = match;
    public Match Match => _match;
}
