/*
 * Keeps the in-memory account list and runs one background receive loop (MailReader) per account,
 * while tracking per-account progress and errors for the status bar. ReloadAsync fills the account
 * dictionary from the database; StartReceiving or ReceiveNow then start loops, and StopReceiving
 * or DeleteAccountAsync tear them down. POP3/IMAP progress, loop completion and receive outcomes
 * are tagged with the loop's short ID, written into the shared status and error tables, and
 * re-raised as this class's events. Database writes go through the single writer processor; each
 * MailReader takes a reader processor from the pool.
 */
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Events;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using Dalsanix.Mail.Services.Commands.Db;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsanix.App
{
    public class AccountManager
    {
        /// <summary>
        /// Pool key passed to Acquire for every reader processor these MailReaders use.
        /// </summary>
        private const string DbKey = "cupper_mail";

        public bool IsLoaded { get; private set; }

        public IReadOnlyList<AccountDTO> Accounts
        {
            get
            {
                // Reads under the semaphore and returns clones ordered by ID, so callers can never
                // mutate the stored DTOs.
                _lock.Wait();
                try
                {
                    return _accounts.Values.OrderBy(x => x.ID).Select(x => x.Clone()).ToList().AsReadOnly();
                }
                finally { _lock.Release(); }
            }
        }
        /// <summary>
        /// Guards _accounts only; loops, errors and status use their own monitor locks.
        /// StartReceiving takes _errLock while holding _readersLock, so any code that needs both
        /// should take them in that order.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced wholesale by ReloadAsync rather than cleared, so a reader holding _lock always
        /// sees either the old set or the new one.
        /// </summary>
        private Dictionary<long, AccountDTO> _accounts = new Dictionary<long, AccountDTO>();

        private readonly IDbAccountService _db_account;
        private readonly IDbAccountOptionsService _db_options;
        private readonly IDbFolderService _db_folder;
        private readonly DbWriterProcessor _dbWriter;
        private readonly IPop3Service _pop3;
        private readonly IImapService _imap;
        private readonly IDbMailService _dbMail;
        private readonly IDbAttachmentService _dbAttachment;
        private readonly IDbMailFieldService _dbField;
        private readonly IDbSyncLogService _dbSyncLog;
        /// <summary>
        /// Each MailReader created here acquires one reader processor under DbKey.
        /// </summary>
        private readonly PooledProcessorMap<string, DbReaderProcessor> _dbReaderPool;

        // アカウントIDごとの受信ループ。停止/破棄で個別に止められるようにする。
        private readonly object _readersLock = new object();
        private readonly Dictionary<long, MailReader> _mailReaders = new Dictionary<long, MailReader>();

        // 直近の受信エラー（アカウント名 → エラー文）。成功で消す。StatusBar用。
        private readonly object _errLock = new object();
        private readonly Dictionary<string, string> _receiveErrors = new Dictionary<string, string>();

        // 直近の取得状況（アカウント名 → 進捗）。StatusBar用。取得の途中で
        // 追加されたアカウントも現在の値を引き継げるよう、進捗を記録しておく。
        private readonly object _statusLock = new object();
        /// <summary>
        /// Mutable progress record per account name; it is only changed inside RecordStatus under
        /// _statusLock.
        /// </summary>
        private sealed class LastStatus
        {
            public int Current;
            public int Total;
            public bool Done;
            public bool Failed;
        }
        /// <summary>
        /// Ordinal comparison, so account names differing only in case get separate entries.
        /// </summary>
        private readonly Dictionary<string, LastStatus> _lastStatus = new Dictionary<string, LastStatus>(StringComparer.Ordinal);

        // アカウント名 → その受信ループの短いID（MailReader.Id先頭8文字）。
        // ステータスバーの進捗/エラーがどの受信ループ由来かを示すのに用いる。
        private readonly Dictionary<string, string> _taskIdByName = new Dictionary<string, string>();

        /// <summary>
        /// Every event starts with an empty delegate, so the raise sites below need no null check.
        /// </summary>
        public event EventHandler<AccountAddedEventArg> AccountAdded = delegate { };

        public event EventHandler<AccountUpdatedEventArg> AccountUpdated = delegate { };

        public event EventHandler<MailLoadingProgressEventArg> MailLoadingProgress = delegate { };

        public event EventHandler<MailLoadingFinishedEventArg> MailLoadingFinised = delegate { };

        public event EventHandler<MailReceiveCompletedEventArg> Errors = delegate { };

        public event EventHandler<MailReceiveOutcomeEventArg> ReceiveOutcome = delegate { };

        public AccountManager(
            IDbAccountService db_account, IDbAccountOptionsService db_options, IDbFolderService db_folder,
            DbWriterProcessor dbWriter, IPop3Service pop3, IImapService imap,
            IDbMailService dbMail, IDbAttachmentService dbAttachment,
            IDbMailFieldService dbField, IDbSyncLogService dbSyncLog,
            PooledProcessorMap<string, DbReaderProcessor> dbReaderPool)
        {
            _db_account = db_account;
            _db_options = db_options;
            _db_folder = db_folder;
            _dbWriter = dbWriter;
            _pop3 = pop3;
            _imap = imap;
            _dbMail = dbMail;
            _dbAttachment = dbAttachment;
            _dbField = dbField;
            _dbSyncLog = dbSyncLog;
            _dbReaderPool = dbReaderPool;

            // Progress for an account with no running loop gets an empty TaskId. Each progress
            // report clears Done and Failed, so a new cycle hides the previous result.
            _pop3.MailLoadingProgress += (s, e) =>
            {
                e.TaskId = LookupTaskId(e.Account);
                RecordStatus(e.Account, st => { st.Current = e.Current; st.Total = e.Total; st.Done = false; st.Failed = false; });
                MailLoadingProgress(this, e);
            };
            _imap.MailLoadingProgress += (s, e) =>
            {
                e.TaskId = LookupTaskId(e.Account);
                RecordStatus(e.Account, st => { st.Current = e.Current; st.Total = e.Total; st.Done = false; st.Failed = false; });
                MailLoadingProgress(this, e);
            };

        }

        /// <summary>スナップショット済みのアカウントごとに受信ループを起動する（既に動いていれば何もしない）。</summary>
        public void StartReceiving()
        {
            // Copies the accounts under _lock and releases it before starting any loop, so slow
            // starts never block Accounts or GetAccountById.
            _lock.Wait();
            List<AccountDTO> snapshot;
            try { snapshot = _accounts.Values.ToList(); }
            finally { _lock.Release(); }

            foreach (var account in snapshot)
            {
                MailReader mreader;
                lock (_readersLock)
                {
                    // An account that already has a loop is skipped, so repeated calls start
                    // nothing twice.
                    if (_mailReaders.ContainsKey(account.ID))
                        continue;

                    var dbReader = _dbReaderPool.Acquire(DbKey);
                    mreader = new MailReader(account, _pop3, _imap, _dbMail, _dbAttachment, _db_options, _dbField, _dbSyncLog, _dbWriter, dbReader);
                    var taskId = ShortTaskId(mreader.Id);
                    // Stored under _errLock because SnapshotErrors and LookupTaskId read this map
                    // under the same lock.
                    lock (_errLock) { _taskIdByName[account.BaseAccount.AccountName] = taskId; }
                    mreader.MailLoadingFinised += (s, e) =>
                    {
                        e.TaskId = taskId;
                        // On completion Current is set to Total; a run that reported 3 of 10 and
                        // then finishes with Total 10 is shown as 10 of 10, Done.
                        RecordStatus(e.Account, st => { st.Current = e.Total; st.Total = e.Total; st.Done = true; st.Failed = false; });
                        MailLoadingFinised(this, e);
                    };
                    mreader.ReceiveOutcome += OnReceiveOutcome;
                    _mailReaders[account.ID] = mreader;
                }
                // Start runs outside _readersLock so a loop that calls back into this class cannot
                // deadlock on it.
                mreader.Start();

                // imapアカウントはIDLE待受を併用（取得とは別立ての独立サイクル）。
                if (account.BaseAccount.AccountType == EnumAccountType.IMAP)
                {
                    // The IDLE watcher is given TriggerNow as its callback, so a server push wakes
                    // the same resident loop instead of starting a separate fetch.
                    _imap.StartIdleWatch(account.ID, account.BaseAccount, account.ImapAccount,
                        mreader.TriggerNow);
                }
            }
        }

        /// <summary>全アカウントの受信ループを今すぐ走らせる。</summary>
        public void ReceiveNow()
        {
            // Starts loops for accounts that have none yet, then wakes every registered loop, new
            // or old.
            StartReceiving();
            List<MailReader> readers;
            // Copies the readers so TriggerNow runs without holding _readersLock.
            lock (_readersLock) readers = _mailReaders.Values.ToList();
            foreach (var r in readers) r.TriggerNow();
        }

        /// <summary>
        /// 指定アカウントの受信を1回だけ行い、新規件数を返す（完了待ち）。常駐の _mailReaders とは
        /// 独立したMailReaderで取得するため、常駐の受信ループとは並行に走る。
        /// </summary>
        public async Task<int> ReceiveOnceAsync(long accountId, CancellationToken cancellationToken = default)
        {
            await _lock.WaitAsync(cancellationToken);
            AccountDTO account;
            try
            {
                _accounts.TryGetValue(accountId, out account);
            }
            finally
            {
                _lock.Release();
            }
            // Unknown IDs throw rather than return 0, which ReceiveAllOnceAsync relies on to
            // surface deleted accounts.
            if (account == null) throw new InvalidOperationException($"アカウントが見つかりません (ID={accountId})。");

            var dbReader = _dbReaderPool.Acquire(DbKey);
            // This one-shot reader is not registered in _mailReaders and has no event handlers
            // attached, so it neither changes IsReceiving nor updates the status and error tables.
            MailReader mreader = new MailReader(account, _pop3, _imap, _dbMail, _dbAttachment, _db_options, _dbField, _dbSyncLog, _dbWriter, dbReader);
            try
            {
                return await mreader.ReceiveOnceAsync(cancellationToken);
            }
            finally
            {
                // Disposed whether the fetch succeeds, fails or is cancelled.
                if (mreader != null) await mreader.DisposeAsync();
            }
        }

        /// <summary>全アカウントの受信を1回ずつ行い、新規件数の合計を返す（完了待ち）。</summary>
        public async Task<int> ReceiveAllOnceAsync(CancellationToken cancellationToken = default)
        {
            await _lock.WaitAsync(cancellationToken);
            List<AccountDTO> snapshot;
            // Snapshot of the accounts at call time; accounts added later are not included in this
            // pass.
            try { snapshot = _accounts.Values.ToList(); } finally { _lock.Release(); }

            int total = 0;
            // Accounts are fetched one at a time. An account deleted after the snapshot makes
            // ReceiveOnceAsync throw, which ends the loop and skips the remaining accounts.
            foreach (var account in snapshot)
                total += await ReceiveOnceAsync(account.ID, cancellationToken);
            return total;
        }

        /// <summary>いずれかのアカウントで受信ループが動いているか。</summary>
        public bool IsReceiving
        {
            // True as soon as one loop is registered, whether or not it is fetching at that
            // moment.
            get { lock (_readersLock) return _mailReaders.Count > 0; }
        }

        /// <summary>受信の全ループを停止する（アプリ終了・読込し直し時）。</summary>
        public async Task StopReceiving()
        {
            List<KeyValuePair<long, MailReader>> snapshot;
            lock (_readersLock)
            {
                // The map is emptied before any disposal, so IsReceiving turns false at once and
                // StartReceiving may register fresh loops while the old ones are still stopping.
                snapshot = _mailReaders.ToList();
                _mailReaders.Clear();
            }
            foreach (var (id, mreader) in snapshot)
            {
                // Each failure is logged and the loop continues, so one bad account does not leave
                // the other accounts running.
                try { await _imap.StopIdleWatchAsync(id).ConfigureAwait(false); }
                catch (Exception ex) { CpLog.Err($"IDLE 監視の停止に失敗しました (account={id}): {ex.Message}", ex); }
                try { await mreader.DisposeAsync(); }
                catch (Exception ex) { CpLog.Err("受信タスクの停止に失敗しました: " + ex.Message, ex); }
            }
        }

        /// <summary>読み取り用Processorのスナップショット。</summary>
        public IReadOnlyCollection<Dalsanix.Core.Tasks.CupperTask> SnapshotReaders() => _dbReaderPool.All;

        /// <summary>書き込み用のProcessor。</summary>
        public Dalsanix.Core.Tasks.CupperTask WriterProcessor => _dbWriter;

        /// <summary>直近の受信エラー（アカウント名 → エラー文）のスナップショット。</summary>
        public IReadOnlyList<(string Account, string Error)> ErrorsSnapshot()
        {
            // Returns a copy, so callers can enumerate it while receive outcomes keep changing the
            // table.
            lock (_errLock)
                return _receiveErrors.Select(kv => (kv.Key, kv.Value)).ToList();
        }

        /// <summary>アカウントと結び付く情報（メール・添付・取得ログ）を一括削除し、受信中なら停止する。</summary>
        public async Task DeleteAccountAsync(long id)
        {
            // 当該アカウントの IDLE 監視を止める（IMAP）。
            try { await _imap.StopIdleWatchAsync(id).ConfigureAwait(false); }
            catch (Exception ex) { CpLog.Err($"IDLE 監視の停止に失敗しました (account={id}): {ex.Message}", ex); }

            // 当該アカウントの受信ループを止める
            MailReader mreader;
            // The loop is removed from the map before it is disposed, so no concurrent
            // StartReceiving or ReceiveNow reaches it after this point.
            lock (_readersLock)
            {
                if (_mailReaders.TryGetValue(id, out mreader))
                    _mailReaders.Remove(id);
            }
            if (mreader != null)
            {
                try { await mreader.DisposeAsync(); }
                catch (Exception ex) { CpLog.Err($"受信タスクの停止に失敗しました (account={id}): {ex.Message}", ex); }
            }

            // 受信エラー一覧から当該アカウントを取り除く（一覧を丸ごとクリアしない）
            string accountName = null;
            // The account name has to be read before the entry is removed, because the error table
            // is keyed by name, not ID.
            await _lock.WaitAsync();
            try
            {
                if (_accounts.TryGetValue(id, out var acc))
                    accountName = acc.BaseAccount.AccountName;
                _accounts.Remove(id);
            }
            finally
            {
                _lock.Release();
            }

            // Errors is raised only when the account existed in memory, with the new list that no
            // longer contains it.
            if (accountName != null)
            {
                lock (_errLock) { _receiveErrors.Remove(accountName); }
                Errors(this, new MailReceiveCompletedEventArg(SnapshotErrors()));
            }

            // メール・添付・取得ログのデータを一括削除
            await _dbWriter.Enqueue<bool>(new DeleteAccountUnitCommand(id, _db_account));
        }

        /// <summary>
        /// Receives results only from resident loops, since StartReceiving is the only place that
        /// subscribes this handler.
        /// </summary>
        private void OnReceiveOutcome(object sender, MailReceiveOutcomeEventArg e)
        {
            // Skipped (offline) results leave the error list and Failed flag untouched, so the last
            // real outcome stays visible; the outcome event is still forwarded.
            if (e.Result != EnumReceiveResult.Skipped)
            {
                lock (_errLock)
                {
                    // A non-null error replaces the previous one for that account; a null error on
                    // a non-skipped result removes it.
                    if (e.Error == null) _receiveErrors.Remove(e.Account);
                    else _receiveErrors[e.Account] = e.Error;
                }
                // Only Failed changes here; Current, Total and Done keep the values from the last
                // progress or completion event.
                RecordStatus(e.Account, st => st.Failed = e.Error != null);
                Errors(this, new MailReceiveCompletedEventArg(SnapshotErrors()));
            }
            e.TaskId = LookupTaskId(e.Account);
            ReceiveOutcome(this, e);
        }

        /// <summary>
        /// Creates an empty entry on first use, so an account's first event of any kind adds it to
        /// SnapshotStatuses.
        /// </summary>
        private void RecordStatus(string account, Action<LastStatus> mutate)
        {
            lock (_statusLock)
            {
                if (!_lastStatus.TryGetValue(account, out var st))
                {
                    st = new LastStatus();
                    _lastStatus[account] = st;
                }
                // mutate runs inside _statusLock, so the fields it sets are never seen
                // half-updated by SnapshotStatuses.
                mutate(st);
            }
        }

        /// <summary>アカウントごとの取得状況（Account, Current, Total, Done, Failed）のスナップショット。ステータスバー用。</summary>
        public IReadOnlyList<(string Account, int Current, int Total, bool Done, bool Failed)> SnapshotStatuses()
        {
            lock (_statusLock)
            {
                // Copies values into tuples so callers never hold references to the mutable
                // LastStatus objects.
                var list = new List<(string Account, int Current, int Total, bool Done, bool Failed)>(_lastStatus.Count);
                foreach (var kv in _lastStatus)
                    list.Add((kv.Key, kv.Value.Current, kv.Value.Total, kv.Value.Done, kv.Value.Failed));
                return list;
            }
        }

        /// <summary>
        /// Builds the payload for the Errors event, tagging each entry with its loop ID, or an
        /// empty string if the account never had a resident loop.
        /// </summary>
        private IReadOnlyList<MailLoadingFailedEventArg> SnapshotErrors()
        {
            lock (_errLock)
                return _receiveErrors
                    .Select(kv => new MailLoadingFailedEventArg(kv.Key, kv.Value)
                    {
                        TaskId = _taskIdByName.TryGetValue(kv.Key, out var id) ? id : string.Empty,
                    })
                    .ToList();
        }

        // 受信ループ(MailReader)の短いID: Guid の32桁表記の先頭8文字。
        private static string ShortTaskId(Guid id) => id.ToString("N").Substring(0, 8);

        /// <summary>
        /// Returns an empty string for accounts with no resident loop, such as those only fetched
        /// through ReceiveOnceAsync.
        /// </summary>
        private string LookupTaskId(string account)
        {
            lock (_errLock) { return _taskIdByName.TryGetValue(account, out var id) ? id : string.Empty; }
        }

        /// <summary>
        /// The int argument widens to the long dictionary key; a missing ID returns null rather
        /// than throwing.
        /// </summary>
        public AccountDTO GetAccountById(int id)
        {
            _lock.Wait();
            try { return _accounts.TryGetValue(id, out var v) ? v.Clone() : null; }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Compares addresses case-insensitively and returns a clone of the first match in
        /// dictionary order; empty or null input returns null without taking the lock.
        /// </summary>
        public AccountDTO FindByMailAddress(string mail)
        {
            if (string.IsNullOrEmpty(mail)) return null;
            _lock.Wait();
            try
            {
                foreach (var a in _accounts.Values)
                    if (string.Equals(a.BaseAccount.MailAddress, mail, StringComparison.OrdinalIgnoreCase))
                        return a.Clone();
                return null;
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Stores the given instance as is and raises AccountUpdated after releasing the lock, so
        /// handlers may call back into this class.
        /// </summary>
        public void SetAccountById(int id, AccountDTO acc)
        {
            _lock.Wait();
            try { _accounts[id] = acc; }
            finally { _lock.Release(); }
            AccountUpdated(this, new AccountUpdatedEventArg(acc));
        }

        public async Task ReloadAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
        {
            // Reads from the caller's open connection directly, not through the writer or reader
            // processors.
            var list = await _db_account.GetAllAsync(conn, cancellationToken);
            var dict = new Dictionary<long, AccountDTO>();
            foreach (var acc in list)
            {
                // With duplicate IDs the last row wins, but AccountAdded is still raised once per
                // row.
                dict[acc.ID] = acc;
                CpLog.Debug($"Loaded account: ID={acc.ID}, BaseAccount={acc.BaseAccount}, Pop3Account={acc.Pop3Account}, ImapAccount={acc.ImapAccount} SmtpAccount={acc.SmtpAccount}");
                // Raised before the new dictionary is published, so a handler that queries this
                // class still sees the previous accounts.
                AccountAdded(this, new AccountAddedEventArg(acc));
            }
            await _lock.WaitAsync(cancellationToken);
            // IsLoaded is set in the same locked step as the swap, so it never reports true while
            // the old set is still in place.
            try { _accounts = dict; IsLoaded = true; }
            finally { _lock.Release(); }

            foreach (var acc in dict.Keys)
            {
                // デフォルトフォルダを作成
                _dbWriter.Post<bool>(new EnsureSystemFoldersCommand(acc, _db_folder));
            }

            CpLog.Debug($"Loaded {dict.Count} accounts.");
        }

        // Service層の DTO をそのまま渡す簡易メソッド。
        public async Task SaveAccountWithOptionsAsync(
            AccountDTO dto,
            AccountOptionsDTO options,
            CancellationToken cancellationToken = default)
        {
            // The writer runs the save and returns the stored ID; the cancellation token is not
            // passed to this step, only to the lock wait below.
            long newId = await _dbWriter.Enqueue<long>(new SaveAccountUnitCommand(dto, options, _db_account, _db_options, _db_folder));
            // A clone receives the new ID, so the caller's dto keeps its original ID and is never
            // stored in the dictionary.
            var saved = dto.Clone();
            saved.ID = newId;

            await _lock.WaitAsync(cancellationToken);
            try { _accounts[saved.ID] = saved; }
            finally { _lock.Release(); }
            // Raised for both new and existing accounts; AccountAdded is raised only by
            // ReloadAsync.
            AccountUpdated(this, new AccountUpdatedEventArg(saved));
        }
    }
}
