/*
 * Gathers the mail services behind one object, so the UI can call it with IDs and DTOs. Writes go
 * to the DB writer in one of two ways. Enqueue returns a task that completes with the command's
 * result, and Post hands the work over without waiting. Reads either open their own short-lived
 * connection through MailDbConnection.OpenConnection or use one the caller passes in. Sending
 * either queues a job on the SMTP send processor or calls ISmtpService directly; a sent copy is
 * then built as an EmailDTO and posted to the writer. Body fetching looks up the account through
 * AccountManager and chooses the IMAP or POP3 service by account type, while view-folder queries
 * join the rules found up a folder's parent chain with the attribute type map.
 */
using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using Dalsanix.Mail.Services.Commands.Db;
using Dalsanix.Mail.Services.Smtp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsanix.App
{
    /// <summary>
    /// メール機能の部品を束ね、フロント UI が呼ぶ入口を 1 つに集約するファサード。
    /// </summary>
    /// <remarks>
    /// <para>
    /// UI はサービスを 1 つずつ抱えず、このファサードに ID や DTO を渡して呼び出す。
    /// </para>
    /// <para>
    /// 書込みは DB ライター（<see cref="DbWriterProcessor"/>）へ、送信は SMTP 送信プロセッサへ委譲する。
    /// </para>
    /// </remarks>
    public class CupperFacade
    {
        /// <summary>
        /// Turns account IDs and mail addresses into AccountDTO, runs receiving, and supplies
        /// status, error and reader snapshots. It is also handed to PushImapFlagCommand.
        /// </summary>
        private readonly AccountManager _accountManager;

        /// <summary>
        /// The database services below are passed into writer commands, which run against them
        /// inside the DB writer. Read methods in this class call them directly on an open
        /// connection instead.
        /// </summary>
        private readonly IDbMailService _dbMail;
        private readonly IDbAttachmentService _dbAttachment;
        private readonly IDbMailFieldService _dbField;
        private readonly IDbAccountOptionsService _dbAccountOptions;
        private readonly IDbAllowedDomainService _dbAllowedDomain;
        private readonly IDomainReputationService _domainReputation;
        private readonly IPop3Service _pop3;
        private readonly IImapService _imap;
        private readonly IDbFolderService _dbFolder;
        private readonly IDbFolderRuleService _dbFolderRule;
        private readonly IDbMailAttributeService _dbMailAttribute;
        /// <summary>
        /// Every write in this class goes through this writer. Enqueue gives back a task carrying
        /// the command's result; Post gives back nothing to wait on.
        /// </summary>
        private readonly DbWriterProcessor _dbWriter;
        private readonly IDbSyncLogService _dbSyncLog;
        /// <summary>
        /// _smtp sends immediately and returns an SmtpSendResult, while _smtpSender places jobs in
        /// the send tray. The two paths differ in when a sent copy can be saved.
        /// </summary>
        private readonly ISmtpService _smtp;
        private readonly SmtpSendProcessor _smtpSender;

        /// <summary>
        /// ビューフォルダのルール収集・検証を担うサービス。
        /// </summary>
        private readonly ViewFolderRuleService _viewRules;

        /// <summary>アカウント管理。</summary>
        public AccountManager AccountManager => _accountManager;

        /// <summary>
        /// SMTP 送信プロセッサ。
        /// </summary>
        public SmtpSendProcessor SmtpSender => _smtpSender;


        /// <summary>
        /// Keeps each dependency exactly as passed in. The only object created here is the
        /// view-rule service.
        /// </summary>
        public CupperFacade(
            AccountManager accountManager,
            IDbMailService dbMail,
            IDbAttachmentService dbAttachment,
            IDbMailFieldService dbField,
            IDbAccountOptionsService dbAccountOptions,
            IDbAllowedDomainService dbAllowedDomain,
            IDomainReputationService domainReputation,
            IPop3Service pop3,
            IImapService imap,
            IDbFolderService dbFolder,
            IDbFolderRuleService dbFolderRule,
            IDbMailAttributeService dbMailAttribute,
            DbWriterProcessor dbWriter,
            IDbSyncLogService dbSyncLog,
            ISmtpService smtp,
            SmtpSendProcessor smtpSender)
        {
            _accountManager = accountManager;
            _dbMail = dbMail;
            _dbAttachment = dbAttachment;
            _dbField = dbField;
            _dbAccountOptions = dbAccountOptions;
            _dbAllowedDomain = dbAllowedDomain;
            _domainReputation = domainReputation;
            _pop3 = pop3;
            _imap = imap;
            _dbFolder = dbFolder;
            _dbFolderRule = dbFolderRule;
            _dbMailAttribute = dbMailAttribute;
            _dbWriter = dbWriter;
            _dbSyncLog = dbSyncLog;
            _smtp = smtp;
            _smtpSender = smtpSender;
            // The view-rule service is built from the same folder, folder-rule and attribute
            // services that the facade uses. Rule collection and validation therefore read the
            // same stores as the facade's own view-folder queries.
            _viewRules = new ViewFolderRuleService(dbFolder, dbFolderRule, dbMailAttribute);
        }

        #region 送信（SMTP → 送信トレイ）

        /// <summary>
        /// 送信メッセージを送信トレイへ追加し、SMTP 送信プロセッサに処理を委譲する。
        /// </summary>
        /// <param name="accountId">送信に使うアカウント ID（AccountManager が保持するアカウントへ解決する）。</param>
        /// <param name="message">送信内容（宛先・本文・<see cref="SendMessageDTO.Attachments"/> の添付など）。</param>
        /// <param name="clientToken">クライアントが発行した送信の冪等キー（同一送信の二重起動防止用）。</param>
        /// <returns>追加された送信ジョブ。</returns>
        public SmtpSendJob EnqueueSend(int accountId, SendMessageDTO message, string? clientToken)
        {
            // An unknown account ID throws InvalidOperationException before any job is queued.
            AccountDTO account = _accountManager.GetAccountById(accountId)
                ?? throw new System.InvalidOperationException($"アカウントが見つかりません (ID={accountId})。");

            // Builds one recipient string from To only. For example, To of [a@x, b@y] gives "a@x,
            // b@y", and a null or empty To gives an empty string. Cc and Bcc are not part of it.
            string recipient = message.To is not null && message.To.Count > 0
                ? string.Join(", ", message.To)
                : string.Empty;

            // The send processor builds the job from the base and SMTP account settings.
            // clientToken is passed through unchanged, null included.
            return _smtpSender.EnqueueSend(account.BaseAccount, account.SmtpAccount, message, recipient, clientToken);
        }

        /// <summary>
        /// トレイ経由の送信完了後に、保持しておいた <see cref="SmtpSendJob"/> から送信済みメールを保存する。
        /// 送信トレイで SMTP 送信が成功した直後に呼ぶ（<see cref="SendAndSaveSentAsync"/> 相当）。
        /// </summary>
        /// <param name="job">送信に成功したジョブ（<see cref="SmtpSendJob.Base"/> / <see cref="SmtpSendJob.Message"/> / <see cref="SmtpSendJob.OriginHash"/> / <see cref="SmtpSendJob.MessageId"/> を持つ）。</param>
        public void SaveSentCopy(SmtpSendJob job)
        {
            // A job carries no account ID, so the account is found again by the base account's
            // mail address. A job without Base searches for an empty address.
            AccountDTO? account = _accountManager.FindByMailAddress(job.Base?.MailAddress ?? string.Empty);
            // When no account matches or the job has no message, the method returns without
            // saving, and the caller gets no sign that nothing was stored.
            if (account is null || job.Message is null) return;
            // Passes the job's own OriginHash and MessageId, so the stored copy carries the same
            // identifiers as the message that went out.
            PostSentCopy(account, job.Message, job.OriginHash, job.MessageId);
        }

        /// <summary>
        /// 同期待ち受け型の送信。SMTP で送信したのち、送信内容を EmailDTO（送信済み）として保存する。
        /// </summary>
        /// <param name="accountId">送信に使うアカウント ID。</param>
        /// <param name="message">送信内容。<see cref="SendMessageDTO.Attachments"/>（<see cref="SendAttachmentDTO"/>）を <see cref="AttachmentDto"/> へ変換して <see cref="EmailDTO.Attachments"/> に保存する。</param>
        /// <param name="cancellationToken">キャンセル要求を伝えるトークン（SMTP 送信待ちに伝播する）。</param>
        public async Task SendAndSaveSentAsync(
            int accountId, SendMessageDTO message, CancellationToken cancellationToken = default)
        {
            // An unknown account ID throws before any network work starts.
            AccountDTO account = _accountManager.GetAccountById(accountId)
                ?? throw new System.InvalidOperationException($"アカウントが見つかりません (ID={accountId})。");

            // Waits for the real SMTP send, passing null as the fourth argument. If the send
            // throws or is cancelled, the exception ends this method and no sent copy is stored.
            SmtpSendResult result = await _smtp.SendAsync(account.BaseAccount, account.SmtpAccount, message,
                null, cancellationToken);

            // The copy is saved only after a successful send. Because it is posted, this method
            // returns before the copy is written.
            PostSentCopy(account, message, result.OriginHash, result.MessageId);
        }

        /// <summary>
        /// 送信済みメッセージを EmailDTO（IsSent = true）に詰め替え、
        /// DB ライターへ非同期委譲（Post）して保存する。
        /// <paramref name="originHash"/> / <paramref name="messageId"/> は SMTP 送信時に生成済みの識別子で、再計算しない
        /// （ハッシュ二重計算・Message-ID の不一致を避けるため）。
        /// <see cref="SendAndSaveSentAsync"/> / <see cref="SaveSentCopy"/> から呼ばれる。
        /// </summary>
        private void PostSentCopy(AccountDTO account, SendMessageDTO msg, string originHash, string messageId)
        {
            // Turns each outgoing attachment into a stored attachment record. The attached data
            // stays in Base64 form.
            List<AttachmentDto> attachments = new();
            // msg.Attachments is enumerated directly, so it must be non-null even when there are
            // no attachments.
            foreach (SendAttachmentDTO att in msg.Attachments)
            {
                int bytes = 0;
                // FileSize is the decoded byte count; for example, Data of "AAAA" decodes to 3
                // bytes. Data that is not valid Base64 gives a size of 0, but the undecoded text
                // is still stored as the content.
                try { bytes = System.Convert.FromBase64String(att.Data).Length; }
                catch { bytes = 0; }

                // A null or empty MIME type falls back to application/octet-stream. The creation
                // time is stored in UTC, both as round-trip text and as ticks.
                attachments.Add(new AttachmentDto
                {
                    Base64Content = att.Data,
                    ContentType = string.IsNullOrEmpty(att.MimeType) ? "application/octet-stream" : att.MimeType,
                    FileName = att.FileName,
                    FileSize = bytes,
                    CreatedDateText = System.DateTime.UtcNow.ToString("o"),
                    CreatedDateTick = System.DateTime.UtcNow.Ticks,
                });
            }

            // in_reply_to／references は EmailDTO.Fields に保存し、返信スレッドの文脈を保つ。
            Dictionary<string, string> fields = new();
            // bcc is kept the same way as for drafts, since EmailDTO has no field of its own for it.
            if (msg.Bcc is not null && msg.Bcc.Count > 0)
                fields["bcc"] = string.Join(",", msg.Bcc);
            // Null, empty or whitespace-only values are left out of Fields. The ! only silences
            // the nullable warning after that check.
            if (!string.IsNullOrWhiteSpace(msg.InReplyTo)) fields["in_reply_to"] = msg.InReplyTo!;
            if (!string.IsNullOrWhiteSpace(msg.References)) fields["references"] = msg.References!;

            // Local time is used for both SentDate and ReceivedDate, so the copy is dated when it
            // is saved here, not when the server accepted it.
            System.DateTime now = System.DateTime.Now;
            // The copy is marked sent, read and body-fetched, with an empty POP3 UID, so
            // LoadMailWithBodyAsync returns it as stored and never goes to a server for it. IsHtml
            // decides whether the body goes to HtmlBody or TextBody; the other one is left empty.
            // A null messageId or originHash becomes an empty string.
            EmailDTO saved = new EmailDTO
            {
                AccountType = account.BaseAccount.AccountType,
                AccountID = account.ID,
                Headers = new List<string>(),
                MessageId = messageId ?? string.Empty,
                Pop3Uid = string.Empty,
                BodyFetched = true,
                OriginHash = originHash ?? string.Empty,
                Fields = fields,
                IsRead = true,
                IsSent = true,
                From = new List<string> { account.BaseAccount.MailAddress },
                To = msg.To ?? new List<string>(),
                Cc = msg.Cc ?? new List<string>(),
                Subject = msg.Subject,
                TextBody = msg.IsHtml ? string.Empty : msg.Body,
                HtmlBody = msg.IsHtml ? msg.Body : string.Empty,
                SentDate = now,
                ReceivedDate = now,
                Attachments = attachments,
            };

            // 保存は DB ライターへ非同期委譲（Post）する。
            _dbWriter.Post(new SaveMailUnitCommand(saved, account.BaseAccount.AccountName, _dbMail, _dbField, _dbAttachment));
        }

        /// <summary>
        /// 下書きを保存する（<see cref="EmailDTO.IsDraft"/> を true にして保存する）。
        /// フロントの自動下書き保存から呼ばれる。
        /// </summary>
        /// <param name="accountId">保存先のアカウント ID。<see cref="AccountManager.GetAccountById"/> で紐づくアカウントへ保存する。</param>
        /// <param name="message">保存するメッセージ（<see cref="SendMessageDTO.Attachments"/> を <see cref="AttachmentDto"/> へ変換する）。</param>
        /// <param name="existingDraftId">既存下書きの ID。0 のときは新規、非 0 のときは UPDATE する。</param>
        public Task<long> SaveDraftAsync(int accountId, SendMessageDTO message, long existingDraftId = 0)
        {
            // An unknown account ID throws before anything is sent to the writer.
            AccountDTO account = _accountManager.GetAccountById(accountId)
                ?? throw new System.InvalidOperationException($"アカウントが見つかりません (ID={accountId})。");

            // Converts attachments the same way as PostSentCopy, including a size of 0 for Base64
            // that cannot be decoded.
            List<AttachmentDto> attachments = new();
            // message.Attachments must be non-null, because it is enumerated directly.
            foreach (SendAttachmentDTO att in message.Attachments)
            {
                int bytes = 0;
                try { bytes = System.Convert.FromBase64String(att.Data).Length; }
                catch { bytes = 0; }

                attachments.Add(new AttachmentDto
                {
                    Base64Content = att.Data,
                    ContentType = string.IsNullOrEmpty(att.MimeType) ? "application/octet-stream" : att.MimeType,
                    FileName = att.FileName,
                    FileSize = bytes,
                    CreatedDateText = System.DateTime.UtcNow.ToString("o"),
                    CreatedDateTick = System.DateTime.UtcNow.Ticks,
                });
            }

            // bcc は EmailDTO に専用フィールドがないため Fields にカンマ区切りで保存する。
            // in_reply_to／references は下書き行に持って返信スレッド文脈を保つ。
            Dictionary<string, string> fields = new();
            // Bcc of [a@x, b@y] is stored as "a@x,b@y" with no space, unlike the ", " separator
            // used for the recipient string when queuing a send.
            if (message.Bcc is not null && message.Bcc.Count > 0)
                fields["bcc"] = string.Join(",", message.Bcc);
            // As with sent copies, whitespace-only reply headers are not stored.
            if (!string.IsNullOrWhiteSpace(message.InReplyTo)) fields["in_reply_to"] = message.InReplyTo!;
            if (!string.IsNullOrWhiteSpace(message.References)) fields["references"] = message.References!;

            // The draft's dates are set to the local time of each save, so every autosave updates
            // them.
            System.DateTime now = System.DateTime.Now;
            // ID carries existingDraftId, so 0 inserts a new draft and any other value updates
            // that row. MessageId is empty and OriginHash is not set, because nothing has been
            // sent yet.
            EmailDTO src = new EmailDTO
            {
                ID = existingDraftId,
                AccountType = account.BaseAccount.AccountType,
                AccountID = account.ID,
                Headers = new List<string>(),
                MessageId = string.Empty,
                Pop3Uid = string.Empty,
                BodyFetched = true,
                Fields = fields,
                IsRead = true,
                IsSent = false,
                IsDraft = true,
                From = new List<string> { account.BaseAccount.MailAddress },
                To = message.To ?? new List<string>(),
                Cc = message.Cc ?? new List<string>(),
                Subject = message.Subject,
                TextBody = message.IsHtml ? string.Empty : message.Body,
                HtmlBody = message.IsHtml ? message.Body : string.Empty,
                SentDate = now,
                ReceivedDate = now,
                Attachments = attachments,
            };

            // 下書き保存は結果 ID を返すため Enqueue で委譲する。
            return _dbWriter.Enqueue(new UpsertDraftCommand(src, _dbMail, _dbField, _dbAttachment));
        }

        /// <summary>
        /// 指定した下書き ID を削除する（<see cref="DeleteDraftCommand"/> を Enqueue で委譲する）。
        /// フロントの下書き削除操作から呼ばれる。
        /// </summary>
        /// <param name="draftId">削除対象の下書き ID。</param>
        public Task DeleteDraftAsync(long draftId)
            => _dbWriter.Enqueue(new DeleteDraftCommand(draftId, _dbMail, _dbField, _dbAttachment));

        /// <summary>
        /// SMTP でメールを送信する（送信トレイ経由にせず、送信処理を直接実行する）。
        /// 送信済み保存は行わない。
        /// </summary>
        /// <param name="accountId">送信に使うアカウント ID。</param>
        /// <param name="message">送信内容。</param>
        /// <param name="cancellationToken">キャンセルトークン。</param>
        public async Task SendMailAsync(
            int accountId, SendMessageDTO message, CancellationToken cancellationToken = default)
        {
            // Unlike SendAndSaveSentAsync, nothing is stored afterwards. An unknown account ID
            // throws before the send.
            AccountDTO account = _accountManager.GetAccountById(accountId)
                ?? throw new System.InvalidOperationException($"アカウントが見つかりません (ID={accountId})。");

            // Exceptions and cancellation from the send reach the caller, and the SmtpSendResult
            // is discarded.
            await _smtp.SendAsync(account.BaseAccount, account.SmtpAccount, message, null, cancellationToken);
        }

        #endregion

        #region 受信（POP3 → DB反映）

        /// <summary>
        /// 指定アカウントを 1 回分、受信プロセッサで受信・DB へ書き込む（手動・同期待ち受け）。
        /// </summary>
        /// <param name="accountId">受信するアカウント ID（AccountManager 保持分）。</param>
        /// <param name="cancellationToken">受信待ちのキャンセル要求を伝えるトークン。</param>
        /// <returns>新規に取り込んだメール件数。</returns>
        public Task<int> ReceiveOnceAsync(int accountId, CancellationToken cancellationToken = default)
            => _accountManager.ReceiveOnceAsync(accountId, cancellationToken);

        /// <summary>
        /// 全アカウントを 1 回分ずつ受信する。
        /// </summary>
        /// <param name="cancellationToken">受信待ちのキャンセル要求を伝えるトークン。</param>
        /// <returns>新規に取り込んだメール件数の合計。</returns>
        public Task<int> ReceiveAllOnceAsync(CancellationToken cancellationToken = default)
            => _accountManager.ReceiveAllOnceAsync(cancellationToken);

        /// <summary>
        /// バックグラウンド定期受信を開始する（アカウント一覧を再ロードしてから受信を開始する）。
        /// </summary>
        public async Task StartBackgroundReceiveAsync()
        {
            // Opens a connection only for the reload and disposes it before receiving starts, so
            // the background receiving does not keep it open.
            using (OpenedConnection conn = MailDbConnection.OpenConnection())
            {
                await _accountManager.ReloadAsync(conn);
            }
            // Receiving starts only after the reload has finished. If ReloadAsync throws,
            // receiving is not started and the exception reaches the caller, whereas LoadAsync
            // only logs it.
            _accountManager.StartReceiving();
        }

        /// <summary>
        /// バックグラウンド定期受信を停止する。
        /// </summary>
        public Task StopBackgroundReceiveAsync()
            => _accountManager.StopReceiving();

        /// <summary>バックグラウンド定期受信が稼働中かどうか。</summary>
        public bool IsReceiving => _accountManager.IsReceiving;

        /// <summary>受信ステータス（アカウント毎の状態／最新エラー）のスナップショット。ステータスバー表示用。</summary>
        public (IReadOnlyList<(string Account, int Current, int Total, bool Done, bool Failed)> Statuses,
                IReadOnlyList<(string Account, string Error)> Errors) GetReceiveStatus()
            => (_accountManager.SnapshotStatuses(), _accountManager.ErrorsSnapshot());

        /// <summary>全組込みタスクの (Name, State.ToString(), PendingCount) スナップショット（ステータス画面のタスク一覧用）。</summary>
        public IReadOnlyList<(string Name, string State, int PendingCount)> SnapshotTasks()
        {
            // The list order is the DB writer, then the SMTP send processor, then account readers,
            // POP3 processors and IMAP processors, each in the order its source returns them.
            List<(string, string, int)> list = new();

            // Reads each task's name, state text and pending count at the moment Add runs. Values
            // from different tasks are read one after another, so they can come from slightly
            // different moments.
            void Add(CupperTask task)
            {
                list.Add((task.Name, task.State.ToString(), task.PendingCount));
            }

            Add(_dbWriter);
            Add(_smtpSender);
            // Readers come from a snapshot taken by AccountManager, so readers added or removed
            // while this loop runs do not affect it.
            foreach (var reader in _accountManager.SnapshotReaders())
            {
                Add(reader);
            }
            // Both protocol services are asked for their processors whatever account types are
            // configured. An empty result adds nothing.
            foreach (var processor in _pop3.GetProcessors())
            {
                Add(processor);
            }
            foreach (var processor in _imap.GetProcessors())
            {
                Add(processor);
            }
            // A new list is built on every call, so callers can keep it without it changing later.
            return list;
        }

        #endregion

        #region ウィルススキャン結果の反映

        /// <summary>
        /// 添付ファイルのウィルススキャン結果を attachment.scan_status に反映する。
        /// </summary>
        /// <param name="attachmentId">更新対象の添付 ID。</param>
        /// <param name="status">反映するスキャンステータス値。</param>
        public Task<bool> UpdateAttachmentScanStatusAsync(long attachmentId, int status)
            => _dbWriter.Enqueue("UpdateAttachmentScanStatus", (conn, ct) =>
                _dbAttachment.UpdateScanStatusAsync(conn, attachmentId, status, ct), CommandPriority.Normal);

        /// <summary>
        /// メールの迷惑メールフラグ（mail.is_spam）を反映する。
        /// ドメインレピュテーション判定結果の反映と、利用者の手動上書きの両方で使う。
        /// </summary>
        /// <param name="mailId">更新対象のメール ID。</param>
        /// <param name="status">新しい状態値。</param>
        public Task<bool> SetMailSpamStatusAsync(long mailId, int status)
            => _dbWriter.Enqueue(new SetSpamStatusCommand(mailId, status, _dbMail));

        /// <summary>
        /// ドメインレピュテーション未判定のメールを走査対象として取得する。
        /// </summary>
        /// <param name="conn">DB 接続。</param>
        public Task<List<EmailDTO>> GetSpamCheckPendingMailsAsync(OpenedConnection conn, int limit = 200, CancellationToken cancellationToken = default)
            => _dbMail.GetSpamCheckPendingAsync(conn, limit, cancellationToken);

        #endregion

        #region Auto-Deletion Purge (Completely Delete)

        /// <summary>
        /// 指定アカウント種別・アカウントID・保持期間切れ（cutoff ティック未満）の迷惑メールをパージ（物理削除）する。
        /// </summary>
        /// <param name="accountType">アカウント種別。</param>
        /// <param name="accountId">アカウントID。</param>
        /// <param name="cutoffTick">パージ対象とするティックのしきい値（この値より前に受信したメールが対象）。</param>
        /// <returns>物理削除されたメール件数。</returns>
        public Task<long> PurgeJunkMailsAsync(EnumAccountType accountType, long accountId, long cutoffTick)
        {
            // The account type is passed as its enum name; for example, EnumAccountType.IMAP
            // becomes "IMAP". Unlike the other writer commands here, this one is built without any
            // service references.
            return _dbWriter.Enqueue(new PurgeJunkMailsCommand(accountType.ToString(), accountId, cutoffTick));
        }
        #endregion

        #region 統合ログ（同期ログ）

        /// <summary>
        /// 統合ログ（sync_log）の直近取得（新しい順）。ステータスタブの統合ログ表示に供する。
        /// </summary>
        /// <param name="conn">DB 接続。</param>
        public async Task<List<SyncLogDTO>> GetRecentSyncLogsAsync(OpenedConnection conn, int limit = 100, CancellationToken cancellationToken = default)
        {
            // Reads on the caller's connection, which the caller keeps owning and disposing.
            // Ordering (newest first) and the limit are applied by the sync-log service.
            return await _dbSyncLog.GetRecentAsync(conn, limit, cancellationToken);
        }

        #endregion

        #region 起動時セットアップ（設計書 4.8 起動時ロードのエントリ）

        /// <summary>
        /// アプリ起動時のセットアップ。
        /// </summary>
        /// <remarks>
        /// 受信対象アカウント一覧を AccountManager へ再ロードし、バックグラウンド定期受信を起動する。
        /// 受信は AccountManager 配下の各アカウント用プロセッサで処理される。
        /// 失敗はログに記録し、呼び出し側へは伝えない。
        /// UI は <see cref="GetMailsAsync"/> / <see cref="SearchMailsAsync"/> で
        /// 一覧表示を要求する。
        /// </remarks>
        public async Task LoadAsync()
        {
            // The catch below also covers opening the connection, so a database that cannot be
            // opened is only logged, and the returned task still completes normally.
            try
            {
                using OpenedConnection conn = MailDbConnection.OpenConnection();
                // The reload has to finish before StartReceiving, so that receiving begins with
                // the current account list rather than an empty or stale one.
                await _accountManager.ReloadAsync(conn);
                // バックグラウンド定期受信を開始する（アカウント一覧は上記で再ロード済み）。
                _accountManager.StartReceiving();
            }
            catch (System.Exception ex)
            {
                CpLog.Err("Failed to load data: " + ex.Message, ex, System.ConsoleColor.Red, 338, "F:\\Workspace\\Projects\\Cupper\\src\\Cupper.App\\CupperFacade.cs", "LoadAsync");
            }
        }

        /// <summary>
        /// 後方互換の同期版エントリ（<c>async void</c>）。完了を呼び出し側で観測できないため、
        /// 新規呼び出しは <see cref="LoadAsync"/> を使うこと。
        /// </summary>
        [System.Obsolete("LoadAsync() を使用してください（async void は完了・例外を呼び出し側で観測できません）。")]
        public async void Load()
        {
            // ConfigureAwait(false) means the rest of this method does not resume on the caller's
            // synchronization context.
            await LoadAsync().ConfigureAwait(false);
        }

        #endregion

        #region DB読み込み（一覧・検索・件数）

        /// <summary>
        /// 指定アカウントのメール一覧をページング付きで取得する。
        /// </summary>
        /// <param name="conn">DB 接続。</param>
        /// <param name="accountType">対象アカウント区分。</param>
        /// <param name="accountId">対象アカウントの ID。</param>
        /// <param name="offset">取得先頭オフセット（0 起算）。</param>
        /// <param name="pageSize">取得件数（ページサイズ）。</param>
        /// <param name="folderType">フォルダ種別（既定 inbox）。</param>
        public async Task<List<EmailDTO>> GetMailsAsync(
            OpenedConnection conn, EnumAccountType accountType, long accountId,
            long offset = 0, int pageSize = 100, string folderType = "inbox",
            CancellationToken cancellationToken = default) =>
            await _dbMail.FindByPage(conn, accountType, accountId, offset, pageSize, folderType, cancellationToken);

        /// <summary>
        /// メールを検索する。
        /// </summary>
        public async Task<System.Collections.Generic.List<EmailDTO>> SearchMailsAsync(OpenedConnection conn, string query, int limit = 200, long? accountId = null, bool? isDeleted = false, CancellationToken cancellationToken = default) =>
            await _dbMail.SearchAsync(conn, query, limit, accountId, isDeleted, cancellationToken);

        /// <summary>
        /// 指定アカウントのメール件数を種別ごとに取得する。
        /// フォルダ一覧の件数バッジ表示に使用する。
        /// </summary>
        /// <param name="conn">DB 接続。</param>
        /// <param name="accountType">対象アカウント区分。</param>
        /// <param name="accountId">対象アカウントの ID。</param>
        public async Task<MailCounts> GetMailCountsAsync(OpenedConnection conn, EnumAccountType accountType, long accountId, CancellationToken cancellationToken = default) =>
            await _dbMail.GetCountsAsync(conn, accountType, accountId, cancellationToken);

        /// <summary>
        /// ビューフォルダを表示する。
        /// 親鎖を辿ってルールを合成し、メール一覧を取得する。
        /// </summary>
        /// <param name="accountType">対象アカウント種別。</param>
        /// <param name="accountId">対象アカウントの ID。</param>
        /// <param name="folderId">表示するビューフォルダ ID。</param>
        /// <param name="parentFolderType">このビューフォルダの親となるフォルダ種別（'inbox' / 'trash' など）。</param>
        /// <param name="offset">取得先頭オフセット（0 起算）。</param>
        /// <param name="pageSize">取得件数（ページサイズ）。</param>
        public async Task<List<EmailDTO>> GetViewFolderMailsAsync(EnumAccountType accountType, long accountId, long folderId, string parentFolderType, long offset = 0, int pageSize = 100, CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // The combined rule query is built on the same connection the list read uses, then
            // applied with paging. For example, offset 100 with pageSize 100 returns the second
            // page of matching mails.
            ViewFolderQuery query = await BuildViewFolderQueryAsync(conn, accountId, folderId, cancellationToken);
            return await _dbMail.FindByViewFolderAsync(conn, accountType, accountId, parentFolderType, query, offset, pageSize, cancellationToken);
        }

        /// <summary>
        /// ビューフォルダの総件数を返す（GetViewFolderMailsAsync と同じ条件：書込みなし）。
        /// </summary>
        public async Task<long> CountViewFolderAsync(EnumAccountType accountType, long accountId, long folderId, string parentFolderType, CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Uses the same query building as GetViewFolderMailsAsync, so the count matches the
            // list for the same folder and parent folder type.
            ViewFolderQuery query = await BuildViewFolderQueryAsync(conn, accountId, folderId, cancellationToken);
            return await _dbMail.CountByViewFolderAsync(conn, accountType, accountId, parentFolderType, query, cancellationToken);
        }

        /// <summary>
        /// 親鎖のルールと属性タイプ表から、ビューフォルダの合成クエリを構築する。
        /// </summary>
        private async System.Threading.Tasks.Task<ViewFolderQuery> BuildViewFolderQueryAsync(OpenedConnection conn, long accountId, long folderId, System.Threading.CancellationToken cancellationToken)
        {
            // Loads every folder of the account once and indexes it by ID, so the parent chain can
            // be walked in memory without further folder queries.
            var byId = BuildFolderMap(await _dbFolder.GetByAccountAsync(conn, accountId, cancellationToken));
            // includeSelf is true, so the displayed folder's own rules join those of all its
            // ancestors in the query.
            var rules = await CollectAncestorRulesAsync(conn, byId, folderId, includeSelf: true, cancellationToken);
            // The attribute type map is read again on each call and passed to the builder together
            // with the rules.
            var types = await _dbMailAttribute.GetTypeMapAsync(conn, cancellationToken);
            return ViewFolderQueryBuilder.Build(rules, types);
        }

        #region Viewfolder ルール操作（窓口・命名体系 System 責務①②）

        /// <summary>フォルダ一覧から ID→DTO の辞書へ変換する。</summary>
        private static System.Collections.Generic.Dictionary<long, FolderDTO> BuildFolderMap(System.Collections.Generic.List<FolderDTO> folders)
        {
            // Passes straight to the static helper on ViewFolderRuleService, so the facade and
            // that service build the map the same way.
            return ViewFolderRuleService.BuildFolderMap(folders);
        }

        /// <summary>親鎖をルートまで辿ってルールを収集する。</summary>
        private System.Threading.Tasks.Task<System.Collections.Generic.List<FolderRuleDTO>> CollectAncestorRulesAsync(OpenedConnection conn, System.Collections.Generic.Dictionary<long, FolderDTO> byId, long fromId, bool includeSelf, System.Threading.CancellationToken cancellationToken)
        {
            // Passes to the rule service created in the constructor, using the caller's connection
            // and folder map.
            return _viewRules.CollectAncestorRulesAsync(conn, byId, fromId, includeSelf, cancellationToken);
        }

        /// <summary>親から継承したルール群と、この階層で新規追加するルール群の矛盾を判定する（属性タイプ表は DB から取得する）。</summary>
        public async System.Threading.Tasks.Task<ViewFolderValidator.RuleError> DetectRuleContradictionAsync(System.Collections.Generic.IReadOnlyList<FolderRuleDTO> inherited, System.Collections.Generic.IReadOnlyList<FolderRuleDTO> own, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Only the type map comes from the database. The inherited and own rule lists are
            // compared in memory as the caller passed them.
            var types = await _dbMailAttribute.GetTypeMapAsync(conn, cancellationToken);
            return ViewFolderValidator.DetectContradiction(inherited, own, types);
        }

        /// <summary>ビューフォルダ新規作成の矛盾検出。
        /// 登録先の親に関する情報はこの窓口が DB から取得して渡す。</summary>
        public async System.Threading.Tasks.Task<ViewFolderValidator.RuleError> ValidateNewViewFolderRulesAsync(long accountId, long parentId, System.Collections.Generic.IReadOnlyList<FolderRuleDTO> own, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Passes the account ID and parent ID, and the rule service loads whatever it needs
            // about the parent itself. The connection is disposed once validation completes.
            return await _viewRules.ValidateForNewAsync(conn, accountId, parentId, own, cancellationToken);
        }

        /// <summary>既存ビューフォルダ編集時の矛盾検出。</summary>
        public async System.Threading.Tasks.Task<ViewFolderValidator.RuleError> ValidateViewFolderRulesAsync(long folderId, System.Collections.Generic.IReadOnlyList<FolderRuleDTO> own, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Only the folder ID and the proposed own rules are passed; the rule service reads the
            // rest on this connection.
            return await _viewRules.ValidateForExistingAsync(conn, folderId, own, cancellationToken);
        }

        /// <summary>ビューフォルダ未保存ルール群の該当件数（編集UIの一致件数表示用・DB読取のみ）。</summary>
        public async System.Threading.Tasks.Task<long> CountByRulesAsync(EnumAccountType accountType, long accountId, string parentFolderType, System.Collections.Generic.IReadOnlyList<FolderRuleDTO> rules, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // The query is built from the unsaved rules alone, with no ancestor rules added. Only
            // the rules passed in narrow the count within the parent folder type.
            var types = await _dbMailAttribute.GetTypeMapAsync(conn, cancellationToken);
            var query = ViewFolderQueryBuilder.Build(rules, types);
            return await _dbMail.CountByViewFolderAsync(conn, accountType, accountId, parentFolderType, query, cancellationToken);
        }

        /// <summary>親鎖を辿ってルールを収集する窓口（ビューフォルダ新規作成/編集 入力 UI 用）。</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FolderRuleDTO>> GetAncestorRulesAsync(long accountId, long folderId, bool includeSelf, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // includeSelf decides whether the folder's own rules are added to those collected from
            // its ancestors.
            var byId = BuildFolderMap(await _dbFolder.GetByAccountAsync(conn, accountId, cancellationToken));
            return await CollectAncestorRulesAsync(conn, byId, folderId, includeSelf, cancellationToken);
        }

        /// <summary>フォルダを所有元とするルール群を返す窓口（編集 UI の自身のルール初期表示用）。</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FolderRuleDTO>> GetFolderRulesAsync(long folderId, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Returns only rules whose owner is this folder; inherited rules are not included.
            return await _dbFolderRule.GetByFolderAsync(conn, folderId, cancellationToken);
        }

        /// <summary>ビューフォルダ編集 UI 初期表示用：フォルダ名・自身のルール・継承ルールを 1 回で返す。</summary>
        public async System.Threading.Tasks.Task<(string Name, System.Collections.Generic.List<FolderRuleDTO> OwnRules, System.Collections.Generic.List<FolderRuleDTO> InheritedRules)> GetViewFolderEditDataAsync(long accountId, long folderId, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            var folders = await _dbFolder.GetByAccountAsync(conn, accountId, cancellationToken);
            var byId = BuildFolderMap(folders);
            // A folder ID not in the account's folder list gives an empty name rather than an
            // error.
            string name = byId.TryGetValue(folderId, out var f) ? f.Name : string.Empty;

            var own = await _dbFolderRule.GetByFolderAsync(conn, folderId, cancellationToken);
            // includeSelf is false, so the inherited list holds ancestor rules only and does not
            // overlap with the own rules read above.
            var inherited = await CollectAncestorRulesAsync(conn, byId, folderId, includeSelf: false, cancellationToken);
            return (name, own, inherited);
        }

        /// <summary>新規ビューフォルダ追加 UI 用：親から継承するルール群（親が view の場合のみ値あり・それ以外は空）。</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FolderRuleDTO>> GetInheritedRulesAsync(long accountId, long parentId, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            var folders = await _dbFolder.GetByAccountAsync(conn, accountId, cancellationToken);
            var byId = BuildFolderMap(folders);
            // Inherited rules are collected only when the parent is one of this account's folders
            // and is itself a view folder. The parent's own rules are included, because a new
            // child inherits them. A parent such as inbox, or an unknown parent ID, gives an empty
            // list.
            if (byId.TryGetValue(parentId, out var p) && p.FolderType == "view")
            {
                return await CollectAncestorRulesAsync(conn, byId, parentId, includeSelf: true, cancellationToken);
            }
            return new System.Collections.Generic.List<FolderRuleDTO>();
        }

        /// <summary>メール属性マスタ全行を返す窓口（読取のみ）。</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<MailAttributeDTO>> GetMailAttributesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Opens a connection just for this read and disposes it once the rows are returned.
            return await _dbMailAttribute.GetAllAsync(conn, cancellationToken);
        }

        /// <summary>指定メールに付与されている属性値の一覧を返す窓口（DB読取のみ）。</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<MailAttributeValueDTO>> GetMailAttributeValuesAsync(long mailId, System.Threading.CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // Reads on a short-lived connection. Values are returned as the attribute service
            // gives them, without any filtering here.
            return await _dbMailAttribute.GetValuesByMailAsync(conn, mailId, cancellationToken);
        }

        #endregion


        #endregion

        #region フォルダ操作（利用者フォルダ作成／削除）

        /// <summary>
        /// 指定アカウントのフォルダ一覧を取得する。システムフォルダが無ければ先に作成する。
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FolderDTO>> GetAccountFoldersAsync(long accountId, System.Threading.CancellationToken cancellationToken = default)
        {
            // システムフォルダの作成は DB ライターで直列化し、完了を待ってから一覧を読み取る。
            await _dbWriter.Enqueue(new EnsureSystemFoldersCommand(accountId, _dbFolder));

            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // The read uses its own connection rather than the writer, which is why the awaited
            // Enqueue above has to come first. A first call for a new account therefore already
            // sees its system folders.
            return await _dbFolder.GetByAccountAsync(conn, accountId, cancellationToken);
        }

        /// <summary>
        /// ビューフォルダとそのルール群を作成する（folder + folder_rule）。
        /// 呼び出し前に継承ルール群と own の矛盾検出（ViewFolderValidator）を済ませておく前提。
        /// </summary>
        public System.Threading.Tasks.Task<long> CreateViewFolderAsync(long accountId, long parentId, string name, System.Collections.Generic.IReadOnlyList<FolderRuleDTO> rules, CancellationToken cancellationToken = default)
        {
            // A new view folder starts as a non-system folder with SortOrder 0 and a UTC creation
            // tick. A null name becomes an empty string.
            var dto = new FolderDTO
            {
                AccountId = accountId,
                ParentId = parentId,
                FolderType = "view",
                Name = name ?? string.Empty,
                SortOrder = 0,
                IsSystem = false,
                CreatedAtTick = System.DateTime.UtcNow.Ticks,
            };
            // A null rules list becomes an empty list, so the folder is created with no rules of
            // its own. The long result of the command is returned as is.
            return _dbWriter.Enqueue(new CreateViewFolderCommand(dto, rules ?? new System.Collections.Generic.List<FolderRuleDTO>(), _dbFolder, _dbFolderRule));
        }

        /// <summary>
        /// ビューフォルダのルール群を全置換する（ビューフォルダ編集 UI「保存」の窓口）。
        /// 自身のルールのみ対象（継承ルールは触らない）。
        /// 矛盾検出は <see cref="ValidateViewFolderRulesAsync"/> で事前に行う。
        /// </summary>
        public System.Threading.Tasks.Task<bool> SaveViewFolderRulesAsync(long folderId, System.Collections.Generic.IReadOnlyList<FolderRuleDTO> rules, CancellationToken cancellationToken = default)
        {
            // A null rules list is passed on as an empty list, so the replacement runs with no
            // rules. Both folder services are passed to the command.
            return _dbWriter.Enqueue(new ReplaceFolderRulesCommand(folderId, rules ?? new System.Collections.Generic.List<FolderRuleDTO>(), _dbFolderRule, _dbFolder));
        }

        /// <summary>
        /// ビューフォルダをルールごと削除する。
        /// </summary>
        public System.Threading.Tasks.Task<bool> DeleteViewFolderAsync(long folderId, CancellationToken cancellationToken = default)
        {
            // The folder service and folder-rule service are both handed to the command, which
            // does the deletion inside the writer.
            return _dbWriter.Enqueue(new DeleteViewFolderCommand(folderId, _dbFolder, _dbFolderRule));
        }

        #endregion

        #region メール属性（任意設定・設計書4.12）

        /// <summary>
        /// メールに属性値を設定する。
        /// </summary>
        public System.Threading.Tasks.Task<bool> SetMailAttributeValueAsync(long mailId, long attributeId, string value, CancellationToken cancellationToken = default)
        {
            // The value is passed on exactly as given, with no check here against the attribute's
            // type.
            return _dbWriter.Enqueue(new SetMailAttributeValueCommand(mailId, attributeId, value, _dbMailAttribute));
        }

        /// <summary>属性マスタに属性を追加する。新規採番した属性 ID を返す。</summary>
        public System.Threading.Tasks.Task<long> AddMailAttributeAsync(MailAttributeDTO dto, CancellationToken cancellationToken = default)
        {
            // The DTO is handed to the writer unchanged. The returned ID comes from the command
            // result.
            return _dbWriter.Enqueue(new InsertMailAttributeCommand(dto, _dbMailAttribute));
        }

        /// <summary>属性マスタの属性を更新する。</summary>
        public System.Threading.Tasks.Task<bool> UpdateMailAttributeAsync(MailAttributeDTO dto, CancellationToken cancellationToken = default)
        {
            return _dbWriter.Enqueue(new UpdateMailAttributeCommand(dto, _dbMailAttribute));
        }

        /// <summary>属性マスタの属性を削除する（使用中チェックなし）。</summary>
        public System.Threading.Tasks.Task<bool> DeleteMailAttributeAsync(long attributeId, CancellationToken cancellationToken = default)
        {
            // This path does no check for referencing view folders; TryDeleteMailAttributeAsync
            // checks for them first.
            return _dbWriter.Enqueue(new DeleteMailAttributeCommand(attributeId, _dbMailAttribute));
        }

        /// <summary>
        /// 属性を使用しているビューフォルダがあれば削除を拒否する、属性編集ダイアログ削除ボタン用の窓口。
        /// 使用状態を DB から確認し、未使用なら DB ライターで属性マスタから削除する。
        /// </summary>
        /// <returns>拒否時：使用中ビューフォルダ名一覧を持つ結果／成功時：成功結果／削除されなかった場合：未削除結果。</returns>
        public async System.Threading.Tasks.Task<MailAttributeDeleteResult> TryDeleteMailAttributeAsync(long attributeId, System.Threading.CancellationToken cancellationToken = default)
        {
            // The usage check runs on its own connection, which is disposed before the delete is
            // queued to the writer, so the check and the delete are two separate steps.
            using (var conn = MailDbConnection.OpenConnection())
            {
                var names = await _dbMailAttribute.GetReferencingViewNamesAsync(conn, attributeId, cancellationToken);
                // Any view folder that refers to the attribute blocks the delete, and the folder
                // names are returned so the UI can list them.
                if (names.Count > 0)
                {
                    return MailAttributeDeleteResult.Rejected(names);
                }
            }
            var ok = await _dbWriter.Enqueue(new DeleteMailAttributeCommand(attributeId, _dbMailAttribute));
            // A false result from the writer is reported as NotDeleted with the attribute ID, kept
            // separate from a rejection caused by view folders.
            return ok ? MailAttributeDeleteResult.Success() : MailAttributeDeleteResult.NotDeleted(attributeId);
        }

        #endregion

        #region 一括属性付与

        /// <summary>
        /// 属性の一括付与を DB ライターで実行する。
        /// </summary>
        public System.Threading.Tasks.Task<MailAttributeBatchResult> ApplyMailAttributeBatchAsync(MailAttributeBatch batch, System.Threading.CancellationToken cancellationToken = default)
        {
            // The whole batch goes to the writer as one command, and its MailAttributeBatchResult
            // is returned unchanged.
            return _dbWriter.Enqueue(new ApplyMailAttributeBatchCommand(batch, _dbMailAttribute));
        }

        #endregion

        #region メール操作（スター・既読・削除/復元/完全削除）

        /// <summary>
        /// メールのスター付け外しを永続化する。
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SetMailStarredAsync(int mailId, bool starred, CancellationToken cancellationToken = default)
        {
            // The local change is awaited first, and the IMAP push is posted only when it
            // succeeded, so a failed local update is never pushed.
            var ok = await _dbWriter.Enqueue(new SetStarredCommand(mailId, starred, _dbMail)).ConfigureAwait(false);
            if (ok)
            {
                // The read argument is null here and only the starred value is given. Because the
                // push is posted, its outcome is not part of the returned result.
                _dbWriter.Post(new PushImapFlagCommand(mailId, null, starred, _dbMail, _accountManager, _imap));
            }
            return ok;
        }

        /// <summary>
        /// メールの既読状態を永続化する。
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SetMailReadAsync(int mailId, bool read, CancellationToken cancellationToken = default)
        {
            // Same order as for the starred flag: first the local update, then a push only on
            // success.
            var ok = await _dbWriter.Enqueue(new SetReadCommand(mailId, read, _dbMail)).ConfigureAwait(false);
            if (ok)
            {
                // Only the read value is given, and the starred argument is null. The posted push
                // runs after this method has already returned.
                _dbWriter.Post(new PushImapFlagCommand(mailId, read, null, _dbMail, _accountManager, _imap));
            }

            return ok;
        }

        /// <summary>
        /// メールを削除する（ゴミ箱へ移す）。
        /// </summary>
        public System.Threading.Tasks.Task<bool> DeleteMailAsync(int mailId, CancellationToken cancellationToken = default)
        {
            // Mail IDs in these mail operations are int, while the read methods in this class take
            // long mail IDs.
            return _dbWriter.Enqueue(new DeleteMailUnitCommand(mailId, _dbMail));
        }

        /// <summary>
        /// 削除済みメールを復元する（ゴミ箱から戻す）。
        /// </summary>
        public System.Threading.Tasks.Task<bool> RestoreMailAsync(int mailId, CancellationToken cancellationToken = default)
        {
            return _dbWriter.Enqueue(new RestoreMailUnitCommand(mailId, _dbMail));
        }

        /// <summary>
        /// メールを完全に削除する（添付ファイルも含めて削除する）。
        /// </summary>
        public System.Threading.Tasks.Task<bool> PurgeMailAsync(int mailId, CancellationToken cancellationToken = default)
        {
            return _dbWriter.Enqueue(new PurgeMailUnitCommand(mailId, _dbMail, _dbAttachment));
        }

        #endregion

        #region 本文オンデマンド取得（B方針）

        /// <summary>指定IDのメールを 1 件取得する（プレビュー用）。</summary>
        public async System.Threading.Tasks.Task<EmailDTO?> GetMailByIdAsync(OpenedConnection conn, int mailId, CancellationToken cancellationToken = default) =>
            await _dbMail.GetByIdAsync(conn, mailId, cancellationToken);

        /// <summary>
        /// 指定IDのメールをオンデマンドで取得する。未取得本文は受信サービスで補充し、
        /// 保存は DB ライターへ非同期委譲する。
        /// </summary>
        public async System.Threading.Tasks.Task<EmailDTO?> LoadMailWithBodyAsync(int mailId, CancellationToken cancellationToken = default)
        {
            EmailDTO? mail;
            // The connection covers the two database reads only and is disposed before any network
            // fetch, so it is not held during a slow server call.
            using (OpenedConnection conn = MailDbConnection.OpenConnection())
            {
                mail = await _dbMail.GetByIdAsync(conn, mailId, cancellationToken);
                // An unknown mail ID returns null without going to the network.
                if (mail is null) return null;

                // 本文・ヘッダ・フィールドは mail 行に保存されている。
                // 添付は attachment テーブルから読み込んで付け替える。
                List<AttachmentDto> atts = await _dbAttachment.GetByMailIdAsync(conn, mail.ID, cancellationToken);
                // Attachments are replaced only when rows exist; with none found, the mail keeps
                // the list it already had. The with expression makes a changed copy of the record.
                if (atts is not null && atts.Count > 0)
                {
                    mail = mail with { Attachments = atts };
                }
            }

            // A body that has already been fetched is returned straight from the database.
            if (mail.BodyFetched) return mail;

            // The long account ID is cast to int for the manager lookup.
            AccountDTO? account = _accountManager.GetAccountById((int)mail.AccountID);
            // Without an account or a stored UID there is nothing to fetch by, so the stored mail
            // is returned without a body.
            if (account is null || string.IsNullOrEmpty(mail.Pop3Uid)) return mail;

            EmailDTO? full;
            try
            {
                // プロトコル別サービスの統一 API に委譲（POP3 は UIDL／IMAP は UID で取得）
                if (account.BaseAccount.AccountType == EnumAccountType.IMAP)
                {
                    // The value stored in Pop3Uid is the server-side key passed to both protocols.
                    full = await _imap.FetchMailBodyAsync(
                        mail.AccountID, account.BaseAccount, account.ImapAccount, mail.Pop3Uid, cancellationToken);
                }
                else
                {
                    // Every account type other than IMAP uses the POP3 service and the account's
                    // POP3 settings.
                    full = await _pop3.FetchMailBodyAsync(
                        mail.AccountID, account.BaseAccount, account.Pop3Account, mail.Pop3Uid, cancellationToken);
                }
            }
            catch (System.Exception ex)
            {
                CpLog.Err($"本文オンデマンド取得に失敗しました (mailId={mailId}): {ex.Message}", ex, System.ConsoleColor.Red, 752, "F:\\Workspace\\Projects\\Cupper\\src\\Cupper.App\\CupperFacade.cs", "LoadMailWithBodyAsync");
                // A failed fetch is logged and the stored mail without a body is returned, so the
                // caller still gets something to show.
                return mail;
            }

            // A null result from the protocol service also falls back to the stored mail.
            if (full is null) return mail;

            // DB 反映は書込みプロセッサへ Post（開いた接続は渡さない）
            _dbWriter.Post(new SaveBodyUnitCommand(
                "SaveBodyOnDemand",
                mail.ID, full.TextBody, full.HtmlBody, full.OriginHash,
                full.Attachments, _dbMail, _dbAttachment));

            // Returns the fetched DTO at once, while the save is only posted. A database read
            // straight after this call can still see the old row without a body.
            return full;
        }

        #endregion

        #region ドメインレピュテーション評価（送信者単位・設計書4.14.4）

        /// <summary>
        /// 引数で渡されたドメインの判定結果をまとめて返し、許可済みドメインかどうかを付ける。
        /// </summary>
        /// <param name="domains">判定を求めるドメイン一覧。</param>
        /// <param name="urls">判定に用いる URL 一覧。</param>
        public async System.Threading.Tasks.Task<List<DomainPolicyDTO>> GetDomainPoliciesAsync(
            IEnumerable<string>? domains, IEnumerable<string>? urls = null, CancellationToken cancellationToken = default)
        {
            List<DomainPolicyDTO> result = new();
            // A null domain list returns an empty result without calling the reputation service;
            // an empty list still goes through.
            if (domains is null) return result;

            // Each input sequence is copied to a list once, so a lazy sequence is enumerated only
            // here. Null urls become an empty list.
            List<string> domainList = new(domains);
            List<string> urlList = urls is not null ? new List<string>(urls) : new List<string>();

            // The evaluation finishes before any connection is opened, so no connection is held
            // while it runs.
            var policies = await _domainReputation.EvaluateAsync(domainList, urlList, cancellationToken);

            using OpenedConnection conn = MailDbConnection.OpenConnection();
            // 許可ドメイン一覧を一括で取得（N+1回避）し、各判定結果に Allowed フラグを立てて返す。
            var allowedSet = await _dbAllowedDomain.GetAllAsync(conn, cancellationToken);
            // Only domains present in the service's result appear in the output, one entry per
            // value, so input domains without an entry are left out.
            foreach (DomainPolicyDTO p in policies.Values)
            {
                // Allowed is set on the objects the service returned. The match depends on the
                // comparison used by the collection GetAllAsync returns.
                p.Allowed = allowedSet.Contains(p.Domain);
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// レピュテーション判定が利用可能か。ステータス画面の表示に用いる。
        /// </summary>
        public bool IsReputationAvailable => _domainReputation.IsAvailable;

        /// <summary>判定更新ボタン／定期走行からレピュテーションの更新を依頼し、その結果を返す。</summary>
        public System.Threading.Tasks.Task<ReputationUpdateResult> UpdateReputationAsync(CancellationToken cancellationToken = default)
            => _domainReputation.UpdateAsync(cancellationToken);

        /// <summary>
        /// 指定ドメインを送信元チェックの「許可済み」リストに追加する。
        /// 空白のみのドメインは無視する。
        /// </summary>
        /// <param name="domain">許可するドメイン（送信元アドレスの @ 以降）。</param>
        /// <param name="cancellationToken">キャンセルトークン。</param>
        public Task AllowDomainAsync(string domain, CancellationToken cancellationToken = default)
        {
            // Null, empty or whitespace-only domains complete at once with nothing queued. Other
            // domains are passed exactly as given, without trimming.
            if (string.IsNullOrWhiteSpace(domain)) return Task.CompletedTask;
            return _dbWriter.Enqueue(new AllowDomainCommand(domain, _dbAllowedDomain));
        }

        #endregion

        #region 未取得本文のバックグラウンド先行取得（一覧表示のキャッシュと同等の体感速度）

        /// <summary>
        /// 一覧に表示されるメールについて、未取得の本文を先行取得して保存する。
        /// IMAP アカウントは IMAP サービス、それ以外は POP3 サービスで取得する。
        /// </summary>
        public async Task PrefetchListBodiesAsync(EnumAccountType accountType, long accountId, int limit = 30, CancellationToken cancellationToken = default)
        {
            // 未取得本文の対象（ID と UID）を読み出す。
            IReadOnlyList<System.ValueTuple<long, string>> targets;
            using (OpenedConnection conn = MailDbConnection.OpenConnection())
            {
                // Reads up to limit targets as (mail ID, server UID) pairs. The default of 30 caps
                // how many bodies one call fetches.
                targets = await _dbMail.GetUnfetchedTargetsAsync(conn, accountType, accountId, limit, cancellationToken);
            }
            // With no targets there is no account lookup and no network work.
            if (targets.Count == 0) return;

            // The account is looked up only after targets exist. An unknown account ends the call
            // quietly.
            AccountDTO? account = _accountManager.GetAccountById((int)accountId);
            if (account is null) return;

            // 保存は DB ライターへ非同期委譲（Post）
            Func<long, EmailDTO, System.Threading.Tasks.Task> save = (id, full) =>
            {
                // Each fetched body is posted as its own save, so the protocol service can keep
                // fetching while earlier bodies are being written. The callback returns a
                // completed task because it does not wait for the write.
                _dbWriter.Post(new SaveBodyUnitCommand(
                    "SavePrefetchBody",
                    id, full.TextBody, full.HtmlBody, full.OriginHash,
                    full.Attachments, _dbMail, _dbAttachment));
                return System.Threading.Tasks.Task.CompletedTask;
            };

            // Any type other than IMAP uses the POP3 service with the account's POP3 settings.
            if (account.BaseAccount.AccountType == EnumAccountType.IMAP)
            {
                await _imap.PrefetchMailBodiesAsync(
                    accountId, account.BaseAccount, account.ImapAccount, targets, save, cancellationToken);
            }
            else
            {
                await _pop3.PrefetchMailBodiesAsync(
                    accountId, account.BaseAccount, account.Pop3Account, targets, save, cancellationToken);
            }
        }

        #endregion

        #region アカウント単位設定（メール受信設定画面のオンデマンド読込・書込窓口）

        /// <summary>
        /// アカウントの受信設定を取得する。
        /// 未登録なら既定値を返す。</summary>
        public async Task<AccountOptionsDTO> LoadAccountOptionsAsync(long accountId, CancellationToken cancellationToken = default)
        {
            using OpenedConnection conn = MailDbConnection.OpenConnection();
            AccountOptionsDTO? dto = await _dbAccountOptions.GetByAccountIdAsync(conn, accountId, cancellationToken);
            // A missing row gives a default options object with only AccountId set. It is not
            // written back, so nothing is stored until SaveAccountOptionsAsync is called.
            return dto ?? new AccountOptionsDTO { AccountId = accountId };
        }

        /// <summary>
        /// アカウントの受信設定を保存する（account_options への INSERT/UPDATE）。
        /// </summary>
        public Task<long> SaveAccountOptionsAsync(AccountOptionsDTO dto, CancellationToken cancellationToken = default)
        {
            // The command decides between insert and update, and the long it produces is returned
            // to the caller.
            return _dbWriter.Enqueue(new SaveAccountOptionsCommand(dto, _dbAccountOptions));
        }

        #endregion
    }
}
