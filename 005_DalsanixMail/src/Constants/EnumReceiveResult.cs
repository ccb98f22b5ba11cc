/*
 * Outcome of one receive run, carried by MailReceiveOutcomeEventArg.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumReceiveResult
{
    Success,
    Failed,
    Skipped,
}
