/*
 * Builds SQLite mail databases in temporary files and checks MailDbSchema migrations. A row
 * inserted before migration gets search_text backfilled. Rows inserted afterwards reach the
 * message_fts trigram index through triggers, and the index stays consistent after updates. An
 * older mails table without pop3_uid ends up with an idx_mails_account_uid index that covers it.
 * The helpers insert a row and return its rowid, and run a normalized phrase MATCH that returns
 * the matching rowids in order.
 */
using Microsoft.Data.Sqlite;

namespace Dalsanix.Data.Tests;

public class MailDbSchemaTests
{
    private static long Insert(SqliteConnection conn, string sql, params (string Name, object Value)[] ps)
    {
        using var cmd = conn.CreateCommand();
        // The INSERT returns no rows, so ExecuteScalar returns the rowid from the appended SELECT.
        // One call both inserts the row and yields its ID.
        cmd.CommandText = sql + " SELECT last_insert_rowid();";
        foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value);
        return (long)cmd.ExecuteScalar()!;
    }

    private static long[] Search(SqliteConnection conn, string term)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT rowid FROM ""message_fts"" WHERE ""message_fts"" MATCH @q ORDER BY rowid;";
        // The term is normalized the same way as the stored text and wrapped in double quotes as
        // an FTS5 phrase. Spaces and punctuation, as in "KLY REP", are then matched literally
        // instead of being read as query syntax.
        cmd.Parameters.AddWithValue("@q", "\"" + SearchTextNormalizer.Normalize(term) + "\"");
        using var r = cmd.ExecuteReader();
        var ids = new List<long>();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids.ToArray();
    }

    [Fact]
    public void NewFileGetsSearchTextAndTrigramSearchFindsJapaneseAndAsciiSubstrings()
    {
        // CupperMailDB.InitializeSchema と同じ順（開く → PRAGMA → 共有テーブル → 移行）。一時ファイルを使う。
        var path = Path.Combine(Path.GetTempPath(), "maildb_" + Guid.NewGuid().ToString("N") + ".db");
        // Pooling=False keeps the pool from holding the file open after the connection is
        // disposed.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        OpenedConnection.ApplyPragmas(conn);
        MailDbSchema.CreateSharedTables(conn);

        // 移行前からある行は search_text を移行で充填される
        const string subject = "来週の御見積書送付について";
        const string from = "Taro Yamada <taro@acme.example>";
        const string to = "hanako@example.jp";
        const string body = "ご確認ください。ＩＮＶＯＩＣＥ No.42 を添付します。";
        // This row is inserted before MigrateSchema and sets no search_text, so any value it has
        // later must come from the migration.
        var before = Insert(conn,
            @"INSERT INTO ""mails"" (""subject"", ""mail_from"", ""mail_to"", ""text_body"") VALUES (@s, @f, @t, @b);",
            ("@s", subject), ("@f", from), ("@t", to), ("@b", body));

        MailDbSchema.MigrateSchema(conn);

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT ""search_text"" FROM ""mails"" WHERE ""ID"" = @id;";
            cmd.Parameters.AddWithValue("@id", before);
            // The backfilled value must equal BuildSearchText applied to the same subject, from,
            // to and body.
            Assert.Equal(SearchTextNormalizer.BuildSearchText(subject, from, to, body), cmd.ExecuteScalar());
        }

        // 移行後に入る行はトリガーで索引に載る
        var after = Insert(conn,
            @"INSERT INTO ""mails"" (""subject"", ""search_text"") VALUES (@s, @st);",
            ("@s", "Weekly Report"), ("@st", SearchTextNormalizer.BuildSearchText("Weekly Report", "boss@example.com", "", "")));

        // "見積書" lies inside the subject. "invoice" matches the full-width ＩＮＶＯＩＣＥ in the body, so
        // normalization must fold width and case on both the stored and the query side.
        Assert.Equal(new[] { before }, Search(conn, "見積書"));
        Assert.Equal(new[] { before }, Search(conn, "invoice"));
        // "KLY REP" spans the word boundary in "Weekly Report", which shows that matching works on
        // substrings rather than whole words.
        Assert.Equal(new[] { after }, Search(conn, "KLY REP"));
        // "example" occurs in the addresses of both rows, so both rowids come back in ascending
        // order.
        Assert.Equal(new[] { before, after }, Search(conn, "example"));

        // フラグ更新（updated_at の touch トリガーも走る）の後も索引は本体と一致する
        using (var cmd = conn.CreateCommand())
        {
            // The UPDATE touches every row. FTS5's integrity-check command then raises an error if
            // the index disagrees, and with rank 1 it also compares the index against its content
            // table.
            cmd.CommandText = @"UPDATE ""mails"" SET ""is_read"" = 1;
INSERT INTO ""message_fts""(""message_fts"", ""rank"") VALUES ('integrity-check', 1);";
            cmd.ExecuteNonQuery();
        }
        Assert.Equal(new[] { before, after }, Search(conn, "example"));
    }

    [Fact]
    public void OlderMailsTableWithoutPop3UidIsMigratedAndIndexed()
    {
        var path = Path.Combine(Path.GetTempPath(), "maildb_" + Guid.NewGuid().ToString("N") + ".db");
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // This recreates an older mails layout that has no pop3_uid or search_text column, so
            // the migration must add them.
            cmd.CommandText = @"CREATE TABLE ""mails"" (""ID"" INTEGER NOT NULL, ""account_type"" TEXT NOT NULL DEFAULT '',
    ""account_id"" INTEGER NOT NULL DEFAULT 0, ""headers"" TEXT NOT NULL DEFAULT '', ""mail_from"" TEXT NOT NULL DEFAULT '',
    ""mail_to"" TEXT NOT NULL DEFAULT '', ""mail_cc"" TEXT NOT NULL DEFAULT '', ""subject"" TEXT NOT NULL DEFAULT '',
    ""text_body"" TEXT NOT NULL DEFAULT '', ""html_body"" TEXT NOT NULL DEFAULT '', ""sent_date_text"" TEXT NOT NULL DEFAULT '',
    ""sent_date_tick"" INTEGER NOT NULL DEFAULT 0, ""received_date_text"" TEXT NOT NULL DEFAULT '',
    ""received_date_tick"" INTEGER NOT NULL DEFAULT 0, ""message_id"" TEXT NOT NULL DEFAULT '', PRIMARY KEY(""ID"" AUTOINCREMENT));";
            cmd.ExecuteNonQuery();
        }
        OpenedConnection.ApplyPragmas(conn);

        MailDbSchema.CreateSharedTables(conn);
        MailDbSchema.MigrateSchema(conn);

        using var check = conn.CreateCommand();
        check.CommandText = @"SELECT ""sql"" FROM ""sqlite_master"" WHERE ""name"" = 'idx_mails_account_uid';";
        // The index definition refers to pop3_uid, so the migration must have created that column
        // before building the index.
        Assert.Contains("pop3_uid", (string)check.ExecuteScalar()!);
    }
}
