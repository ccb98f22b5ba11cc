/*
 * A request parameter bag keyed by case-sensitive strings, with typed readers. Each reader returns
 * the caller's default when the key is missing or its text does not parse. For example,
 * GetIntValue on "12a" returns the default.
 */
using System.Text;

namespace Dalsanix.Http.Http;

public abstract class HttpData : Dictionary<string, string>
{
    public string GetStringValue(string key, string default_value)
    {
        return ContainsKey(key) ? this[key] : default_value;
    }

    public int GetIntValue(string key, int default_value)
    {
        if (!ContainsKey(key))
        {
            return default_value;
        }

        var ret = 0;
        return int.TryParse(this[key], out ret) ? ret : default_value;
    }

    public double GetDoubleValue(string key, int default_value)
    {
        if (!ContainsKey(key))
        {
            return default_value;
        }

        var ret = 0.0;
        return double.TryParse(this[key], out ret) ? ret : default_value;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var key in Keys)
        {
            var item = this[key];
            // Prints only the length of each value, never its content, for example [name]=<5
            // chars>;.
            sb.Append($"[{key}]=<{(item?.Length ?? 0)} chars>;");
        }
        return sb.ToString();
    }
}
