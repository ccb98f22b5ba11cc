/*
 * Runs the receive cycle for one mail account on a polling loop. Each cycle reads the UIDs already
 * stored, downloads new messages through the POP3 or IMAP service and queues their saves on the DB
 * writer. It then waits for those saves, pulls IMAP read and star flags, and removes server mail
 * according to the account's retention option. Reads go through the DB reader and writes through
 * the DB writer, and most writes are posted without waiting, so a step that reads fresh rows must
 * first wait on the writer. A cycle that passes the offline check ends by posting a sync log row
 * and raising ReceiveOutcome, on success or on failure.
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

namespace Dalsanix.App {

    public sealed class MailReader : CupperTask {
        // メールを受信した際、イベントを発火させて読み込みが完了したことを通知する
        public event EventHandler<MailLoadingFinishedEventArg> MailLoadingFinised = delegate { };

        /// <summary> 受信の結果（成功件数 / 失敗）を通知するイベント。同期状態表示に使う。 </summary>
        public event EventHandler<MailReceiveOutcomeEventArg> ReceiveOutcome = delegate { };

        // ポーリング間隔。即時指令は TriggerNow() が待機を打ち切る。
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);

        private readonly AccountDTO _account; // 対象アカウント情報

        private readonly IPop3Service _pop3; // POP3受信サービス
        private readonly IImapService _imap; // IMAP受信サービス
        private readonly IDbMailService _dbMail; // メールDBアクセス用サービス
        private readonly IDbAttachmentService _dbAttachment; // 添付ファイルDB
        private readonly IDbAccountOptionsService _dbOptions; // アカウントオプション（保持設定）
        private readonly IDbMailFieldService _dbField; // 任意ヘッダ／自動処理対象
        private readonly IDbSyncLogService _dbSyncLog; // 受信履歴

        private readonly DbWriterProcessor _dbWriter; // 保存系
        private readonly DbReaderProcessor _dbReader; // 取得系（既存UID取得など）

        // 即時受信の起床用セマフォ。ポーリング待機を途中で抜けて、すぐ受信
        // サイクルを始める。
        private readonly SemaphoreSlim _wake = new(0, int.MaxValue);

        /// <summary> 受信サイクルを即時に起こす。ポーリング待機中でも、
        /// ここから 1 サイクルを受信し直す。 </summary>
        public void TriggerNow() {
            // SemaphoreFullException can only occur if the count would pass int.MaxValue; one
            // pending release is enough to start a cycle, so the extra release is simply dropped.
            try { _wake.Release(); } catch (SemaphoreFullException) { }  // 既に起床指示が積まれていれば無視
        }

        public string AccountName => _account.BaseAccount.AccountName;

        // 診断ログ用の略号（アカウント種別を含める）
        private string DiagTag => _account.BaseAccount.AccountType == EnumAccountType.IMAP ? "[IMAP4]" : "[POP3]";
        
        // コンストラクタ
        public MailReader(
            AccountDTO account,
            IPop3Service pop3,
            IImapService imap,
            IDbMailService dbMail,
            IDbAttachmentService dbAttachment,
            IDbAccountOptionsService dbOptions,
            IDbMailFieldService dbField,
            IDbSyncLogService dbSyncLog,
            DbWriterProcessor dbWriter,
            DbReaderProcessor dbReader) : base($"Receiver[{account.ID}:{account.BaseAccount.AccountName}]") {
            _account = account;
            _pop3 = pop3;
            _imap = imap;
            _dbMail = dbMail;
            _dbAttachment = dbAttachment;
            _dbOptions = dbOptions;
            _dbField = dbField;
            _dbSyncLog = dbSyncLog;
            _dbWriter = dbWriter;
            _dbReader = dbReader;
        }
        
        /// <summary>
        /// The cycle runs before the first wait, so receiving starts at once. ReceiveOnceAsync
        /// handles errors from its steps itself, so a failed cycle does not end the loop; only
        /// cancellation of StopToken does.
        /// </summary>
        protected override async Task RunLoopAsync() {
            // 受信ループ処理
            while (!StopToken.IsCancellationRequested) {
                await ReceiveOnceAsync(StopToken).ConfigureAwait(false);

                // 次の受信まで待機。TriggerNow() で途中でも即時に始められる。
                try {
                    // The wait returns true when TriggerNow released the semaphore and false when
                    // the interval elapsed; cancellation throws and is caught below to leave the
                    // loop.
                    bool forced = await _wake.WaitAsync(PollInterval, StopToken).ConfigureAwait(false);
                    // Draining with Wait(0) merges repeated TriggerNow calls into one extra cycle:
                    // three calls made during a cycle give one immediate cycle, not three back to
                    // back.
                    if (forced) {
                        // 溜まっていた指示をまとめて消化してから、受信を回す
                        while (_wake.Wait(0)) { /* 余分な起床指示を捨てる */ }
                    }
                }
                catch (OperationCanceledException) { break; }
            }
        }
        
        // 受信処理
        // 任意の1サイクル実行：POP3/IMAP受信→保存→メールフィード
        public async Task<int> ReceiveOnceAsync(CancellationToken ct = default) {
            // オフラインなら POP3 / IMAP へ接続しようとせず即座に戻る
            if (!NetworkUtil.IsAvailable()) {
                // This return happens before any sync log is written, so an offline cycle leaves
                // no history row, only the Skipped outcome.
                CpLog.Debug($"{DiagTag} オフラインのため受信をスキップ(acct={_account.ID})");
                NotifyOutcome(EnumReceiveResult.Skipped, null, 0);
                return 0;
            }

            long startedTick = DateTime.UtcNow.Ticks;
            // savedCount counts messages handed to the writer, not confirmed rows; after an
            // exception it holds how many were handed off before the failure and is logged and
            // returned as such.
            int savedCount = 0;
            try {
                // 既にDB上にあるメールのUIDリストを取得（重複受信を防ぐ）
                var existingUids = await _dbReader.Enqueue<HashSet<string>>(
                    new GetExistingUidsCommand(_account.ID, _dbMail)).ConfigureAwait(false);

                // POP3の場合：POP3受信サーバからメール一覧を取得し、各メールをDBに保存
                if (_account.BaseAccount.AccountType == EnumAccountType.POP3) {
                    // 重複判定用に、既存のMessageId集合も渡す
                    var existingById = await _dbReader.Enqueue<HashSet<string>>(
                        new GetExistingMessageIdsCommand(_account.ID, _dbMail)).ConfigureAwait(false);
                    // The callback only posts the save and returns a completed task, so the
                    // service is not held up by the database.
                    await _pop3.ReceiveMailListAsync(
                        _account.ID,
                        _account.BaseAccount,
                        _account.Pop3Account,
                        existingUids,
                        existingById,
                        email => {
                            SaveOneMail(email);        // 取得順を保ったまま逐次保存
                            savedCount++;
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                }
                // IMAP4の場合：IMAP受信サーバからメール一覧を取得し、各メールをDBに保存
                else if (_account.BaseAccount.AccountType == EnumAccountType.IMAP) {
                    // 受信箱・送信済み・ゴミ箱・迷惑メールを1サイクルで取得する
                    await _imap.ReceiveMailListAsync(_account.ID, _account.BaseAccount, _account.ImapAccount, existingUids,
                        email => { SaveOneMail(email); savedCount++; return Task.CompletedTask; }).ConfigureAwait(false);
                    // 送信済み：送信済みとして保存する
                    await _imap.ReceiveSystemFolderMailListAsync(_account.ID, _account.BaseAccount, _account.ImapAccount,
                        EnumImapSystemFolder.Sent, existingUids,
                        email => { SaveOneMail(email with { IsSent = true }); savedCount++; return Task.CompletedTask; }).ConfigureAwait(false);

                    // ゴミ箱は保存後にローカルから削除し、迷惑メールは保存後に迷惑メールとして印を付ける。
                    await _imap.ReceiveSystemFolderMailListAsync(_account.ID, _account.BaseAccount, _account.ImapAccount,
                        EnumImapSystemFolder.Trash, existingUids,
                        async email => { await SaveThenMarkAsync(email, markDeleted: true).ConfigureAwait(false); savedCount++; }).ConfigureAwait(false);
                    // Trash and Junk go through SaveThenMarkAsync, which awaits each save to get
                    // the new row id before queuing the mark, so these folders are saved one
                    // message at a time. All four folder calls share the existingUids set read at
                    // the start of the cycle.
                    await _imap.ReceiveSystemFolderMailListAsync(_account.ID, _account.BaseAccount, _account.ImapAccount,
                        EnumImapSystemFolder.Junk, existingUids,
                        async email => { await SaveThenMarkAsync(email, markDeleted: false).ConfigureAwait(false); savedCount++; }).ConfigureAwait(false);
                }

                // 保存コマンドは完了を待たずに積んでいるので、DBWriter にバリアを積んで
                // それまでの保存が終わるのを待つ。
                if (savedCount > 0) {
                    // The barrier itself does nothing; awaiting it covers the earlier posted saves
                    // only if the writer runs commands in queue order. It must come before flag
                    // sync and retention, which read the mail table through the reader and would
                    // otherwise miss rows from this cycle.
                    await _dbWriter.Enqueue<bool>("ReceiveFlushBarrier",
                        (res, _) => Task.FromResult(true)).ConfigureAwait(false);
                }

                // IMAP：サーバ側で変更された「既読/スター」を内部フラグへ取り込む（他端末での操作を反映する）。
                if (_account.BaseAccount.AccountType == EnumAccountType.IMAP) {
                    // A failure here is only logged inside SyncImapFlagsAsync and does not fail
                    // the cycle.
                    await SyncImapFlagsAsync(ct).ConfigureAwait(false);
                }

                // 受信完了を保存件数つきで通知する
                MailLoadingFinised.Invoke(this, new MailLoadingFinishedEventArg(AccountName, savedCount));
                // メール保持設定に反して溜まったものをサーバから削除する
                await ApplyRetentionAsync(ct).ConfigureAwait(false);
                // Reached only if the MailLoadingFinised handlers and retention both completed. An
                // exception from either lands in the catch below and is logged as an error with
                // the count so far, because unlike ReceiveOutcome that event is not guarded.
                RecordSyncLog(startedTick, savedCount, "ok", string.Empty);
                NotifyOutcome(EnumReceiveResult.Success, null, savedCount);

            }
            catch (Exception ex) {
                OnFailure("Receive", ex);
                RecordSyncLog(startedTick, savedCount, "error", ex.Message);
                NotifyOutcome(EnumReceiveResult.Failed, ex.Message, savedCount);
            }

            return savedCount;
        }

        /// <summary>
        /// 受信の結果を通知する。購読側の例外がここから
        /// 受信ループへ伝播しないように握りつぶしてログだけ出す。
        /// </summary>
        private void NotifyOutcome(EnumReceiveResult result, string? error, int savedCount) {
            try {
                ReceiveOutcome.Invoke(this, new MailReceiveOutcomeEventArg(AccountName, result, error, savedCount));
            }
            catch (Exception ex) {
                CpLog.Err($"{DiagTag} 受信結果の通知でハンドラが例外を投げました(acct={_account.ID}): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 受信 1 サイクルの結果を受信履歴に記録する。
        /// </summary>
        private void RecordSyncLog(long startedTick, int savedCount, string status, string message) {
            var log = new SyncLogDTO {
                AccountId = _account.ID,
                AccountType = _account.BaseAccount.AccountType.ToString(),
                AccountName = AccountName,
                StartedAtTick = startedTick,
                FinishedAtTick = DateTime.UtcNow.Ticks,
                SavedCount = savedCount,
                Status = status,
                Message = message ?? string.Empty,
            };

            // Posted and not awaited, so writing the history row does not delay the end of the
            // cycle.
            _dbWriter.Post(new InsertSyncLogCommand(log, _dbSyncLog));
        }

        // 保存処理
        // 受信したメール1件を DB に保存するコマンドを DB Writer へ積む

        private void SaveOneMail(EmailDTO mail) {
            // 完了は待たない
            _dbWriter.Post(new SaveMailUnitCommand(mail, AccountName, _dbMail, _dbField, _dbAttachment));
        }

        /// <summary>
        /// 保存の完了を待ってから、markDeleted ならそのメールを削除し、
        /// そうでなければ迷惑メールとして印を付ける。
        /// </summary>
        private async Task SaveThenMarkAsync(EmailDTO mail, bool markDeleted) {
            // The save is awaited for the row id it returns, which the delete or spam command then
            // targets. That second command is posted, so it is queued after the save but not
            // waited for.
            long mailId = await _dbWriter.Enqueue<long>(
                new SaveMailUnitCommand(mail, AccountName, _dbMail, _dbField, _dbAttachment)).ConfigureAwait(false);
            if (markDeleted) {
                _dbWriter.Post(new DeleteMailUnitCommand(mailId, _dbMail));
            }
            else {
                _dbWriter.Post(new SetSpamStatusCommand(mailId, 2, _dbMail));
            }
        }

        // IMAP：サーバ側で変更された「既読/スター」をローカルの内部フラグへ取り込む
        // （他端末で既読にしても未読のまま残る／スターが消えない、への対策）。
        private async Task SyncImapFlagsAsync(CancellationToken ct) {
            // The whole sync is wrapped so that a reader, network or server error is only logged
            // as a warning and the receive cycle can still succeed.
            try {
                var local = await _dbReader.Enqueue<List<(long MailId, string Uid, bool IsRead, bool IsStarred)>>(
                    new GetFlagSyncInfoCommand(_account.ID, _dbMail)).ConfigureAwait(false);
                if (local.Count == 0) {
                    return;
                }

                var uids = local.Select(m => m.Uid).ToList();
                // Only UIDs already stored locally are asked for, and the result is looked up by
                // UID.
                var remote = await _imap.FetchFlagsAsync(_account.ID, _account.BaseAccount, _account.ImapAccount, uids, ct)
                                       .ConfigureAwait(false);
                if (remote.Count == 0) {
                    return;
                }

                // synced counts flag changes, not mails: a mail that became read and lost its star
                // on the server adds 2. The server value always wins, and each difference posts
                // one command without waiting.
                int synced = 0;
                foreach (var m in local) {
                    if (!remote.TryGetValue(m.Uid, out var flags)) { continue; }
                    if (flags.IsRead != m.IsRead) {
                        _dbWriter.Post(new SetReadCommand(m.MailId, flags.IsRead, _dbMail));
                        synced++;
                    }
                    if (flags.IsStarred != m.IsStarred) {
                        _dbWriter.Post(new SetStarredCommand(m.MailId, flags.IsStarred, _dbMail));
                        synced++;
                    }
                }

                if (synced > 0) {
                    CpLog.Debug($"{DiagTag} IMAP フラグ同期(acct={_account.ID}): {synced} 件のフラグをサーバ側へ合わせました。");
                }
            }
            catch (Exception ex) {
                CpLog.Warn($"{DiagTag} IMAP フラグの取り込みに失敗しました(acct={_account.ID}): {ex.Message}");
            }
        }

        // メール保持設定に反して溜まったメールをサーバから削除する。
        // 削除する前に、本文＋添付ファイルをローカルへ保存する。
        private async Task ApplyRetentionAsync(CancellationToken ct) {
            var accountType = _account.BaseAccount.AccountType;
            if (accountType != EnumAccountType.POP3 && accountType != EnumAccountType.IMAP) {
                return; // 送信専用プロトコルには受信箱が無い
            }

            // Without an options row the account has no retention rule, so nothing is deleted.
            var opt = await _dbReader.Enqueue<AccountOptionsDTO?>(
                new GetAccountOptionsCommand(_account.ID, _dbOptions)).ConfigureAwait(false);
            if (opt is null) {
                return;
            }

            // The stored value is cast to the enum; a value outside the cases below falls to
            // default and deletes nothing.
            var saving = (EnumSavingOption)opt.SavingOption;

            // ローカルDBに在るメール
            var local = await _dbReader.Enqueue<List<(long MailId, string? Uid, long ReceivedAt, bool IsStarred)>>(
                new GetRetentionInfoCommand(_account.ID, _dbMail)).ConfigureAwait(false);

            if (local.Count == 0) {
                return;
            }

            // If two rows share a UID, the later row overwrites the earlier one. A row without a UID
            // matches no server message and is left out.
            var byUid = new Dictionary<string, (long MailId, long ReceivedAt)>();
            foreach (var m in local) {
                if (m.Uid is null) continue;
                byUid[m.Uid] = (m.MailId, m.ReceivedAt);
            }

            // The predicate is handed to the POP3 or IMAP service, which calls it with server
            // UIDs. Every branch first requires the UID to be in byUid, so a server message never
            // stored locally is never deleted.
            Func<string, bool> shouldDelete;   // UID ごとにサーバから削除するかを判定する

            switch (saving) {
                case EnumSavingOption.NoSave: {
                    shouldDelete = uid => byUid.ContainsKey(uid);   // 「保存しない」＝ローカルにあるものはすべてサーバから削除
                    break;
                }
                case EnumSavingOption.SaveAndDeleteByDate: {
                    // Zero or negative days turn date-based retention off rather than deleting
                    // everything.
                    if (opt.MailSavingDays <= 0) { return; }
                    // For example, with MailSavingDays 30 the cutoff is now minus 30 days in UTC
                    // ticks: mail received 31 days ago is deleted, mail received 29 days ago is
                    // kept, and ReceivedAt 0 is treated as unknown and kept.
                    long cutoff = DateTime.UtcNow.AddDays(-opt.MailSavingDays).Ticks;
                    shouldDelete = uid => byUid.TryGetValue(uid, out var mail) && mail.ReceivedAt > 0 && mail.ReceivedAt < cutoff;
                    break;
                }
                case EnumSavingOption.SaveAndDeleteByCount: {
                    if (opt.MailSavingMails <= 0) { return; }
                    // Keeps the newest MailSavingMails rows by ReceivedAt; five stored mails with
                    // a limit of 3 delete the two oldest. Rows without a UID are ranked too and
                    // use keep slots, although they are never deleted.
                    var keep = local.OrderByDescending(x => x.ReceivedAt).Take(opt.MailSavingMails).Select(x => x.Uid).ToHashSet();
                    shouldDelete = uid => byUid.ContainsKey(uid) && !keep.Contains(uid);
                    break;
                }
                case EnumSavingOption.SaveAndKeepStarred: {
                    var starredUids = local.Where(x => x.IsStarred).Select(x => x.Uid).ToHashSet();
                    if (starredUids.Count == 0) {
                        // スター付きが0件だと全件削除になってしまうため、削除しない
                        CpLog.Warn($"{DiagTag} スター付きメールが0件のため、スター保持の削除をスキップしました（全削除防止）。");
                        return;
                    }
                    // Only starred mail stays on the server; every other locally stored UID is
                    // deleted.
                    shouldDelete = uid => byUid.ContainsKey(uid) && !starredUids.Contains(uid);
                    break;
                }
                default:
                    return;  // サーバからの削除なし
            }

            // サーバから削除する前に、本文＋添付ファイルをローカルへ保存する（受信サービスから呼ばれる）
            async Task saveBodyAsync(EmailDTO full) {
                // The server message is matched by Pop3Uid for both protocols; this inner local is
                // the matching row, not the outer list. A message not stored locally gets no body
                // save.
                if (!byUid.TryGetValue(full.Pop3Uid, out var local))
                {
                    return;
                }

                // Awaiting the writer makes the returned task complete only after the body and
                // attachments are written, so a service that awaits it before deleting never
                // removes an unsaved message.
                await _dbWriter.Enqueue<bool>(new SaveBodyUnitCommand("SaveBodyBeforeDelete", local.MailId, full.TextBody, full.HtmlBody, full.OriginHash, full.Attachments, _dbMail, _dbAttachment)).ConfigureAwait(false);
            }
            if (accountType == EnumAccountType.POP3) {
                await _pop3.ApplyRetentionAsync(_account.BaseAccount, _account.Pop3Account, _account.ID, shouldDelete, saveBodyAsync, ct).ConfigureAwait(false);
            }
            else {
                await _imap.ApplyRetentionAsync(_account.BaseAccount, _account.ImapAccount, _account.ID, shouldDelete, saveBodyAsync, ct).ConfigureAwait(false);
            }
        }
    }    
}
