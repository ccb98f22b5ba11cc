/*
 * Builds the CupperFacade used by the service around one shared database connection provider. It
 * wires a single writer processor, a pool of reader processors, the per-area database services,
 * the POP3, IMAP and SMTP services and a started SMTP send processor. The same service instances
 * go to both AccountManager and the facade, so both work with the same objects. Each call builds a
 * new, separate set.
 */
using Dalsanix.App;
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Services;
using Dalsanix.Mail.Services.Smtp;
using CupperReputation;

namespace CupperStorm
{
    /// <summary>
    /// CupperStorm の常駐稼働に必要な CupperFacade を組み立てる生成責務。
    /// </summary>
    internal static class StormComposition
    {
        /// <summary>
        /// 共有ファサードと SMTP 送信ワーカーを組み立てる。
        /// </summary>
        /// <param name="domainReputation">評価済みレピュテーションスキャナ。</param>
        /// <returns>構成済みの CupperFacade。</returns>
        public static CupperFacade Create(IDomainReputationService domainReputation)
        {
            // Every processor and database service below receives this same provider.
            ConnectionProvider dbProvider = MailDbConnection.Provider;

            DbWriterProcessor writer = new DbWriterProcessor(
                name: "DbWriter[cupper_mail]",
                provider: dbProvider);

            // Readers come from the factory, with max set to 4, and the idx argument becomes part
            // of each reader's name.
            PooledProcessorMap<string, DbReaderProcessor> readers = new PooledProcessorMap<string, DbReaderProcessor>(
                max: 4,
                factory: (key, idx) => new DbReaderProcessor(
                    name: "DbReader[cupper_mail#" + idx + "]",
                    provider: dbProvider));

            IDbAccountService accountService = new DbAccountService(dbProvider);
            IDbMailService mailService = new DbMailService(dbProvider);
            IDbAttachmentService attachmentService = new DbAttachmentService(dbProvider);
            IDbAccountOptionsService optionsService = new DbAccountOptionsService(dbProvider);
            IDbMailFieldService mailFieldService = new DbMailFieldService(dbProvider);
            IDbAllowedDomainService allowedDomainService = new DbAllowedDomainService(dbProvider);
            IDbSyncLogService syncLogService = new DbSyncLogService(dbProvider);
            IDbFolderService folderService = new DbFolderService(dbProvider);
            IDbFolderRuleService folderRuleService = new DbFolderRuleService(dbProvider);
            IDbMailAttributeService mailAttributeService = new DbMailAttributeService(dbProvider);

            IPop3Service pop3Service = new Pop3Service();
            IImapService imapService = new ImapService();
            ISmtpService smtpService = new SmtpService();
            SmtpSendProcessor smtpSendProcessor = new SmtpSendProcessor(smtpService);
            // The send processor is started here, before the facade exists, so it is already
            // running when the caller receives the facade.
            smtpSendProcessor.Start();

            // AccountManager receives the writer and the reader pool directly, while
            // domainReputation is passed only to the facade.
            AccountManager accountManager = new AccountManager(
                db_account: accountService,
                db_options: optionsService,
                db_folder: folderService,
                dbWriter: writer,
                pop3: pop3Service,
                imap: imapService,
                dbMail: mailService,
                dbAttachment: attachmentService,
                dbField: mailFieldService,
                dbSyncLog: syncLogService,
                dbReaderPool: readers);

            return new CupperFacade(
                accountManager: accountManager,
                dbMail: mailService,
                dbAttachment: attachmentService,
                dbField: mailFieldService,
                dbAccountOptions: optionsService,
                dbAllowedDomain: allowedDomainService,
                domainReputation: domainReputation,
                pop3: pop3Service,
                imap: imapService,
                dbFolder: folderService,
                dbFolderRule: folderRuleService,
                dbMailAttribute: mailAttributeService,
                dbWriter: writer,
                dbSyncLog: syncLogService,
                smtp: smtpService,
                smtpSender: smtpSendProcessor);
        }
    }
}
