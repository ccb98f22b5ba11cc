/*
 * Growable list of mails that callers can read but only extend through the constructors or
 * AddMails; mails are appended in the order given and never removed.
 */
namespace Dalsanix.Mail.Models
{
    public class Mailbox
    {
        #region Properties

        /// <summary>
        /// Returns the live list, so mails added later show up through a reference taken earlier.
        /// </summary>
        public IReadOnlyList<EmailDTO> Mails => _mails;
        #endregion

        #region Private data members

        private readonly List<EmailDTO> _mails = new List<EmailDTO>();
        #endregion

        #region Constructors

        public Mailbox() : base() { }

        public Mailbox(EmailDTO[] mails) : base()
        {
            _mails.AddRange(mails);
        }

        public Mailbox(IReadOnlyList<EmailDTO> mails) : base()
        {
            _mails.AddRange(mails);
        }
        #endregion

        #region Methods

        public void AddMails(EmailDTO[] mails)
        {
            _mails.AddRange(mails);
        }

        public void AddMails(IReadOnlyList<EmailDTO> mails)
        {
            _mails.AddRange(mails);
        }
        #endregion

    }
}
