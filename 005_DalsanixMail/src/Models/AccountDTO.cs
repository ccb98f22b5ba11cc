using Dalsanix.Mail.Constants;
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
    [JsonPropertyName("account_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EnumAccountType AccountType { get; set; } = EnumAccountType.None;

    [JsonPropertyName("account_name")]
    public string AccountName { get; set; } = string.Empty;

    [JsonPropertyName("mail_address")]
    public string MailAddress { get; set; } = string.Empty;

    /// <summary>
    /// The password is never written to or read from JSON, so it must be stored and restored
    /// separately.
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
    /// Replaces the record's generated ToString body so Password is left out of printed output.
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

    public Pop3AccountDTO()
    {
        Pop3Host = "";
        // Defaults pair port 995 with SSL on connect; changing one without the other gives a
        // mismatched pair.
        Pop3Port = 995;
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
        // Defaults pair port 993 with SSL on connect, matching IMAP.DEFAULT_SSL_PORT.
        ImapPort = 993;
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

    public SmtpAccountDTO()
    {
        SmtpHost = "";
        // Defaults pair submission port 587 with STARTTLS, not SSL on connect.
        SmtpPort = 587;
        SmtpSsl = EnumSslOption.StartTls;
    }
}
