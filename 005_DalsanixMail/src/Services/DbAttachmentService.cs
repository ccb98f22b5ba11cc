/*
 * Reads and writes the attachments table through a caller's OpenedConnection, so the caller
 * controls any transaction. Insert and update pass content through AttachmentCodec.Encode, and Map
 * turns it back into Base64 on every read. SaveAttachmentAsync looks up a row by mail ID and file
 * name, updates it if found, and inserts otherwise. SaveBodyUnitCommand uses that upsert, while
 * SaveMailUnitCommand calls InsertAsync directly.
 */
using System.Data.Common;
using Dalsanix.Core;
using Dalsanix.Data;
using Dalsanix.Mail.Models;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// attachments テーブルのサービス実装。中身（Base64）は AttachmentCodec で BLOB 化して保存し、読み出しで Base64 に戻す。
/// </summary>
public class DbAttachmentService : DbServiceBase, IDbAttachmentService
{
    /// <summary>
    /// One column list shared by every select, so Map always finds the names it reads.
    /// </summary>
    private const string SelectColumns = @"
SELECT ID, mail_id, base64_content, content_type, file_name, file_size, created_date_text, created_date_tick, scan_status
FROM attachments";

    public DbAttachmentService(ConnectionProvider provider)
        : base(provider)
    {
    }

    /// <summary>同じメールに同名の添付があれば更新、なければ追加する。添付 ID を返す。</summary>
    public async Task<long> SaveAttachmentAsync(OpenedConnection conn, AttachmentDto dto, CancellationToken cancellationToken = default)
    {
        // When several rows share the name, the lowest ID is the one updated (ORDER BY ID LIMIT
        // 1), and the others are left as they are.
        AttachmentDto? existing = await FindByMailIdAndFileName(conn, dto.MailId, dto.FileName, cancellationToken);
        if (existing != null)
        {
            // The found row's ID replaces the incoming one, so the UPDATE's WHERE targets that
            // row.
            await UpdateAsync(conn, dto with { ID = existing.ID }, cancellationToken);
            return existing.ID;
        }
        return await InsertAsync(conn, dto, cancellationToken);
    }

    public async Task<AttachmentDto?> FindByMailIdAndFileName(OpenedConnection conn, long mailId, string fileName, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE mail_id = @mail_id AND file_name = @file_name ORDER BY ID LIMIT 1;";
        AddParameter(cmd, "@mail_id", mailId);
        // A null name is matched as empty, the same value AddCommonParameters stores for null, so
        // a null-named attachment finds its earlier save.
        AddParameter(cmd, "@file_name", fileName ?? string.Empty);
        return await ReadOneAsync(cmd, cancellationToken);
    }

    public async Task<long> InsertAsync(OpenedConnection conn, AttachmentDto dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO attachments
(mail_id, base64_content, content_type, file_name, file_size, created_date_text, created_date_tick, scan_status)
VALUES
(@mail_id, @base64_content, @content_type, @file_name, @file_size, @created_date_text, @created_date_tick, @scan_status);
SELECT last_insert_rowid();";
        AddCommonParameters(cmd, dto);
        // last_insert_rowid() runs in the same command, so ExecuteScalar returns the new row's ID.
        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    public async Task<bool> UpdateAsync(OpenedConnection conn, AttachmentDto dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
UPDATE attachments
SET
    mail_id = @mail_id,
    base64_content = @base64_content,
    content_type = @content_type,
    file_name = @file_name,
    file_size = @file_size,
    created_date_text = @created_date_text,
    created_date_tick = @created_date_tick,
    scan_status = @scan_status
WHERE ID = @id;";
        AddParameter(cmd, "@id", dto.ID);
        AddCommonParameters(cmd, dto);
        // Returns true when a row had that ID; false means nothing changed.
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    public async Task<AttachmentDto?> GetByIdAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE ID = @id;";
        AddParameter(cmd, "@id", id);
        return await ReadOneAsync(cmd, cancellationToken);
    }

    public Task<List<AttachmentDto>> GetByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default)
        => LoadByMailIdAsync(conn, mailId, cancellationToken);

    /// <summary>メールの添付（ID 順）。DbMailService が 1 件取得時にも使う。</summary>
    internal static async Task<List<AttachmentDto>> LoadByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE mail_id = @mail_id ORDER BY ID;";
        AddParameter(cmd, "@mail_id", mailId);
        return await ReadListAsync(cmd, cancellationToken);
    }

    /// <summary>
    /// Changes only scan_status and returns false when no row has the ID.
    /// </summary>
    public async Task<bool> UpdateScanStatusAsync(OpenedConnection conn, long id, int status, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE attachments SET scan_status = @status WHERE ID = @id;";
        AddParameter(cmd, "@status", status);
        AddParameter(cmd, "@id", id);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    public async Task<List<AttachmentDto>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " ORDER BY ID;";
        return await ReadListAsync(cmd, cancellationToken);
    }

    public async Task<bool> DeleteAsync(OpenedConnection conn, int id, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM attachments WHERE ID = @id;";
        AddParameter(cmd, "@id", id);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    public async Task<int> DeleteByMailIdAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM attachments WHERE mail_id = @mail_id;";
        AddParameter(cmd, "@mail_id", mailId);
        // Returns the number of rows removed, which is 0 when the mail had none.
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Insert and update share this, so both write the same columns with the same rule: null
    /// strings become empty.
    /// </summary>
    private static void AddCommonParameters(DbCommand cmd, AttachmentDto dto)
    {
        AddParameter(cmd, "@mail_id", dto.MailId);
        // Base64 はデコードして保存（テキスト系は Deflate 圧縮）。Base64 でない文字列はそのまま残る。
        AddParameter(cmd, "@base64_content", AttachmentCodec.Encode(dto.Base64Content, dto.ContentType));
        AddParameter(cmd, "@content_type", dto.ContentType ?? string.Empty);
        AddParameter(cmd, "@file_name", dto.FileName ?? string.Empty);
        AddParameter(cmd, "@file_size", dto.FileSize);
        AddParameter(cmd, "@created_date_text", dto.CreatedDateText ?? string.Empty);
        AddParameter(cmd, "@created_date_tick", dto.CreatedDateTick);
        AddParameter(cmd, "@scan_status", dto.ScanStatus);
    }

    private static async Task<AttachmentDto?> ReadOneAsync(DbCommand cmd, CancellationToken cancellationToken)
    {
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // Only the first row is mapped; null when the query returned no rows.
        return await reader.ReadAsync(cancellationToken) ? Map(reader) : null;
    }

    private static async Task<List<AttachmentDto>> ReadListAsync(DbCommand cmd, CancellationToken cancellationToken)
    {
        var list = new List<AttachmentDto>();
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(Map(reader));
        }
        return list;
    }

    private static AttachmentDto Map(DbDataReader reader)
    {
        // Base64Content is rebuilt from the stored bytes by DecodeToBase64, the reverse of Encode
        // in AddCommonParameters.
        return new AttachmentDto
        {
            ID = GetInt64(reader, "ID"),
            MailId = GetInt64(reader, "mail_id"),
            Base64Content = AttachmentCodec.DecodeToBase64(GetRaw(reader, "base64_content")),
            ContentType = GetString(reader, "content_type"),
            FileName = GetString(reader, "file_name"),
            FileSize = GetInt64(reader, "file_size"),
            CreatedDateText = GetString(reader, "created_date_text"),
            CreatedDateTick = GetInt64(reader, "created_date_tick"),
            ScanStatus = GetInt32(reader, "scan_status"),
        };
    }
}
