/*
 * Each test builds a fresh SQLite mail database and drives save, search, flag, draft, folder,
 * attribute, account and sync-log operations, then reads the results back to check them. TestDb
 * holds one writer processor, one reader processor and one instance of each service, all sharing a
 * single ConnectionProvider. Writes are commands passed to Writer.Enqueue, reads go through
 * Reader.Enqueue or the Read helper, and each test awaits every write before it reads. Received
 * builds a POP3 mail for account 1, which tests vary with with-expressions. Disposing TestDb
 * disposes both processors and then removes the temp folder.
 */
using Dalsanix.Core;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using Dalsanix.Mail.Services.Commands.Db;
using Microsoft.Data.Sqlite;

namespace Dalsanix.Mail.Tests;

/// <summary>
/// The database services and commands on a new SQLite file, run the way CupperFacade / MailReader run
/// them: writes as commands on a DbWriterProcessor, reads on a DbReaderProcessor.
/// </summary>
public class DbServicesTests
{
    /// <summary>
    /// Account ID given to every saved mail and used by most queries, always together with the POP3
    /// account type.
    /// </summary>
    private const long Acct = 1;

    /// <summary>A new mail database (schema + migrations) with the services and processors the facade builds.</summary>
    private sealed class TestDb : IAsyncDisposable
    {
        /// <summary>
        /// Each TestDb gets its own new folder, so no test sees another test's database or key
        /// file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("cupper-maildb-").FullName;
        public readonly DbWriterProcessor Writer;
        public readonly DbReaderProcessor Reader;
        public readonly DbMailService Mail;
        public readonly DbAttachmentService Attachment;
        public readonly DbMailFieldService Field;
        public readonly DbFolderService Folder;
        public readonly DbFolderRuleService FolderRule;
        public readonly DbMailAttributeService Attribute;
        public readonly DbAccountService Account;
        public readonly DbAccountOptionsService Options;
        public readonly DbAllowedDomainService Allowed;
        public readonly DbSyncLogService SyncLog;

        public TestDb()
        {
            // Pooling=False stops Microsoft.Data.Sqlite from keeping pooled connections open after
            // dispose, so the database file can be deleted at cleanup.
            string cs = "Data Source=" + Path.Combine(_dir, "cupper_mail.db") + ";Pooling=False";
            using (var conn = new SqliteConnection(cs))
            {
                conn.Open();
                // The schema is created and migrated on a short-lived connection before any
                // processor or service opens the file.
                MailDbSchema.CreateSharedTables(conn);
                MailDbSchema.MigrateSchema(conn);
            }
            // The key file path lies in the temp folder, so anything written there is deleted with
            // the database. Init runs before the services, including the account service whose
            // password round trip is tested below.
            CryptoUtil.Init(Path.Combine(_dir, "key.dat"));
            // Both processors and every service share this provider, so every command and read
            // hits the same database file.
            var provider = new ConnectionProvider(cs);
            Writer = new DbWriterProcessor("DbWriter[test]", provider);
            Reader = new DbReaderProcessor("DbReader[test]", provider);
            Mail = new DbMailService(provider);
            Attachment = new DbAttachmentService(provider);
            Field = new DbMailFieldService(provider);
            Folder = new DbFolderService(provider);
            FolderRule = new DbFolderRuleService(provider);
            Attribute = new DbMailAttributeService(provider);
            Account = new DbAccountService(provider);
            Options = new DbAccountOptionsService(provider);
            Allowed = new DbAllowedDomainService(provider);
            SyncLog = new DbSyncLogService(provider);
        }

        /// <summary>
        /// Wraps a service read as a reader job with a fixed label; the job's second argument is
        /// ignored.
        /// </summary>
        public Task<T> Read<T>(Func<OpenedConnection, Task<T>> read) => Reader.Enqueue<T>("TestRead", (c, _) => read(c));

        /// <summary>
        /// Stores a received mail with its fields and attachments as one writer command; the result
        /// is the new mail ID, as the first test asserts.
        /// </summary>
        public Task<long> Save(EmailDTO mail) => Writer.Enqueue(new SaveMailUnitCommand(mail, "test", Mail, Field, Attachment));

        /// <summary>
        /// The processors are disposed before the folder is deleted. An IOException from the delete
        /// is swallowed so that leftover files don't fail a test that has already passed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Writer.DisposeAsync();
            await Reader.DisposeAsync();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Builds a fully fetched POP3 mail for Acct. Sent and received dates are equal, the headers
    /// repeat the subject and sender, and the HTML body wraps the text in a paragraph. The uid and
    /// message ID default to empty, and the header-only test turns off BodyFetched explicitly.
    /// </summary>
    private static EmailDTO Received(string subject, string from, string body, DateTime received, string uid = "", string messageId = "")
        => new()
        {
            AccountType = EnumAccountType.POP3,
            AccountID = Acct,
            Headers = new List<string> { "Subject: " + subject, "From: " + from },
            MessageId = messageId,
            Pop3Uid = uid,
            BodyFetched = true,
            From = new List<string> { from },
            To = new List<string> { "bob@example.com" },
            Subject = subject,
            TextBody = body,
            HtmlBody = "<p>" + body + "</p>",
            SentDate = received,
            ReceivedDate = received,
        };

    /// <summary>
    /// FileSize is the raw byte count, not the Base64 length; for example, 2 bytes give FileSize 2
    /// but a 4-character Base64 string.
    /// </summary>
    private static AttachmentDto Attachment(string fileName, string contentType, byte[] content)
        => new() { FileName = fileName, ContentType = contentType, Base64Content = Convert.ToBase64String(content), FileSize = content.Length };

    // Job 1
    [Fact]
    public async Task SaveMailUnit_StoresMailWithFieldsAndAttachments_ReadBackByIdMessageIdAndPage()
    {
        await using var db = new TestDb();
        // An hour in the past, in UTC, so the ReceivedDate and retention-tick checks compare
        // against a fixed value.
        var received = DateTime.UtcNow.AddHours(-1);
        // Twenty repeats of a mixed-script line make a long multi-line body that must survive
        // storage unchanged.
        string body = string.Concat(Enumerable.Repeat("本文のテキストです。long body line\n", 20));
        byte[] text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("csv,row\n", 50)));
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0, 1, 2, 3, 255 };
        // One Cc entry has a quoted display name containing a comma, so the equality check below
        // proves the list round-trips whole rather than being split on commas.
        var mail = Received("見積もりの件", "Alice <alice@example.com>", body, received, "UID-1", "<m1@example.com>") with
        {
            Cc = new List<string> { "\"Doe, John\" <john@example.com>", "carol@example.com" },
            IsStarred = true,
            Fields = new Dictionary<string, string> { ["in_reply_to"] = "<m0@example.com>" },
            Attachments = new List<AttachmentDto> { Attachment("a.csv", "text/csv", text), Attachment("p.png", "image/png", png) },
        };

        long id = await db.Save(mail);

        // GetByIdAsync takes an int, so the long ID is cast. Both lookups must return the same
        // full mail.
        var byId = await db.Read(c => db.Mail.GetByIdAsync(c, (int)id));
        var byMessageId = await db.Read(c => db.Mail.GetByMessageIdAsync(c, "<m1@example.com>"));
        foreach (var m in new[] { byId, byMessageId })
        {
            Assert.Equal(id, m.ID);
            Assert.Equal(body, m.TextBody);
            Assert.Equal("<p>" + body + "</p>", m.HtmlBody);
            Assert.Equal(mail.Cc, m.Cc);
            Assert.Equal(mail.Headers, m.Headers);
            // The read date is converted with ToUniversalTime before the compare, and equality
            // requires full tick precision.
            Assert.Equal(received, m.ReceivedDate.ToUniversalTime());
            Assert.Equal("<m0@example.com>", m.Fields["in_reply_to"]);
            Assert.Equal(new[] { "a.csv", "p.png" }, m.Attachments.Select(a => a.FileName));
            Assert.Equal(text, Convert.FromBase64String(m.Attachments[0].Base64Content));
            Assert.Equal(png, Convert.FromBase64String(m.Attachments[1].Base64Content));
            Assert.All(m.Attachments, a => Assert.Equal(id, a.MailId));
        }

        // Page 0 with size 10 of the Inbox. With one mail saved, the page must hold exactly that
        // mail.
        var page = await db.Read(c => db.Mail.FindByPage(c, EnumAccountType.POP3, Acct, 0, 10, FolderTypeNames.Inbox));
        Assert.Equal(id, Assert.Single(page).ID);
        var counts = await db.Read(c => db.Mail.GetCountsAsync(c, EnumAccountType.POP3, Acct));
        // The new mail counts as unread because nothing marked it read, and as starred through
        // IsStarred.
        Assert.Equal(new MailCounts(Total: 1, Unread: 1, Starred: 1, Trash: 0, Sent: 0, Junk: 0, Draft: 0), counts);

        // What MailReader reads before and after a receive cycle.
        Assert.Equal(new[] { "UID-1" }, await db.Reader.Enqueue(new GetExistingUidsCommand(Acct, db.Mail)));
        Assert.Equal(new[] { "<m1@example.com>" }, await db.Reader.Enqueue(new GetExistingMessageIdsCommand(Acct, db.Mail)));
        var retention = Assert.Single(await db.Reader.Enqueue(new GetRetentionInfoCommand(Acct, db.Mail)));
        // ReceivedAt is in ticks, so it is compared with received.Ticks. The tuple compare checks
        // the ID, uid, time and star flag together.
        Assert.Equal((id, "UID-1", received.Ticks, true), (retention.MailId, retention.Uid, retention.ReceivedAt, retention.IsStarred));
    }

    // Job 1: a header-only mail gets its body and attachments later (on demand / before retention deletes it).
    [Fact]
    public async Task SaveBodyUnit_FillsHeaderOnlyMail_AndRefetchDoesNotDuplicateAttachments()
    {
        await using var db = new TestDb();
        // With BodyFetched false and empty bodies, the mail becomes a body-fetch target, listed by
        // ID together with its POP3 uid.
        long id = await db.Save(Received("header only", "a@example.com", "", DateTime.UtcNow, "U9") with { BodyFetched = false, HtmlBody = "" });
        Assert.Equal((id, "U9"), Assert.Single(await db.Read(c => db.Mail.GetUnfetchedTargetsAsync(c, EnumAccountType.POP3, Acct, 10))));

        var atts = new List<AttachmentDto> { Attachment("x.txt", "text/plain", new byte[] { 65, 66 }) };
        // The same body and attachment list is saved twice, so a second save must replace the
        // attachments rather than add to them.
        for (int i = 0; i < 2; i++)
        {
            // Each save must return true and also stores the hash argument as OriginHash.
            Assert.True(await db.Writer.Enqueue(new SaveBodyUnitCommand("SaveBodyOnDemand", id, "later body zebra", "", "hash1", atts, db.Mail, db.Attachment)));
        }

        var m = await db.Read(c => db.Mail.GetByIdAsync(c, (int)id));
        Assert.True(m.BodyFetched);
        Assert.Equal(("later body zebra", "hash1"), (m.TextBody, m.OriginHash));
        Assert.Single(m.Attachments);
        // Once the body is saved, the mail no longer appears among the unfetched targets.
        Assert.Empty(await db.Read(c => db.Mail.GetUnfetchedTargetsAsync(c, EnumAccountType.POP3, Acct, 10)));
        // A word found only in the later body must be searchable, so the full-text index is
        // updated when the body is saved.
        Assert.Single(await db.Read(c => db.Mail.SearchAsync(c, "zebra")));
    }

    // Job 2
    [Fact]
    public async Task Search_FindsJapaneseAndAsciiWordsInSubjectSenderOrBody_LeavingDeletedOutUnlessAsked()
    {
        await using var db = new TestDb();
        // Three mails: one matches in its subject and sender, one in its body and sender domain,
        // and the third matches no query below.
        long meeting = await db.Save(Received("週次会議のお知らせ", "Alice <alice@example.com>", "agenda attached", DateTime.UtcNow));
        long budget = await db.Save(Received("Re: plan", "bob@sample.org", "四半期の予算 quarterly budget", DateTime.UtcNow));
        await db.Save(Received("unrelated", "carol@example.net", "nothing here", DateTime.UtcNow));

        // Returns up to 200 results for Acct, sorted by ID so the order doesn't matter. With
        // deleted false, trashed mail is left out; true and null both find it, as the last asserts
        // show.
        async Task<long[]> Search(string q, bool? deleted = false)
            => (await db.Read(c => db.Mail.SearchAsync(c, q, 200, Acct, deleted))).Select(m => m.ID).OrderBy(x => x).ToArray();

        Assert.Equal(new[] { meeting }, await Search("お知らせ"));      // Japanese, subject (trigram FTS)
        Assert.Equal(new[] { meeting }, await Search("会議"));          // 2 characters: shorter than a trigram
        Assert.Equal(new[] { budget }, await Search("予算"));           // Japanese, body
        // Full-width upper-case letters match the ASCII lower-case body word, so the search folds
        // both width and case.
        Assert.Equal(new[] { budget }, await Search("ＢＵＤＧＥＴ"));   // full-width upper case, body
        Assert.Equal(new[] { meeting }, await Search("ALICE"));         // sender
        // With two words, each word must match somewhere in the same mail; here one hits a Latin
        // word in the body and the other a Japanese word.
        Assert.Equal(new[] { budget }, await Search("quarterly 予算"));  // every word must match
        Assert.Equal(new[] { budget }, await Search("from:sample.org"));
        // A field prefix limits the search to that column: the sender term matches under from: but
        // not under subject:.
        Assert.Empty(await Search("subject:alice"));

        // The deleted mail is still found with deleted true, so this command moves it to trash
        // instead of removing the row.
        Assert.True(await db.Writer.Enqueue(new DeleteMailUnitCommand(meeting, db.Mail)));
        Assert.Empty(await Search("お知らせ"));
        Assert.Equal(new[] { meeting }, await Search("お知らせ", deleted: true));
        Assert.Equal(new[] { meeting }, await Search("お知らせ", deleted: null));
    }

    // Job 3
    [Fact]
    public async Task FlagsTrashRestorePurge_AndPurgeJunkOlderThanCutoff()
    {
        await using var db = new TestDb();
        var mail = Received("flags", "a@example.com", "b", DateTime.UtcNow) with
        {
            Fields = new Dictionary<string, string> { ["references"] = "<r@x>" },
            Attachments = new List<AttachmentDto> { Attachment("f.bin", "application/octet-stream", new byte[] { 1 }) },
        };
        long id = await db.Save(mail);
        // Reads fresh counts on each call, so every assert sees the state after the writes awaited
        // before it.
        Task<MailCounts> Counts() => db.Read(c => db.Mail.GetCountsAsync(c, EnumAccountType.POP3, Acct));

        Assert.True(await db.Writer.Enqueue(new SetStarredCommand(id, true, db.Mail)));
        Assert.True(await db.Writer.Enqueue(new SetReadCommand(id, true, db.Mail)));
        // After starring and marking read: 1 starred and 0 unread.
        Assert.Equal((1L, 0L), ((await Counts()).Starred, (await Counts()).Unread));

        // Spam status 2 counts the mail as junk and drops it from the Inbox page. Status 1 is then
        // set before the trash step, and the mail shows in Inbox again after the restore.
        Assert.True(await db.Writer.Enqueue(new SetSpamStatusCommand(id, 2, db.Mail)));
        Assert.Equal(1, (await Counts()).Junk);
        Assert.Empty(await db.Read(c => db.Mail.FindByPage(c, EnumAccountType.POP3, Acct, 0, 10, FolderTypeNames.Inbox)));
        Assert.True(await db.Writer.Enqueue(new SetSpamStatusCommand(id, 1, db.Mail)));

        Assert.True(await db.Writer.Enqueue(new DeleteMailUnitCommand(id, db.Mail)));
        // The trashed mail is counted under Trash and listed on the Trash page until it is
        // restored.
        Assert.Equal(1, (await Counts()).Trash);
        Assert.Single(await db.Read(c => db.Mail.FindByPage(c, EnumAccountType.POP3, Acct, 0, 10, FolderTypeNames.Trash)));
        Assert.True(await db.Writer.Enqueue(new RestoreMailUnitCommand(id, db.Mail)));
        Assert.Single(await db.Read(c => db.Mail.FindByPage(c, EnumAccountType.POP3, Acct, 0, 10, FolderTypeNames.Inbox)));

        // Purge removes the row outright, together with its fields and attachments, unlike the
        // trash delete above.
        Assert.True(await db.Writer.Enqueue(new PurgeMailUnitCommand((int)id, db.Mail, db.Attachment)));
        Assert.Null(await db.Read(c => db.Mail.GetByIdAsync(c, (int)id)));
        Assert.Empty(await db.Read(c => db.Field.GetFieldsAsync(c, id)));
        Assert.Empty(await db.Read(c => db.Attachment.GetByMailIdAsync(c, id)));

        // Junk: only junk mail received before the cutoff goes, with its attachments.
        long oldJunk = await db.Save(mail with { ReceivedDate = DateTime.UtcNow.AddDays(-10) });
        long newJunk = await db.Save(mail with { ReceivedDate = DateTime.UtcNow.AddDays(-1) });
        long oldInbox = await db.Save(mail with { ReceivedDate = DateTime.UtcNow.AddDays(-10) });
        await db.Writer.Enqueue(new SetSpamStatusCommand(oldJunk, 2, db.Mail));
        await db.Writer.Enqueue(new SetSpamStatusCommand(newJunk, 2, db.Mail));

        // The cutoff is 5 days ago in ticks. Only the 10-day-old junk mail is older, so exactly 1
        // mail is purged; the newer junk mail and the old Inbox mail stay.
        long purged = await db.Writer.Enqueue(new PurgeJunkMailsCommand(EnumAccountType.POP3.ToString(), Acct, DateTime.UtcNow.AddDays(-5).Ticks));

        Assert.Equal(1, purged);
        var left = (await db.Read(c => db.Mail.GetAllAsync(c))).Select(m => m.ID).ToArray();
        // The expected array lists the two survivors in their save order.
        Assert.Equal(new[] { newJunk, oldInbox }, left);
        Assert.Empty(await db.Read(c => db.Attachment.GetByMailIdAsync(c, oldJunk)));
    }

    // Job 4
    [Fact]
    public async Task UpsertDraft_CreatesThenUpdatesSameRow_DeleteDraftRemovesItOnly()
    {
        await using var db = new TestDb();
        var draft = Received("下書き", "me@example.com", "first", DateTime.Now) with
        {
            IsDraft = true,
            Fields = new Dictionary<string, string> { ["bcc"] = "x@example.com,y@example.com", ["in_reply_to"] = "<orig@example.com>" },
            Attachments = new List<AttachmentDto> { Attachment("d.txt", "text/plain", new byte[] { 1, 2 }) },
        };

        // The first upsert has no ID, so it inserts and returns a new ID. The second passes that
        // ID with a changed body and must return the same ID, updating the row in place.
        long id = await db.Writer.Enqueue(new UpsertDraftCommand(draft, db.Mail, db.Field, db.Attachment));
        long again = await db.Writer.Enqueue(new UpsertDraftCommand(draft with { ID = id, TextBody = "second" }, db.Mail, db.Field, db.Attachment));

        Assert.Equal(id, again);
        var saved = await db.Read(c => db.Mail.GetByIdAsync(c, (int)id));
        Assert.Equal("second", saved.TextBody);
        // Both fields, including the comma-joined bcc list, must read back unchanged after the
        // update.
        Assert.Equal(draft.Fields, saved.Fields);
        // Still a single attachment after two upserts, so saving a draft again doesn't duplicate
        // it.
        Assert.Single(saved.Attachments);
        Assert.Equal(1, (await db.Read(c => db.Mail.GetCountsAsync(c, EnumAccountType.POP3, Acct))).Draft);
        Assert.Single(await db.Read(c => db.Mail.FindByPage(c, EnumAccountType.POP3, Acct, 0, 10, FolderTypeNames.Draft)));

        long received = await db.Save(Received("not a draft", "a@example.com", "b", DateTime.UtcNow));
        // DeleteDraftCommand returns false for a mail that isn't a draft and leaves it. The
        // draft's row and fields are removed.
        Assert.False(await db.Writer.Enqueue(new DeleteDraftCommand(received, db.Mail, db.Field, db.Attachment)));
        Assert.True(await db.Writer.Enqueue(new DeleteDraftCommand(id, db.Mail, db.Field, db.Attachment)));
        Assert.Equal(new[] { received }, (await db.Read(c => db.Mail.GetAllAsync(c))).Select(m => m.ID));
        Assert.Empty(await db.Read(c => db.Field.GetFieldsAsync(c, id)));
    }

    // Job 5: folders and their rules.
    [Fact]
    public async Task Folders_SystemFoldersOnce_ViewFolderCreatedRulesReplacedDeleted()
    {
        await using var db = new TestDb();
        await db.Writer.Enqueue(new EnsureSystemFoldersCommand(Acct, db.Folder));
        // Running it twice must not duplicate anything: the list still equals the template's
        // folder types, in template order.
        await db.Writer.Enqueue(new EnsureSystemFoldersCommand(Acct, db.Folder));
        var folders = await db.Read(c => db.Folder.GetByAccountAsync(c, Acct));
        Assert.Equal(FolderTemplate.SystemFolders.Select(f => f.FolderType), folders.Select(f => f.FolderType));
        // The test takes the first system folder as the Inbox and uses it as the parent of the
        // views.
        long inbox = folders[0].ID;

        var view = new FolderDTO { AccountId = Acct, ParentId = inbox, FolderType = FolderTypeNames.View, Name = "Alice", IsSystem = false };
        var rules = new List<FolderRuleDTO> { new() { Field = "from", Operator = "contains", Value = "alice" } };
        long viewId = await db.Writer.Enqueue(new CreateViewFolderCommand(view, rules, db.Folder, db.FolderRule));
        // The child uses the first view as its parent, which gives the two-level chain the delete
        // checks below rely on.
        long child = await db.Writer.Enqueue(new CreateViewFolderCommand(view with { ParentId = viewId, Name = "child" }, rules, db.Folder, db.FolderRule));

        // Replacing rules normalizes them: conjunctions are stored in upper case, a missing Conj
        // becomes AND, and SortOrder follows list position from 0.
        await db.Writer.Enqueue(new ReplaceFolderRulesCommand(viewId, new List<FolderRuleDTO>
        {
            new() { Field = "subject", Operator = "contains", Value = "a" },
            new() { Field = "is_starred", Value = "1", Conj = "or" },
        }, db.FolderRule, db.Folder));
        var replaced = await db.Read(c => db.FolderRule.GetByFolderAsync(c, viewId));
        Assert.Equal(new[] { ("subject", "AND", 0), ("is_starred", "OR", 1) }, replaced.Select(r => (r.Field, r.Conj, r.SortOrder)));
        // Replacing the rules of a system folder such as the Inbox throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Writer.Enqueue(new ReplaceFolderRulesCommand(inbox, rules, db.FolderRule, db.Folder)));

        // A view that still has a child can't be deleted and throws; once the child is gone, the
        // parent can be. Deleting the Inbox returns false instead of throwing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Writer.Enqueue(new DeleteViewFolderCommand(viewId, db.Folder, db.FolderRule)));
        Assert.True(await db.Writer.Enqueue(new DeleteViewFolderCommand(child, db.Folder, db.FolderRule)));
        Assert.True(await db.Writer.Enqueue(new DeleteViewFolderCommand(viewId, db.Folder, db.FolderRule)));
        Assert.False(await db.Writer.Enqueue(new DeleteViewFolderCommand(inbox, db.Folder, db.FolderRule)));
        Assert.Empty(await db.Read(c => db.FolderRule.GetByFolderAsync(c, viewId)));
        // The view rules are gone with their folder, and all system folders remain.
        Assert.Equal(FolderTemplate.SystemFolders.Count, (await db.Read(c => db.Folder.GetByAccountAsync(c, Acct))).Count);
    }

    // Job 5: the rules of a view folder and its parents select exactly the matching mails.
    [Fact]
    public async Task ViewFolderQuery_SelectsExactlyTheMailsTheInheritedAndOwnRulesMatch()
    {
        await using var db = new TestDb();
        // An Int attribute. Its ID is turned into a rule field name below through
        // RuleFieldNames.ForAttribute.
        long priority = await db.Writer.Enqueue(new InsertMailAttributeCommand(new MailAttributeDTO { Name = "優先度", Type = AttributeTypeNames.Int }, db.Attribute));
        long m1 = await db.Save(Received("Invoice May", "alice@example.com", "x", DateTime.UtcNow));
        long m2 = await db.Save(Received("invoice June", "bob@example.com", "x", DateTime.UtcNow) with { IsStarred = true });
        long m3 = await db.Save(Received("Hello", "alice@example.com", "x", DateTime.UtcNow) with { IsStarred = true });
        long m4 = await db.Save(Received("Invoice July", "carol@example.com", "x", DateTime.UtcNow));
        // Priority values: m4 has 5 and m1 has 1, while m2 and m3 have none.
        await db.Writer.Enqueue(new SetMailAttributeValueCommand(m4, priority, "5", db.Attribute));
        await db.Writer.Enqueue(new SetMailAttributeValueCommand(m1, priority, "1", db.Attribute));

        // Parent view: subject contains "invoice" (any case). Child: from = alice OR is_starred OR priority >= 3.
        await db.Writer.Enqueue(new EnsureSystemFoldersCommand(Acct, db.Folder));
        long inbox = (await db.Read(c => db.Folder.GetByAccountAsync(c, Acct)))[0].ID;
        var view = new FolderDTO { AccountId = Acct, FolderType = FolderTypeNames.View, IsSystem = false };
        long parent = await db.Writer.Enqueue(new CreateViewFolderCommand(view with { ParentId = inbox, Name = "invoices" },
            new List<FolderRuleDTO> { new() { Field = "subject", Operator = "contains", Value = "INVOICE" } }, db.Folder, db.FolderRule));
        long child = await db.Writer.Enqueue(new CreateViewFolderCommand(view with { ParentId = parent, Name = "important" }, new List<FolderRuleDTO>
        {
            new() { Field = "from", Operator = "=", Value = "Alice@Example.com" },
            new() { Field = "is_starred", Operator = "=", Value = "true", Conj = "OR" },
            new() { Field = RuleFieldNames.ForAttribute(priority), Operator = ">=", Value = "3", Conj = "OR" },
        }, db.Folder, db.FolderRule));

        // Select builds the folder map, collects the folder's own rules plus those inherited from
        // its ancestors, and builds one query using the attribute type map. It also checks that
        // the list query and the count query agree.
        var rules = new ViewFolderRuleService(db.Folder, db.FolderRule, db.Attribute);
        async Task<long[]> Select(long folderId)
        {
            return await db.Read(async c =>
            {
                var byId = ViewFolderRuleService.BuildFolderMap(await db.Folder.GetByAccountAsync(c, Acct));
                var query = ViewFolderQueryBuilder.Build(await rules.CollectAncestorRulesAsync(c, byId, folderId, true), await db.Attribute.GetTypeMapAsync(c));
                var list = await db.Mail.FindByViewFolderAsync(c, EnumAccountType.POP3, Acct, FolderTypeNames.Inbox, query, 0, 100);
                Assert.Equal(list.Count, await db.Mail.CountByViewFolderAsync(c, EnumAccountType.POP3, Acct, FolderTypeNames.Inbox, query));
                return list.Select(m => m.ID).OrderBy(x => x).ToArray();
            });
        }

        // The parent rule matches invoice in any case, so m1, m2 and m4. The child adds sender OR
        // starred OR priority at least 3: m1 passes by sender, compared without case, m2 by its
        // star and m4 by priority 5. m3 fails the inherited subject rule.
        Assert.Equal(new[] { m1, m2, m4 }, await Select(parent));
        Assert.Equal(new[] { m1, m2, m4 }, await Select(child));   // m3 is starred and from alice, but no invoice
        var types = await db.Read(c => db.Attribute.GetTypeMapAsync(c));
        // Rules with no OR are all ANDed. m1 starts with invoice, isn't starred and has priority
        // 1, so it passes. m2 is starred, m4 has priority 5, and m3's subject fails.
        var andOnly = ViewFolderQueryBuilder.Build(new List<FolderRuleDTO>
        {
            new() { Field = "subject", Operator = "starts_with", Value = "invoice" },
            new() { Field = "is_starred", Operator = "!=", Value = "1" },
            new() { Field = RuleFieldNames.ForAttribute(priority), Operator = "<", Value = "3" },
        }, types);
        Assert.Equal(new[] { m1 }, (await db.Read(c => db.Mail.FindByViewFolderAsync(c, EnumAccountType.POP3, Acct, FolderTypeNames.Inbox, andOnly, 0, 100))).Select(m => m.ID));
    }

    // Job 5: contradictions between inherited and own rules.
    [Theory]
    [InlineData("is_starred", "=", "1", "is_starred", "=", "0", true)]
    [InlineData("from", "=", "a@example.com", "from", "=", "B@example.com", true)]
    [InlineData("from", "=", "a@example.com", "from", "!=", "A@example.com", true)]
    [InlineData("attr:1", ">", "5", "attr:1", "<=", "5", true)]
    [InlineData("date", ">=", "2026-05-01", "date", "<", "2026-05-01", true)]
    [InlineData("from", "=", "a@example.com", "subject", "=", "x", false)]
    [InlineData("attr:1", ">", "5", "attr:1", "<", "8", false)]
    [InlineData("from", "contains", "a", "from", "contains", "b", false)]
    public void ViewFolderValidator_ReportsContradictionBetweenInheritedAndOwn(
        string f1, string op1, string v1, string f2, string op2, string v2, bool contradicts)
    {
        // Attribute 1 is typed Int, so its rules are compared as number ranges. For example,
        // greater than 5 with at most 5 leaves no value, while greater than 5 with less than 8
        // still leaves 6 and 7.
        var types = new Dictionary<long, string> { [1] = AttributeTypeNames.Int };
        var inherited = new List<FolderRuleDTO> { new() { FolderId = 7, Field = f1, Operator = op1, Value = v1 } };
        var own = new List<FolderRuleDTO> { new() { Field = f2, Operator = op2, Value = v2 } };

        // The from rows show that addresses are compared without case: equal to one address and
        // not equal to the same address in other case contradict. Two contains rules never
        // conflict.
        var error = ViewFolderValidator.DetectContradiction(inherited, own, types);

        Assert.Equal(contradicts, error is not null);
        // An OR in the inherited folder makes its rules no fixed constraint.
        inherited.Add(new FolderRuleDTO { FolderId = 7, Field = "subject", Value = "z", Conj = "OR" });
        Assert.Null(ViewFolderValidator.DetectContradiction(inherited, own, types));
    }

    // Job 5: the facade validates a new view folder against the rules of its view-folder parents.
    [Fact]
    public async Task ValidateForNew_UsesTheParentChainRules()
    {
        await using var db = new TestDb();
        await db.Writer.Enqueue(new EnsureSystemFoldersCommand(Acct, db.Folder));
        long inbox = (await db.Read(c => db.Folder.GetByAccountAsync(c, Acct)))[0].ID;
        long starred = await db.Writer.Enqueue(new CreateViewFolderCommand(
            new FolderDTO { AccountId = Acct, ParentId = inbox, FolderType = FolderTypeNames.View, IsSystem = false, Name = "starred" },
            new List<FolderRuleDTO> { new() { Field = "is_starred", Value = "1" } }, db.Folder, db.FolderRule));
        var service = new ViewFolderRuleService(db.Folder, db.FolderRule, db.Attribute);
        var unstarred = new List<FolderRuleDTO> { new() { Field = "is_starred", Value = "0" } };

        // The starred view's inherited rule requires starred 1, so a new child requiring 0
        // contradicts, and the error names the own rule. Under the Inbox nothing is inherited, so
        // there is no error.
        var error = await db.Read(c => service.ValidateForNewAsync(c, Acct, starred, unstarred));
        Assert.Equal(("is_starred", "0"), (error.Own.Field, error.Own.Value));
        Assert.Null(await db.Read(c => service.ValidateForNewAsync(c, Acct, inbox, unstarred)));
        Assert.Null(await db.Read(c => service.ValidateForExistingAsync(c, starred, unstarred)));   // its own rules are replaced
    }

    // Job 6
    [Fact]
    public async Task MailAttributes_AddUpdateSetValueBatch_ReferencedOneRejectedUnusedOneDeleted()
    {
        await using var db = new TestDb();
        long mailId = await db.Save(Received("attr", "a@example.com", "b", DateTime.UtcNow));
        // An Enum attribute with its options given as a comma-separated list.
        long status = await db.Writer.Enqueue(new InsertMailAttributeCommand(new MailAttributeDTO { Name = "状態", Type = AttributeTypeNames.Enum, Options = "未着手,完了" }, db.Attribute));
        // The update renames the attribute and returns true.
        Assert.True(await db.Writer.Enqueue(new UpdateMailAttributeCommand(new MailAttributeDTO { ID = status, Name = "進捗", Type = AttributeTypeNames.Enum, Options = "未着手,完了" }, db.Attribute)));
        await db.Writer.Enqueue(new SetMailAttributeValueCommand(mailId, status, "未着手", db.Attribute));
        // Setting a value twice leaves one row holding the last value.
        await db.Writer.Enqueue(new SetMailAttributeValueCommand(mailId, status, "完了", db.Attribute));
        var value = Assert.Single(await db.Read(c => db.Attribute.GetValuesByMailAsync(c, mailId)));
        Assert.Equal((status, "完了"), (value.AttributeId, value.Value));

        // Batch with no deletes, one update and one insert. GetAllAsync then returns them ordered
        // by SortOrder: the inserted attribute (1) before the updated one (2).
        var result = await db.Writer.Enqueue(new ApplyMailAttributeBatchCommand(new MailAttributeBatch(
            Array.Empty<long>(),
            new[] { new MailAttributeDTO { ID = status, Name = "進捗", Type = AttributeTypeNames.Enum, SortOrder = 2 } },
            new[] { new MailAttributeDTO { Name = "期限", Type = AttributeTypeNames.Date, SortOrder = 1 } }), db.Attribute));
        Assert.True(result.Applied);
        long due = Assert.Single(result.InsertedIds);
        Assert.Equal(new[] { ("期限", AttributeTypeNames.Date), ("進捗", AttributeTypeNames.Enum) },
            (await db.Read(c => db.Attribute.GetAllAsync(c))).Select(a => (a.Name, a.Type)));

        await db.Writer.Enqueue(new EnsureSystemFoldersCommand(Acct, db.Folder));
        long inbox = (await db.Read(c => db.Folder.GetByAccountAsync(c, Acct)))[0].ID;
        await db.Writer.Enqueue(new CreateViewFolderCommand(
            new FolderDTO { AccountId = Acct, ParentId = inbox, FolderType = FolderTypeNames.View, IsSystem = false, Name = "完了済み" },
            new List<FolderRuleDTO> { new() { Field = RuleFieldNames.ForAttribute(status), Value = "完了" } }, db.Folder, db.FolderRule));

        // The attribute used in a view rule reports that view's name; the unused one reports none.
        Assert.Equal(new[] { "完了済み" }, await db.Read(c => db.Attribute.GetReferencingViewNamesAsync(c, status)));
        Assert.Empty(await db.Read(c => db.Attribute.GetReferencingViewNamesAsync(c, due)));
        // Deleting both in one batch is rejected as a whole because one is referenced by a view
        // rule. Only the referenced ID is reported, and neither attribute is deleted.
        var rejected = await db.Writer.Enqueue(new ApplyMailAttributeBatchCommand(
            new MailAttributeBatch(new[] { status, due }, Array.Empty<MailAttributeDTO>(), Array.Empty<MailAttributeDTO>()), db.Attribute));
        Assert.False(rejected.Applied);
        Assert.Equal(new[] { status }, rejected.RejectedDeleteIds);
        Assert.Equal(2, (await db.Read(c => db.Attribute.GetAllAsync(c))).Count);   // nothing deleted

        // A single delete of the unreferenced attribute succeeds, leaving only the referenced one
        // in the type map.
        Assert.True(await db.Writer.Enqueue(new DeleteMailAttributeCommand(due, db.Attribute)));
        Assert.Equal(new[] { status }, (await db.Read(c => db.Attribute.GetTypeMapAsync(c))).Keys);
    }

    // Job 7
    [Fact]
    public async Task AccountsOptionsAllowedDomainsAndSyncLogs()
    {
        await using var db = new TestDb();
        var account = new AccountDTO
        {
            BaseAccount = new BaseAccountDTO { AccountType = EnumAccountType.IMAP, AccountName = "仕事", MailAddress = "me@example.com", Password = "p@ss 秘密" },
            ImapAccount = new ImapAccountDTO { ImapHost = "127.0.0.1", ImapPort = 1143, ImapSsl = EnumSslOption.None },
        };
        var options = new AccountOptionsDTO { SavingOption = (int)EnumSavingOption.SaveAndDeleteByDate, MailSavingDays = 30, Signature = "-- me" };

        // Saving with no ID creates the account and its options; saving again with the returned ID
        // must update the same account and return that ID.
        long id = await db.Writer.Enqueue<long>(new SaveAccountUnitCommand(account, options, db.Account, db.Options, db.Folder));
        long same = await db.Writer.Enqueue<long>(new SaveAccountUnitCommand(account with { ID = id }, options with { MailSavingDays = 7 }, db.Account, db.Options, db.Folder));

        Assert.Equal(id, same);
        var loaded = await db.Read(c => db.Account.GetByIdAsync(c, id));
        // Record equality covers the password too, so it must read back exactly as given.
        Assert.Equal(account.BaseAccount, loaded.BaseAccount);
        Assert.Equal(account.ImapAccount, loaded.ImapAccount);
        var opt = await db.Reader.Enqueue(new GetAccountOptionsCommand(id, db.Options));
        // The second save replaced the options: the saving days now read 7, and only one options
        // row exists.
        Assert.Equal((id, 7, "-- me"), (opt.AccountId, opt.MailSavingDays, opt.Signature));
        Assert.Single(await db.Read(c => db.Options.GetAllAsync(c)));
        // Saving the account also created its system folders.
        Assert.Equal(FolderTemplate.SystemFolders.Count, (await db.Read(c => db.Folder.GetByAccountAsync(c, id))).Count);

        // The domain is stored in lower case, the second call adds no duplicate, and the lookup
        // ignores case.
        await db.Writer.Enqueue(new AllowDomainCommand("Example.COM", db.Allowed));
        await db.Writer.Enqueue(new AllowDomainCommand("example.com", db.Allowed));
        Assert.Equal(new[] { "example.com" }, await db.Read(c => db.Allowed.GetAllAsync(c)));
        Assert.True(await db.Read(c => db.Allowed.IsAllowedAsync(c, "EXAMPLE.com")));

        long t = DateTime.UtcNow.Ticks;
        // Logs are inserted out of time order. GetRecentAsync returns them newest first by
        // StartedAtTick, and with a limit of 1 only the newest, the error entry.
        await db.Writer.Enqueue(new InsertSyncLogCommand(new SyncLogDTO { AccountId = id, StartedAtTick = t - 20, Status = "ok" }, db.SyncLog));
        await db.Writer.Enqueue(new InsertSyncLogCommand(new SyncLogDTO { AccountId = id, StartedAtTick = t, Status = "error", Message = "boom" }, db.SyncLog));
        await db.Writer.Enqueue(new InsertSyncLogCommand(new SyncLogDTO { AccountId = id, StartedAtTick = t - 10, Status = "ok" }, db.SyncLog));
        Assert.Equal(new[] { t, t - 10, t - 20 }, (await db.Read(c => db.SyncLog.GetRecentAsync(c))).Select(l => l.StartedAtTick));
        var newest = Assert.Single(await db.Read(c => db.SyncLog.GetRecentAsync(c, 1)));
        Assert.Equal(("error", "boom"), (newest.Status, newest.Message));
    }
}
