/*
 * Holds one account's mail settings as a mutable record; the parameterless constructor sets the
 * string defaults, and the copy constructor backs `with` expressions and cloning.
 */
namespace Dalsanix.Mail.Models;

public record AccountOptionsDTO
{

    public long ID { get; set; }
    public long AccountId { get; set; }
    public int SavingOption { get; set; }
    public int MailSavingDays { get; set; }
    public int MailSavingMails { get; set; }
    public string MailFormat { get; set; }
    public string Signature { get; set; }
    public string ViewFormat { get; set; }
    public string DetailHeaderFields { get; set; }
    public string ListColumns { get; set; }
    public int JunkRetentionDays { get; set; }

    public AccountOptionsDTO()
    {
        // Numeric settings such as SavingOption and JunkRetentionDays stay at zero here; only the
        // strings get defaults.
        MailFormat = string.Empty;
        Signature = string.Empty;
        ViewFormat = "text";
        // Comma-separated field names, in display order.
        DetailHeaderFields = "subject,from,to,date";
        ListColumns = "starred,subject,from,to,date";
    }

    /// <summary>
    /// The record's `with` expression calls this constructor, so any new property must also be
    /// copied here.
    /// </summary>
    protected AccountOptionsDTO(AccountOptionsDTO original)
    {
        ID = original.ID;
        AccountId = original.AccountId;
        SavingOption = original.SavingOption;
        MailSavingDays = original.MailSavingDays;
        MailSavingMails = original.MailSavingMails;
        MailFormat = original.MailFormat;
        Signature = original.Signature;
        ViewFormat = original.ViewFormat;
        DetailHeaderFields = original.DetailHeaderFields;
        ListColumns = original.ListColumns;
        JunkRetentionDays = original.JunkRetentionDays;
    }
}
