/*
 * Status values for a domain reputation update; Updated is the default value.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumReputationUpdateStatus
{
    Updated,
    NoUpdate,
    Unavailable,
    Failed,
    FetchFailed,
}
