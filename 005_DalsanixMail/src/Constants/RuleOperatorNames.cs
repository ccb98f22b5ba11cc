/*
 * Operator tokens stored in rules. Comparisons use symbols, text tests use snake_case words, and
 * between and is_empty stand alone.
 */
namespace Dalsanix.Mail.Constants;

public static class RuleOperatorNames
{
    public const string Equal = "=";
    public const string NotEqual = "!=";
    public const string Contains = "contains";
    public const string StartsWith = "starts_with";
    public const string EndsWith = "ends_with";
    public const string GreaterThan = ">";
    public const string LessThan = "<";
    public const string GreaterEqual = ">=";
    public const string LessEqual = "<=";
    public const string Between = "between";
    public const string IsEmpty = "is_empty";
}
