/*
 * Event data with one account's receive result, error text and number of mails saved.
 */
using Dalsanix.Mail.Constants;

namespace Dalsanix.Mail.Events;

public class MailReceiveOutcomeEventArg : EventArgs
{
    public string Account { get; }
    public EnumReceiveResult Result { get; }
    public string Error { get; }
    public int SavedCount { get; }
    /// <summary>
    /// TaskId is the only settable value and starts empty.
    /// </summary>
    public string TaskId { get; set; } = string.Empty;

    public MailReceiveOutcomeEventArg(string account, EnumReceiveResult result, string error, int savedCount)
    {
        // A null account becomes empty, but error is stored as given and may be null.
        Account = account ?? string.Empty;
        Result = result;
        Error = error;
        SavedCount = savedCount;
    }
}
