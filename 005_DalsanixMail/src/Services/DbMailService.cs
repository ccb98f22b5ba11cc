/*
 * Maps EmailDTO objects to and from the mails table and runs the listing, search, counting and
 * sync queries over it. Every insert and full update binds its columns through
 * AddCommonParameters, which joins address lists, serializes headers, encodes bodies, converts
 * dates and rebuilds search_text. Every read goes through Map, which reverses those steps, and
 * ReadFullAsync also loads a mail's fields and attachments. Folders are not stored on rows: each
 * folder type is a constant WHERE fragment over is_deleted, is_sent, is_draft and spam_status.
 * FolderCondition selects that fragment for the list queries, and GetCountsAsync reuses the same
 * constants for its badge counts.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dalsanix.Core;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// mails テーブルへのアクセスを担当するサービス実装。
///
///   - 本文（text_body / html_body）は BodyCodec で圧縮して保存し、読み出しで戻す。
///   - search_text は SearchTextNormalizer.BuildSearchText で作り、trigram FTS（message_fts）が索引する。
///   - 日時の *_tick 列は UTC ティック、*_text 列は ISO 8601（"o"）。
///   - 宛先リストは ", " 区切りの文字列、ヘッダは JSON 配列で保持する。
///   - DB接続・トランザクションは呼び出し側（コマンド）が持つ。
/// </summary>
public class DbMailService : DbServiceBase, IDbMailService
{
    /// <summary>
    /// This column list is shared by every EmailDTO read so that Map can look each column up by
    /// name. search_text, is_deleted, spam_status and the *_text date columns are written but not
    /// selected, so Map gets none of them.
    /// </summary>
    private const string SelectColumns = @"
SELECT ID, account_type, account_id, headers, mail_from, mail_to, mail_cc, subject, text_body, html_body,
       sent_date_tick, received_date_tick, message_id, pop3_uid, body_fetched, is_read, is_starred,
       is_sent, is_draft, origin_hash
FROM mails";

    // フォルダ種別ごとの条件（列名のみ・値を含まない固定の SQL）。spam_status: 0 = 未判定、2 = 迷惑メール
    private const string InboxCondition = "is_deleted = 0 AND is_sent = 0 AND is_draft = 0 AND spam_status <> 2";
    /// <summary>
    /// Every condition except Trash requires is_deleted = 0. Setting is_deleted therefore moves a
    /// mail out of every other list into Trash without changing its other flags, and clearing it
    /// brings the mail back.
    /// </summary>
    private const string SentCondition = "is_deleted = 0 AND is_sent = 1 AND is_draft = 0";
    private const string TrashCondition = "is_deleted = 1";
    private const string JunkCondition = "is_deleted = 0 AND is_draft = 0 AND spam_status = 2";
    private const string DraftCondition = "is_deleted = 0 AND is_draft = 1";

    public DbMailService(ConnectionProvider provider)
        : base(provider)
    {
    }

    #region Save / Update

    /// <summary>既存 ID なら更新、そうでなければ新規登録する。メール ID を返す。</summary>
    public async Task<long> SaveEmailAsync(OpenedConnection conn, EmailDTO dto, CancellationToken cancellationToken = default)
    {
        // The update runs only for a positive ID. If it touches no row, the DTO is inserted and
        // the new row ID is returned instead of dto.ID. Example: ID 42 no longer exists, so
        // UpdateAsync returns false and InsertAsync returns a fresh ID such as 105.
        if (dto.ID > 0 && await UpdateAsync(conn, dto, cancellationToken))
        {
            return dto.ID;
        }
        return await InsertAsync(conn, dto, cancellationToken);
    }

    public async Task<long> InsertAsync(OpenedConnection conn, EmailDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // The INSERT and last_insert_rowid() run as one batch, and ExecuteScalarAsync returns the
        // new ID. is_deleted and spam_status are not in the column list, so a new row gets
        // whatever the table gives them.
        cmd.CommandText = @"
INSERT INTO mails
(
    account_type, account_id, headers, mail_from, mail_to, mail_cc, subject, text_body, html_body,
    sent_date_text, sent_date_tick, received_date_text, received_date_tick, message_id, pop3_uid,
    body_fetched, is_read, is_starred, is_sent, is_draft, origin_hash, search_text
)
VALUES
(
    @account_type, @account_id, @headers, @mail_from, @mail_to, @mail_cc, @subject, @text_body, @html_body,
    @sent_date_text, @sent_date_tick, @received_date_text, @received_date_tick, @message_id, @pop3_uid,
    @body_fetched, @is_read, @is_starred, @is_sent, @is_draft, @origin_hash, @search_text
);
SELECT last_insert_rowid();";
        AddCommonParameters(cmd, dto);
        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    /// <summary>下書きを保存する。ID が既存の下書きならその行を更新し、そうでなければ新規登録する。</summary>
    public async Task<long> UpsertDraftAsync(OpenedConnection conn, EmailDTO draft, CancellationToken cancellationToken = default)
    {
        // A positive ID is reused only when that row is still a draft. A missing row or a
        // non-draft row falls through to a fresh insert with ID 0, so saving a draft never
        // overwrites a mail that is no longer a draft. The with expressions make copies, so the
        // caller's DTO keeps its own ID and IsDraft.
        if (draft.ID > 0)
        {
            await using DbCommand check = conn.CreateCommand();
            check.CommandText = "SELECT 1 FROM mails WHERE ID = @id AND is_draft = 1;";
            AddParameter(check, "@id", draft.ID);
            object? found = await check.ExecuteScalarAsync(cancellationToken);
            if (found != null && found is not DBNull)
            {
                await UpdateAsync(conn, draft with { IsDraft = true }, cancellationToken);
                return draft.ID;
            }
        }
        return await InsertAsync(conn, draft with { ID = 0, IsDraft = true }, cancellationToken);
    }

    /// <summary>DTO の内容で行を更新する（is_deleted / spam_status はそのまま）。</summary>
    public async Task<bool> UpdateAsync(OpenedConnection conn, EmailDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // This is a full replacement of every column AddCommonParameters binds, including bodies,
        // body_fetched, flags and search_text. The DTO must therefore carry the current bodies and
        // flags for them to be kept.
        cmd.CommandText = @"
UPDATE mails
SET
    account_type = @account_type,
    account_id = @account_id,
    headers = @headers,
    mail_from = @mail_from,
    mail_to = @mail_to,
    mail_cc = @mail_cc,
    subject = @subject,
    text_body = @text_body,
    html_body = @html_body,
    sent_date_text = @sent_date_text,
    sent_date_tick = @sent_date_tick,
    received_date_text = @received_date_text,
    received_date_tick = @received_date_tick,
    message_id = @message_id,
    pop3_uid = @pop3_uid,
    body_fetched = @body_fetched,
    is_read = @is_read,
    is_starred = @is_starred,
    is_sent = @is_sent,
    is_draft = @is_draft,
    origin_hash = @origin_hash,
    search_text = @search_text
WHERE ID = @id;";
        AddParameter(cmd, "@id", dto.ID);
        AddCommonParameters(cmd, dto);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    /// <summary>本文を保存し、取得済みにする。search_text も新しい本文で作り直す。</summary>
    public async Task<bool> UpdateBodyAsync(OpenedConnection conn, long id, string textBody, string htmlBody, string originHash = "", CancellationToken cancellationToken = default)
    {
        string subject, from, to;
        // Subject, sender and recipients are read first because search_text is rebuilt from them
        // together with the new body. An unknown ID returns false before anything is written.
        await using (DbCommand read = conn.CreateCommand())
        {
            read.CommandText = "SELECT subject, mail_from, mail_to FROM mails WHERE ID = @id;";
            AddParameter(read, "@id", id);
            await using DbDataReader reader = await read.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                return false;
            }
            subject = GetString(reader, "subject");
            from = GetString(reader, "mail_from");
            to = GetString(reader, "mail_to");
        }

        await using DbCommand cmd = conn.CreateCommand();
        // An empty originHash keeps the stored hash, and a non-empty one replaces it. Example: ''
        // leaves origin_hash unchanged, while 'h1' stores 'h1'.
        cmd.CommandText = @"
UPDATE mails
SET text_body = @text_body,
    html_body = @html_body,
    body_fetched = 1,
    origin_hash = CASE WHEN @origin_hash <> '' THEN @origin_hash ELSE origin_hash END,
    search_text = @search_text
WHERE ID = @id;";
        AddParameter(cmd, "@id", id);
        AddParameter(cmd, "@text_body", BodyCodec.Encode(textBody));
        AddParameter(cmd, "@html_body", BodyCodec.Encode(htmlBody));
        AddParameter(cmd, "@origin_hash", originHash ?? string.Empty);
        // The body indexed for search is the plain-text body when present, otherwise the HTML
        // body.
        AddParameter(cmd, "@search_text", SearchTextNormalizer.BuildSearchText(subject, from, to, SearchBody(textBody, htmlBody)));
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    #endregion

    #region Read

    /// <summary>1 件取得（拡張フィールドと添付も読み込む）。</summary>
    public async Task<EmailDTO?> GetByIdAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE ID = @id;";
        AddParameter(cmd, "@id", id);
        // ReadFullAsync returns null when no row has this ID.
        return await ReadFullAsync(conn, cmd, cancellationToken);
    }

    /// <summary>Message-ID で 1 件取得（同じ ID が複数あれば最初に保存された行）。</summary>
    public async Task<EmailDTO?> GetByMessageIdAsync(OpenedConnection conn, string messageId, CancellationToken cancellationToken = default)
    {
        // AddCommonParameters stores a missing Message-ID as '', so an empty lookup would match
        // every such row. It returns null without running a query instead.
        if (string.IsNullOrEmpty(messageId))
        {
            return null;
        }
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE message_id = @message_id ORDER BY ID LIMIT 1;";
        AddParameter(cmd, "@message_id", messageId);
        return await ReadFullAsync(conn, cmd, cancellationToken);
    }

    public async Task<List<EmailDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // GetAllAsync goes through ReadListAsync, so these DTOs come without Fields or
        // Attachments, unlike the single-row reads.
        cmd.CommandText = SelectColumns + " ORDER BY ID;";
        return await ReadListAsync(cmd, cancellationToken);
    }

    /// <summary>フォルダ種別（FolderTypeNames）の一覧を新しい順にページ取得する。</summary>
    public async Task<List<EmailDTO>> FindByPage(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        long offset,
        long length,
        string folderType = "inbox",
        CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // folderType is never bound or inserted directly; FolderCondition maps it to one of five
        // constant fragments, so any string yields valid SQL. Rows are newest first, and ID DESC
        // breaks ties so OFFSET paging stays stable when timestamps are equal. Example: offset 50
        // and length 25 return rows 51–75.
        cmd.CommandText = SelectColumns + $@"
WHERE account_type = @account_type AND account_id = @account_id AND {FolderCondition(folderType)}
ORDER BY received_date_tick DESC, ID DESC
LIMIT @length OFFSET @offset;";
        AddAccountParameters(cmd, accountType, accountId);
        AddParameter(cmd, "@length", length);
        AddParameter(cmd, "@offset", offset);
        return await ReadListAsync(cmd, cancellationToken);
    }

    public async Task<List<EmailDTO>> FindByViewFolderAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        string parentFolderType,
        ViewFolderQuery query,
        long offset,
        long length,
        CancellationToken cancellationToken = default)
    {
        // A null query means no extra filter, through ViewFolderQuery.All.
        query ??= ViewFolderQuery.All;
        await using DbCommand cmd = conn.CreateCommand();
        // query.Where is inserted into the SQL text as given, wrapped in parentheses so an OR
        // inside it stays within the account and folder conditions. Its placeholders must match
        // the keys in query.Parameters, which AddQueryParameters binds.
        cmd.CommandText = SelectColumns + $@"
WHERE account_type = @account_type AND account_id = @account_id AND {FolderCondition(parentFolderType)}
  AND ({query.Where})
ORDER BY received_date_tick DESC, ID DESC
LIMIT @length OFFSET @offset;";
        AddAccountParameters(cmd, accountType, accountId);
        AddQueryParameters(cmd, query);
        AddParameter(cmd, "@length", length);
        AddParameter(cmd, "@offset", offset);
        return await ReadListAsync(cmd, cancellationToken);
    }

    public async Task<long> CountByViewFolderAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        string parentFolderType,
        ViewFolderQuery query,
        CancellationToken cancellationToken = default)
    {
        query ??= ViewFolderQuery.All;
        await using DbCommand cmd = conn.CreateCommand();
        // This uses the same WHERE as FindByViewFolderAsync without ordering or paging, so the
        // count equals the number of rows the pages can reach.
        cmd.CommandText = $@"
SELECT COUNT(*) FROM mails
WHERE account_type = @account_type AND account_id = @account_id AND {FolderCondition(parentFolderType)}
  AND ({query.Where});";
        AddAccountParameters(cmd, accountType, accountId);
        AddQueryParameters(cmd, query);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// 検索。"from:" / "to:" / "subject:" の接頭辞はその列だけを部分一致で探す。接頭辞なしは正規化した
    /// 語ごとに、3 文字以上は trigram FTS（message_fts）、それより短い語は search_text の部分一致で探し、
    /// すべての語を含むメールを新しい順に返す。
    /// </summary>
    public async Task<List<EmailDTO>> SearchAsync(OpenedConnection conn, string query, int limit = 200, long? accountId = null, bool? isDeleted = false, CancellationToken cancellationToken = default)
    {
        // Null becomes empty, and the text is trimmed before prefix detection. Only the first
        // matching prefix applies, and the match ignores case. Example: 'Subject: report' searches
        // the subject column for 'report'.
        string q = (query ?? string.Empty).Trim();
        string? column = null;
        foreach (var (prefix, col) in new[] { ("from:", "mail_from"), ("to:", "mail_to"), ("subject:", "subject") })
        {
            if (q.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                column = col;
                q = q.Substring(prefix.Length).Trim();
                break;
            }
        }
        // A bare prefix such as 'to:' leaves q empty, and the method returns an empty list rather
        // than every mail.
        if (q.Length == 0)
        {
            return new List<EmailDTO>();
        }

        await using DbCommand cmd = conn.CreateCommand();
        var conditions = new List<string>();
        if (column != null)
        {
            // The pattern is escaped, so % and _ typed by the user match literally. Example: '50%'
            // becomes the pattern '%50\%%'.
            conditions.Add($"{column} LIKE @q ESCAPE '\\'");
            AddParameter(cmd, "@q", "%" + EscapeLike(q) + "%");
        }
        else
        {
            // Each normalized term gets its own placeholder (@t0, @t1, …) and its own condition,
            // and all of them are ANDed below.
            string[] terms = SearchTextNormalizer.Normalize(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < terms.Length; i++)
            {
                string name = "@t" + i.ToString(CultureInfo.InvariantCulture);
                // Terms of three or more characters use the trigram index. Shorter terms cannot be
                // looked up by trigrams, so they scan search_text with LIKE instead.
                if (terms[i].Length >= 3)
                {
                    // This relies on message_fts rowids being equal to mails IDs.
                    conditions.Add($"ID IN (SELECT rowid FROM message_fts WHERE message_fts MATCH {name})");
                    // Wrapping the term in double quotes and doubling any inner quote makes it a
                    // single FTS string, so characters like '-' or '*' are not read as query
                    // syntax. Example: ab"cd becomes "ab""cd".
                    AddParameter(cmd, name, "\"" + terms[i].Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    conditions.Add($"search_text LIKE {name} ESCAPE '\\'");
                    AddParameter(cmd, name, "%" + EscapeLike(terms[i]) + "%");
                }
            }
        }
        // A null accountId searches all accounts. A null isDeleted includes both trashed and live
        // mail, while the default false leaves out the trash.
        if (accountId.HasValue)
        {
            conditions.Add("account_id = @account_id");
            AddParameter(cmd, "@account_id", accountId.Value);
        }
        if (isDeleted.HasValue)
        {
            conditions.Add("is_deleted = @is_deleted");
            AddParameter(cmd, "@is_deleted", isDeleted.Value ? 1 : 0);
        }

        // All conditions are ANDed, so a mail must contain every term and pass the account and
        // deleted filters. Results are newest first and capped at limit.
        cmd.CommandText = SelectColumns + $@"
WHERE {string.Join(" AND ", conditions)}
ORDER BY received_date_tick DESC, ID DESC
LIMIT @limit;";
        AddParameter(cmd, "@limit", limit);
        return await ReadListAsync(cmd, cancellationToken);
    }

    /// <summary>本文未取得（UID あり・削除されていない）のメールを新しい順に最大 limit 件。</summary>
    public async Task<List<(long Id, string ImapUid)>> GetUnfetchedTargetsAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        int limit,
        CancellationToken cancellationToken = default)
    {
        var list = new List<(long, string)>();
        await using DbCommand cmd = conn.CreateCommand();
        // pop3_uid is returned as the ImapUid element. Rows with an empty UID are left out, as are
        // trashed rows and rows whose body is already stored.
        cmd.CommandText = @"
SELECT ID, pop3_uid FROM mails
WHERE account_type = @account_type AND account_id = @account_id
  AND body_fetched = 0 AND pop3_uid <> '' AND is_deleted = 0
ORDER BY received_date_tick DESC, ID DESC
LIMIT @limit;";
        AddAccountParameters(cmd, accountType, accountId);
        AddParameter(cmd, "@limit", limit);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add((GetInt64(reader, "ID"), GetString(reader, "pop3_uid")));
        }
        return list;
    }

    public async Task<long> CountAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // Every row of the account is counted, including trash, drafts, sent and junk.
        cmd.CommandText = "SELECT COUNT(*) FROM mails WHERE account_type = @account_type AND account_id = @account_id;";
        AddAccountParameters(cmd, accountType, accountId);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// 件数バッジ用の集計。Total はアカウントの全件、Unread は受信トレイの未読、Starred は削除されていない
    /// スター付き、Trash / Sent / Junk / Draft は各フォルダの件数。
    /// </summary>
    public async Task<MailCounts> GetCountsAsync(
        OpenedConnection conn,
        EnumAccountType accountType,
        long accountId,
        CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // One pass computes all seven counts with conditional SUMs and reuses the folder
        // constants, so badge numbers match what FindByPage lists. SUM over zero rows is NULL, and
        // IFNULL turns it into 0. Example: an account with no mail gives all zeros instead of
        // NULLs that GetInt64 would reject.
        cmd.CommandText = $@"
SELECT
    COUNT(*),
    IFNULL(SUM(CASE WHEN {InboxCondition} AND is_read = 0 THEN 1 ELSE 0 END), 0),
    IFNULL(SUM(CASE WHEN is_deleted = 0 AND is_starred = 1 THEN 1 ELSE 0 END), 0),
    IFNULL(SUM(CASE WHEN {TrashCondition} THEN 1 ELSE 0 END), 0),
    IFNULL(SUM(CASE WHEN {SentCondition} THEN 1 ELSE 0 END), 0),
    IFNULL(SUM(CASE WHEN {JunkCondition} THEN 1 ELSE 0 END), 0),
    IFNULL(SUM(CASE WHEN {DraftCondition} THEN 1 ELSE 0 END), 0)
FROM mails
WHERE account_type = @account_type AND account_id = @account_id;";
        AddAccountParameters(cmd, accountType, accountId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // An aggregate query without GROUP BY always returns exactly one row, so the result of
        // ReadAsync is not checked.
        await reader.ReadAsync(cancellationToken);
        return new MailCounts(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3),
            reader.GetInt64(4), reader.GetInt64(5), reader.GetInt64(6));
    }

    /// <summary>保持設定の判定用：UID のあるメールの (ID, UID, 受信日時の UTC ティック, スター)。</summary>
    public async Task<List<(long Id, string ImapUid, long ReceivedAt, bool Starred)>> GetRetentionInfoAsync(
        OpenedConnection conn,
        long accountId,
        CancellationToken cancellationToken = default)
    {
        var list = new List<(long, string, long, bool)>();
        await using DbCommand cmd = conn.CreateCommand();
        // Rows are not filtered by account_type or is_deleted, so trashed mail is included.
        // ReceivedAt is the raw stored UTC ticks, which is 0 when no received date was saved.
        cmd.CommandText = @"
SELECT ID, pop3_uid, received_date_tick, is_starred FROM mails
WHERE account_id = @account_id AND pop3_uid <> ''
ORDER BY ID;";
        AddParameter(cmd, "@account_id", accountId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add((GetInt64(reader, "ID"), GetString(reader, "pop3_uid"), GetInt64(reader, "received_date_tick"), GetBool(reader, "is_starred")));
        }
        return list;
    }

    /// <summary>IMAP フラグ同期用：UID のあるメールの (ID, UID, 既読, スター)。</summary>
    public async Task<List<(long Id, string ImapUid, bool IsRead, bool IsStarred)>> GetFlagSyncInfoAsync(
        OpenedConnection conn,
        long accountId,
        CancellationToken cancellationToken = default)
    {
        var list = new List<(long, string, bool, bool)>();
        await using DbCommand cmd = conn.CreateCommand();
        // Like the retention query, this covers every row of the account that has a UID, trashed
        // mail included, in ID order.
        cmd.CommandText = @"
SELECT ID, pop3_uid, is_read, is_starred FROM mails
WHERE account_id = @account_id AND pop3_uid <> ''
ORDER BY ID;";
        AddParameter(cmd, "@account_id", accountId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add((GetInt64(reader, "ID"), GetString(reader, "pop3_uid"), GetBool(reader, "is_read"), GetBool(reader, "is_starred")));
        }
        return list;
    }

    /// <summary>スパム未判定（受信したもので削除されていない）のメールを古い順に最大 limit 件。</summary>
    public async Task<List<EmailDTO>> GetSpamCheckPendingAsync(OpenedConnection conn, int limit, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // spam_status 0 is the unjudged state. Rows come from all accounts, lowest ID first, and a
        // row leaves this set once SetSpamStatusAsync writes a non-zero status.
        cmd.CommandText = SelectColumns + @"
WHERE spam_status = 0 AND is_deleted = 0 AND is_sent = 0 AND is_draft = 0
ORDER BY ID
LIMIT @limit;";
        AddParameter(cmd, "@limit", limit);
        return await ReadListAsync(cmd, cancellationToken);
    }

    /// <summary>
    /// DISTINCT in SQL and the set remove duplicates, and empty UIDs are excluded. Matching is
    /// ordinal, so values differing only in case are separate entries.
    /// </summary>
    public Task<HashSet<string>> GetExistingUidsAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default)
        => ReadSetAsync(conn, "SELECT DISTINCT pop3_uid FROM mails WHERE account_id = @account_id AND pop3_uid <> '';", accountId, cancellationToken);

    public Task<HashSet<string>> GetExistingMessageIdsAsync(OpenedConnection conn, long accountId, CancellationToken cancellationToken = default)
        => ReadSetAsync(conn, "SELECT DISTINCT message_id FROM mails WHERE account_id = @account_id AND message_id <> '';", accountId, cancellationToken);

    #endregion

    #region Flags / Delete

    public Task<bool> SetStarredAsync(OpenedConnection conn, long id, bool starred, CancellationToken cancellationToken = default)
        => SetColumnAsync(conn, "UPDATE mails SET is_starred = @value WHERE ID = @id;", id, starred ? 1 : 0, cancellationToken);

    public Task<bool> SetReadAsync(OpenedConnection conn, long id, bool read, CancellationToken cancellationToken = default)
        => SetColumnAsync(conn, "UPDATE mails SET is_read = @value WHERE ID = @id;", id, read ? 1 : 0, cancellationToken);

    /// <summary>
    /// Any int is written unchecked. The folder conditions treat 0 as unjudged and 2 as junk.
    /// </summary>
    public Task<bool> SetSpamStatusAsync(OpenedConnection conn, long id, int status, CancellationToken cancellationToken = default)
        => SetColumnAsync(conn, "UPDATE mails SET spam_status = @value WHERE ID = @id;", id, status, cancellationToken);

    /// <summary>ごみ箱へ移す（true）／ごみ箱から戻す（false）。</summary>
    public Task<bool> SetDeletedAsync(OpenedConnection conn, long id, bool deleted, CancellationToken cancellationToken = default)
        => SetColumnAsync(conn, "UPDATE mails SET is_deleted = @value WHERE ID = @id;", id, deleted ? 1 : 0, cancellationToken);

    /// <summary>メール行を物理削除する（拡張フィールドと属性値も消す。添付は DbAttachmentService が消す）。</summary>
    public async Task<bool> DeleteAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default)
    {
        // Rows in mail_fields and mail_attribute_values are removed first, then the mail row. The
        // return value reflects only the mails row, so an unknown ID still clears any stray child
        // rows and returns false.
        foreach (string sql in new[]
                 {
                     "DELETE FROM mail_fields WHERE mail_id = @id;",
                     "DELETE FROM mail_attribute_values WHERE mail_id = @id;",
                 })
        {
            await using DbCommand child = conn.CreateCommand();
            child.CommandText = sql;
            AddParameter(child, "@id", id);
            await child.ExecuteNonQueryAsync(cancellationToken);
        }
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mails WHERE ID = @id;";
        AddParameter(cmd, "@id", id);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    #endregion

    #region Private Methods

    /// <summary>フォルダ種別の条件。未知の種別は受信トレイ扱い。</summary>
    private static string FolderCondition(string folderType)
        => (folderType ?? string.Empty).ToLowerInvariant() switch
        {
            FolderTypeNames.Sent => SentCondition,
            FolderTypeNames.Trash => TrashCondition,
            FolderTypeNames.Junk => JunkCondition,
            FolderTypeNames.Draft => DraftCondition,
            _ => InboxCondition,
        };

    private static void AddCommonParameters(DbCommand cmd, EmailDTO dto)
    {
        string from = JoinAddresses(dto.From);
        string to = JoinAddresses(dto.To);
        // The account type is stored as its enum name, and Map parses it back ignoring case,
        // falling back to None.
        AddParameter(cmd, "@account_type", dto.AccountType.ToString());
        AddParameter(cmd, "@account_id", dto.AccountID);
        // Headers are stored as a JSON array string, and a null list is written as '[]'.
        AddParameter(cmd, "@headers", JsonSerializer.Serialize(dto.Headers ?? new List<string>()));
        AddParameter(cmd, "@mail_from", from);
        AddParameter(cmd, "@mail_to", to);
        AddParameter(cmd, "@mail_cc", JoinAddresses(dto.Cc));
        AddParameter(cmd, "@subject", dto.Subject ?? string.Empty);
        AddParameter(cmd, "@text_body", BodyCodec.Encode(dto.TextBody));
        AddParameter(cmd, "@html_body", BodyCodec.Encode(dto.HtmlBody));
        // The ISO text and the UTC ticks come from the same DateTime. Only the tick columns are
        // read back by Map and used for ordering.
        AddParameter(cmd, "@sent_date_text", DateText(dto.SentDate));
        AddParameter(cmd, "@sent_date_tick", UtcTicks(dto.SentDate));
        AddParameter(cmd, "@received_date_text", DateText(dto.ReceivedDate));
        AddParameter(cmd, "@received_date_tick", UtcTicks(dto.ReceivedDate));
        AddParameter(cmd, "@message_id", dto.MessageId ?? string.Empty);
        AddParameter(cmd, "@pop3_uid", dto.Pop3Uid ?? string.Empty);
        AddParameter(cmd, "@body_fetched", dto.BodyFetched ? 1 : 0);
        AddParameter(cmd, "@is_read", dto.IsRead ? 1 : 0);
        AddParameter(cmd, "@is_starred", dto.IsStarred ? 1 : 0);
        AddParameter(cmd, "@is_sent", dto.IsSent ? 1 : 0);
        AddParameter(cmd, "@is_draft", dto.IsDraft ? 1 : 0);
        AddParameter(cmd, "@origin_hash", dto.OriginHash ?? string.Empty);
        // The from and to strings joined above feed both their own columns and search_text, so
        // search sees the same ', '-joined form that is stored.
        AddParameter(cmd, "@search_text", SearchTextNormalizer.BuildSearchText(dto.Subject, from, to, SearchBody(dto.TextBody, dto.HtmlBody)));
    }

    private static void AddAccountParameters(DbCommand cmd, EnumAccountType accountType, long accountId)
    {
        // The account type is matched by its enum name, the same form AddCommonParameters stores.
        AddParameter(cmd, "@account_type", accountType.ToString());
        AddParameter(cmd, "@account_id", accountId);
    }

    private static void AddQueryParameters(DbCommand cmd, ViewFolderQuery query)
    {
        // Keys go to AddParameter unchanged, so they must use the same '@name' form as the
        // placeholders in query.Where.
        foreach (var kv in query.Parameters)
        {
            AddParameter(cmd, kv.Key, kv.Value);
        }
    }

    /// <summary>検索対象の本文：テキスト本文、なければ HTML 本文。</summary>
    private static string SearchBody(string textBody, string htmlBody)
        => string.IsNullOrEmpty(textBody) ? htmlBody ?? string.Empty : textBody;

    /// <summary>
    /// The backslash is escaped first so that the escapes added for % and _ are not doubled again.
    /// This pairs with ESCAPE '\\' in the SQL. Example: a_b\c becomes a\_b\\c.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>既定値（未設定）は 0、それ以外は UTC ティック（Kind 未指定はローカル時刻として扱う）。</summary>
    private static long UtcTicks(DateTime value)
        => value == default ? 0L : value.ToUniversalTime().Ticks;

    /// <summary>
    /// The "o" round-trip format keeps the Kind: UTC values end in Z, Local values carry an offset,
    /// and Unspecified values carry neither. default(DateTime) becomes ''.
    /// </summary>
    private static string DateText(DateTime value)
        => value == default ? string.Empty : value.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero or negative ticks mean no date and give default(DateTime). Other values are treated as
    /// UTC and converted to local time. Example: 09:00 Local in UTC+9 is stored as 00:00 UTC ticks
    /// and read back as 09:00 Local.
    /// </summary>
    private static DateTime FromUtcTicks(long ticks)
        => ticks <= 0 ? default : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// Null and empty entries are dropped before joining, so the column never holds an empty
    /// segment between separators.
    /// </summary>
    private static string JoinAddresses(List<string> addresses)
        => addresses is null ? string.Empty : string.Join(", ", addresses.Where(a => !string.IsNullOrEmpty(a)));

    /// <summary>", " 区切りに戻す。引用符で囲まれた表示名の中のカンマでは分けない。</summary>
    private static List<string> SplitAddresses(string joined)
    {
        // A double quote toggles the quoted state and stays in the output. Commas split only
        // outside quotes, and each piece is trimmed, with empty pieces dropped. Example: "Sales,
        // East" <a>, b yields two entries, "Sales, East" <a> and b.
        var list = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        foreach (char c in joined ?? string.Empty)
        {
            if (c == '"') quoted = !quoted;
            if (c == ',' && !quoted)
            {
                if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString().Trim());
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString().Trim());
        return list;
    }

    private static List<string> ParseHeaders(string json)
    {
        // An empty column gives an empty list, and a JSON null gives an empty list too. Text that
        // is not valid JSON is split on newlines, one header per line.
        if (string.IsNullOrEmpty(json)) return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch (JsonException) { return json.Split('\n').ToList(); }
    }

    private async Task<bool> SetColumnAsync(OpenedConnection conn, string sql, long id, int value, CancellationToken cancellationToken)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        AddParameter(cmd, "@value", value);
        AddParameter(cmd, "@id", id);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    private static async Task<HashSet<string>> ReadSetAsync(OpenedConnection conn, string sql, long accountId, CancellationToken cancellationToken)
    {
        // Ordinal comparison keeps values that differ only in case as separate entries.
        var set = new HashSet<string>(StringComparer.Ordinal);
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        AddParameter(cmd, "@account_id", accountId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            set.Add(reader.GetString(0));
        }
        return set;
    }

    private static async Task<EmailDTO?> ReadFullAsync(OpenedConnection conn, DbCommand cmd, CancellationToken cancellationToken)
    {
        EmailDTO mail;
        // The reader is disposed before the two follow-up queries, so only one reader is open on
        // the connection at a time.
        await using (DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
            {
                return null;
            }
            mail = Map(reader);
        }
        mail.Fields = await DbMailFieldService.LoadAsync(conn, mail.ID, cancellationToken);
        mail.Attachments = await DbAttachmentService.LoadByMailIdAsync(conn, mail.ID, cancellationToken);
        return mail;
    }

    private static async Task<List<EmailDTO>> ReadListAsync(DbCommand cmd, CancellationToken cancellationToken)
    {
        // List reads map only the mails columns; Fields and Attachments stay unset.
        var list = new List<EmailDTO>();
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(Map(reader));
        }
        return list;
    }

    /// <summary>
    /// Map reverses AddCommonParameters. Addresses are split, headers parsed and bodies decoded
    /// from the raw column values through GetRaw. Dates are rebuilt from the tick columns only.
    /// Fields and Attachments are left to ReadFullAsync.
    /// </summary>
    private static EmailDTO Map(DbDataReader reader)
    {
        return new EmailDTO
        {
            ID = GetInt64(reader, "ID"),
            AccountType = Enum.TryParse(GetString(reader, "account_type"), true, out EnumAccountType t) ? t : EnumAccountType.None,
            AccountID = GetInt64(reader, "account_id"),
            Headers = ParseHeaders(GetString(reader, "headers")),
            From = SplitAddresses(GetString(reader, "mail_from")),
            To = SplitAddresses(GetString(reader, "mail_to")),
            Cc = SplitAddresses(GetString(reader, "mail_cc")),
            Subject = GetString(reader, "subject"),
            TextBody = BodyCodec.Decode(GetRaw(reader, "text_body")),
            HtmlBody = BodyCodec.Decode(GetRaw(reader, "html_body")),
            SentDate = FromUtcTicks(GetInt64(reader, "sent_date_tick")),
            ReceivedDate = FromUtcTicks(GetInt64(reader, "received_date_tick")),
            MessageId = GetString(reader, "message_id"),
            Pop3Uid = GetString(reader, "pop3_uid"),
            BodyFetched = GetBool(reader, "body_fetched"),
            IsRead = GetBool(reader, "is_read"),
            IsStarred = GetBool(reader, "is_starred"),
            IsSent = GetBool(reader, "is_sent"),
            IsDraft = GetBool(reader, "is_draft"),
            OriginHash = GetString(reader, "origin_hash"),
        };
    }

    #endregion
}
