/*
 * Reputation levels for a sender domain; Unknown is the default value.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumDomainReputation
{
    Unknown,
    Safe,
    Suspicious,
    Malicious,
}
