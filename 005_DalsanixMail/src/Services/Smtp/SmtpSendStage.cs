/*
 * Progress stages of one SMTP send, ending in Done or Failed.
 */
namespace Dalsanix.Mail.Services.Smtp;

public enum SmtpSendStage
{
    Queued,
    Connecting,
    Authenticating,
    Sending,
    Done,
    Failed,
}
