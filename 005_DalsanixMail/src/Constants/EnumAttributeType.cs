/*
 * Value kinds for mail attributes; AttributeTypeNames holds their text names.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumAttributeType
{
    Int,
    Enum,
    Bool,
    Date,
    Decimal,
    Text,
}
