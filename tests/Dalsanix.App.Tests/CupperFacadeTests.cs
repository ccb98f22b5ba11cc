using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Smtp;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using Microsoft.Data.Sqlite;

namespace Dalsanix.App.Tests;

/// <summary>CupperFacade の各ジョブを、StormComposition.Create が組む実サービスとローカルサーバで確かめる。</summary>
[Collection("facade")]
public class CupperFacadeTests
{
    private readonly FacadeFixture _f;
    private CupperFacade Facade => _f.Facade;

    public CupperFacadeTests(FacadeFixture f) => _f = f;

    private static string Unique(string what) => what + " " + Guid.NewGuid().ToString("N")[..8];

    private static async Task<T> WithConn<T>(Func<OpenedConnection, Task<T>> read)
    {
        using var conn = MailDbConnection.OpenConnection();
        return await read(conn);
    }

    private Task<EmailDTO?> FindAsync(int account, EnumAccountType type, string subject, string folder = "inbox")
        => WithConn(async c => (await Facade.GetMailsAsync(c, type, account, 0, 1000, folder)).FirstOrDefault(m => m.Subject == subject));

    /// <summary>サーバにメールを置き、受信して保存された行を返す。</summary>
    private async Task<EmailDTO> ReceiveNewAsync(int account, EnumAccountType type, string userVar)
    {
        var subject = Unique("受信");
        await FacadeFixture.AppendAsync(userVar, subject);
        await Facade.ReceiveOnceAsync(account);
        return (await FindAsync(account, type, subject))!;
    }

    [Fact]
    public async Task AccountsAreSavedListedWithSystemFoldersAndDeletedWithTheirMails()
    {
        var listed = Facade.AccountManager.Accounts;
        Assert.Contains(listed, a => a.ID == _f.Pop && a.BaseAccount.AccountType == EnumAccountType.POP3 && a.SmtpAccount.SmtpPort > 0);
        Assert.Contains(listed, a => a.ID == _f.Imap && a.BaseAccount.AccountType == EnumAccountType.IMAP);
        Assert.Equal(new[] { "inbox", "sent", "trash", "junk", "draft" },
            (await Facade.GetAccountFoldersAsync(_f.Imap)).Where(x => x.IsSystem).OrderBy(x => x.SortOrder).Select(x => x.FolderType));

        var gone = await _f.SaveAccountAsync("gone", EnumAccountType.POP3, "gone@example.test");
        long draft = await Facade.SaveDraftAsync(gone, new SendMessageDTO { Subject = "消える下書き" });
        await Facade.AccountManager.DeleteAccountAsync(gone);

        Assert.Null(Facade.AccountManager.GetAccountById(gone));
        Assert.Null(await WithConn(c => Facade.GetMailByIdAsync(c, (int)draft)));
        using var conn = MailDbConnection.OpenConnection();
        await Facade.AccountManager.ReloadAsync(conn);
        Assert.DoesNotContain(Facade.AccountManager.Accounts, a => a.ID == gone);
    }

    [Fact]
    public async Task ReceiveStoresNewMailOnceAndWritesASyncLog()
    {
        var popSubject = Unique("POP3 受信");
        var imapSubject = Unique("IMAP 受信");
        await FacadeFixture.AppendAsync("CUPPER_TEST_USER", popSubject);
        await FacadeFixture.AppendAsync("CUPPER_TEST_IMAP_USER", imapSubject);
        var before = (await WithConn(c => Facade.GetRecentSyncLogsAsync(c, 1000))).Select(l => l.ID).ToHashSet();

        Assert.True(await Facade.ReceiveAllOnceAsync() >= 2);
        Assert.Equal(0, await Facade.ReceiveAllOnceAsync());

        Assert.NotNull(await FindAsync(_f.Pop, EnumAccountType.POP3, popSubject));
        Assert.NotNull(await FindAsync(_f.Imap, EnumAccountType.IMAP, imapSubject));
        List<SyncLogDTO> runs = new();
        await FacadeFixture.WaitUntilAsync(async () =>
        {
            runs = (await WithConn(c => Facade.GetRecentSyncLogsAsync(c, 1000))).Where(l => !before.Contains(l.ID)).ToList();
            return runs.Count(l => l.AccountId == _f.Pop || l.AccountId == _f.Imap) == 4;
        });
        Assert.All(runs, l => Assert.Equal("ok", l.Status));
        Assert.Equal(new[] { 0, 0 }, runs.Where(l => l.SavedCount == 0).Select(l => l.SavedCount));
    }

    [Fact]
    public async Task BackgroundReceiveRunsOnItsOwnAndReportsItsTasks()
    {
        var subject = Unique("常駐受信");
        await FacadeFixture.AppendAsync("CUPPER_TEST_IMAP_USER", subject);

        await Facade.StartBackgroundReceiveAsync();
        try
        {
            Assert.True(Facade.IsReceiving);
            await FacadeFixture.WaitUntilAsync(async () => await FindAsync(_f.Imap, EnumAccountType.IMAP, subject) != null);
            var tasks = Facade.SnapshotTasks();
            Assert.Contains(tasks, t => t.Name == "DbWriter[cupper_mail]");
            Assert.Contains(tasks, t => t.Name.StartsWith("DbReader[cupper_mail#"));
            await FacadeFixture.WaitUntilAsync(() => Task.FromResult(
                Facade.GetReceiveStatus().Statuses.Any(s => s.Account == "imap")));
        }
        finally
        {
            await Facade.StopBackgroundReceiveAsync();
        }
        Assert.False(Facade.IsReceiving);
    }

    [Fact]
    public async Task SendDeliversAndSavesASentCopyOnlyWhenAsked()
    {
        var me = FacadeFixture.Env("CUPPER_TEST_USER");
        SendMessageDTO Message(string subject) => new() { To = { me }, Subject = subject, Body = "送信本文" };
        string saved = Unique("送信+保存"), plain = Unique("送信のみ"), tray = Unique("送信トレイ");

        await Facade.SendAndSaveSentAsync(_f.Pop, Message(saved));
        await Facade.SendMailAsync(_f.Pop, Message(plain));
        SmtpSendJob job = Facade.EnqueueSend(_f.Pop, Message(tray), "token-" + tray);
        await FacadeFixture.WaitUntilAsync(() => Task.FromResult(job.Stage is SmtpSendStage.Done or SmtpSendStage.Failed));
        Assert.Equal(SmtpSendStage.Done, job.Stage);
        Facade.SaveSentCopy(job);

        await FacadeFixture.WaitDeliveredAsync(saved.Split(' ')[1]);
        await FacadeFixture.WaitDeliveredAsync(plain.Split(' ')[1]);
        await FacadeFixture.WaitDeliveredAsync(job.MessageId);
        EmailDTO? copy = null, trayCopy = null;
        await FacadeFixture.WaitUntilAsync(async () =>
        {
            copy = await FindAsync(_f.Pop, EnumAccountType.POP3, saved, "sent");
            trayCopy = await FindAsync(_f.Pop, EnumAccountType.POP3, tray, "sent");
            return copy != null && trayCopy != null;
        });
        await FacadeFixture.WaitDeliveredAsync(copy!.MessageId);
        Assert.Equal(job.MessageId, trayCopy!.MessageId);
        Assert.Null(await FindAsync(_f.Pop, EnumAccountType.POP3, plain, "sent"));
    }

    [Fact]
    public async Task DraftIsCreatedUpdatedAndDeleted()
    {
        long id = await Facade.SaveDraftAsync(_f.Pop, new SendMessageDTO { Subject = "下書き 1", Body = "a" });
        long again = await Facade.SaveDraftAsync(_f.Pop, new SendMessageDTO { Subject = "下書き 2", Body = "b", Bcc = { "x@example.test" } }, id);

        Assert.Equal(id, again);
        var draft = await WithConn(c => Facade.GetMailByIdAsync(c, (int)id));
        Assert.Equal(("下書き 2", "b", true), (draft!.Subject, draft.TextBody, draft.IsDraft));
        await Facade.DeleteDraftAsync(id);
        Assert.Null(await WithConn(c => Facade.GetMailByIdAsync(c, (int)id)));
    }

    [Fact]
    public async Task ReadingListsCountsSearchesAndFetchesBodiesOnDemand()
    {
        var pop = await ReceiveNewAsync(_f.Pop, EnumAccountType.POP3, "CUPPER_TEST_USER");
        Assert.False(pop.BodyFetched);
        var counts = await WithConn(c => Facade.GetMailCountsAsync(c, EnumAccountType.POP3, _f.Pop));
        Assert.True(counts.Total >= 1);
        var found = await WithConn(c => Facade.SearchMailsAsync(c, pop.Subject.Split(' ')[1], 10, _f.Pop));
        Assert.Equal(pop.ID, Assert.Single(found).ID);
        Assert.Equal(pop.Subject, (await WithConn(c => Facade.GetMailByIdAsync(c, (int)pop.ID)))!.Subject);

        var full = await Facade.LoadMailWithBodyAsync((int)pop.ID);
        Assert.Equal("本文 " + pop.Subject, full!.TextBody.Trim());

        var imap = await ReceiveNewAsync(_f.Imap, EnumAccountType.IMAP, "CUPPER_TEST_IMAP_USER");
        await Facade.PrefetchListBodiesAsync(EnumAccountType.IMAP, _f.Imap, 1000);
        await FacadeFixture.WaitUntilAsync(async () =>
            (await WithConn(c => Facade.GetMailByIdAsync(c, (int)imap.ID)))!.BodyFetched);
        Assert.Equal("本文 " + imap.Subject, (await WithConn(c => Facade.GetMailByIdAsync(c, (int)imap.ID)))!.TextBody.Trim());
    }

    [Fact]
    public async Task StarAndReadArePushedToTheImapServer()
    {
        var mail = await ReceiveNewAsync(_f.Imap, EnumAccountType.IMAP, "CUPPER_TEST_IMAP_USER");

        Assert.True(await Facade.SetMailStarredAsync((int)mail.ID, true));
        Assert.True(await Facade.SetMailReadAsync((int)mail.ID, true));

        var stored = await WithConn(c => Facade.GetMailByIdAsync(c, (int)mail.ID));
        Assert.True(stored!.IsStarred && stored.IsRead);
        await FacadeFixture.WaitUntilAsync(async () =>
        {
            using var client = new ImapClient();
            await client.ConnectAsync("127.0.0.1", FacadeFixture.Port("CUPPER_TEST_IMAP_PORT"), MailKit.Security.SecureSocketOptions.None);
            await client.AuthenticateAsync(FacadeFixture.Env("CUPPER_TEST_IMAP_USER"), FacadeFixture.Env("CUPPER_TEST_PASSWORD"));
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
            var uids = await client.Inbox.SearchAsync(SearchQuery.HeaderContains("Message-Id", mail.MessageId));
            var flags = (await client.Inbox.FetchAsync(uids, MessageSummaryItems.Flags)).Single().Flags!.Value;
            return flags.HasFlag(MessageFlags.Flagged) && flags.HasFlag(MessageFlags.Seen);
        });
    }

    [Fact]
    public async Task DeleteRestorePurgeSpamAndScanStatusChangeTheStoredMail()
    {
        var subject = Unique("状態");
        var message = new SendMessageDTO { Subject = subject, Attachments = { new SendAttachmentDTO { FileName = "a.bin", Data = "AAECAw==" } } };
        long id = await Facade.SaveDraftAsync(_f.Imap, message);
        var mail = await ReceiveNewAsync(_f.Imap, EnumAccountType.IMAP, "CUPPER_TEST_IMAP_USER");
        int mid = (int)mail.ID;
        Assert.Contains(await WithConn(c => Facade.GetSpamCheckPendingMailsAsync(c, 10000)), m => m.ID == mid);

        Assert.True(await Facade.DeleteMailAsync(mid));
        Assert.NotNull(await FindAsync(_f.Imap, EnumAccountType.IMAP, mail.Subject, "trash"));
        Assert.True(await Facade.RestoreMailAsync(mid));
        Assert.NotNull(await FindAsync(_f.Imap, EnumAccountType.IMAP, mail.Subject));

        Assert.True(await Facade.SetMailSpamStatusAsync(mid, 2));
        Assert.NotNull(await FindAsync(_f.Imap, EnumAccountType.IMAP, mail.Subject, "junk"));
        Assert.DoesNotContain(await WithConn(c => Facade.GetSpamCheckPendingMailsAsync(c, 10000)), m => m.ID == mid);
        Assert.True(await Facade.PurgeJunkMailsAsync(EnumAccountType.IMAP, _f.Imap, DateTime.Now.AddDays(1).Ticks) >= 1);
        Assert.Null(await WithConn(c => Facade.GetMailByIdAsync(c, mid)));

        var att = (await Facade.LoadMailWithBodyAsync((int)id))!.Attachments.Single();
        Assert.True(await Facade.UpdateAttachmentScanStatusAsync(att.ID, 1));
        Assert.Equal(1, (await Facade.LoadMailWithBodyAsync((int)id))!.Attachments.Single().ScanStatus);
        Assert.True(await Facade.PurgeMailAsync((int)id));
        Assert.Null(await WithConn(c => Facade.GetMailByIdAsync(c, (int)id)));
    }

    [Fact]
    public async Task ViewFoldersAreValidatedCreatedEditedCountedListedAndDeleted()
    {
        var mail = await ReceiveNewAsync(_f.Pop, EnumAccountType.POP3, "CUPPER_TEST_USER");
        var word = mail.Subject.Split(' ')[1];
        long inbox = (await Facade.GetAccountFoldersAsync(_f.Pop)).Single(x => x.FolderType == "inbox").ID;
        var rules = new List<FolderRuleDTO> { new() { Field = "subject", Operator = "contains", Value = word } };

        Assert.Null(await Facade.ValidateNewViewFolderRulesAsync(_f.Pop, inbox, rules));
        Assert.Equal(1, await Facade.CountByRulesAsync(EnumAccountType.POP3, _f.Pop, "inbox", rules));
        long view = await Facade.CreateViewFolderAsync(_f.Pop, inbox, "ビュー", rules);
        Assert.Equal(mail.ID, Assert.Single(await Facade.GetViewFolderMailsAsync(EnumAccountType.POP3, _f.Pop, view, "inbox")).ID);

        var read = new List<FolderRuleDTO> { new() { Field = "is_read", Operator = "=", Value = "1" } };
        Assert.True(await Facade.SaveViewFolderRulesAsync(view, read));
        var edit = await Facade.GetViewFolderEditDataAsync(_f.Pop, view);
        Assert.Equal(("ビュー", "is_read"), (edit.Name, Assert.Single(edit.OwnRules).Field));
        Assert.Empty(edit.InheritedRules);
        var contradiction = await Facade.ValidateNewViewFolderRulesAsync(_f.Pop, view,
            new List<FolderRuleDTO> { new() { Field = "is_read", Operator = "=", Value = "0" } });
        Assert.NotNull(contradiction);

        Assert.True(await Facade.DeleteViewFolderAsync(view));
        Assert.DoesNotContain(await Facade.GetAccountFoldersAsync(_f.Pop), x => x.ID == view);
    }

    [Fact]
    public async Task AttributesAreManagedAndOneAViewUsesIsNotDeleted()
    {
        var mail = await ReceiveNewAsync(_f.Pop, EnumAccountType.POP3, "CUPPER_TEST_USER");
        long attr = await Facade.AddMailAttributeAsync(new MailAttributeDTO { Name = "案件", Type = "text" });
        Assert.True(await Facade.UpdateMailAttributeAsync(new MailAttributeDTO { ID = attr, Name = "案件名", Type = "text" }));
        Assert.True(await Facade.SetMailAttributeValueAsync(mail.ID, attr, "A-1"));
        Assert.Equal("A-1", Assert.Single(await Facade.GetMailAttributeValuesAsync(mail.ID), v => v.AttributeId == attr).Value);

        var batch = await Facade.ApplyMailAttributeBatchAsync(new MailAttributeBatch(Array.Empty<long>(),
            Array.Empty<MailAttributeDTO>(), new[] { new MailAttributeDTO { Name = "優先度", Type = "number" } }));
        long extra = Assert.Single(batch.InsertedIds);
        Assert.Contains(await Facade.GetMailAttributesAsync(), a => a.ID == extra && a.Name == "優先度");

        long inbox = (await Facade.GetAccountFoldersAsync(_f.Pop)).Single(x => x.FolderType == "inbox").ID;
        long view = await Facade.CreateViewFolderAsync(_f.Pop, inbox, "案件ビュー",
            new List<FolderRuleDTO> { new() { Field = "attr:" + attr, Operator = "=", Value = "A-1" } });
        Assert.Equal(mail.ID, Assert.Single(await Facade.GetViewFolderMailsAsync(EnumAccountType.POP3, _f.Pop, view, "inbox")).ID);
        var refused = await Facade.TryDeleteMailAttributeAsync(attr);
        Assert.Equal((false, "案件ビュー"), (refused.Deleted, Assert.Single(refused.ReferencingViewNames)));

        Assert.True(await Facade.DeleteViewFolderAsync(view));
        Assert.True((await Facade.TryDeleteMailAttributeAsync(attr)).Deleted);
        Assert.True(await Facade.DeleteMailAttributeAsync(extra));
        Assert.DoesNotContain(await Facade.GetMailAttributesAsync(), a => a.ID == attr || a.ID == extra);
    }

    [Fact]
    public async Task DomainPoliciesComeFromTheReputationDbAndTheAllowList()
    {
        Directory.CreateDirectory(_f.ReputationDir);
        using (var conn = new SqliteConnection($"Data Source={Path.Combine(_f.ReputationDir, "reputation.db")};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS domains (domain TEXT PRIMARY KEY, reputation TEXT, score INTEGER);"
                + "INSERT OR REPLACE INTO domains VALUES ('bad.example', 'Malicious', 90); PRAGMA user_version = 1;";
            cmd.ExecuteNonQuery();
        }
        await Facade.AllowDomainAsync("friend.example");

        var policies = await Facade.GetDomainPoliciesAsync(new[] { "bad.example", "friend.example" });

        Assert.True(Facade.IsReputationAvailable);
        Assert.Equal((EnumDomainReputation.Malicious, 90, false),
            policies.Where(p => p.Domain == "bad.example").Select(p => (p.Reputation, p.Score, p.Allowed)).Single());
        Assert.Equal((EnumDomainReputation.Unknown, true),
            policies.Where(p => p.Domain == "friend.example").Select(p => (p.Reputation, p.Allowed)).Single());
    }

    [Fact]
    public async Task OptionsAreSavedAndDeleteByCountRemovesTheOldestFromThePop3Server()
    {
        var options = new AccountOptionsDTO { SavingOption = (int)EnumSavingOption.SaveAndDeleteByCount, MailSavingMails = 1 };
        int acct = await _f.SaveAccountAsync("retention", EnumAccountType.POP3, FacadeFixture.Env("CUPPER_TEST_POP3_USER"), options);
        var loaded = await Facade.LoadAccountOptionsAsync(acct);
        Assert.Equal(((int)EnumSavingOption.SaveAndDeleteByCount, 1), (loaded.SavingOption, loaded.MailSavingMails));
        var subjects = new[] { Unique("保持 1"), Unique("保持 2") };
        foreach (var s in subjects) await FacadeFixture.AppendAsync("CUPPER_TEST_POP3_USER", s);

        await Facade.ReceiveOnceAsync(acct);

        using var pop3 = new Pop3Client();
        await pop3.ConnectAsync("127.0.0.1", FacadeFixture.Port("CUPPER_TEST_POP3_PORT"), MailKit.Security.SecureSocketOptions.None);
        await pop3.AuthenticateAsync(FacadeFixture.Env("CUPPER_TEST_POP3_USER"), FacadeFixture.Env("CUPPER_TEST_PASSWORD"));
        Assert.Equal(1, pop3.Count);
        foreach (var s in subjects)
        {
            var stored = await FindAsync(acct, EnumAccountType.POP3, s);
            Assert.Equal("本文 " + s, (await Facade.LoadMailWithBodyAsync((int)stored!.ID))!.TextBody.Trim());
        }
        await Facade.AccountManager.DeleteAccountAsync(acct);
    }
}
