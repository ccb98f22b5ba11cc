/*
 * Names the mail fields a rule can test. Attribute fields are written as "attr:" followed by an
 * attribute id; ForAttribute builds that form and TryParseAttribute reads it back.
 */
using System.Globalization;

namespace Dalsanix.Mail.Constants;

public static class RuleFieldNames
{
    public const string Subject = "subject";
    public const string From = "from";
    public const string To = "to";
    public const string Date = "date";
    public const string IsRead = "is_read";
    public const string IsStarred = "is_starred";
    public const string HasAttachment = "has_attachment";
    public const string Replied = "replied";

    public const string AttrPrefix = "attr:";

    /// <summary>
    /// Gives false and id 0 for null, empty or unprefixed input. The prefix match is
    /// case-sensitive, so "ATTR:5" fails while "attr:5" gives 5. "attr:" alone also fails.
    /// </summary>
    public static bool TryParseAttribute(string field, out long attributeId)
    {
        attributeId = 0;
        if (string.IsNullOrEmpty(field)
            || !field.StartsWith(AttrPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The invariant culture keeps ids the same across locales. NumberStyles.Integer allows a
        // sign and surrounding spaces, so "attr:-3" gives -3.
        return long.TryParse(field.AsSpan(AttrPrefix.Length), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out attributeId);
    }

    public static string ForAttribute(long attributeId)
        => AttrPrefix + attributeId.ToString(CultureInfo.InvariantCulture);
}
