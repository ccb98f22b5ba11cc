using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace Dalsanix.Mail.Tests;

/// <summary>
/// The loopback servers started by tests/servers.sh (dovecot IMAP/POP3, aiosmtpd SMTP), read from
/// the CUPPER_TEST_* variables it exports. One mailbox per user: SMTP delivers to CUPPER_TEST_USER.
/// </summary>
internal static class MailServers
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    public static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
        : throw new InvalidOperationException($"{name} is not set: start the servers with `eval \"$(tests/servers.sh start)\"` or run ./test.sh");

    public static int Port(string name) => int.Parse(Env(name));

    public static BaseAccountDTO Base(string userVar, EnumAccountType type, string? password = null) => new()
    {
        AccountType = type, AccountName = "test", MailAddress = Env(userVar), Password = password ?? Env("CUPPER_TEST_PASSWORD"),
    };

    public static Pop3AccountDTO Pop3() => new() { Pop3Host = "127.0.0.1", Pop3Port = Port("CUPPER_TEST_POP3_PORT"), Pop3Ssl = EnumSslOption.None };
    public static ImapAccountDTO Imap() => new() { ImapHost = "127.0.0.1", ImapPort = Port("CUPPER_TEST_IMAP_PORT"), ImapSsl = EnumSslOption.None };
    public static SmtpAccountDTO Smtp(int? port = null) => new() { SmtpHost = "127.0.0.1", SmtpPort = port ?? Port("CUPPER_TEST_SMTP_PORT"), SmtpSsl = EnumSslOption.None };

    /// <summary>A loopback port nothing listens on.</summary>
    public static int ClosedPort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A message with a unique Message-ID, a text body and one attachment.</summary>
    public static MimeMessage NewMessage(string subject)
    {
        var body = new BodyBuilder { TextBody = $"本文 {subject}" };
        body.Attachments.Add("a.bin", new byte[] { 1, 2, 3, 4 }, new ContentType("application", "octet-stream"));
        var m = new MimeMessage { Subject = subject, Body = body.ToMessageBody() };
        m.From.Add(MailboxAddress.Parse("sender@example.test"));
        m.To.Add(MailboxAddress.Parse("rcpt@example.test"));
        return m;
    }

    /// <summary>Puts messages into a folder of the user's mailbox with IMAP APPEND (creating the folder if needed).</summary>
    public static async Task AppendAsync(string userVar, string folderName, params MimeMessage[] messages)
    {
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", Port("CUPPER_TEST_IMAP_PORT"), MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(Env(userVar), Env("CUPPER_TEST_PASSWORD"));
        IMailFolder folder;
        if (folderName == "INBOX") folder = client.Inbox;
        else
        {
            var root = client.GetFolder(client.PersonalNamespaces[0]);
            folder = (await root.GetSubfoldersAsync()).FirstOrDefault(f => f.Name == folderName) ?? await root.CreateAsync(folderName, true);
        }
        foreach (var m in messages) await folder.AppendAsync(m);
        await client.DisconnectAsync(true);
    }

    /// <summary>Waits until cond holds, failing after Limit.</summary>
    public static async Task WaitUntilAsync(Func<bool> cond, string what)
    {
        var end = DateTime.UtcNow + Limit;
        while (!cond())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"timed out waiting for {what}");
            await Task.Delay(50);
        }
    }
}
