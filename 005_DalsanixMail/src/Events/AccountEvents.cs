/*
 * Two event argument types that each carry one account object to handlers, one for an added
 * account and one for an updated account; each stores the object once at construction and exposes
 * it read-only.
 */
using System;

namespace Dalsanix.Mail.Events
{
    public class AccountAddedEventArg : EventArgs
    {
        #region Private data members

        private readonly Models.AccountDTO _accountAdded;
        #endregion

        #region Properties

        public Models.AccountDTO AccountAdded => _accountAdded;
        #endregion

        #region Constructors

        /// <summary>
        /// Stores the argument as given with no null check, so handlers may receive null.
        /// </summary>
        public AccountAddedEventArg(Models.AccountDTO accountAdded)
        {
            _accountAdded = accountAdded;
        }
        #endregion
    }

    public class AccountUpdatedEventArg : EventArgs
    {
        #region Private data members

        private readonly Models.AccountDTO _accountUpdated;
        #endregion

        #region Properties

        public Models.AccountDTO AccountUpdated => _accountUpdated;
        #endregion

        #region Constructors

        public AccountUpdatedEventArg(Models.AccountDTO accountUpdated)
        {
            _accountUpdated = accountUpdated;
        }
        #endregion
    }
}
