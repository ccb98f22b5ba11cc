/*
 * Writes a changed read or starred flag of one stored mail back to its IMAP server. It runs as a
 * command on an open database connection: it loads the mail row, finds the account through the
 * account manager and passes the UID and both nullable flags to the IMAP service as given. It
 * returns true only when the push call finished; a missing row, an empty UID, a missing or
 * non-IMAP account, or any exception gives false.
 */
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsanix.App {
    internal sealed class PushImapFlagCommand : CommandBase<OpenedConnection, bool> {
        public override string Name => "PushImapFlag";

        private readonly long _mailId;
        private readonly bool? _seen;
        private readonly bool? _starred;
        private readonly IDbMailService _dbMail;
        private readonly AccountManager _accountManager;
        private readonly IImapService _imap;

        public PushImapFlagCommand(long mailId, bool? seen, bool? starred,
            IDbMailService dbMail, AccountManager accountManager, IImapService imap) {
            _mailId = mailId; _seen = seen; _starred = starred;
            _dbMail = dbMail; _accountManager = accountManager; _imap = imap;
        }

        protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct) {
            try {
                EmailDTO? mail = await _dbMail.GetByIdAsync(conn, (int)_mailId, ct).ConfigureAwait(false);
                // Without a UID the server copy cannot be addressed.
                if (mail is null || string.IsNullOrEmpty(mail.Pop3Uid)) return false;   // 未受信分は反映対象外
                AccountDTO? account = _accountManager.GetAccountById((int)mail.AccountID);
                // POP3 has no server-side flags, so any account that is not IMAP returns false.
                if (account is null || account.BaseAccount.AccountType != EnumAccountType.IMAP) return false;
                await _imap.PushFlagsAsync(account.ID, account.BaseAccount, account.ImapAccount, mail.Pop3Uid,
                    _seen, _starred, ct).ConfigureAwait(false);
                return true;
            }
            catch (System.Exception ex) {
                // ローカル側の変更はすでに反映済み。サーバへの反映失敗は警告に留める。
                CpLog.Warn($"IMAP フラグの反映に失敗しました(mailId={_mailId}): {ex.Message}");
                // The failure is swallowed after the warning, so the caller only ever sees false,
                // never an exception.
                return false;
            }
        }
    }
}
