// MailDemo: StormComposition.Create が組む CupperFacade だけを通して、渡されたメールサーバで
// アカウント（POP3 または IMAP、SMTP 付き）を保存し、自分宛てに 1 通送り、受信して受信箱を一覧し、
// 送ったメールの本文を表示する。メールDB・鍵は実行ごとの temp フォルダ（CUPPER_MAILDB）に置く。
using CupperReputation;
using CupperStorm;
using Dalsanix.Core;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;

var opt = new Dictionary<string, string>();
// Reads options as --name value pairs. A trailing name with no value is dropped, and a repeated
// name keeps its last value, e.g. "--imap h:993 --user a" gives imap=h:993 and user=a.
for (var i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
// If both --imap and --pop3 are given, IMAP is used.
bool imap = opt.ContainsKey("imap");
if (!(imap || opt.ContainsKey("pop3")) || !opt.ContainsKey("smtp") || !opt.ContainsKey("user") || !opt.ContainsKey("password"))
{
    Console.Error.WriteLine("usage: MailDemo (--pop3 HOST:PORT | --imap HOST:PORT) --smtp HOST:PORT --user ADDRESS --password PASS [--ssl None|Auto|SslOnConnect|StartTls]");
    // Exit code 2 means bad arguments, 1 means the mail did not arrive, and 0 means success.
    return 2;
}
var (recvHost, recvPort) = HostPort(opt[imap ? "imap" : "pop3"]);
var (smtpHost, smtpPort) = HostPort(opt["smtp"]);
// Case-insensitive parse of --ssl, defaulting to Auto; an unknown name throws.
var ssl = Enum.Parse<EnumSslOption>(opt.GetValueOrDefault("ssl", "Auto"), true);
var type = imap ? EnumAccountType.IMAP : EnumAccountType.POP3;
string user = opt["user"];

// Each run gets a fresh folder, so the mail DB and key of separate runs never mix; the finally
// block deletes it.
var dir = Path.Combine(Path.GetTempPath(), "MailDemo_" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(dir);
// Set before InitializeSchema and any connection, so everything that follows uses the database in
// the temp folder.
Environment.SetEnvironmentVariable("CUPPER_MAILDB", Path.Combine(dir, "cupper_mail.db"));
try
{
    CupperMailDB.InitializeSchema();
    CryptoUtil.Init(Path.Combine(dir, "key.dat"));  // アカウントのパスワードは暗号化して保存される
    // 評判DBは使わない（更新しないので manifest URL は読まれない）
    var facade = StormComposition.Create(new ProReputationScanner(Path.Combine(dir, "reputation"), new HttpClient(), "http://127.0.0.1:9/reputation-manifest.json"));

    // 1. アカウントを保存する
    await facade.AccountManager.SaveAccountWithOptionsAsync(new AccountDTO
    {
        BaseAccount = new BaseAccountDTO { AccountType = type, AccountName = "demo", MailAddress = user, Password = opt["password"] },
        Pop3Account = new Pop3AccountDTO { Pop3Host = recvHost, Pop3Port = recvPort, Pop3Ssl = ssl },
        ImapAccount = new ImapAccountDTO { ImapHost = recvHost, ImapPort = recvPort, ImapSsl = ssl },
        SmtpAccount = new SmtpAccountDTO { SmtpHost = smtpHost, SmtpPort = smtpPort, SmtpSsl = ssl },
    }, new AccountOptionsDTO { SavingOption = (int)EnumSavingOption.SaveAndDeleteByDate, MailSavingDays = 0 });  // 0 日 = サーバから消さない
    // Reloads after saving so that FindByMailAddress sees the new account and its ID.
    using (var conn = MailDbConnection.OpenConnection()) await facade.AccountManager.ReloadAsync(conn);
    int id = (int)facade.AccountManager.FindByMailAddress(user).ID;
    Console.WriteLine($"saved {type} account {user} (id {id})");

    // 2. 自分宛てに送る（送信済みコピーも保存）
    string subject = "MailDemo " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    // The collection initializer makes the user's own address the only recipient.
    await facade.SendAndSaveSentAsync(id, new SendMessageDTO { To = { user }, Subject = subject, Body = "Hello from MailDemo via CupperFacade." });
    Console.WriteLine($"sent \"{subject}\" to {user}");

    // 3. 届くまで受信を繰り返す（最大 30 秒）
    EmailDTO? mine = null;
    List<EmailDTO> inbox = new();
    // Polls every 500 ms until the subject shows up or 30 seconds pass. The delay is the loop's
    // step, so the first receive runs at once.
    for (var until = DateTime.UtcNow.AddSeconds(30); mine is null && DateTime.UtcNow < until; await Task.Delay(500))
    {
        int added = await facade.ReceiveOnceAsync(id);
        if (added > 0) Console.WriteLine($"received {added} new mail(s)");
        using var conn = MailDbConnection.OpenConnection();
        // Re-reads the inbox on a new connection each pass, so inbox holds the latest result even
        // when the loop times out.
        inbox = await facade.GetMailsAsync(conn, type, id, 0, 20, "inbox");
        // Matches the exact subject, which includes the send time to the second, to tell this
        // run's message from earlier ones.
        mine = inbox.FirstOrDefault(m => m.Subject == subject);
    }

    // 4. 受信箱の一覧
    Console.WriteLine($"inbox ({inbox.Count} shown):");
    foreach (var m in inbox) Console.WriteLine($"  #{m.ID} {m.ReceivedDate:yyyy-MM-dd HH:mm}  {string.Join(", ", m.From)}  {m.Subject}");
    if (mine is null)
    {
        Console.Error.WriteLine("the message sent did not arrive within 30 s");
        return 1;
    }

    // 5. 送ったメールの本文（ヘッダだけ保存されていればサーバから取り寄せる）
    var full = await facade.LoadMailWithBodyAsync((int)mine.ID);
    Console.WriteLine($"body of #{mine.ID} \"{full!.Subject}\":");
    // Prints the plain text body when it has any text, otherwise the HTML body.
    Console.WriteLine(full.TextBody.Length > 0 ? full.TextBody.TrimEnd() : full.HtmlBody);
    return 0;
}
finally
{
    // Only IOException is swallowed, so a locked file just leaves the folder behind.
    try { Directory.Delete(dir, true); } catch (IOException) { }
}

// Splits at the last colon, so "host:587" gives ("host", 587). A value without a colon throws.
static (string Host, int Port) HostPort(string s)
{
    int colon = s.LastIndexOf(':');
    return (s[..colon], int.Parse(s[(colon + 1)..]));
}
