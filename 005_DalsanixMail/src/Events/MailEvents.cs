/*
 * Event argument types for loading mail per account: a failure with a message, a finish with a
 * total, a progress step with current and total counts, and a completion event that gathers
 * failures into one list. Each string property starts empty. The constructors that take values
 * replace null strings with empty ones, while the property setters store whatever they are given.
 * No constructor sets TaskId, so it stays empty unless assigned.
 */
using System;
using System.Collections.Generic;

namespace Dalsanix.Mail.Events
{
    public class MailLoadingFailedEventArg : EventArgs
    {
        #region Properties

        public string TaskId { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        #endregion

        #region Constructors

        public MailLoadingFailedEventArg() : base()
        {
            this.Account = string.Empty;
            this.Message = string.Empty;
        }

        /// <summary>
        /// A null account or message becomes an empty string, so readers need no null check on
        /// objects built this way.
        /// </summary>
        public MailLoadingFailedEventArg(string account, string message) : base()
        {
            this.Account = account ?? string.Empty;
            this.Message = message ?? string.Empty;
        }
        #endregion
    }

    public class MailLoadingFinishedEventArg : EventArgs
    {
        #region Private data members

        private string _account;
        private int _total;
        #endregion

        #region Properties

        public string TaskId { get; set; } = string.Empty;

        public string Account
        {
            get => _account;
            set => _account = value;
        }

        public int Total
        {
            get => _total;
            set => _total = value;
        }
        #endregion

        #region Constructors

        public MailLoadingFinishedEventArg() : base()
        {
            _account = string.Empty;
            _total = 0;
        }

        /// <summary>
        /// Total is stored unchecked, so zero or negative values pass through as given.
        /// </summary>
        public MailLoadingFinishedEventArg(string account, int total) : base()
        {
            _account = account ?? string.Empty;
            _total = total;
        }
        #endregion
    }

    public class MailLoadingProgressEventArg : EventArgs
    {
        #region Private data members

        private string _account;
        private int _current;
        private int _total;
        #endregion

        #region Properties

        public string TaskId { get; set; } = string.Empty;

        public string Account
        {
            get => _account;
            set => _account = value;
        }

        public int Current
        {
            get => _current;
            set => _current = value;
        }

        public int Total
        {
            get => _total;
            set => _total = value;
        }
        #endregion

        #region Constructors

        public MailLoadingProgressEventArg() : base()
        {
            _account = string.Empty;
            _current = 0;
            _total = 0;
        }

        /// <summary>
        /// Current and Total are not compared, so Current may exceed Total; for example, values 7
        /// and 5 are stored as they are.
        /// </summary>
        public MailLoadingProgressEventArg(string account, int current, int total) : base()
        {
            _account = account ?? string.Empty;
            _current = current;
            _total = total;
        }
        #endregion
    }

    public class MailReceiveCompletedEventArg : EventArgs
    {
        public IReadOnlyList<MailLoadingFailedEventArg> Failures { get; }

        public MailReceiveCompletedEventArg()
        {
            Failures = Array.Empty<MailLoadingFailedEventArg>();
        }

        /// <summary>
        /// A null list gives an empty array, as the parameterless constructor does, so Failures is
        /// never null and an empty list means no failures were passed in.
        /// </summary>
        public MailReceiveCompletedEventArg(IReadOnlyList<MailLoadingFailedEventArg> failures)
        {
            Failures = failures ?? Array.Empty<MailLoadingFailedEventArg>();
        }
    }
}
