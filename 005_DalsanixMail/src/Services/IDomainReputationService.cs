using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// Checks domains and URLs against reputation data.
/// </summary>
public interface IDomainReputationService
{
    /// <summary>
    /// Check this before evaluating; UpdateAsync reports Unavailable separately from Failed.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Returns a policy keyed by string, one for each domain.
    /// </summary>
    Task<Dictionary<string, DomainPolicyDTO>> EvaluateAsync(
        IReadOnlyCollection<string> domains,
        IReadOnlyCollection<string> urls,
        CancellationToken cancellationToken = default);

    Task<ReputationUpdateResult> UpdateAsync(CancellationToken cancellationToken = default);
}
