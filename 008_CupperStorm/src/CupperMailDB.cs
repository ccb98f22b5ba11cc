using CupperStorm;
using Dalsanix.Core;
using Microsoft.Data.Sqlite;
using System.Data;

namespace CupperStorm;

/// <summary>
/// Pro で扱うテーブルの DB 初期化・アクセサ。
/// DB ファイルは Client と共有する。
/// </summary>
internal static class CupperMailDB
{
    /// <summary>Pro 専用テーブルの CREATE 文。</summary>
    private const string ProSchemaSQL = """
CREATE TABLE IF NOT EXISTS "contacts" (
    "ID"           INTEGER NOT NULL,
    "name"         TEXT    NOT NULL DEFAULT '',
    "kana"         TEXT    NOT NULL DEFAULT '',
    "mail_address" TEXT    NOT NULL UNIQUE,
    "memo"         TEXT    NOT NULL DEFAULT '',
    "is_deleted"   INTEGER NOT NULL DEFAULT 0,
    "created_at"   INTEGER NOT NULL DEFAULT 0,
    "sync_uid"     TEXT    NOT NULL DEFAULT '',
    "updated_at"   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY("ID" AUTOINCREMENT)
);
CREATE INDEX IF NOT EXISTS "idx_contacts_deleted_name"
    ON "contacts" ("is_deleted", "name");

CREATE TABLE IF NOT EXISTS "avatars" (
    "ID"                  INTEGER NOT NULL,
    "name"                TEXT    NOT NULL DEFAULT '',
    "kana"                TEXT    NOT NULL DEFAULT '',
    "voicevox_speaker_id" INTEGER NOT NULL DEFAULT 0,
    "voicevox_character"  TEXT    NOT NULL DEFAULT '',
    "tts_plugin_id"       TEXT    NOT NULL DEFAULT 'voicevox',
    "sort_order"          INTEGER NOT NULL DEFAULT 0,
    "created_at"          INTEGER NOT NULL DEFAULT 0,
    "source"              TEXT    NOT NULL DEFAULT 'user',
    PRIMARY KEY("ID" AUTOINCREMENT)
);

CREATE TABLE IF NOT EXISTS "avatar_images" (
    "ID"        INTEGER NOT NULL,
    "avatar_id" INTEGER NOT NULL,
    "part"      TEXT    NOT NULL DEFAULT '',
    "data"      BLOB,
    PRIMARY KEY("ID" AUTOINCREMENT),
    UNIQUE("avatar_id", "part")
);
CREATE INDEX IF NOT EXISTS "idx_avatar_images_avatar"
    ON "avatar_images" ("avatar_id");
""";

    /// <summary>
    /// DB ファイルのパスを返す（環境変数 CUPPER_MAILDB があればそれを優先）。
    /// </summary>
    public static string DbFilePath
    {
        get
        {
            // The environment variable wins over the default location. A value that is empty or
            // only whitespace counts as unset, and a set value is trimmed, so "  /tmp/x.db "
            // becomes "/tmp/x.db".
            string? specified = Environment.GetEnvironmentVariable("CUPPER_MAILDB");
            if (!string.IsNullOrWhiteSpace(specified))
                return specified.Trim();
            return Path.Combine(CupperStormApplication.DataDir, "cupper_mail.db");
        }
    }

    /// <summary>
    /// SQLite 接続文字列を返す。
    /// </summary>
    public static string ConnectionString => $"Data Source={DbFilePath};";

    /// <summary>
    /// スキーマを初期化する（テーブル作成 + 補正マイグレーション）。
    /// </summary>
    public static void InitializeSchema()
    {
        using SqliteConnection conn = new(ConnectionString);
        conn.Open();
        Dalsanix.Data.OpenedConnection.ApplyPragmas(conn);

        // Shared tables come first, then the Pro tables. A new file gets every current column
        // straight from the CREATE statements, and the migrations below only matter for older
        // files.
        Dalsanix.Data.MailDbSchema.CreateSharedTables(conn);
        CreateProTables(conn);

        // 補正マイグレーション（欠損カラムの補正、MailDbSchema.MigrateSchema が担当）
        Dalsanix.Data.MailDbSchema.MigrateSchema(conn);

        // Pro 専用テーブルの補正マイグレーション
        MigrateProSchema(conn);

        // 起動時に wal を縮める（断続起動で -wal が残る問題の緩和）
        TruncateWal(conn);

        // This is reached only if no earlier step threw. Exceptions from creation or migration
        // propagate to the caller, while a WAL failure is only logged.
        CpLog.Info($"CupperMailDB: スキーマ初期化完了 ({DbFilePath})");
    }

    /// <summary>
    /// Pro 専用テーブルを作成する。
    /// </summary>
    private static void CreateProTables(SqliteConnection conn)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        // The script holds several CREATE statements, and ExecuteNonQuery runs all of them in
        // order.
        cmd.CommandText = ProSchemaSQL;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Pro テーブルの後発追加カラム補正。
    /// 新規作成テーブルには効かないため、既存 DB の欠損カラムをここで補う。
    /// </summary>
    private static void MigrateProSchema(SqliteConnection conn)
    {
        // avatars / contacts のテーブル別補正を呼ぶだけ
        MigrateAvatarSchema(conn);
        // The avatars and contacts migrations touch separate tables and do not depend on each
        // other.
        MigrateContactSchema(conn);
    }

    /// <summary>
    /// avatars テーブルの補正。
    /// </summary>
    private static void MigrateAvatarSchema(SqliteConnection conn)
    {
        // plugin_id: プラグインとの紐付け。
        AddColumnIfMissing(conn, "avatars", "plugin_id", "TEXT NOT NULL DEFAULT ''");
        // plugin_version: 配布されたプラグインのバージョン。空は未配布として扱う。
        AddColumnIfMissing(conn, "avatars", "plugin_version", "TEXT NOT NULL DEFAULT ''");
        // tts_plugin_id: アバターごとの音声合成プラグイン（'voicevox' / プラグイン提供の ID）。
        AddColumnIfMissing(conn, "avatars", "tts_plugin_id", "TEXT NOT NULL DEFAULT 'voicevox'");
        // source: 行の出自の識別（'user' / 'bundled'）。追加時、plugin_id が空の既存行は 'bundled' にする。
        if (!ColumnExists(conn, "avatars", "source"))
        {
            using SqliteCommand add = conn.CreateCommand();
            // SQLite needs a non-null default to add a NOT NULL column, so every existing row
            // starts as 'user' here.
            add.CommandText = "ALTER TABLE \"avatars\" ADD COLUMN \"source\" TEXT NOT NULL DEFAULT 'user';";
            add.ExecuteNonQuery();
            using SqliteCommand backfill = conn.CreateCommand();
            // This runs only in the pass that adds the column and relies on plugin_id having been
            // added above. Rows created later keep whatever source they were given.
            backfill.CommandText = "UPDATE \"avatars\" SET \"source\" = 'bundled' WHERE \"plugin_id\" = '';";
            backfill.ExecuteNonQuery();
            CpLog.Info("CupperMailDB: avatars.source カラムを追加しました。");
        }
        // is_deleted: 論理削除をやめて物理削除に変更したため、論理削除済みの行を消してカラムを削除する。
        if (ColumnExists(conn, "avatars", "is_deleted"))
        {
            long deleted;
            using (SqliteCommand count = conn.CreateCommand())
            {
                count.CommandText = "SELECT COUNT(*) FROM \"avatars\" WHERE \"is_deleted\" = 1;";
                // The count is taken before the purge so it can drive both the log and the VACUUM
                // decision. A null scalar is read as 0.
                deleted = Convert.ToInt64(count.ExecuteScalar() ?? 0L);
            }
            using (SqliteCommand purge = conn.CreateCommand())
            {
                // Images go first because their subquery selects avatars by is_deleted = 1, which
                // the next DELETE removes. The column is dropped last, after no rows depend on it.
                purge.CommandText = """
DELETE FROM "avatar_images" WHERE "avatar_id" IN (SELECT "ID" FROM "avatars" WHERE "is_deleted" = 1);
DELETE FROM "avatars" WHERE "is_deleted" = 1;
ALTER TABLE "avatars" DROP COLUMN "is_deleted";
""";
                purge.ExecuteNonQuery();
            }
            CpLog.Info($"CupperMailDB: avatars.is_deleted カラムを削除しました（論理削除済み {deleted} 件を物理削除）。");

            // DELETE とカラム削除だけでは空き領域が元の .db に残るため、縮めるには VACUUM が必要。
            if (deleted > 0)
            {
                using SqliteCommand vacuum = conn.CreateCommand();
                // VACUUM is skipped when nothing was purged, because dropping the column alone
                // gave no rows back.
                vacuum.CommandText = "VACUUM;"; // テーブルの再構築なので時間がかかる（一回限り）
                vacuum.ExecuteNonQuery();
                CpLog.Info("CupperMailDB: VACUUM で空き領域を回収しました。");
            }
        }
    }

    /// <summary>
    /// contacts テーブルの補正（同期用の sync_uid / updated_at）。
    /// </summary>
    private static void MigrateContactSchema(SqliteConnection conn)
    {
        // sync_uid: ID とは別に持つ同期用の鍵。空の行は振り直す。
        AddColumnIfMissing(conn, "contacts", "sync_uid", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "contacts", "updated_at", "INTEGER NOT NULL DEFAULT 0");

        using (SqliteCommand backfill = conn.CreateCommand())
        {
            // randomblob(16) is evaluated per row, so each row gets its own 32-character lowercase
            // hex key. Only empty keys are filled, so running this on every start leaves existing
            // keys unchanged.
            backfill.CommandText = """
UPDATE "contacts" SET "sync_uid" = lower(hex(randomblob(16))) WHERE "sync_uid" = '';
""";
            backfill.ExecuteNonQuery();
        }

        using (SqliteCommand trg = conn.CreateCommand())
        {
            // The WHEN clause fires only if an UPDATE left updated_at unchanged. It then stamps
            // the row with the current Unix seconds, while an UPDATE that sets updated_at itself
            // keeps its own value.
            trg.CommandText = """
CREATE TRIGGER IF NOT EXISTS "contacts_touch" AFTER UPDATE ON "contacts"
WHEN new."updated_at" = old."updated_at"
BEGIN
    UPDATE "contacts" SET "updated_at" = strftime('%s','now') WHERE "ID" = new."ID";
END;
""";
            trg.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// テーブルに列がなければ追加する（後発マイグレーション用）。
    /// </summary>
    private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string declaration)
    {
        // The early return makes repeated starts harmless, since an existing column is never added
        // twice.
        if (ColumnExists(conn, table, column)) return;
        using SqliteCommand alter = conn.CreateCommand();
        // Table and column names are wrapped in double quotes, but the declaration is inserted as
        // is. It must therefore be a complete column definition, including a non-null default
        // whenever it says NOT NULL.
        alter.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {declaration};";
        alter.ExecuteNonQuery();
        CpLog.Info($"CupperMailDB: {table}.{column} カラムを追加しました。");
    }

    /// <summary>
    /// テーブルに指定カラムが存在するかを返す。
    /// </summary>
    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        // table_info returns one row per column, with the name at index 1. An unknown table
        // returns no rows, so the method reports false.
        cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // The comparison ignores case because SQLite treats identifiers case-insensitively.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// WAL を TRUNCATE でチェックポイントして縮める。
    /// </summary>
    /// <param name="conn">初期化済みの接続。</param>
    /// <remarks>
    /// 他の接続が読み取り中だとチェックポイントが完遂せず、戻り値の busy が 1 になる。
    /// </remarks>
    private static void TruncateWal(SqliteConnection conn)
    {
        try
        {
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            using SqliteDataReader reader = cmd.ExecuteReader();
            // The first result column is the busy flag. A non-zero value means readers blocked the
            // truncation, and startup still continues.
            if (reader.Read() && reader.GetInt64(0) != 0)
            {
                CpLog.Warn("CupperMailDB: WAL のチェックポイント（TRUNCATE）が完遂しませんでした（他の接続が読み取り中）。-wal は縮まないまま残ります。");
            }
        }
        catch (SqliteException ex)
        {
            // A failed checkpoint is only logged, so initialization still finishes without
            // shrinking the -wal file.
            CpLog.Warn($"CupperMailDB: WAL のチェックポイント（TRUNCATE）に失敗しました: {ex.Message}");
        }
    }
}
