/*
 * Holds one domain's reputation result: Reputation starts as Unknown, Score as 0, and Allowed
 * stays false until the caller sets it.
 */
using Dalsanix.Mail.Constants;

namespace Dalsanix.Mail.Models;

/// <summary>
/// ドメイン 1 件のレピュテーション判定結果。Allowed は許可済みドメインかどうかで、呼び出し側が立てる。
/// </summary>
public record DomainPolicyDTO
{
    public string Domain { get; set; } = string.Empty;
    public EnumDomainReputation Reputation { get; set; } = EnumDomainReputation.Unknown;
    public int Score { get; set; }
    public bool Allowed { get; set; }
}
