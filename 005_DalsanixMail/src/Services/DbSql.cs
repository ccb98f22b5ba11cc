/*
 * Shared ADO.NET helpers. One adds a named parameter to a command. The rest find a column by name
 * on the reader's current row and turn SQL NULL into a default (empty string, 0, false or null)
 * instead of throwing.
 */
using System.Data.Common;

namespace Dalsanix.Mail.Services;

/// <summary>
/// DB サービス共通の ADO.NET 小道具（パラメータ追加・NULL を既定値にする読み出し）。
/// </summary>
internal static class DbSql
{
    /// <summary>DbParameter を生成してコマンドへ追加する。null は DBNull.Value に変換。</summary>
    public static void AddParameter(DbCommand cmd, string name, object? value)
    {
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = name;
        // A C# null becomes DBNull.Value so that it is sent to the database as SQL NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    public static string GetString(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        // Convert.ToString accepts any stored type, so a numeric column still reads back as text.
        return reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal)) ?? string.Empty;
    }

    public static long GetInt64(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0L : Convert.ToInt64(reader.GetValue(ordinal));
    }

    public static int GetInt32(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Booleans are stored as integers, so any non-zero value reads as true and NULL reads as
    /// false.
    /// </summary>
    public static bool GetBool(DbDataReader reader, string name) => GetInt64(reader, name) != 0;

    /// <summary>TEXT でも BLOB でもそのままの値（BodyCodec / AttachmentCodec に渡す用）。</summary>
    public static object? GetRaw(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
    }
}
