/*
 * Sets up a CupperFacade that uses a temporary mail database and the local test servers, and
 * shares it across every test in the "facade" collection. InitializeAsync runs in a fixed order.
 * It starts the servers only if they are not already running. It points CUPPER_MAILDB at the
 * temporary directory before the schema is created and initialises the crypto key. It then builds
 * the facade around a reputation scanner whose manifest port is closed. Finally it saves the POP3
 * and IMAP accounts and reloads the account manager so that it sees them. The static helpers read
 * settings from environment variables, put mail into a mailbox over IMAP and poll until a
 * condition holds.
 */
using System.Diagnostics;
using CupperReputation;
using CupperStorm;
using Dalsanix.App;
using Dalsanix.Core;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using MailKit.Net.Imap;
using MimeKit;

namespace Dalsanix.App.Tests;

[CollectionDefinition("facade")]
public class FacadeCollection : ICollectionFixture<FacadeFixture> { }

/// <summary>
/// StormComposition.Create で組み立てた CupperFacade を、temp のメールDB（CUPPER_MAILDB）と
/// tests/servers.sh のローカルサーバ（dovecot / aiosmtpd）に向けて用意する。
/// 2 つのアカウント: Pop = CUPPER_TEST_USER（SMTP の配送先）の POP3、Imap = CUPPER_TEST_IMAP_USER の IMAP。
/// </summary>
public sealed class FacadeFixture : IAsyncLifetime
{
    /// <summary>
    /// This is the upper bound for WaitUntilAsync, and so for WaitDeliveredAsync. At 100 ms per
    /// poll it allows roughly 300 checks before timing out.
    /// </summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Holds the state directory reported by servers.sh when this fixture started the servers. It
    /// stays null when they were already running, so DisposeAsync leaves them running.
    /// </summary>
    private string? _startedServers;

    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no dashes. Each fixture instance therefore gets
    /// its own directory.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "facade_" + Guid.NewGuid().ToString("N"));
    public string ReputationDir => Path.Combine(Dir, "reputation");
    public CupperFacade Facade { get; private set; } = null!;
    public int Pop { get; private set; }
    public int Imap { get; private set; }

    public async Task InitializeAsync()
    {
        // An existing IMAP port variable is taken to mean that the servers are already running and
        // their variables are exported. Otherwise StartServers launches them and sets the
        // variables that SaveAccountAsync and Env read below.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CUPPER_TEST_IMAP_PORT")))
            StartServers();
        Directory.CreateDirectory(Dir);
        // This is set before the schema is created and before any connection is opened, so all
        // mail data goes into the temporary directory.
        Environment.SetEnvironmentVariable("CUPPER_MAILDB", Path.Combine(Dir, "cupper_mail.db"));
        CupperMailDB.InitializeSchema();
        CryptoUtil.Init(Path.Combine(Dir, "key.dat"));  // アカウントのパスワードを暗号化して保存する
        // ClosedPort returns a port that was free and has been released. The manifest URL
        // therefore points at a port with no listener.
        var scanner = new ProReputationScanner(ReputationDir, new HttpClient(),
            $"http://127.0.0.1:{ClosedPort()}/reputation-manifest.json");
        Facade = StormComposition.Create(scanner);

        // The POP3 account uses CUPPER_TEST_USER, the address that SMTP delivers to. The IMAP
        // account uses its own user.
        Pop = await SaveAccountAsync("pop", EnumAccountType.POP3, Env("CUPPER_TEST_USER"));
        Imap = await SaveAccountAsync("imap", EnumAccountType.IMAP, Env("CUPPER_TEST_IMAP_USER"));
        // The reload runs after both accounts are saved, so the account manager sees the Pop and
        // Imap rows.
        using var conn = MailDbConnection.OpenConnection();
        await Facade.AccountManager.ReloadAsync(conn);
    }

    public Task DisposeAsync()
    {
        // Passing the saved state directory to "stop" shuts down only the servers this fixture
        // started.
        if (_startedServers != null)
            Process.Start(Path.Combine(RepoRoot, "tests", "servers.sh"), new[] { "stop", _startedServers })!.WaitForExit();
        // An IOException during the recursive delete is ignored so that teardown still completes.
        // Any other exception propagates.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    /// <summary>アカウントを SMTP 付きで保存し、その ID を返す。</summary>
    public async Task<int> SaveAccountAsync(string name, EnumAccountType type, string address, AccountOptionsDTO? options = null)
    {
        // All three protocol blocks are filled whatever the account type. Each port comes from an
        // environment variable, and Port throws if that variable is unset.
        var dto = new AccountDTO
        {
            BaseAccount = new BaseAccountDTO { AccountType = type, AccountName = name, MailAddress = address, Password = Env("CUPPER_TEST_PASSWORD") },
            Pop3Account = new Pop3AccountDTO { Pop3Host = "127.0.0.1", Pop3Port = Port("CUPPER_TEST_POP3_PORT"), Pop3Ssl = EnumSslOption.None },
            ImapAccount = new ImapAccountDTO { ImapHost = "127.0.0.1", ImapPort = Port("CUPPER_TEST_IMAP_PORT"), ImapSsl = EnumSslOption.None },
            SmtpAccount = new SmtpAccountDTO { SmtpHost = "127.0.0.1", SmtpPort = Port("CUPPER_TEST_SMTP_PORT"), SmtpSsl = EnumSslOption.None },
        };
        // 既定のオプション（日数 0 の日付指定）はサーバのメールを消さないので、テストどうしが互いのメールを消し合わない。
        await Facade.AccountManager.SaveAccountWithOptionsAsync(dto, options ?? new AccountOptionsDTO());
        // The new ID is found by looking up the mail address, so every account saved through this
        // helper needs a distinct address.
        return (int)Facade.AccountManager.FindByMailAddress(address).ID;
    }

    /// <summary>
    /// Returns the value only when it is set and non-empty. Both an unset and an empty variable
    /// throw, naming the variable.
    /// </summary>
    public static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
        : throw new InvalidOperationException(name + " is not set (tests/servers.sh)");

    /// <summary>
    /// int.Parse throws a FormatException if the variable is not a number.
    /// </summary>
    public static int Port(string name) => int.Parse(Env(name));

    public static int ClosedPort()
    {
        // Port 0 makes the OS pick a free loopback port. Stopping the listener right away leaves
        // that port closed when it is returned.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>利用者のメールボックスのフォルダへ IMAP APPEND でメールを置く。</summary>
    public static async Task<MimeMessage> AppendAsync(string userVar, string subject, string folder = "INBOX")
    {
        // The body repeats the subject, so text searches or WaitDeliveredAsync can find the mail
        // by its subject.
        var m = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "本文 " + subject } };
        m.From.Add(MailboxAddress.Parse("sender@example.test"));
        m.To.Add(MailboxAddress.Parse(Env(userVar)));
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", Port("CUPPER_TEST_IMAP_PORT"), MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(Env(userVar), Env("CUPPER_TEST_PASSWORD"));
        // INBOX uses the client's Inbox property. Any other name is looked up with GetFolderAsync,
        // so that folder must already exist on the server.
        var target = folder == "INBOX" ? client.Inbox : await client.GetFolderAsync(folder);
        await target.AppendAsync(new MailKit.AppendRequest(m));
        await client.DisconnectAsync(true);
        return m;
    }

    /// <summary>SMTP（aiosmtpd）の配送先 Maildir に needle を含むメールが届くまで待つ。</summary>
    public static Task WaitDeliveredAsync(string needle) => WaitUntilAsync(() => Task.FromResult(
        Directory.EnumerateFiles(Env("CUPPER_TEST_MAILDIR"), "*", SearchOption.AllDirectories)
            .Any(f => File.ReadAllText(f).Contains(needle))));

    /// <summary>
    /// The condition is checked at least once. After the deadline passes, the next false result
    /// throws a TimeoutException instead of waiting again.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var until = DateTime.UtcNow + Limit;
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("timed out");
            await Task.Delay(100);
        }
    }

    public static string RepoRoot
    {
        get
        {
            // Walks up from the test output directory until it reaches the directory that contains
            // Cupper.sln.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Cupper.sln"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>./test.sh の外（dotnet test 単独）ではサーバをここで起こす。</summary>
    private void StartServers()
    {
        // Standard output is redirected because servers.sh prints lines of the form "export
        // NAME=value", which are read below.
        var psi = new ProcessStartInfo(Path.Combine(RepoRoot, "tests", "servers.sh"), "start") { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        foreach (var line in p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only keeps any '=' inside a value intact.
            var kv = line.Replace("export ", "").Split('=', 2);
            Environment.SetEnvironmentVariable(kv[0], kv[1]);
        }
        // The whole output has already been read by this point, so waiting for the exit cannot
        // block on a full output pipe.
        p.WaitForExit();
        // This variable was just set from the script's output and is handed back to "stop" in
        // DisposeAsync.
        _startedServers = Environment.GetEnvironmentVariable("CUPPER_TEST_STATE_DIR");
    }
}
