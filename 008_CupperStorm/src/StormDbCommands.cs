/*
 * Implements two maintenance commands for the pipe interface against the mail SQLite file.
 * VacuumAsync compacts the file and reports the size change and duration. StatsAsync reports the
 * page count, free space and how many body and attachment values are stored as compressed blobs.
 * Each command opens its own connection from the CupperMailDB settings and uses the two helpers
 * below to run a statement or read one integer.
 */
using System.Data.Common;
using System.Diagnostics;
using Dalsanix.Core.Ipc;
using Microsoft.Data.Sqlite;

namespace CupperStorm;

internal static class StormDbCommands
{
    public static async Task<PipeResponse> VacuumAsync()
    {
        var path = CupperMailDB.DbFilePath;
        // A missing file counts as 0 bytes, both here and in the after-size.
        var before = File.Exists(path) ? new FileInfo(path).Length : 0L;
        var sw = Stopwatch.StartNew();
        try
        {
            await using var conn = new SqliteConnection(CupperMailDB.ConnectionString);
            await conn.OpenAsync();
            // In WAL mode, checkpointing with TRUNCATE writes pending WAL pages into the main file
            // and empties the WAL. The second checkpoint does the same for what VACUUM wrote, so
            // the after-size measures the compacted main file.
            await ExecAsync(conn, "PRAGMA wal_checkpoint(TRUNCATE);");
            await ExecAsync(conn, "VACUUM;");
            await ExecAsync(conn, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch (Exception ex)
        {
            // An open, checkpoint or vacuum error ends here, and no sizes or timing are reported.
            return PipeResponse.Failure("VACUUM に失敗しました（DB がロック中／他プロセスが書き込み中の可能性）: " + ex.Message);
        }
        sw.Stop();
        var after = File.Exists(path) ? new FileInfo(path).Length : 0L;
        // reclaimedBytes is a plain difference: 50,000,000 before and 30,000,000 after gives
        // 20,000,000. It is negative if the file grew.
        return PipeResponse.Success(new { path, beforeBytes = before, afterBytes = after, reclaimedBytes = before - after, elapsedMs = sw.ElapsedMilliseconds });
    }

    public static async Task<PipeResponse> StatsAsync()
    {
        var path = CupperMailDB.DbFilePath;
        var fileBytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
        await using var conn = new SqliteConnection(CupperMailDB.ConnectionString);
        await conn.OpenAsync();
        var pageCount = await ScalarAsync(conn, "PRAGMA page_count;");
        var pageSize = await ScalarAsync(conn, "PRAGMA page_size;");
        var freelist = await ScalarAsync(conn, "PRAGMA freelist_count;");
        // 圧縮済みは typeof() = 'blob' になる（平文 NULL 以外は必ず圧縮済み）
        var compHtml = await ScalarAsync(conn, "SELECT COUNT(*) FROM \"mails\" WHERE typeof(\"html_body\") = 'blob';");
        var compText = await ScalarAsync(conn, "SELECT COUNT(*) FROM \"mails\" WHERE typeof(\"text_body\") = 'blob';");
        var compAtt = await ScalarAsync(conn, "SELECT COUNT(*) FROM \"attachments\" WHERE typeof(\"base64_content\") = 'blob';");
        // estimatedFreeBytes multiplies free pages by page size, so 250 free pages of 4096 bytes
        // give 1,024,000 bytes. Unlike VacuumAsync, errors here are not caught and reach the
        // caller.
        return PipeResponse.Success(new
        {
            path,
            fileBytes,
            pageCount,
            pageSize,
            freelistCount = freelist,
            estimatedFreeBytes = freelist * pageSize,
            compressedHtmlBody = compHtml,
            compressedTextBody = compText,
            compressedAttachment = compAtt,
        });
    }

    private static async Task ExecAsync(SqliteConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<long> ScalarAsync(SqliteConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync();
        // A NULL result or no row reads as 0, so the conversion only sees real values.
        return result is null or DBNull ? 0L : Convert.ToInt64(result);
    }
}
