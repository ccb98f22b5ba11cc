/*
 * Static entry point to the mail database that resolves the SQLite file path, builds its
 * connection string and shares one lazily created provider.
 */
using System;
using System.IO;
using Dalsanix.Core;

namespace Dalsanix.Data;

public class MailDbConnection {
    private static string DbDir => CupperHome.For("DB");

    /// <summary>
    /// Built on first use, so Provider keeps the path read at that moment.
    /// </summary>
    private static readonly Lazy<ConnectionProvider> _provider = new(() => {
        return new ConnectionProvider(ConnectionString);
    });

    public static ConnectionProvider Provider => _provider.Value;
    public static string ConnectionString => "Data Source=" + MailDbFilePath + ";";

    public static string MailDbFilePath {
        get {
            // A non-blank, trimmed CUPPER_MAILDB overrides the default file under the DB home.
            string? env = Environment.GetEnvironmentVariable("CUPPER_MAILDB");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            return Path.Combine(DbDir, "cupper_mail.db");
        }
    }

    public static Transaction BeginTransaction()
        => new Transaction(_provider.Value.GetConnection());

    public static OpenedConnection OpenConnection()
        => new OpenedConnection(_provider.Value.GetConnection());
}
