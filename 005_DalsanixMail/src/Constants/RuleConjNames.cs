/*
 * Conjunction names that join rule conditions.
 */
namespace Dalsanix.Mail.Constants;

public static class RuleConjNames
{
    public const string And = "AND";
    public const string Or = "OR";

    /// <summary>
    /// " or " and "OR" both give OR; null, empty, "and" or any other text gives AND.
    /// </summary>
    public static string Normalize(string conj)
        => string.Equals(conj?.Trim(), Or, StringComparison.OrdinalIgnoreCase) ? Or : And;
}
