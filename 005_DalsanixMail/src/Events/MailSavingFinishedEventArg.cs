/*
 * Event data for the end of saving mail for one account, with the total count.
 */
namespace Dalsanix.Mail.Events;

public class MailSavingFinishedEventArg : EventArgs
{
    private string _account;
    private int _total;

    public string Account
    {
        get => _account;
        set => _account = value;
    }

    public int Total
    {
        get => _total;
        set => _total = value;
    }
    public MailSavingFinishedEventArg()
    {
        _account = string.Empty;
        _total = 0;
    }
    /// <summary>
    /// Both constructors leave Account non-null, though the setter accepts null afterwards.
    /// </summary>
    public MailSavingFinishedEventArg(string account, int total)
    {
        _account = account ?? string.Empty;
        _total = total;
    }
}
