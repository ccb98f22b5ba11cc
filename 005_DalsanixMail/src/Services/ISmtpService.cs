/*
 * Sends one message with an account's SMTP settings, reporting stages through the optional onStage
 * callback and returning a SmtpSendResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Smtp;

namespace Dalsanix.Mail.Services;

public interface ISmtpService
{
    Task<SmtpSendResult> SendAsync(
        BaseAccountDTO baseacc,
        SmtpAccountDTO smtpacc,
        SendMessageDTO message,
        Action<SmtpSendStage> onStage = null,
        CancellationToken cancellationToken = default);
}
