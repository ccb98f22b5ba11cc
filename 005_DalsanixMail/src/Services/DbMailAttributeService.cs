/*
 * Manages user-defined mail attributes: their definitions in mail_attributes, and each mail's
 * value for them in mail_attribute_values, linked by attribute_id. Definitions are listed,
 * inserted, updated and deleted here. AddCommonParameters supplies the shared columns for both
 * insert and update, so the two write the same defaults. Values are upserted one (mail, attribute)
 * pair at a time and read back as strings whatever the attribute type.
 * GetReferencingViewNamesAsync finds folders whose rules name an attribute, so a caller can check
 * them before deleting it. Every method runs on the caller's open connection.
 */
using System.Data.Common;
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using static Dalsanix.Mail.Services.DbSql;

namespace Dalsanix.Mail.Services;

/// <summary>
/// mail_attributes（属性の定義）と mail_attribute_values（メールごとの値）のサービス実装。
/// </summary>
public class DbMailAttributeService : DbServiceBase, IDbMailAttributeService
{
    public DbMailAttributeService(ConnectionProvider provider)
        : base(provider)
    {
    }

    public async Task<List<MailAttributeDTO>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        var list = new List<MailAttributeDTO>();
        await using DbCommand cmd = conn.CreateCommand();
        // Rows are sorted by sort_order, and equal sort orders fall back to ascending ID.
        cmd.CommandText = @"
SELECT ID, name, type, options, sort_order, created_at
FROM mail_attributes
ORDER BY sort_order, ID;";
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new MailAttributeDTO
            {
                ID = GetInt64(reader, "ID"),
                Name = GetString(reader, "name"),
                Type = GetString(reader, "type"),
                Options = GetString(reader, "options"),
                SortOrder = GetInt32(reader, "sort_order"),
                CreatedAtTick = GetInt64(reader, "created_at"),
            });
        }
        return list;
    }

    public async Task<long> InsertAsync(OpenedConnection conn, MailAttributeDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO mail_attributes (name, type, options, sort_order, created_at)
VALUES (@name, @type, @options, @sort_order, @created_at);
SELECT last_insert_rowid();";
        // created_at is set only here. UpdateAsync leaves it out of its SET list, so an attribute
        // keeps its first creation time across edits.
        AddCommonParameters(cmd, dto);
        // A non-positive CreatedAtTick is replaced with the current UTC ticks.
        AddParameter(cmd, "@created_at", dto.CreatedAtTick > 0 ? dto.CreatedAtTick : DateTime.UtcNow.Ticks);
        object? id = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    public async Task<bool> UpdateAsync(OpenedConnection conn, MailAttributeDTO dto, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // Returns false when no row has dto.ID; nothing is inserted in that case.
        cmd.CommandText = @"
UPDATE mail_attributes
SET name = @name, type = @type, options = @options, sort_order = @sort_order
WHERE ID = @id;";
        AddParameter(cmd, "@id", dto.ID);
        AddCommonParameters(cmd, dto);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    /// <summary>属性の定義と、メールに付いたその属性の値を削除する。</summary>
    public async Task<bool> DeleteAsync(OpenedConnection conn, long attributeId, CancellationToken cancellationToken = default)
    {
        // Values are deleted before the definition, each as a separate statement on the caller's
        // connection. Whether both deletes commit together depends on the caller's transaction.
        // The return value reflects only the definition row. An ID that has values but no
        // definition still loses those values and returns false.
        await using (DbCommand values = conn.CreateCommand())
        {
            values.CommandText = "DELETE FROM mail_attribute_values WHERE attribute_id = @id;";
            AddParameter(values, "@id", attributeId);
            await values.ExecuteNonQueryAsync(cancellationToken);
        }
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mail_attributes WHERE ID = @id;";
        AddParameter(cmd, "@id", attributeId);
        return await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    public async Task<Dictionary<long, string>> GetTypeMapAsync(OpenedConnection conn, CancellationToken cancellationToken = default)
    {
        var map = new Dictionary<long, string>();
        await using DbCommand cmd = conn.CreateCommand();
        // All rows are read without ordering into an ID-to-type lookup, skipping the name, options
        // and sort columns.
        cmd.CommandText = "SELECT ID, type FROM mail_attributes;";
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            map[GetInt64(reader, "ID")] = GetString(reader, "type");
        }
        return map;
    }

    public async Task<List<MailAttributeValueDTO>> GetValuesByMailAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default)
    {
        var list = new List<MailAttributeValueDTO>();
        await using DbCommand cmd = conn.CreateCommand();
        // Each value comes back as the stored string; any conversion by attribute type is left to
        // the caller, using GetTypeMapAsync or GetAllAsync.
        cmd.CommandText = "SELECT mail_id, attribute_id, value FROM mail_attribute_values WHERE mail_id = @mail_id ORDER BY attribute_id;";
        AddParameter(cmd, "@mail_id", mailId);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new MailAttributeValueDTO
            {
                MailId = GetInt64(reader, "mail_id"),
                AttributeId = GetInt64(reader, "attribute_id"),
                Value = GetString(reader, "value"),
            });
        }
        return list;
    }

    /// <summary>(メール, 属性) ごとに 1 行を UPSERT する。</summary>
    public async Task SetValueAsync(OpenedConnection conn, long mailId, long attributeId, string value, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // ON CONFLICT(mail_id, attribute_id) relies on a unique key over that pair. With it, a
        // second call for the same pair overwrites value instead of adding a row. A null value is
        // stored as '', so clearing a value leaves a row holding an empty string.
        cmd.CommandText = @"
INSERT INTO mail_attribute_values (mail_id, attribute_id, value)
VALUES (@mail_id, @attribute_id, @value)
ON CONFLICT(mail_id, attribute_id) DO UPDATE SET value = excluded.value;";
        AddParameter(cmd, "@mail_id", mailId);
        AddParameter(cmd, "@attribute_id", attributeId);
        AddParameter(cmd, "@value", value ?? string.Empty);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>ルールの項目が "attr:属性ID" のビューフォルダの名前（重複なし・名前順）。</summary>
    public async Task<List<string>> GetReferencingViewNamesAsync(OpenedConnection conn, long attributeId, CancellationToken cancellationToken = default)
    {
        var list = new List<string>();
        await using DbCommand cmd = conn.CreateCommand();
        // field must equal the exact string RuleFieldNames.ForAttribute builds for this ID.
        // DISTINCT collapses both a folder with several such rules and two folders that share a
        // name into one entry.
        cmd.CommandText = @"
SELECT DISTINCT f.name
FROM folders f
JOIN folder_rules r ON r.folder_id = f.ID
WHERE r.field = @field
ORDER BY f.name;";
        AddParameter(cmd, "@field", RuleFieldNames.ForAttribute(attributeId));
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(GetString(reader, "name"));
        }
        return list;
    }

    public async Task DeleteByMailAsync(OpenedConnection conn, long mailId, CancellationToken cancellationToken = default)
    {
        await using DbCommand cmd = conn.CreateCommand();
        // Removes every attribute value of one mail and reports nothing back, so a mail with no
        // values is not an error.
        cmd.CommandText = "DELETE FROM mail_attribute_values WHERE mail_id = @mail_id;";
        AddParameter(cmd, "@mail_id", mailId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A null Name or Options becomes '', and an empty or null Type becomes the text type. Rows
    /// written by insert or update therefore hold no NULL in these four columns.
    /// </summary>
    private static void AddCommonParameters(DbCommand cmd, MailAttributeDTO dto)
    {
        AddParameter(cmd, "@name", dto.Name ?? string.Empty);
        AddParameter(cmd, "@type", string.IsNullOrEmpty(dto.Type) ? AttributeTypeNames.Text : dto.Type);
        AddParameter(cmd, "@options", dto.Options ?? string.Empty);
        AddParameter(cmd, "@sort_order", dto.SortOrder);
    }
}
