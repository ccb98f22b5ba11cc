/*
 * Immutable result of a reputation update: a status, a message and a nullable database version.
 */
using Dalsanix.Mail.Constants;

namespace Dalsanix.Mail.Models
{
    public sealed record ReputationUpdateResult
    {
        public EnumReputationUpdateStatus Status { get; init; }
        public string Message { get; init; } = string.Empty;
        public long? DbVersion { get; init; }
    }
}
