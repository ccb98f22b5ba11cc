/*
 * Tests SmtpService and SmtpSendProcessor against the loopback aiosmtpd server. Delivered mail is
 * read back from the Maildir's new and cur directories and matched by the Message-ID the send
 * reports. Direct sends record each SmtpSendStage through the progress callback. Processor jobs
 * run in the background after Start, so the test polls job.Stage until it is Done or Failed. The
 * tests cover plain and HTML bodies, the cc address and the attachment, a closed port failing
 * instead of hanging, and one job per client token.
 */
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using Dalsanix.Mail.Services.Smtp;
using MimeKit;

namespace Dalsanix.Mail.Tests;

public class SmtpTests
{
    private static BaseAccountDTO Sender() => MailServers.Base("CUPPER_TEST_USER", EnumAccountType.POP3);

    /// <summary>
    /// To is the SMTP user's address, so the mail lands in the Maildir that Delivered reads. The
    /// attachment data is the Base64 form of UTF-8 bytes.
    /// </summary>
    private static SendMessageDTO Message(bool html) => new()
    {
        To = { MailServers.Env("CUPPER_TEST_USER") },
        Cc = { "cc@example.test" },
        Subject = "送信テスト",
        Body = html ? "<p>こんにちは</p>" : "こんにちは",
        IsHtml = html,
        Attachments = { new SendAttachmentDTO { FileName = "a.txt", MimeType = "text/plain", Data = Convert.ToBase64String("添付"u8.ToArray()) } },
    };

    /// <summary>Messages aiosmtpd stored in the SMTP user's Maildir with the given Message-ID.</summary>
    private static List<MimeMessage> Delivered(string messageId)
        => Directory.GetFiles(Path.Combine(MailServers.Env("CUPPER_TEST_MAILDIR"), "new"))
            .Concat(Directory.GetFiles(Path.Combine(MailServers.Env("CUPPER_TEST_MAILDIR"), "cur")))
            .Select(f => MimeMessage.Load(f)).Where(m => m.MessageId == messageId).ToList();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SendAsync_DeliversToCcBodyAndAttachment_WithReportedMessageId(bool html)
    {
        var stages = new List<SmtpSendStage>();
        // stages.Add records every stage in the order the service reports it.
        var result = await new SmtpService().SendAsync(Sender(), MailServers.Smtp(), Message(html), stages.Add).WaitAsync(MailServers.Limit);

        // aiosmtpd offers no AUTH, so no sign-in is attempted.
        Assert.Equal(new[] { SmtpSendStage.Connecting, SmtpSendStage.Sending, SmtpSendStage.Done }, stages);
        Assert.Matches("^[0-9a-f]{64}$", result.OriginHash);
        // Exactly one Maildir file must carry the reported Message-ID.
        var got = Assert.Single(Delivered(result.MessageId));
        Assert.Equal(MailServers.Env("CUPPER_TEST_USER"), got.To.Mailboxes.Single().Address);
        Assert.Equal("cc@example.test", got.Cc.Mailboxes.Single().Address);
        Assert.Equal("送信テスト", got.Subject);
        Assert.Contains("こんにちは", html ? got.HtmlBody : got.TextBody);
        // Casting to MimePart exposes Content, which is decoded to compare raw bytes.
        var att = (MimePart)Assert.Single(got.Attachments);
        using var content = new MemoryStream();
        // DecodeTo undoes the transfer encoding, so the bytes compare equal to the original UTF-8
        // "添付".
        att.Content.DecodeTo(content);
        Assert.Equal("a.txt", att.FileName);
        Assert.Equal("添付"u8.ToArray(), content.ToArray());
    }

    [Fact]
    public async Task SendAsync_ClosedPort_FailsWithErrorNotHang()
    {
        var stages = new List<SmtpSendStage>();
        // ThrowsAnyAsync accepts any exception type; the test requires only that the send fails
        // within Limit rather than hanging.
        await Assert.ThrowsAnyAsync<Exception>(() =>
            new SmtpService().SendAsync(Sender(), MailServers.Smtp(MailServers.ClosedPort()), Message(false), stages.Add).WaitAsync(MailServers.Limit));
        // Even on failure the last reported stage must be Failed.
        Assert.Equal(SmtpSendStage.Failed, stages.Last());
    }

    [Fact]
    public async Task EnqueueSend_SendsInBackgroundOnce_PerClientToken()
    {
        await using var tray = new SmtpSendProcessor(new SmtpService());
        tray.Start();
        var token = Guid.NewGuid().ToString();
        var job = tray.EnqueueSend(Sender(), MailServers.Smtp(), Message(false), "to", token);
        // A second enqueue with the same token must return the same job object, and the single
        // delivery below confirms the mail went out only once.
        var again = tray.EnqueueSend(Sender(), MailServers.Smtp(), Message(false), "to", token);

        // The job runs in the background, so the test polls until it reaches a final stage.
        await MailServers.WaitUntilAsync(() => job.Stage is SmtpSendStage.Done or SmtpSendStage.Failed, "the send job");
        Assert.Same(job, again);
        Assert.Equal(SmtpSendStage.Done, job.Stage);
        Assert.Matches("^[0-9a-f]{64}$", job.OriginHash);
        Assert.Single(Delivered(job.MessageId));
    }

    [Fact]
    public async Task EnqueueSend_ClosedPort_ReachesFailedWithError()
    {
        await using var tray = new SmtpSendProcessor(new SmtpService());
        tray.Start();
        // A null token still creates a job.
        var job = tray.EnqueueSend(Sender(), MailServers.Smtp(MailServers.ClosedPort()), Message(false), "to", null);

        await MailServers.WaitUntilAsync(() => job.Stage is SmtpSendStage.Done or SmtpSendStage.Failed, "the send job");
        Assert.Equal(SmtpSendStage.Failed, job.Stage);
        Assert.NotEmpty(job.Error);
        // A failed job leaves MessageId empty and puts the reason in Error.
        Assert.Empty(job.MessageId);
    }
}
