/*
 * Prepares the SQLite mail database so the rest of the program can use it. The steps are: ensure
 * the database folder exists, run the create-if-missing script in SchemaSQL, then run
 * MigrateSchema on the same connection. MigrateSchema adds columns that older files lack, removes
 * a retired system attribute, fills search text, converts long TEXT bodies and attachments to
 * BLOBs, adds sync columns and touch triggers, and builds the FTS5 index. Every step checks the
 * current state first, so repeated runs change nothing that is already done. Most helper
 * migrations catch their own errors and only log a warning, but a failing ALTER in MigrateSchema
 * or a failing script statement propagates out of Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dalsanix.Core;
using Microsoft.Data.Sqlite;

namespace Dalsanix.Data
{
    /// <summary>
    /// Maildb スキーマ初期化
    /// </summary>
    public static class MailDbSchema
    {
        /// <summary>
        /// Run as a single multi-statement command by CreateSharedTables. Every statement is IF NOT
        /// EXISTS, so an existing table keeps its old shape. A column added here reaches only new
        /// files; existing files also need a matching ALTER in MigrateSchema. The
        /// account_id+pop3_uid index is left out because, on an old mails table without pop3_uid,
        /// creating it would fail the whole script.
        /// </summary>
        private const string SchemaSQL = @"
CREATE TABLE IF NOT EXISTS ""accounts"" (
    ""ID""           INTEGER NOT NULL,
    ""account_type"" TEXT    NOT NULL,
    ""account_name"" TEXT    NOT NULL,
    ""mail_address"" TEXT    NOT NULL UNIQUE,
    ""password""     TEXT    NOT NULL,
    ""pop3_host""    TEXT    NOT NULL DEFAULT '',
    ""pop3_port""    INTEGER NOT NULL DEFAULT 0,
    ""pop3_ssl""     TEXT    NOT NULL DEFAULT 'None',
    ""imap_host""    TEXT    NOT NULL DEFAULT '',
    ""imap_port""    INTEGER NOT NULL DEFAULT 0,
    ""imap_ssl""     TEXT    NOT NULL DEFAULT 'None',
    ""smtp_host""    TEXT    NOT NULL DEFAULT '',
    ""smtp_port""    INTEGER NOT NULL DEFAULT 0,
    ""smtp_ssl""     TEXT    NOT NULL DEFAULT 'None',
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);

CREATE TABLE IF NOT EXISTS ""account_options"" (
    ""ID""                INTEGER NOT NULL,
    ""account_id""        INTEGER NOT NULL,
    ""saving_option""     INTEGER NOT NULL DEFAULT 0,
    ""mail_saving_days""  INTEGER NOT NULL DEFAULT 7,
    ""mail_saving_mails"" INTEGER NOT NULL DEFAULT 100,
    ""mail_format""       TEXT    NOT NULL DEFAULT '',
    ""signature""         TEXT    NOT NULL DEFAULT '',
    ""view_format""       TEXT    NOT NULL DEFAULT 'text',
    ""detail_header_fields"" TEXT  NOT NULL DEFAULT 'subject,from,to,date',
    ""list_columns""       TEXT    NOT NULL DEFAULT 'starred,subject,from,to,date',
    ""junk_retention_days"" INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);

-- 外部コンテンツ（画像等）の読み込みをユーザーが許可したドメイン（グローバル共通）
CREATE TABLE IF NOT EXISTS ""allowed_domains"" (
    ""domain""     TEXT    NOT NULL,
    ""allowed_at"" INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""domain"")
);

CREATE TABLE IF NOT EXISTS ""mails"" (
    ""ID""                 INTEGER NOT NULL,
    ""account_type""       TEXT    NOT NULL DEFAULT '',
    ""account_id""         INTEGER NOT NULL DEFAULT 0,
    ""headers""            TEXT    NOT NULL DEFAULT '',
    ""mail_from""          TEXT    NOT NULL DEFAULT '',
    ""mail_to""            TEXT    NOT NULL DEFAULT '',
    ""mail_cc""            TEXT    NOT NULL DEFAULT '',
    ""subject""            TEXT    NOT NULL DEFAULT '',
    ""text_body""          TEXT    NOT NULL DEFAULT '',
    ""html_body""          TEXT    NOT NULL DEFAULT '',
    ""sent_date_text""     TEXT    NOT NULL DEFAULT '',
    ""sent_date_tick""     INTEGER NOT NULL DEFAULT 0,
    ""received_date_text"" TEXT    NOT NULL DEFAULT '',
    ""received_date_tick"" INTEGER NOT NULL DEFAULT 0,
    ""message_id""         TEXT    NOT NULL DEFAULT '',
    ""pop3_uid""           TEXT    NOT NULL DEFAULT '',
    ""body_fetched""       INTEGER NOT NULL DEFAULT 0,
    ""is_read""            INTEGER NOT NULL DEFAULT 0,
    ""is_starred""         INTEGER NOT NULL DEFAULT 0,
    ""is_deleted""         INTEGER NOT NULL DEFAULT 0,
    ""is_sent""            INTEGER NOT NULL DEFAULT 0,
    ""is_draft""           INTEGER NOT NULL DEFAULT 0,
    ""spam_status""        INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);

-- アカウントのフォルダ階層（システムフォルダ＝受信トレイ/送信済み/ごみ箱、将来はユーザーのビューフォルダ）。
-- parent_id=0 はアカウント直下。folder_type: inbox/sent/trash/view。is_system=1 は削除不可のシステムフォルダ。
CREATE TABLE IF NOT EXISTS ""folders"" (
    ""ID""          INTEGER NOT NULL,
    ""account_id""  INTEGER NOT NULL,
    ""parent_id""   INTEGER NOT NULL DEFAULT 0,
    ""folder_type"" TEXT    NOT NULL DEFAULT 'view',
    ""name""        TEXT    NOT NULL DEFAULT '',
    ""sort_order""  INTEGER NOT NULL DEFAULT 0,
    ""is_system""   INTEGER NOT NULL DEFAULT 1,
    ""created_at""  INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);
CREATE INDEX IF NOT EXISTS ""idx_folders_account""
    ON ""folders"" (""account_id"", ""sort_order"");
CREATE INDEX IF NOT EXISTS ""idx_folders_parent""
    ON ""folders"" (""account_id"", ""parent_id"");

-- ビューフォルダ（folder_type='view'）の絞り込み条件。1フォルダに複数ルール（conj で結合）。
CREATE TABLE IF NOT EXISTS ""folder_rules"" (
    ""ID""          INTEGER NOT NULL,
    ""folder_id""   INTEGER NOT NULL,
    ""field""       TEXT    NOT NULL DEFAULT '',
    ""operator""    TEXT    NOT NULL DEFAULT '=',
    ""value""       TEXT    NOT NULL DEFAULT '',
    ""conj""        TEXT    NOT NULL DEFAULT 'AND',
    ""sort_order""  INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);
CREATE INDEX IF NOT EXISTS ""idx_folder_rules_folder""
    ON ""folder_rules"" (""folder_id"", ""sort_order"");

-- 属性（カスタムフィールド）の定義。type: int/enum/bool/date/decimal/text。enum は options に選択肢。
CREATE TABLE IF NOT EXISTS ""mail_attributes"" (
    ""ID""          INTEGER NOT NULL,
    ""name""        TEXT    NOT NULL DEFAULT '',
    ""type""        TEXT    NOT NULL DEFAULT 'text',
    ""options""     TEXT    NOT NULL DEFAULT '',
    ""sort_order""  INTEGER NOT NULL DEFAULT 0,
    ""created_at""  INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);

-- メールへの拡張属性の値（EAV）。value は TEXT 保持・型に応じて比較側で CAST。
CREATE TABLE IF NOT EXISTS ""mail_attribute_values"" (
    ""mail_id""      INTEGER NOT NULL,
    ""attribute_id"" INTEGER NOT NULL,
    ""value""        TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY(""mail_id"", ""attribute_id"")
);
CREATE INDEX IF NOT EXISTS ""idx_mail_attr_values_attr""
    ON ""mail_attribute_values"" (""attribute_id"", ""value"");

-- ヘッダ由来の“長い尻尾”プロパティ（In-Reply-To/References/X-Priority/List-Id 等）。
-- よく分類に使う項目は mails の列に持ち、稀な項目はここに入れる（列を増やさず拡張）。
CREATE TABLE IF NOT EXISTS ""mail_fields"" (
    ""mail_id"" INTEGER NOT NULL,
    ""name""    TEXT    NOT NULL,
    ""value""   TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY(""mail_id"", ""name"")
);

CREATE TABLE IF NOT EXISTS ""attachments"" (
    ""ID""                INTEGER NOT NULL,
    ""mail_id""           INTEGER NOT NULL,
    ""base64_content""    TEXT    NOT NULL DEFAULT '',
    ""content_type""      TEXT    NOT NULL DEFAULT '',
    ""file_name""         TEXT    NOT NULL DEFAULT '',
    ""file_size""         INTEGER NOT NULL DEFAULT 0,
    ""created_date_text"" TEXT    NOT NULL DEFAULT '',
    ""created_date_tick"" INTEGER NOT NULL DEFAULT 0,
    ""scan_status""       INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);

-- 受信サイクルの記録（取り込み件数・状態・エラー）。受信ログ画面で表示する。
CREATE TABLE IF NOT EXISTS ""sync_logs"" (
    ""ID""                INTEGER NOT NULL,
    ""account_id""        INTEGER NOT NULL DEFAULT 0,
    ""account_type""      TEXT    NOT NULL DEFAULT '',
    ""account_name""      TEXT    NOT NULL DEFAULT '',
    ""started_at_tick""   INTEGER NOT NULL DEFAULT 0,
    ""finished_at_tick""  INTEGER NOT NULL DEFAULT 0,
    ""saved_count""       INTEGER NOT NULL DEFAULT 0,
    ""status""            TEXT    NOT NULL DEFAULT '',
    ""message""           TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY(""ID"" AUTOINCREMENT)
);
CREATE INDEX IF NOT EXISTS ""idx_sync_logs_started""
    ON ""sync_logs"" (""started_at_tick"" DESC);

-- 受信時の重複判定（message_id）を高速化する。account_id+pop3_uid の索引は MigrateSchema で列の追加後に作る
CREATE INDEX IF NOT EXISTS ""idx_mails_message_id""
    ON ""mails"" (""message_id"");
CREATE INDEX IF NOT EXISTS ""idx_attachments_mail_id""
    ON ""attachments"" (""mail_id"");

-- mail_fields の検索高速化（スマートフォルダ/分類用）
CREATE INDEX IF NOT EXISTS ""idx_mail_fields_name_value""
    ON ""mail_fields"" (""name"", ""value"");
";

        /// <summary>
        /// Maildb のファイルを置くフォルダを用意し、<see cref="SchemaSQL"/> によるテーブル作成と
        /// スキーマの移行を行う。いずれも idempotent なので繰り返し呼んでも副作用はない。
        /// </summary>
        public static void Initialize()
        {
            // GetDirectoryName can return null or empty for a bare file name; the check below
            // avoids calling CreateDirectory with that value.
            string dir = Path.GetDirectoryName(MailDbConnection.MailDbFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                // CreateDirectory does nothing when the folder already exists, so this is safe to
                // repeat on every start.
                Directory.CreateDirectory(dir);
            }

            // The wrapper is declared inside the connection's using, so it is disposed before the
            // connection. Both stay alive across all schema and migration work below.
            using (SqliteConnection conn = new SqliteConnection(MailDbConnection.ConnectionString))
            using (OpenedConnection opened = new OpenedConnection(conn))
            {
                // The tables must exist before MigrateSchema runs, because the migrations ALTER
                // and query them. On a brand-new file, this script creates everything except the
                // columns that only MigrateSchema adds.
                CreateSharedTables(conn);
                MigrateSchema(conn);

                // Reached only if neither call threw; a failing ALTER inside MigrateSchema skips
                // this log line.
                CpLog.Info($"MailDbSchema: スキーマ初期化完了 ({MailDbConnection.MailDbFilePath})");
            }
        }

        /// <summary>共有テーブル（accounts / account_options / mails / attachments 等）を CREATE IF NOT EXISTS する</summary>
        public static void CreateSharedTables(SqliteConnection conn)
        {
            // Microsoft.Data.Sqlite runs every statement in the command text in sequence. There is
            // no transaction here, so statements before a failing one stay applied.
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = SchemaSQL;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// スキーマの増分移行。新カラムを ALTER で追加する idempotent な（既に存在する列は何もしない）マイグレーションと、
        /// 各種データ移行・同期準備・全文検索の用意を行う。
        /// </summary>
        public static void MigrateSchema(SqliteConnection conn)
        {
            // 受信時の重複判定（pop3_uid 優先）に使う列。SchemaSQL に無い場合のみ追加する
            if (!ColumnExists(conn, "mails", "pop3_uid"))
            {
                // Each guarded ALTER below follows the same pattern: ColumnExists first, so a
                // second run skips it, then an unwrapped ALTER whose error propagates out of
                // MigrateSchema.
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // SQLite needs a non-null DEFAULT when adding a NOT NULL column; rows that
                    // already exist read back as the empty string.
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""pop3_uid"" TEXT NOT NULL DEFAULT '';";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.pop3_uid カラムを追加しました。");
                }
            }
            // 受信時の重複判定（account_id+pop3_uid）を高速化する
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Runs after the pop3_uid ALTER so the column is sure to exist. IF NOT EXISTS
                // makes later runs a no-op.
                cmd.CommandText = @"CREATE INDEX IF NOT EXISTS ""idx_mails_account_uid""
    ON ""mails"" (""account_id"", ""pop3_uid"");";
                cmd.ExecuteNonQuery();
            }
            // 本文非同期取得（遅延）用。0=本文なし（要取得）/ 1=本文取得済み。SchemaSQL に無い場合のみ追加する
            if (!ColumnExists(conn, "mails", "body_fetched"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Rows stored before this column existed read as 0.
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""body_fetched"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.body_fetched カラムを追加しました。");
                }
            }
            // メール一覧の未読状態（0=未読/1=既読）
            if (!ColumnExists(conn, "mails", "is_read"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Existing mails read as 0 after the add, so the whole backlog shows as
                    // unread.
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""is_read"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.is_read カラムを追加しました。");
                }
            }
            // メール一覧のスター付き状態（0=なし/1=スター）
            if (!ColumnExists(conn, "mails", "is_starred"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""is_starred"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.is_starred カラムを追加しました。");
                }
            }
            // メール一覧の削除済み状態（0=通常/1=削除済み）
            if (!ColumnExists(conn, "mails", "is_deleted"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""is_deleted"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.is_deleted カラムを追加しました。");
                }
            }
            // 送信済みメール
            if (!ColumnExists(conn, "mails", "is_sent"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""is_sent"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.is_sent カラムを追加しました。");
                }
            }
            // 本文の既定表示形式（既定は 'text'）
            if (!ColumnExists(conn, "account_options", "view_format"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // ColumnExists compares names case-insensitively, matching SQLite's own
                    // identifier rules.
                    cmd.CommandText = @"ALTER TABLE ""account_options"" ADD COLUMN ""view_format"" TEXT NOT NULL DEFAULT 'text';";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: account_options.view_format カラムを追加しました。");
                }
            }
            // 詳細ヘッダーに表示する項目（カンマ区切りで保持）
            if (!ColumnExists(conn, "account_options", "detail_header_fields"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"ALTER TABLE ""account_options"" ADD COLUMN ""detail_header_fields"" TEXT NOT NULL DEFAULT 'subject,from,to,date';";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: account_options.detail_header_fields カラムを追加しました。");
                }
            }
            // メール一覧に表示する列（keys をカンマ区切りで保持）
            if (!ColumnExists(conn, "account_options", "list_columns"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The default here matches the one in SchemaSQL, so old and new files start
                    // with the same column list.
                    cmd.CommandText = @"ALTER TABLE ""account_options"" ADD COLUMN ""list_columns"" TEXT NOT NULL DEFAULT 'starred,subject,from,to,date';";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: account_options.list_columns カラムを追加しました。");
                }
            }

            // 統合検索用: 正規化済み検索インデックス列 + 一括バックフィル
            if (!ColumnExists(conn, "mails", "search_text"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The mails definition in SchemaSQL has no search_text column, so this ALTER
                    // also runs once on every newly created file.
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""search_text"" TEXT NOT NULL DEFAULT '';";
                    cmd.ExecuteNonQuery();
                }
                CpLog.Info("MailDbSchema: mails.search_text カラムを追加しました。");
                // Backfill runs in both branches, and before MigrateBodyColumnCompression. That
                // order means text_body is still TEXT when it is read. BackfillSearchText skips
                // BLOB bodies, so a body compressed first would never get search text.
                BackfillSearchText(conn);
            }
            else
            {
                // 既存DB（カラムはあるが空の既存行がある）にも充填する（冪等）。
                BackfillSearchText(conn);
            }

            // 添付のウイルス/マルウェアの判定結果（0=不明）
            if (!ColumnExists(conn, "attachments", "scan_status"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Existing attachments read as 0, the unknown status.
                    cmd.CommandText = @"ALTER TABLE ""attachments"" ADD COLUMN ""scan_status"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: attachments.scan_status カラムを追加しました。");
                }
            }

            // スパム判定（0=未判定）
            if (!ColumnExists(conn, "mails", "spam_status"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Existing mails read as 0, not yet judged.
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""spam_status"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.spam_status カラムを追加しました。");
                }
            }

            // 下書きメール（送信せず保存したメール）
            if (!ColumnExists(conn, "mails", "is_draft"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""is_draft"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.is_draft カラムを追加しました。");
                }
            }

            // 迷惑メールフォルダの保存日数（0=無期限）
            if (!ColumnExists(conn, "account_options", "junk_retention_days"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Existing accounts read as 0, which keeps junk mail with no time limit.
                    cmd.CommandText = @"ALTER TABLE ""account_options"" ADD COLUMN ""junk_retention_days"" INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: account_options.junk_retention_days カラムを追加しました。");
                }
            }

            // 同一判定（転送/再送の同一メールのグループ化用）
            if (!ColumnExists(conn, "mails", "origin_hash"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // origin_hash is not in SchemaSQL either, so new files also get it only
                    // through this ALTER.
                    cmd.CommandText = @"ALTER TABLE ""mails"" ADD COLUMN ""origin_hash"" TEXT NOT NULL DEFAULT '';";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mails.origin_hash カラムを追加しました。");
                }
            }

            // 旧 DB に未使用の origin 列が残っていれば取り除く
            if (ColumnExists(conn, "mail_attributes", "origin"))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // SQLite must support ALTER TABLE DROP COLUMN for this to run. It is not in a
                    // try block, so an error here ends MigrateSchema and Initialize.
                    cmd.CommandText = @"ALTER TABLE ""mail_attributes"" DROP COLUMN ""origin"";";
                    cmd.ExecuteNonQuery();
                    CpLog.Info("MailDbSchema: mail_attributes.origin カラムを削除しました。");
                }
            }

            // 廃止した標準属性「ステータス」の定義・値・それを参照する標準ビューを回収する
            MigrateRemoveStatusAttribute(conn);

            // 本文/添付の TEXT 行を圧縮 BLOB に移行する（冪等）
            MigrateBodyColumnCompression(conn, "html_body");
            // The two body columns migrate independently; each call catches its own errors, so a
            // failure on html_body still lets text_body and the attachments run.
            MigrateBodyColumnCompression(conn, "text_body");
            // Runs after the body migrations. Its own try/catch means a failure does not stop the
            // sync-ready and FTS steps that follow.
            MigrateAttachmentCompression(conn);

            // 同期の準備（更新時刻・安定な名前・更新時刻を置くトリガー）
            MigrateSyncReadySchema(conn);

            // 全文検索（FTS5）
            EnsureFullTextSearch(conn);
        }

        /// <summary>
        /// 同期準備のスキーマを追加する。各テーブルに updated_at（既定 0）、folders / mail_attributes に
        /// sync_uid を追加して空の行に乱数の値を充填し、更新時に updated_at を置くトリガーを作る。
        /// 失敗しても警告を出すだけで続行する。
        /// </summary>
        private static void MigrateSyncReadySchema(SqliteConnection conn)
        {
            // Local helper that runs one statement outside any transaction, so each statement is
            // committed on its own.
            void Exec(string sql)
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            // Skips existing columns, which lets a rerun after a partial failure continue where it
            // stopped.
            void AddColumn(string table, string column, string decl)
            {
                if (ColumnExists(conn, table, column)) return;
                Exec($"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {decl};");
                CpLog.Info($"MailDbSchema: {table}.{column} カラムを追加しました（同期準備）。");
            }

            // One try covers all steps. An error leaves the earlier columns, fills and triggers in
            // place, and the next Initialize resumes because each step checks before acting.
            try
            {
                // 更新時刻
                AddColumn("mails", "updated_at", "INTEGER NOT NULL DEFAULT 0");
                // None of the updated_at columns appear in SchemaSQL, so new files get them here
                // too, with existing rows at 0.
                AddColumn("accounts", "updated_at", "INTEGER NOT NULL DEFAULT 0");
                AddColumn("folders", "updated_at", "INTEGER NOT NULL DEFAULT 0");
                AddColumn("folder_rules", "updated_at", "INTEGER NOT NULL DEFAULT 0");
                AddColumn("mail_attributes", "updated_at", "INTEGER NOT NULL DEFAULT 0");
                AddColumn("mail_attribute_values", "updated_at", "INTEGER NOT NULL DEFAULT 0");

                // 行を指す安定な名前
                AddColumn("folders", "sync_uid", "TEXT NOT NULL DEFAULT ''");
                AddColumn("mail_attributes", "sync_uid", "TEXT NOT NULL DEFAULT ''");
                // randomblob(16) gives 16 random bytes, and hex/lower turns them into 32 lowercase
                // hex characters. Only blank rows are filled, so a row keeps its uid across runs.
                // New rows inserted with the '' default get one on the next Initialize.
                Exec("UPDATE \"folders\" SET \"sync_uid\" = lower(hex(randomblob(16))) WHERE \"sync_uid\" = '';");
                Exec("UPDATE \"mail_attributes\" SET \"sync_uid\" = lower(hex(randomblob(16))) WHERE \"sync_uid\" = '';");

                // 行の更新時、updated_at が変わっていなければトリガーで現在時刻を置く
                foreach (string t in new[] { "mails", "accounts", "folders", "folder_rules", "mail_attributes" })
                {
                    // The touch trigger fires after an update that left updated_at unchanged and
                    // sets it to the current Unix seconds; strftime returns text, which the
                    // INTEGER column stores as a number. For example, setting is_read from 0 to 1
                    // on a row with updated_at 0 leaves old and new equal at 0, so the trigger
                    // sets the current time. An update that writes its own updated_at value is
                    // left alone. IF NOT EXISTS means an existing trigger is never replaced, even
                    // if this body changes.
                    Exec($@"
CREATE TRIGGER IF NOT EXISTS ""{t}_touch"" AFTER UPDATE ON ""{t}""
WHEN new.""updated_at"" = old.""updated_at""
BEGIN
    UPDATE ""{t}"" SET ""updated_at"" = strftime('%s','now') WHERE ""ID"" = new.""ID"";
END;");
                }
                // mail_attribute_values has no ID column, so it gets its own trigger matching the
                // row by the mail_id and attribute_id key instead.
                Exec(@"
CREATE TRIGGER IF NOT EXISTS ""mail_attribute_values_touch"" AFTER UPDATE ON ""mail_attribute_values""
WHEN new.""updated_at"" = old.""updated_at""
BEGIN
    UPDATE ""mail_attribute_values"" SET ""updated_at"" = strftime('%s','now')
    WHERE ""mail_id"" = new.""mail_id"" AND ""attribute_id"" = new.""attribute_id"";
END;");
            }
            catch (Exception e)
            {
                // Only a warning, so MigrateSchema still goes on to build the full-text index.
                CpLog.Warn("MailDbSchema: 同期準備スキーマの追加に失敗しました: " + e.Message);
            }
        }

        /// <summary>
        /// 廃止した標準属性「ステータス」を回収する。属性定義・付与値と、その属性を条件に持つ標準ビュー
        /// （子フォルダは直下に付け替える）を 1 トランザクションで削除する。失敗しても警告を出すだけで続行する。
        /// </summary>
        private static void MigrateRemoveStatusAttribute(SqliteConnection conn)
        {
            try
            {
                // Both guards make this a no-op on files that lack the table or column. The
                // mail_attributes definition in SchemaSQL has no is_system column, so a file
                // created by this script returns at the second check unless the column came from
                // elsewhere.
                if (!TableExists(conn, "mail_attributes"))
                {
                    return;
                }
                if (!ColumnExists(conn, "mail_attributes", "is_system"))
                {
                    return;
                }

                long attributeId;
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Only the first matching system attribute is handled; LIMIT 1 picks one row.
                    cmd.CommandText = "SELECT \"ID\" FROM \"mail_attributes\" WHERE \"is_system\" = 1 AND \"name\" = 'ステータス' LIMIT 1;";
                    object scalar = cmd.ExecuteScalar();
                    // ExecuteScalar yields null when no row matches, and DBNull for a NULL value;
                    // both map to 0.
                    attributeId = scalar == null || scalar is DBNull ? 0L : Convert.ToInt64(scalar);
                }
                // 0 means the attribute is absent, which is the normal state once this migration
                // has run.
                if (attributeId <= 0)
                {
                    return;
                }

                // その属性を参照する標準ビュー（条件が属性を指すフォルダ）
                List<long> viewIds = new List<long>();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Selects system view folders that have a rule whose field is "attr:" plus the
                    // attribute ID. For example, attribute 5 matches rules with the field attr:5.
                    cmd.CommandText = @"
SELECT f.""ID"" FROM ""folders"" f
WHERE f.""is_system"" = 1 AND f.""folder_type"" = 'view'
  AND EXISTS (SELECT 1 FROM ""folder_rules"" r WHERE r.""folder_id"" = f.""ID"" AND r.""field"" = @field);";
                    SqliteParameter p = cmd.CreateParameter();
                    p.ParameterName = "@field";
                    p.Value = "attr:" + attributeId;
                    cmd.Parameters.Add(p);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            viewIds.Add(reader.GetInt64(0));
                        }
                    }
                }

                // All deletes share one transaction. If any statement throws before Commit,
                // disposing the transaction rolls everything back and the catch logs a warning.
                using (SqliteTransaction tx = conn.BeginTransaction())
                {
                    // Helper bound to the transaction. It adds the @attr_id parameter to every
                    // statement so the two attribute deletes can use it.
                    int Exec(string sql)
                    {
                        using (SqliteCommand c = conn.CreateCommand())
                        {
                            c.Transaction = tx;
                            c.CommandText = sql;
                            c.Parameters.Add(new SqliteParameter() { ParameterName = "@attr_id", Value = attributeId });
                            return c.ExecuteNonQuery();
                        }
                    }

                    if (viewIds.Count > 0)
                    {
                        // The IDs are longs read from the database, joined into a literal list,
                        // e.g. 12 and 15 become "12,15".
                        string viewin = string.Join(",", viewIds);
                        // Children are moved to the top level (parent_id 0) before their parent
                        // view is deleted, so no folder is left pointing at a removed parent.
                        Exec("UPDATE \"folders\" SET \"parent_id\" = 0 WHERE \"parent_id\" IN (" + viewin + ");");
                        // Rules are deleted before their folders.
                        Exec("DELETE FROM \"folder_rules\" WHERE \"folder_id\" IN (" + viewin + ");");
                        Exec("DELETE FROM \"folders\" WHERE \"ID\" IN (" + viewin + ");");
                    }
                    // The returned row count is kept only for the log line below.
                    int removed = Exec("DELETE FROM \"mail_attribute_values\" WHERE \"attribute_id\" = @attr_id;");
                    Exec("DELETE FROM \"mail_attributes\" WHERE \"ID\" = @attr_id;");
                    // Commit happens only after every delete has succeeded.
                    tx.Commit();

                    CpLog.Info($"MailDbSchema: 廃止した標準属性「ステータス」を回収しました（付与値 {removed} 件 / 標準ビュー {viewIds.Count} 件）。");
                }
            }
            catch (Exception e)
            {
                // Only a warning, so startup continues with the compression migrations.
                CpLog.Warn("MailDbSchema: 廃止した標準属性「ステータス」の回収に失敗しました: " + e.Message);
            }
        }

        /// <summary>添付（attachments.base64_content）の TEXT 行を AttachmentCodec.Encode で BLOB 化/圧縮する。
        /// 冪等：既に BLOB の行は対象外。ID 順に 100 件ずつ、バッチごとにトランザクションで更新する。</summary>
        private static void MigrateAttachmentCompression(SqliteConnection conn)
        {
            try
            {
                // Returns quietly if the table or column is missing, so later migrations still
                // run.
                if (!TableExists(conn, "attachments") || !ColumnExists(conn, "attachments", "base64_content"))
                {
                    return;
                }

                // Keyset paging: each query starts after the last ID handled, so every row is
                // visited at most once per run.
                long lastId = 0;
                int n = 0;
                const int batch = 100;
                while (true)
                {
                    // Capacity matches the batch size, since a query returns at most 100 rows.
                    List<(long id, string content, string contentType)> rows = new List<(long, string, string)>(batch);
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // typeof = 'text' skips rows that are already BLOBs, which makes a rerun
                        // continue where the last one stopped. Empty strings are also skipped.
                        cmd.CommandText = @"SELECT ""ID"", ""base64_content"", ""content_type"" FROM ""attachments""
WHERE ""ID"" > @lastId AND typeof(""base64_content"") = 'text' AND ""base64_content"" <> ''
ORDER BY ""ID"" LIMIT @batch;";
                        cmd.Parameters.Add(new SqliteParameter() { ParameterName = "@lastId", Value = lastId });
                        cmd.Parameters.Add(new SqliteParameter() { ParameterName = "@batch", Value = batch });
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add((
                                    reader.GetInt64(0),
                                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2)
                                ));
                            }
                        }
                    }
                    // An empty page means no TEXT rows remain beyond lastId.
                    if (rows.Count == 0) break;

                    using (SqliteTransaction tx = conn.BeginTransaction())
                    {
                        foreach ((long id, string content, string contentType) in rows)
                        {
                            // lastId advances even for rows left unchanged. Without that, a row
                            // whose encoding is not a byte array would stay TEXT and be fetched
                            // again forever.
                            lastId = id;
                            // Encode returns an object. Only a byte array result is written back;
                            // any other result leaves the row as it was.
                            object enc = AttachmentCodec.Encode(content, contentType);
                            if (enc is byte[])
                            {
                                using (SqliteCommand u = conn.CreateCommand())
                                {
                                    u.Transaction = tx;
                                    u.CommandText = @"UPDATE ""attachments"" SET ""base64_content"" = @b WHERE ""ID"" = @id;";
                                    // Binding a byte array stores the value with BLOB type, which
                                    // is what the typeof filter above later excludes.
                                    u.Parameters.Add(new SqliteParameter() { ParameterName = "@b", Value = enc });
                                    u.Parameters.Add(new SqliteParameter() { ParameterName = "@id", Value = id });
                                    u.ExecuteNonQuery();
                                    n++;
                                }
                            }
                        }
                        // Commits per batch, so a failure in a later batch keeps the batches
                        // already converted.
                        tx.Commit();
                    }
                }
                if (n > 0)
                {
                    // Updating the rows does not shrink the file; freed pages stay until a VACUUM.
                    CpLog.Info($"MailDbSchema: 添付 {n} 件を BLOB 化/圧縮しました（実ディスク回収は VACUUM）。");
                }
            }
            catch (Exception e)
            {
                // Only a warning, so the sync and FTS steps still run.
                CpLog.Warn("MailDbSchema: 添付圧縮移行に失敗しました: " + e.Message);
            }
        }

        /// <summary>本文列（mails.html_body / mails.text_body）の TEXT 行（64 文字以上）を BodyCodec.Encode で
        /// 圧縮 BLOB に更新する。冪等：既に BLOB の行は対象外。ID 順に 200 件ずつ、バッチごとにトランザクションで更新する。</summary>
        private static void MigrateBodyColumnCompression(SqliteConnection conn, string column)
        {
            try
            {
                // Checks the column exists before any work; the only calls pass html_body and
                // text_body.
                if (!ColumnExists(conn, "mails", column))
                {
                    return;
                }

                long lastId = 0;
                int n = 0;
                const int batch = 200;
                while (true)
                {
                    List<(long id, string body)> rows = new List<(long, string)>(batch);
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The column name is inserted as text because SQL parameters cannot name
                        // columns. Bodies under 64 characters are left as TEXT; for example, a
                        // 40-character body is never selected.
                        cmd.CommandText = $@"SELECT ""ID"", ""{column}"" FROM ""mails""
WHERE ""ID"" > @lastId AND typeof(""{column}"") = 'text' AND length(""{column}"") >= 64
ORDER BY ""ID"" LIMIT @batch;";
                        cmd.Parameters.Add(new SqliteParameter() { ParameterName = "@lastId", Value = lastId });
                        cmd.Parameters.Add(new SqliteParameter() { ParameterName = "@batch", Value = batch });
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add((
                                    reader.GetInt64(0),
                                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1)
                                ));
                            }
                        }
                    }
                    // An empty page ends the loop.
                    if (rows.Count == 0) break;

                    using (SqliteTransaction tx = conn.BeginTransaction())
                    {
                        foreach ((long id, string body) in rows)
                        {
                            // As with attachments, advancing lastId for every row prevents
                            // re-reading bodies that BodyCodec leaves unencoded.
                            lastId = id;
                            object enc = BodyCodec.Encode(body);
                            if (enc is byte[])
                            {
                                using (SqliteCommand u = conn.CreateCommand())
                                {
                                    u.Transaction = tx;
                                    // Only byte array results are stored, and they become BLOBs
                                    // that later runs and BackfillSearchText both skip.
                                    u.CommandText = "UPDATE \"mails\" SET \"" + column + "\" = @b WHERE \"ID\" = @id;";
                                    u.Parameters.Add(new SqliteParameter() { ParameterName = "@b", Value = enc });
                                    u.Parameters.Add(new SqliteParameter() { ParameterName = "@id", Value = id });
                                    u.ExecuteNonQuery();
                                    n++;
                                }
                            }
                        }
                        // Committed per batch of up to 200 rows, so progress survives a later
                        // failure.
                        tx.Commit();
                    }
                }
                if (n > 0)
                {
                    // No log line appears when nothing was converted.
                    CpLog.Info($"MailDbSchema: {column} を {n} 件圧縮しました（実ディスク回収は VACUUM）。");
                }
            }
            catch (Exception e)
            {
                // Only a warning, so the other body column and the attachments still get migrated.
                CpLog.Warn($"MailDbSchema: {column} 圧縮移行に失敗しました: " + e.Message);
            }
        }

        /// <summary>既存の行で search_text が空のものに、件名・差出人・宛先・本文（text_body）から検索用文字列を充填する。
        /// text_body が TEXT または NULL の行を対象にする（BLOB 圧縮行は対象外）。</summary>
        private static void BackfillSearchText(SqliteConnection conn)
        {
            try
            {
                // Registers a SQL function on this connection only, so it must be in place before
                // the UPDATE below. It takes subject, sender, recipients and body, and returns the
                // text built by SearchTextNormalizer.
                conn.CreateFunction<string, string, string, string, string>(
                    "cup_buildsearch",
                    (subject, from, to, body) => SearchTextNormalizer.BuildSearchText(subject, from, to, body),
                    isDeterministic: true);
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Only rows with empty or NULL search_text and a TEXT or NULL body are filled.
                    // Rows already filled, and rows whose body is a BLOB, are skipped.
                    cmd.CommandText = @"
UPDATE ""mails""
SET ""search_text"" = cup_buildsearch(""subject"", ""mail_from"", ""mail_to"", ""text_body"")
WHERE (""search_text"" IS NULL OR ""search_text"" = '') AND typeof(""text_body"") IN ('text', 'null');";
                    // The count of rows changed is used only for the log line.
                    int n = cmd.ExecuteNonQuery();
                    if (n > 0)
                    {
                        CpLog.Info($"MailDbSchema: search_text を {n} 件バックフィルしました。");
                    }
                }
            }
            catch (Exception e)
            {
                // Only a warning. Rows left unfilled get another attempt on the next Initialize,
                // since the filter picks up empty search_text again.
                CpLog.Warn("MailDbSchema: search_text のバックフィルに失敗しました: " + e.Message);
            }
        }

        /// <summary>全文検索（FTS5）を用意する（本文/件名が途中からでも一致させる）</summary>
        private static void EnsureFullTextSearch(SqliteConnection conn)
        {
            // search_text を持つ message_fts が既にあれば作り直さない
            if (TableExists(conn, "message_fts") && ColumnExists(conn, "message_fts", "search_text"))
            {
                // The existing index is kept, and its triggers keep it up to date. It is dropped
                // and rebuilt only when it is missing or lacks the search_text column.
                return;
            }

            try
            {
                // Dropping, recreating, adding triggers and filling all happen in one transaction.
                // A failure rolls back to the previous state, and the catch then logs a warning.
                using (SqliteTransaction tx = conn.BeginTransaction())
                {
                    void Exec(string sql)
                    {
                        using (SqliteCommand c = conn.CreateCommand())
                        {
                            c.Transaction = tx;
                            c.CommandText = sql;
                            c.ExecuteNonQuery();
                        }
                    }

                    // The old triggers write into message_fts, so they go first, before the table
                    // they refer to is dropped.
                    Exec(@"DROP TRIGGER IF EXISTS ""mails_fts_ai"";");
                    Exec(@"DROP TRIGGER IF EXISTS ""mails_fts_ad"";");
                    Exec(@"DROP TRIGGER IF EXISTS ""mails_fts_au"";");
                    // The table is rebuilt from scratch rather than altered.
                    Exec(@"DROP TABLE IF EXISTS ""message_fts"";");

                    // 正規化済みの検索文字列を trigram FTS5 に載せる（和文の複合語も部分一致で引ける）
                    Exec(@"
CREATE VIRTUAL TABLE ""message_fts"" USING fts5(
    search_text,
    content='mails', content_rowid='ID',
    tokenize='trigram'
);");
                    // Each new mail is indexed with its search_text at insert time.
                    Exec(@"
CREATE TRIGGER ""mails_fts_ai"" AFTER INSERT ON ""mails"" BEGIN
    INSERT INTO ""message_fts""(rowid, search_text)
    VALUES (new.""ID"", new.""search_text"");
END;");
                    // An external-content FTS5 table needs the special 'delete' insert with the
                    // old values so it can remove the old tokens; a plain DELETE would not.
                    Exec(@"
CREATE TRIGGER ""mails_fts_ad"" AFTER DELETE ON ""mails"" BEGIN
    INSERT INTO ""message_fts""(""message_fts"", rowid, search_text)
    VALUES ('delete', old.""ID"", old.""search_text"");
END;");
                    // Any update to mails, including flag changes such as is_read, removes the old
                    // entry and indexes the new search_text.
                    Exec(@"
CREATE TRIGGER ""mails_fts_au"" AFTER UPDATE ON ""mails"" BEGIN
    INSERT INTO ""message_fts""(""message_fts"", rowid, search_text)
    VALUES ('delete', old.""ID"", old.""search_text"");
    INSERT INTO ""message_fts""(rowid, search_text)
    VALUES (new.""ID"", new.""search_text"");
END;");
                    // Fills the fresh index from every existing row. This runs after
                    // BackfillSearchText, so the filled values are what get indexed.
                    Exec(@"
INSERT INTO ""message_fts""(rowid, search_text)
SELECT ""ID"", ""search_text"" FROM ""mails"";");

                    // Commit comes before the success log, so the log appears only when the index
                    // is really in place.
                    tx.Commit();
                    CpLog.Info("MailDbSchema: 全文検索（message_fts / FTS5 trigram・正規化インデックス）を作成しました。");
                }
            }
            catch (Exception e)
            {
                // FTS5 が使えない環境でも起動は可能なようにする（全文検索だけ無効になる）
                CpLog.Warn("MailDbSchema: 全文検索（FTS5）の用意に失敗しました（検索は無効）: " + e.Message);
            }
        }

        /// <summary>
        /// Looks the name up in sqlite_master; any returned row means true.
        /// </summary>
        private static bool TableExists(SqliteConnection conn, string table)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type IN ('table','virtual') AND name = @n LIMIT 1;";
                SqliteParameter p = cmd.CreateParameter();
                p.ParameterName = "@n";
                p.Value = table;
                cmd.Parameters.Add(p);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    // Read returns false when no row matched, so a missing name gives false.
                    return r.Read();
                }
            }
        }

        /// <summary>テーブルに指定カラムが存在するかを PRAGMA table_info で確認する</summary>
        private static bool ColumnExists(SqliteConnection conn, string table, string column)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(\"" + table + "\");";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The comparison ignores case, matching how SQLite treats identifiers.
                        if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            // Reached when no column matched or the table has no columns.
            return false;
        }
    }
}
