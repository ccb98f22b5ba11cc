/*
 * Read-only commands that fetch per-account data for receiving: retention info, IMAP flag state,
 * the UIDs and Message-IDs already stored, and the account's options. Each stores its arguments,
 * makes one service call on the given connection without a transaction, and returns the result.
 * Only the retention command reshapes that result.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>
/// 保持設定の判定用：UID のあるメールの (ID, UID, 受信日時の UTC ティック, スター)。
/// </summary>
public sealed class GetRetentionInfoCommand : CommandBase<OpenedConnection, List<(long MailId, string? Uid, long ReceivedAt, bool IsStarred)>>
{
    private readonly long _accountId;
    private readonly IDbMailService _dbMail;

    public GetRetentionInfoCommand(long accountId, IDbMailService dbMail)
    {
        _accountId = accountId;
        _dbMail = dbMail;
    }

    public override string Name => "GetRetentionInfo";

    protected override async Task<List<(long MailId, string? Uid, long ReceivedAt, bool IsStarred)>> RunAsync(OpenedConnection conn, CancellationToken ct)
        => (await _dbMail.GetRetentionInfoAsync(conn, _accountId, ct))
            .Select(m => (m.Id, m.ImapUid, m.ReceivedAt, m.Starred)).ToList();
}

/// <summary>
/// IMAP フラグ同期用：UID のあるメールの (ID, UID, 既読, スター)。
/// </summary>
public sealed class GetFlagSyncInfoCommand : CommandBase<OpenedConnection, List<(long MailId, string Uid, bool IsRead, bool IsStarred)>>
{
    private readonly long _accountId;
    private readonly IDbMailService _dbMail;

    public GetFlagSyncInfoCommand(long accountId, IDbMailService dbMail)
    {
        _accountId = accountId;
        _dbMail = dbMail;
    }

    public override string Name => "GetFlagSyncInfo";

    /// <summary>
    /// Passes the service list through unchanged; unlike the retention tuple, UID is non-nullable
    /// here.
    /// </summary>
    protected override async Task<List<(long MailId, string Uid, bool IsRead, bool IsStarred)>> RunAsync(OpenedConnection conn, CancellationToken ct)
        => await _dbMail.GetFlagSyncInfoAsync(conn, _accountId, ct);
}

/// <summary>
/// 受信済み UID の集合（重複受信を防ぐ）。
/// </summary>
public sealed class GetExistingUidsCommand : CommandBase<OpenedConnection, HashSet<string>>
{
    private readonly long _accountId;
    private readonly IDbMailService _dbMail;

    public GetExistingUidsCommand(long accountId, IDbMailService dbMail)
    {
        _accountId = accountId;
        _dbMail = dbMail;
    }

    public override string Name => "GetExistingUids";

    /// <summary>
    /// A HashSet lets a caller test each UID with Contains in constant average time.
    /// </summary>
    protected override Task<HashSet<string>> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.GetExistingUidsAsync(conn, _accountId, ct);
}

/// <summary>
/// 受信済み Message-ID の集合（UID の無い POP3 メールの重複判定）。
/// </summary>
public sealed class GetExistingMessageIdsCommand : CommandBase<OpenedConnection, HashSet<string>>
{
    private readonly long _accountId;
    private readonly IDbMailService _dbMail;

    public GetExistingMessageIdsCommand(long accountId, IDbMailService dbMail)
    {
        _accountId = accountId;
        _dbMail = dbMail;
    }

    public override string Name => "GetExistingMessageIds";

    protected override Task<HashSet<string>> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbMail.GetExistingMessageIdsAsync(conn, _accountId, ct);
}

/// <summary>
/// アカウントの受信設定（未登録なら null）。
/// </summary>
public sealed class GetAccountOptionsCommand : CommandBase<OpenedConnection, AccountOptionsDTO?>
{
    private readonly long _accountId;
    private readonly IDbAccountOptionsService _dbOptions;

    public GetAccountOptionsCommand(long accountId, IDbAccountOptionsService dbOptions)
    {
        _accountId = accountId;
        _dbOptions = dbOptions;
    }

    public override string Name => "GetAccountOptions";

    /// <summary>
    /// Returns null when the account has no stored options, so callers need a null check before
    /// using the result.
    /// </summary>
    protected override Task<AccountOptionsDTO?> RunAsync(OpenedConnection conn, CancellationToken ct)
        => _dbOptions.GetByAccountIdAsync(conn, _accountId, ct);
}
