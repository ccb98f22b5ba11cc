/*
 * Event data for saving progress on one account, given as Current out of Total.
 */
namespace Dalsanix.Mail.Events;

public class MailSavingProgressEventArg : EventArgs
{
    private string _account;
    private int _current;
    private int _total;

    public string Account
    {
        get => _account;
        set => _account = value;
    }

    public int Current
    {
        get => _current;
        set => _current = value;
    }

    public int Total
    {
        get => _total;
        set => _total = value;
    }
    public MailSavingProgressEventArg()
    {
        _account = string.Empty;
        _current = 0;
        _total = 0;
    }
    /// <summary>
    /// A null account becomes empty here. The setters store any value, and nothing keeps Current
    /// within Total or either count from going negative.
    /// </summary>
    public MailSavingProgressEventArg(string account, int current, int total)
    {
        _account = account ?? string.Empty;
        _current = current;
        _total = total;
    }
}
