/*
 * Holds one connection string and returns a new, unopened SQLite connection on every GetConnection
 * call.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace Dalsanix.Data;

public class ConnectionProvider {
    private readonly string _connectionString;

    public ConnectionProvider(string connectionString) {
        _connectionString = connectionString;
    }

    public DbConnection GetConnection() {
        return new SqliteConnection(_connectionString);
    }
}
