using System.Net;
using System.Text.Json;
using Dalsanix.Core;
using CupperReputation;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Microsoft.Data.Sqlite;

namespace CupperStorm.Tests;

/// <summary>CupperStorm を別プロセスで起動して、README どおりの使い方で確かめる。</summary>
[Collection("storm")]
public class StormProgramTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "storm_" + Guid.NewGuid().ToString("N"));

    private string NewRoot(string name) => Path.Combine(_dir, name);
    private string MailDb => Path.Combine(_dir, "cupper_mail.db");

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task StartUpWritesProcDatRefusesASecondInstanceAndCtrlCRemovesIt()
    {
        using var storm = new StormProcess(NewRoot("a"), MailDb);
        var info = await storm.WaitStartedAsync();
        Assert.NotNull(info);
        Assert.Equal((storm.Port, storm.Pid), (info!.Port, info.Pid));
        Assert.False(string.IsNullOrEmpty(info.Token));

        using (var second = new StormProcess(NewRoot("b"), MailDb))
        {
            Assert.True(await second.WaitExitAsync());
            Assert.False(File.Exists(Path.Combine(second.DatDir, StormProcDat.FileName)));
            var log = Directory.GetFiles(Path.Combine(second.Root, "Storm", "logs"), "cupperstorm_*.log").Single();
            Assert.Contains("既に別の Cupper プロセス", File.ReadAllText(log));
        }

        storm.Interrupt();
        Assert.True(await storm.WaitExitAsync());
        Assert.False(File.Exists(Path.Combine(storm.DatDir, StormProcDat.FileName)));
    }

    [Fact]
    public async Task HttpApiChecksTokenOriginAndHostAndServesItsRoutes()
    {
        var root = NewRoot("http");
        Directory.CreateDirectory(Path.Combine(root, "bin", "ui"));
        File.WriteAllText(Path.Combine(root, "bin", "ui", "hello.html"), "<p>hello</p>");
        using var storm = new StormProcess(root, MailDb);
        var info = await storm.WaitStartedAsync();
        Assert.NotNull(info);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{storm.Port}") };

        async Task<(HttpStatusCode, string)> Send(HttpMethod method, string path, bool token = true,
            string? origin = null, string? host = null, string? json = null)
        {
            var req = new HttpRequestMessage(method, path);
            if (token) req.Headers.Add("X-Cupper-Token", info!.Token);
            if (origin != null) req.Headers.Add("Origin", origin);
            if (host != null) req.Headers.Host = host;
            if (json != null) req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req);
            return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }

        var (status, body) = await Send(HttpMethod.Get, "/api/ping");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(storm.Pid, JsonDocument.Parse(body).RootElement.GetProperty("Payload").GetProperty("Pid").GetInt32());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/api/ping", token: false)).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/api/ping", origin: "http://evil.example")).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/api/ping", host: "evil.example")).Item1);

        var post = await Send(HttpMethod.Post, "/api/summarize", json: "{\"text\": \"本日の会議は15時からです\"}");
        var get = await Send(HttpMethod.Get, "/api/summarize?text=" + Uri.EscapeDataString("本日の会議は15時からです"));
        Assert.Contains("本日の会議は15時からです", post.Item2);
        Assert.Equal(post, get);

        Assert.Equal((HttpStatusCode.OK, ""), await Send(HttpMethod.Get, "/", token: false));
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "/no/such/path")).Item1);
        Assert.Equal((HttpStatusCode.OK, "<p>hello</p>"), await Send(HttpMethod.Get, "/hello.html", token: false));
    }

    [Fact]
    public async Task PipeCommandsAnswerAndStopEndsTheProgram()
    {
        using var storm = new StormProcess(NewRoot("pipe"), MailDb);
        Assert.NotNull(await storm.WaitStartedAsync());

        Assert.True((await storm.PipeAsync("ping")).GetProperty("Ok").GetBoolean());
        var status = (await storm.PipeAsync("status")).GetProperty("Data");
        Assert.Equal((storm.Port, storm.Pid), (status.GetProperty("portNo").GetInt32(), status.GetProperty("pid").GetInt32()));
        Assert.Equal(Path.Combine(storm.Root, "bin", "ui"), status.GetProperty("webRoot").GetString());
        Assert.Equal(MailDb, (await storm.PipeAsync("db.stats")).GetProperty("Data").GetProperty("path").GetString());
        Assert.True((await storm.PipeAsync("db.vacuum")).GetProperty("Ok").GetBoolean());
        Assert.False((await storm.PipeAsync("no.such.command")).GetProperty("Ok").GetBoolean());

        Assert.True((await storm.PipeAsync("stop")).GetProperty("Ok").GetBoolean());
        Assert.True(await storm.WaitExitAsync());
        Assert.False(File.Exists(Path.Combine(storm.DatDir, StormProcDat.FileName)));
    }

    [Fact]
    public async Task ReputationUpdateAndCheckGoThroughTheFeed()
    {
        using var feed = new StubFeed(Path.Combine(_dir, "feed"), "evil.example Malicious 95\n");
        using var storm = new StormProcess(NewRoot("rep"), MailDb, feed.ManifestUrl);
        Assert.NotNull(await storm.WaitStartedAsync());
        // 起動時の定期更新が版 1 を取り込むのを待ってから、フィードを次の版にする。
        await WaitUntilAsync(async () => (await storm.PipeAsync("reputation.check", new { _1 = "evil.example" }))
            .GetProperty("Data").GetProperty("isAvailable").GetBoolean());
        File.AppendAllText(feed.DomainsPath, "phish.example Suspicious 60\n");

        var updated = (await storm.PipeAsync("reputation.update")).GetProperty("Data");
        var again = (await storm.PipeAsync("reputation.update")).GetProperty("Data");
        Assert.Equal(("Updated", 2), (updated.GetProperty("status").GetString(), updated.GetProperty("dbVersion").GetInt32()));
        Assert.Equal("NoUpdate", again.GetProperty("status").GetString());

        var listed = (await storm.PipeAsync("reputation.check", new { _1 = "https://phish.example/login" })).GetProperty("Data");
        var unlisted = (await storm.PipeAsync("reputation.check", new { _1 = "plain.example" })).GetProperty("Data");
        Assert.Equal(("phish.example", "Suspicious", 60), (listed.GetProperty("domain").GetString(),
            listed.GetProperty("reputation").GetString(), listed.GetProperty("score").GetInt32()));
        Assert.Equal("Unknown", unlisted.GetProperty("reputation").GetString());
    }

    [Fact]
    public async Task AnOldReputationDbMovesToStormDbAndAnUnreachableFeedIsFetchFailed()
    {
        var root = NewRoot("old");
        Directory.CreateDirectory(Path.Combine(root, "DB"));
        using (var conn = new SqliteConnection($"Data Source={Path.Combine(root, "DB", "reputation.db")};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE domains (domain TEXT PRIMARY KEY, reputation TEXT, score INTEGER);"
                + "INSERT INTO domains VALUES ('evil.example', 'Malicious', 90); PRAGMA user_version = 3;";
            cmd.ExecuteNonQuery();
        }
        using var storm = new StormProcess(root, MailDb, $"http://127.0.0.1:{StubFeed.FreePort()}/reputation-manifest.json");
        Assert.NotNull(await storm.WaitStartedAsync());

        Assert.True(File.Exists(Path.Combine(root, "Storm", "DB", "reputation.db")));
        Assert.False(File.Exists(Path.Combine(root, "DB", "reputation.db")));
        var update = await storm.PipeAsync("reputation.update");
        Assert.False(update.GetProperty("Ok").GetBoolean());
        Assert.Contains("マニフェストを取得できません", update.GetProperty("Error").GetString());
        Assert.Equal("Malicious", (await storm.PipeAsync("reputation.check", new { _1 = "evil.example" }))
            .GetProperty("Data").GetProperty("reputation").GetString());
    }

    [Fact]
    public async Task ResidentReceivingStoresMailOfAnAccountSavedThroughTheFacade()
    {
        var root = NewRoot("recv");
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("CUPPER_MAILDB", MailDb);
        CupperMailDB.InitializeSchema();
        CryptoUtil.Init(Path.Combine(root, "Storm", "dat", "key.dat"));  // Storm が同じ鍵でパスワードを読む
        var facade = StormComposition.Create(new ProReputationScanner(Path.Combine(root, "rep"), new HttpClient(), ""));
        await facade.AccountManager.SaveAccountWithOptionsAsync(new AccountDTO
        {
            BaseAccount = new BaseAccountDTO
            {
                AccountType = EnumAccountType.POP3, AccountName = "resident",
                MailAddress = MailServers.Env("CUPPER_TEST_POP3_USER"), Password = MailServers.Env("CUPPER_TEST_PASSWORD"),
            },
            Pop3Account = new Pop3AccountDTO { Pop3Host = "127.0.0.1", Pop3Port = MailServers.Port("CUPPER_TEST_POP3_PORT"), Pop3Ssl = EnumSslOption.None },
        }, new AccountOptionsDTO { SavingOption = (int)EnumSavingOption.SaveAndKeepStarred });
        var subject = "resident " + Guid.NewGuid().ToString("N");
        await MailServers.AppendAsync("CUPPER_TEST_POP3_USER", subject);

        using var storm = new StormProcess(root, MailDb);
        Assert.NotNull(await storm.WaitStartedAsync());

        await WaitUntilAsync(async () =>
        {
            await using var conn = new SqliteConnection($"Data Source={MailDb};Pooling=False");
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM mails WHERE subject = $s;";
            cmd.Parameters.AddWithValue("$s", subject);
            return Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 1;
        });
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(200);
        }
    }
}
