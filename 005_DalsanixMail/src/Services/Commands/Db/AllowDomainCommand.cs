/*
 * Records one domain through the allowed-domain service on the connection passed to RunAsync,
 * wrapping the call as a named command whose result is a bool.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 도메인 허용 커맨드
/// </summary>
public sealed class AllowDomainCommand : CommandBase<OpenedConnection, bool>
{
    private readonly string _domain;
    private readonly IDbAllowedDomainService _dbAllowed;

    public AllowDomainCommand(string domain, IDbAllowedDomainService dbAllowed)
    {
        _domain    = domain;
        _dbAllowed = dbAllowed;
    }

    public override string Name => "AllowDomain";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        await _dbAllowed.AddAsync(conn, _domain, ct);
        // True means only that AddAsync finished without throwing; failures reach the caller as
        // exceptions, not as false.
        return true;
    }
}
