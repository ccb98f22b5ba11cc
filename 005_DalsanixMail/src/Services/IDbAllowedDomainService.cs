/*
 * Keeps a set of allowed domains. Callers can check one domain, add one, or read all of them as a
 * HashSet and test many domains in memory.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services;

public interface IDbAllowedDomainService
{
    Task<bool> IsAllowedAsync(OpenedConnection conn, string domain, CancellationToken cancellationToken = default);
    Task AddAsync(OpenedConnection conn, string domain, CancellationToken cancellationToken = default);
    Task<HashSet<string>> GetAllAsync(OpenedConnection conn, CancellationToken cancellationToken = default);
}
