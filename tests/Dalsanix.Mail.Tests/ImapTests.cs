/*
 * Tests ImapService against the loopback IMAP server, which all these tests share as one user.
 * Each test first stores its own messages with MailServers.AppendAsync. SeedInboxAsync then lists
 * the INBOX through the service and picks the new message by Message-ID, which gives the UID that
 * later fetch, flag and retention calls use. Each service call is wrapped in
 * WaitAsync(MailServers.Limit), so a stalled server fails the test instead of hanging it.
 * Assertions check only the seeded messages, because the mailbox can also hold mail from other
 * tests.
 */
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;

namespace Dalsanix.Mail.Tests;

/// <summary>IMAP against dovecot; each test puts its own messages into the IMAP user's folders.</summary>
public class ImapTests
{
    /// <summary>
    /// Account id passed as the first argument of every service call here; the POP3 tests use 1.
    /// </summary>
    private const long Acct = 2;
    private static BaseAccountDTO Account() => MailServers.Base("CUPPER_TEST_IMAP_USER", EnumAccountType.IMAP);

    /// <summary>
    /// Gathers every mail the service hands to the callback into one list. A folder value calls
    /// ReceiveSystemFolderMailListAsync, and null calls ReceiveMailListAsync, which these tests
    /// treat as the INBOX listing. When known is omitted it becomes an empty set, so nothing is
    /// skipped.
    /// </summary>
    private static async Task<List<EmailDTO>> ReceiveAsync(ImapService imap, EnumImapSystemFolder? folder = null, ISet<string>? known = null)
    {
        var got = new List<EmailDTO>();
        Func<EmailDTO, Task> add = e => { got.Add(e); return Task.CompletedTask; };
        known ??= new HashSet<string>();
        // The `{ } f` pattern unwraps the nullable folder, so both calls receive a non-null value.
        await (folder is { } f
            ? imap.ReceiveSystemFolderMailListAsync(Acct, Account(), MailServers.Imap(), f, known, add)
            : imap.ReceiveMailListAsync(Acct, Account(), MailServers.Imap(), known, add)).WaitAsync(MailServers.Limit);
        return got;
    }

    /// <summary>Appends a new message to the INBOX and returns its UID as the service reports it.</summary>
    private static async Task<string> SeedInboxAsync(ImapService imap, string subject)
    {
        var m = MailServers.NewMessage(subject);
        await MailServers.AppendAsync("CUPPER_TEST_IMAP_USER", "INBOX", m);
        // Single throws unless exactly one listed mail has the seeded Message-ID. NewMessage gives
        // each message a unique ID, so a failure here means listing lost or duplicated it. The
        // IMAP UID is read from the Pop3Uid field.
        return (await ReceiveAsync(imap)).Single(e => e.MessageId == m.MessageId).Pop3Uid;
    }

    [Fact]
    public async Task Receive_InboxAndSystemFolders_GiveEachMailItsOwnUid_AndSkipKnownUids()
    {
        await using var imap = new ImapService();
        // Maps each system folder to the Message-ID stored in it, so the matching mail can be
        // found after listing.
        var sent = new Dictionary<EnumImapSystemFolder, string>();
        foreach (var (folder, name) in new[] { (EnumImapSystemFolder.Junk, "Junk"), (EnumImapSystemFolder.Sent, "Sent"), (EnumImapSystemFolder.Trash, "Trash") })
        {
            var m = MailServers.NewMessage($"imap {name}");
            await MailServers.AppendAsync("CUPPER_TEST_IMAP_USER", name, m);
            sent[folder] = m.MessageId;
        }
        // The INBOX is seeded after the other folders, and its UID seeds allUids, so the
        // uniqueness check covers all four folders.
        var inboxUid = await SeedInboxAsync(imap, "imap 受信");

        var allUids = new HashSet<string> { inboxUid };
        foreach (var (folder, messageId) in sent)
        {
            var mail = (await ReceiveAsync(imap, folder)).Single(e => e.MessageId == messageId);
            // A listing yields header-only mail, so BodyFetched stays false until the body is
            // fetched.
            Assert.Equal((EnumAccountType.IMAP, false), (mail.AccountType, mail.BodyFetched));
            // IMAP UIDs count per folder; the stored UID must still be unique in the account.
            Assert.True(allUids.Add(mail.Pop3Uid), $"UID {mail.Pop3Uid} of {folder} is already used");
            // FetchMailBodyAsync receives only the UID and no folder, so the stored UID alone has
            // to locate the mail in its system folder.
            Assert.NotNull(await imap.FetchMailBodyAsync(Acct, Account(), MailServers.Imap(), mail.Pop3Uid).WaitAsync(MailServers.Limit));
        }
        var inbox = await ReceiveAsync(imap);
        Assert.Contains(inboxUid, inbox.Select(e => e.Pop3Uid));
        // Every UID from the listing just made is passed as known, so a second listing hands over
        // nothing.
        Assert.Empty(await ReceiveAsync(imap, null, inbox.Select(e => e.Pop3Uid).ToHashSet()));
    }

    [Fact]
    public async Task FetchMailBody_ReturnsBodyAndAttachment()
    {
        await using var imap = new ImapService();
        var uid = await SeedInboxAsync(imap, "imap 本文");

        var full = await imap.FetchMailBodyAsync(Acct, Account(), MailServers.Imap(), uid).WaitAsync(MailServers.Limit);
        Assert.True(full!.BodyFetched);
        // NewMessage builds the text body as "本文 " plus the subject; Trim removes surrounding
        // whitespace the parsed body may carry.
        Assert.Equal((uid, "本文 imap 本文"), (full.Pop3Uid, full.TextBody.Trim()));
        // This string is the Base64 form of the four bytes 1, 2, 3, 4 that NewMessage attaches.
        Assert.Equal("AQIDBA==", Assert.Single(full.Attachments).Base64Content);
        Assert.Matches("^[0-9a-f]{64}$", full.OriginHash);
    }

    [Fact]
    public async Task Flags_PushSeenAndFlagged_ThenFetchShowsThem_NullLeavesFlagAlone()
    {
        await using var imap = new ImapService();
        var uid = await SeedInboxAsync(imap, "imap フラグ");
        // Reads the two flags of the one seeded UID from the dictionary FetchFlagsAsync returns.
        // The tuple is in the same order as PushFlagsAsync's two flag arguments.
        async Task<(bool, bool)> Flags() => (await imap.FetchFlagsAsync(Acct, Account(), MailServers.Imap(), new[] { uid }).WaitAsync(MailServers.Limit))[uid];

        Assert.Equal((false, false), await Flags());
        Assert.True(await imap.PushFlagsAsync(Acct, Account(), MailServers.Imap(), uid, true, true).WaitAsync(MailServers.Limit));
        Assert.Equal((true, true), await Flags());
        // false clears the first flag, and null leaves the second untouched, so the result is
        // (false, true).
        Assert.True(await imap.PushFlagsAsync(Acct, Account(), MailServers.Imap(), uid, false, null).WaitAsync(MailServers.Limit));
        Assert.Equal((false, true), await Flags());
        // An unknown UID makes PushFlagsAsync return false rather than throw.
        Assert.False(await imap.PushFlagsAsync(Acct, Account(), MailServers.Imap(), "not-a-uid", true, null).WaitAsync(MailServers.Limit));
    }

    [Fact]
    public async Task ApplyRetention_SavesThenDeletesOnlyChosenUids()
    {
        await using var imap = new ImapService();
        var drop = await SeedInboxAsync(imap, "imap 削除");
        var keep = await SeedInboxAsync(imap, "imap 保持");
        var saved = new List<EmailDTO>();

        // The predicate picks which UIDs to delete. Each chosen mail is passed, with its body, to
        // the save callback, and the result is the number deleted.
        var deleted = await imap.ApplyRetentionAsync(Account(), MailServers.Imap(), Acct, uid => uid == drop,
            e => { saved.Add(e); return Task.CompletedTask; }).WaitAsync(MailServers.Limit);

        Assert.Equal(1, deleted);
        Assert.Equal((drop, "本文 imap 削除"), (Assert.Single(saved).Pop3Uid, saved[0].TextBody.Trim()));
        // Lists the INBOX again to check that the server copy of drop is gone and keep is still
        // there.
        var left = (await ReceiveAsync(imap)).Select(e => e.Pop3Uid).ToList();
        Assert.DoesNotContain(drop, left);
        Assert.Contains(keep, left);
    }

    [Fact]
    public async Task StartIdleWatch_CallsBackWhenMailArrives()
    {
        await using var imap = new ImapService();
        // RunContinuationsAsynchronously keeps TrySetResult, called from the watcher, from running
        // the test's continuation inline.
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult tolerates the callback firing more than once, since each appended message
        // may trigger it.
        imap.StartIdleWatch(Acct, Account(), MailServers.Imap(), () => changed.TrySetResult());
        try
        {
            // The watcher may still be connecting, so mail keeps arriving until it reports one.
            var end = DateTime.UtcNow + MailServers.Limit;
            while (!changed.Task.IsCompleted && DateTime.UtcNow < end)
            {
                await MailServers.AppendAsync("CUPPER_TEST_IMAP_USER", "INBOX", MailServers.NewMessage("imap IDLE"));
                // Each round waits up to one second for the callback before appending another
                // message.
                await Task.WhenAny(changed.Task, Task.Delay(1000));
            }
            Assert.True(changed.Task.IsCompleted, "IDLE watcher did not report the new mail");
        }
        finally { await imap.StopIdleWatchAsync(Acct); }
    }
}
