/*
 * Tests Pop3Service against the loopback POP3 server with one shared user. SeedAsync stores
 * messages in that user's INBOX over IMAP, then lists them through the service with empty sets and
 * maps each Message-ID to its reported UID. Later calls address messages by that UID. The tests
 * cover header-only listing and skipping of known UIDs, body fetch with null for an unknown UID,
 * prefetch keyed by local ids, retention that saves before it deletes, and a failed sign-in
 * followed by a successful one on the same instance.
 */
using System.Security.Authentication;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;

namespace Dalsanix.Mail.Tests;

/// <summary>POP3 against dovecot; each test puts its own messages into the POP3 user's INBOX.</summary>
public class Pop3Tests
{
    /// <summary>
    /// Account id passed as the first argument of every service call here.
    /// </summary>
    private const long Acct = 1;
    /// <summary>
    /// A null password falls back to the shared test password; the authentication test passes
    /// "wrong".
    /// </summary>
    private static BaseAccountDTO Account(string? password = null) => MailServers.Base("CUPPER_TEST_POP3_USER", EnumAccountType.POP3, password);

    /// <summary>Appends new messages and returns (Message-ID -> UID) for them as POP3 lists them.</summary>
    private static async Task<Dictionary<string, string>> SeedAsync(Pop3Service pop3, params string[] subjects)
    {
        var messages = subjects.Select(MailServers.NewMessage).ToArray();
        await MailServers.AppendAsync("CUPPER_TEST_POP3_USER", "INBOX", messages);
        var listed = new List<EmailDTO>();
        // Both set arguments are empty, so every mail in the INBOX is handed to the callback.
        await pop3.ReceiveMailListAsync(Acct, Account(), MailServers.Pop3(), new HashSet<string>(), new HashSet<string>(),
            e => { listed.Add(e); return Task.CompletedTask; }).WaitAsync(MailServers.Limit);
        // Single throws unless each seeded Message-ID was listed exactly once, and ToDictionary
        // would throw on a repeated Message-ID.
        return messages.ToDictionary(m => m.MessageId, m => listed.Single(e => e.MessageId == m.MessageId).Pop3Uid);
    }

    [Fact]
    public async Task ReceiveMailList_HandsOverHeaderOnlyMailWithUid_AndSkipsKnownUids()
    {
        await using var pop3 = new Pop3Service();
        var seeded = await SeedAsync(pop3, "pop3 一覧 1", "pop3 一覧 2");
        var listed = new List<EmailDTO>();
        await pop3.ReceiveMailListAsync(Acct, Account(), MailServers.Pop3(), new HashSet<string>(), new HashSet<string>(),
            e => { listed.Add(e); return Task.CompletedTask; }).WaitAsync(MailServers.Limit);

        // The listing returns the whole shared INBOX, so only mail with a seeded Message-ID is
        // checked.
        var mine = listed.Where(e => seeded.ContainsKey(e.MessageId)).ToList();
        Assert.Equal(2, mine.Count);
        Assert.All(mine, e =>
        {
            Assert.Equal(seeded[e.MessageId], e.Pop3Uid);
            Assert.False(e.BodyFetched);
            // Header-only mail carries an empty TextBody, not null.
            Assert.Empty(e.TextBody);
            Assert.Equal(EnumAccountType.POP3, e.AccountType);
            Assert.StartsWith("pop3 一覧", e.Subject);
            Assert.Equal("sender@example.test", Assert.Single(e.From));
        });

        // Builds the known set from every UID just listed, so the next call should hand over
        // nothing.
        var known = new HashSet<string>(listed.Select(e => e.Pop3Uid));
        var again = new List<EmailDTO>();
        var count = await pop3.ReceiveMailListAsync(Acct, Account(), MailServers.Pop3(), known, new HashSet<string>(),
            e => { again.Add(e); return Task.CompletedTask; }).WaitAsync(MailServers.Limit);
        // ReceiveMailListAsync returns the number of mails it handed over, which is 0 when all are
        // known.
        Assert.Equal(0, count);
        Assert.Empty(again);
    }

    [Fact]
    public async Task FetchMailBody_ReturnsBodyAndAttachment_OrNullForUnknownUid()
    {
        await using var pop3 = new Pop3Service();
        var (messageId, uid) = (await SeedAsync(pop3, "pop3 本文")).Single();

        var full = await pop3.FetchMailBodyAsync(Acct, Account(), MailServers.Pop3(), uid).WaitAsync(MailServers.Limit);
        Assert.True(full.BodyFetched);
        Assert.Equal(messageId, full.MessageId);
        Assert.Equal("本文 pop3 本文", full.TextBody.Trim());
        Assert.Matches("^[0-9a-f]{64}$", full.OriginHash);
        var att = Assert.Single(full.Attachments);
        // FileSize 4 matches the four attachment bytes, and the Base64 text encodes those same
        // bytes.
        Assert.Equal(("a.bin", 4L, "AQIDBA=="), (att.FileName, att.FileSize, att.Base64Content));

        // A UID the server does not list gives null rather than an exception.
        Assert.Null(await pop3.FetchMailBodyAsync(Acct, Account(), MailServers.Pop3(), "no-such-uid").WaitAsync(MailServers.Limit));
    }

    [Fact]
    public async Task PrefetchMailBodies_FillsEachFoundUidWithItsLocalId()
    {
        await using var pop3 = new Pop3Service();
        var uids = (await SeedAsync(pop3, "pop3 先読み 1", "pop3 先読み 2")).Values.ToArray();
        var got = new Dictionary<long, EmailDTO>();

        // Each pair links a local id to a UID, and the callback receives that id with the fetched
        // mail. For example, with pairs 10, 11 and 12 where 12 has no matching UID, the mails for
        // 10 and 11 are delivered, 12 is skipped without an error, and the count is 2.
        var count = await pop3.PrefetchMailBodiesAsync(Acct, Account(), MailServers.Pop3(),
            new List<(long, string)> { (10, uids[0]), (11, uids[1]), (12, "no-such-uid") },
            (id, e) => { got[id] = e; return Task.CompletedTask; }).WaitAsync(MailServers.Limit);

        Assert.Equal(2, count);
        // Order() sorts the keys, so the test does not depend on the order of callbacks.
        Assert.Equal(new long[] { 10, 11 }, got.Keys.Order());
        Assert.Equal(uids[0], got[10].Pop3Uid);
        Assert.All(got.Values, e => Assert.StartsWith("本文 pop3 先読み", e.TextBody));
    }

    [Fact]
    public async Task ApplyRetention_SavesThenDeletesOnlyChosenUids_AndKeepsMailWhoseSaveFailed()
    {
        await using var pop3 = new Pop3Service();
        var uids = (await SeedAsync(pop3, "pop3 削除", "pop3 保持", "pop3 保存失敗")).Values.ToArray();
        var saved = new List<EmailDTO>();

        // Only uids[0] is selected, so only the "pop3 削除" mail is saved and deleted.
        var deleted = await pop3.ApplyRetentionAsync(Account(), MailServers.Pop3(), Acct, uid => uid == uids[0],
            e => { saved.Add(e); return Task.CompletedTask; }).WaitAsync(MailServers.Limit);
        Assert.Equal(1, deleted);
        Assert.Equal("本文 pop3 削除", Assert.Single(saved).TextBody.Trim());

        // A save that throws stops retention before the server copy is deleted.
        await Assert.ThrowsAsync<IOException>(() => pop3.ApplyRetentionAsync(Account(), MailServers.Pop3(), Acct, uid => uid == uids[2],
            e => throw new IOException("disk full")).WaitAsync(MailServers.Limit));

        // Lists the INBOX after both retention runs to check which server copies remain.
        var left = new HashSet<string>();
        await pop3.ReceiveMailListAsync(Acct, Account(), MailServers.Pop3(), new HashSet<string>(), new HashSet<string>(),
            e => { left.Add(e.Pop3Uid); return Task.CompletedTask; }).WaitAsync(MailServers.Limit);
        Assert.DoesNotContain(uids[0], left);
        Assert.Contains(uids[1], left);
        // uids[2] survives because its save threw before the server copy was deleted.
        Assert.Contains(uids[2], left);
    }

    [Fact]
    public async Task WrongPassword_FailsAuthentication_ThenCorrectedCredentialsWork()
    {
        await using var pop3 = new Pop3Service();
        // A wrong password surfaces as MailKit's AuthenticationException from the listing call.
        await Assert.ThrowsAsync<MailKit.Security.AuthenticationException>(() => pop3.ReceiveMailListAsync(Acct, Account("wrong"), MailServers.Pop3(),
            new HashSet<string>(), new HashSet<string>(), _ => Task.CompletedTask).WaitAsync(MailServers.Limit));

        // The same processor signs in again with the corrected password and lists the new mail.
        Assert.NotEmpty((await SeedAsync(pop3, "pop3 認証")).Values.Single());
    }
}
