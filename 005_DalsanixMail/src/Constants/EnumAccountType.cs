/*
 * Protocol kinds for a mail account; None is the default value.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumAccountType
{
    None,
    POP3,
    IMAP,
}
