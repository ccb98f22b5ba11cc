/*
 * Converts attribute type names stored as text to EnumAttributeType and back, and tells whether a
 * type is numeric. Parse and ToName undo each other for the five named types. Any other name
 * parses to Text.
 */
namespace Dalsanix.Mail.Constants;

public static class AttributeTypeNames
{
    public const string Int = "int";
    public const string Enum = "enum";
    public const string Bool = "bool";
    public const string Date = "date";
    public const string Decimal = "decimal";
    public const string Text = "text";

    /// <summary>
    /// Matching is exact and case-sensitive, so "INT", " int" or null all fall to the default arm
    /// and give Text.
    /// </summary>
    public static EnumAttributeType Parse(string name)
        => name switch
        {
            Int => EnumAttributeType.Int,
            Enum => EnumAttributeType.Enum,
            Bool => EnumAttributeType.Bool,
            Date => EnumAttributeType.Date,
            Decimal => EnumAttributeType.Decimal,
            _ => EnumAttributeType.Text,
        };

    public static string ToName(EnumAttributeType type)
        => type switch
        {
            EnumAttributeType.Int => Int,
            EnumAttributeType.Enum => Enum,
            EnumAttributeType.Bool => Bool,
            EnumAttributeType.Date => Date,
            EnumAttributeType.Decimal => Decimal,
            _ => Text,
        };

    /// <summary>
    /// Only Int and Decimal count as numeric; Date does not.
    /// </summary>
    public static bool IsNumeric(EnumAttributeType type)
        => type is EnumAttributeType.Int or EnumAttributeType.Decimal;
}
