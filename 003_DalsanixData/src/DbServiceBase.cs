/*
 * Base service that keeps a connection provider; subclasses get a Transaction over a new provider
 * connection.
 */
using Dalsanix.Core.DI;

namespace Dalsanix.Data;

/// <summary>
/// 데이터베이스 서비스 : 기본 서비스
/// </summary>
public class DbServiceBase : Service {
    private readonly ConnectionProvider _provider;

    public DbServiceBase(ConnectionProvider provider) {
        _provider = provider;
    }

    protected Transaction BeginTransaction()
        => new Transaction(_provider.GetConnection());
}
