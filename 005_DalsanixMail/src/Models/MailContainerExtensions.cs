/*
 * Copies a mailbox into a new one that has its own mail list.
 */
namespace Dalsanix.Mail.Models
{
    public static class MailContainerExtensions
    {
        #region Methods

        public static Mailbox Clone(this Mailbox src)
        {
            return new Mailbox(src.Mails);
        }
        #endregion
    }
}
