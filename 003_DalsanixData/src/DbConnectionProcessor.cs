/*
 * Lets work run on a CupperProcessor whose resource is one OpenedConnection, rebuilt from the
 * provider whenever it is missing or closed. The processor is started in the constructor. The two
 * sealed subclasses differ only in their Kind label.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dalsanix.Core.Tasks;

namespace Dalsanix.Data;

/// <summary>
/// DB접속 helper
/// </summary>
public abstract class DbConnectionProcessor
    : CupperProcessor<OpenedConnection> {
    private readonly ConnectionProvider _provider;
    private OpenedConnection? _conn;

    protected DbConnectionProcessor(string name, ConnectionProvider provider)
        : base(name) {
        _provider = provider;
        Start();
    }

    protected override OpenedConnection Resource {
        get {
            // A missing, closed or broken connection is replaced; the old wrapper is disposed
            // first.
            if (_conn == null || !IsOpen(_conn)) {
                _conn?.Dispose();
                _conn = new OpenedConnection(_provider.GetConnection());
            }
            return _conn;
        }
    }

    /// <summary>
    /// The wrapper's own flag is checked before the driver state; any exception while reading State
    /// counts as closed.
    /// </summary>
    private static bool IsOpen(OpenedConnection conn) {
        if (!conn.IsOpen)
            return false;
        try {
            return conn.Connection.State == ConnectionState.Open;
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// Releases the connection while idle; the next Resource read opens a fresh one.
    /// </summary>
    protected override Task OnIdleAsync() {
        _conn?.Dispose();
        _conn = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The connection is released only after base disposal completes.
    /// </summary>
    public override async ValueTask DisposeAsync() {
        await base.DisposeAsync().ConfigureAwait(false);
        _conn?.Dispose();
        _conn = null;
    }
}

public sealed class DbReaderProcessor : DbConnectionProcessor {
    public DbReaderProcessor(string name, ConnectionProvider provider)
        : base(name, provider) { }

    protected override string Kind => "DbReader";
}

public sealed class DbWriterProcessor : DbConnectionProcessor {
    public DbWriterProcessor(string name, ConnectionProvider provider)
        : base(name, provider) { }

    protected override string Kind => "DbWriter";
}
