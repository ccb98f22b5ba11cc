/*
 * Models one mail account as a set of records: AccountDTO holds an ID, an in-memory RootMailbox
 * and four sub-records. One sub-record holds the shared type, name, address and password, and the
 * other three hold the POP3, IMAP and SMTP server settings. The JSON attributes decide what is
 * persisted, and Password and RootMailbox are left out. The ExpandableObjectConverter attribute
 * lets a property grid expand each sub-record. Copies are made by the Clone extension methods or
 * by a with-expression on AccountDTO, which goes through the protected copy constructor; both
 * paths build new sub-record instances, so an edited copy does not share them with its source.
 */
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Protocols;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalsanix.Mail.Models;

/// <summary>
/// 全てのメールアカウントが共通で持つ基本情報。
/// 窓口プロトコル（POP3/IMAP）と送信プロトコル（SMTP）を含まないのが特徴。
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public record BaseAccountDTO
{
    /// <summary>
    /// Stored as the enum member name through JsonStringEnumConverter; the SSL options in the
    /// protocol records carry no converter here, so their form follows the serializer options.
    /// </summary>
    [JsonPropertyName("account_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EnumAccountType AccountType { get; set; } = EnumAccountType.None;

    [JsonPropertyName("account_name")]
    public string AccountName { get; set; } = string.Empty;

    [JsonPropertyName("mail_address")]
    public string MailAddress { get; set; } = string.Empty;

    /// <summary>
    /// Left out of JSON, so an account read back from JSON has an empty password.
    /// </summary>
    [JsonIgnore]
    public string Password { get; set; } = string.Empty;

    public BaseAccountDTO()
    {
        AccountType = EnumAccountType.None;
        AccountName = "";
        MailAddress = "";
        Password = "";
    }

    /// <summary>
    /// Replaces the record's generated member list, so ToString shows the type, name and address
    /// but never the password.
    /// </summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"AccountType = {AccountType}, AccountName = {AccountName}, MailAddress = {MailAddress}");
        return true;
    }
}

/// <summary>
/// POP3プロトコルの固有情報（窓口情報のみ）。
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public record Pop3AccountDTO
{
    [JsonPropertyName("pop3_host")]
    public string Pop3Host { get; set; } = string.Empty;

    [JsonPropertyName("pop3_port")]
    public int Pop3Port { get; set; }

    [JsonPropertyName("pop3_ssl")]
    public EnumSslOption Pop3Ssl { get; set; }

    /// <summary>
    /// Defaults to implicit TLS on POP3.DEFAULT_SSL_PORT, 995, rather than the plain port 110.
    /// </summary>
    public Pop3AccountDTO()
    {
        Pop3Host = "";
        Pop3Port = POP3.DEFAULT_SSL_PORT;
        Pop3Ssl = EnumSslOption.SslOnConnect;
    }
}

/// <summary>
/// IMAPプロトコルの固有情報（窓口情報のみ）。
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public record ImapAccountDTO
{
    [JsonPropertyName("imap_host")]
    public string ImapHost { get; set; } = string.Empty;

    [JsonPropertyName("imap_port")]
    public int ImapPort { get; set; }

    [JsonPropertyName("imap_ssl")]
    public EnumSslOption ImapSsl { get; set; }

    public ImapAccountDTO()
    {
        ImapHost = "";
        ImapPort = IMAP.DEFAULT_SSL_PORT;
        ImapSsl = EnumSslOption.SslOnConnect;
    }
}

/// <summary>
/// SMTPプロトコルの固有情報（窓口情報のみ）。
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public record SmtpAccountDTO
{
    [JsonPropertyName("smtp_host")]
    public string SmtpHost { get; set; } = string.Empty;

    [JsonPropertyName("smtp_port")]
    public int SmtpPort { get; set; }

    [JsonPropertyName("smtp_ssl")]
    public EnumSslOption SmtpSsl { get; set; }

    /// <summary>
    /// SMTP instead defaults to STARTTLS on the submission port 587, not port 25.
    /// </summary>
    public SmtpAccountDTO()
    {
        SmtpHost = "";
        SmtpPort = SMTP.DEFAULT_SUBMISSION_PORT;
        SmtpSsl = EnumSslOption.StartTls;
    }
}

public record AccountDTO
{
    public AccountDTO()
    {
        ID = 0;
        BaseAccount = new BaseAccountDTO();
        Pop3Account = new Pop3AccountDTO();
        ImapAccount = new ImapAccountDTO();
        SmtpAccount = new SmtpAccountDTO();
    }


    /// <summary>
    /// Called by with-expressions; without it a copy would share the sub-record instances, so each
    /// one is cloned. A null RootMailbox becomes a new Mailbox, while a null sub-record makes its
    /// Clone throw ArgumentNullException.
    /// </summary>
    protected AccountDTO(AccountDTO src)
    {
        RootMailbox = src.RootMailbox?.Clone() ?? new Mailbox();
        ID = src.ID;
        BaseAccount = src.BaseAccount.Clone();
        Pop3Account = src.Pop3Account.Clone();
        ImapAccount = src.ImapAccount.Clone();
        SmtpAccount = src.SmtpAccount.Clone();
    }

    /// <summary>
    /// Not serialized, so after deserialization this is the empty Mailbox from the initializer;
    /// being init-only, it can be set only during construction, as both copy paths do.
    /// </summary>
    [JsonIgnore]
    public Mailbox RootMailbox { get; init; } = new Mailbox();

    [JsonPropertyName("ID")]
    public long ID { get; set; }
    public BaseAccountDTO BaseAccount { get; set; } = new BaseAccountDTO();
    public Pop3AccountDTO Pop3Account { get; set; } = new Pop3AccountDTO();
    public ImapAccountDTO ImapAccount { get; set; } = new ImapAccountDTO();
    public SmtpAccountDTO SmtpAccount { get; set; } = new SmtpAccountDTO();
}

public static class BaseAccountDTOExtensions
{
    /// <summary>
    /// Copies every member, Password included; all members are strings or an enum, so a flat copy
    /// is complete, and the protocol Clone methods below follow the same rule.
    /// </summary>
    public static BaseAccountDTO Clone(this BaseAccountDTO src)
    {
        if (src == null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        return new BaseAccountDTO
        {
            AccountType = src.AccountType,
            AccountName = src.AccountName,
            MailAddress = src.MailAddress,
            Password = src.Password,
        };
    }
}

public static class Pop3AccountDTOExtensions
{
    public static Pop3AccountDTO Clone(this Pop3AccountDTO src)
    {
        if (src == null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        return new Pop3AccountDTO
        {
            Pop3Host = src.Pop3Host,
            Pop3Port = src.Pop3Port,
            Pop3Ssl = src.Pop3Ssl,
        };
    }
}

public static class ImapAccountDTOExtensions
{
    public static ImapAccountDTO Clone(this ImapAccountDTO src)
    {
        if (src == null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        return new ImapAccountDTO
        {
            ImapHost = src.ImapHost,
            ImapPort = src.ImapPort,
            ImapSsl = src.ImapSsl,
        };
    }
}

public static class SmtpAccountDTOExtensions
{
    public static SmtpAccountDTO Clone(this SmtpAccountDTO src)
    {
        if (src == null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        return new SmtpAccountDTO
        {
            SmtpHost = src.SmtpHost,
            SmtpPort = src.SmtpPort,
            SmtpSsl = src.SmtpSsl,
        };
    }
}


public static class AccountDtoExtensions
{
    /// <summary>
    /// Gives the same result as the copy constructor but goes through the public constructor and
    /// initializers, so the defaults that constructor creates are replaced at once.
    /// </summary>
    public static AccountDTO Clone(this AccountDTO src)
    {
        if (src == null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        return new AccountDTO
        {
            RootMailbox = src.RootMailbox?.Clone() ?? new Mailbox(),
            ID = src.ID,
            BaseAccount = src.BaseAccount.Clone(),
            Pop3Account = src.Pop3Account.Clone(),
            ImapAccount = src.ImapAccount.Clone(),
            SmtpAccount = src.SmtpAccount.Clone(),
        };
    }
}
