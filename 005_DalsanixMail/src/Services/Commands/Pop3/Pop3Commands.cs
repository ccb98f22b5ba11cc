/*
 * Wraps POP3 work for one account as queued commands, each running against the Pop3Client handed
 * in by the owning Pop3Processor. Every command opens a session through the owner and reads the
 * server's UID list once. It then maps each UID to its message index by position, so an index is
 * only meaningful inside that session. FetchBody runs at high priority; the three loops call the
 * owner's DrainHighAsync before each item's server request. Bodies are parsed by RawMessageLoader,
 * turned into EmailDTOs by Pop3Protocol, and handed out through caller-supplied callbacks.
 */
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Search;

using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Pop3;

/// <summary>指定 UID の本文を取得する（高優先度）。</summary>
internal sealed class FetchBodyCommand : CommandBase<Pop3Client, EmailDTO?>
{
    private readonly Dalsanix.Mail.Services.Pop3.Pop3Processor _owner;
    private readonly string _uid;
    private readonly CancellationToken _callerCt;

    public FetchBodyCommand(Dalsanix.Mail.Services.Pop3.Pop3Processor owner, string uid, CancellationToken callerCt)
        { _owner = owner; _uid = uid; _callerCt = callerCt; }
    public override string Name => "FetchBody";
    public override CommandPriority Priority => CommandPriority.High;

    protected override async Task<EmailDTO?> RunAsync(Pop3Client client, CancellationToken stopToken)
    {
        // The work stops when either the caller's token or the processor's stop token is
        // cancelled; the linked source is disposed when RunAsync returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var ct = linked.Token;
        // Any failure, cancellation included, is logged by the catch below and also yields null,
        // so the result alone does not distinguish a missing UID from an error.
        try
        {
            CpLog.Debug($"[POP3]本文取得開始(acct={_owner.AccountId}, uid={_uid})");
            await using var session = await _owner.BeginSessionAsync(ct).ConfigureAwait(false);
            var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
            // IndexOf turns the UID into the zero-based index the client expects: with UIDs ["a",
            // "b", "c"] and _uid "b", i is 1 and message 1 is downloaded.
            var i = uids.IndexOf(_uid);
            if (i < 0) { CpLog.Warn($"[POP3]本文取得: UID {_uid} がサーバーに見つかりません。"); return null; }
            await using var raw = await client.GetStreamAsync(i, cancellationToken: ct).ConfigureAwait(false);
            // The raw stream is parsed and hashed in one pass, and the hash is carried into the
            // DTO as originHash.
            var (message, originHash) = await RawMessageLoader.LoadWithHashAsync(raw, ct).ConfigureAwait(false);
            return await Dalsanix.Mail.Services.Pop3.Pop3Protocol.BuildFullEmailAsync(message, _owner.AccountId, _uid, originHash).ConfigureAwait(false);
        }
        catch (Exception ex) { CpLog.Err($"[POP3]本文取得に失敗(acct={_owner.AccountId}, uid={_uid}): {ex.Message}", ex); return null; }
    }
}

/// <summary>POP3 受信（ヘッダだけ取得して一覧用 DTO を作る）。</summary>
internal sealed class ReceiveHeadersCommand : CommandBase<Pop3Client, int>
{
    private readonly Dalsanix.Mail.Services.Pop3.Pop3Processor _owner;
    /// <summary>
    /// Both sets are only read here; they decide which server messages are treated as already known
    /// locally.
    /// </summary>
    private readonly ISet<string> _existingUids;
    private readonly ISet<string> _existingMessageIds;
    private readonly Func<EmailDTO, Task> _onReceived;
    private readonly string _accountName;

    public ReceiveHeadersCommand(Dalsanix.Mail.Services.Pop3.Pop3Processor owner, ISet<string> existingUids, ISet<string> existingMessageIds,
        Func<EmailDTO, Task> onReceived, string accountName)
        { _owner = owner; _existingUids = existingUids; _existingMessageIds = existingMessageIds; _onReceived = onReceived; _accountName = accountName; }
    public override string Name => "ReceiveHeaders";

    protected override async Task<int> RunAsync(Pop3Client client, CancellationToken ct)
    {
        int received = 0;
        await using var session = await _owner.BeginSessionAsync(ct).ConfigureAwait(false);
        // The loop bound is the server's message count, not the UID list length; positions past
        // the end of the list get an empty UID and fall back to the Message-ID check.
        var total = client.Count;
        var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
        int skipped = 0;
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            await _owner.DrainHighAsync(ct).ConfigureAwait(false);
            var uid = i < uids.Count ? uids[i] : string.Empty;
            // Progress is reported for every position, skipped ones included: with 10 messages the
            // first pass reports 1 of 10 and the last 10 of 10.
            _owner.RaiseProgress(_accountName, i + 1, total);
            // A known UID is skipped without downloading its headers.
            if (!string.IsNullOrEmpty(uid) && _existingUids.Contains(uid)) { skipped++; continue; }
            try
            {
                var headers = await client.GetMessageHeadersAsync(i, ct).ConfigureAwait(false);
                var email = Dalsanix.Mail.Services.Pop3.Pop3Protocol.BuildHeaderEmail(headers, _owner.AccountId, uid);
                // The Message-ID check applies only when there is no UID; a message with a new UID
                // is passed on even if its Message-ID is already known.
                if (string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(email.MessageId) && _existingMessageIds.Contains(email.MessageId)) { skipped++; continue; }
                CpLog.Debug($"[POP3]新規判定(acct={_owner.AccountId}, index={i}, uid=\"{uid}\", messageId=\"{email.MessageId}\")");
                // Only messages that reach the callback are counted. A failure in header fetch,
                // DTO building or the callback is logged by the catch below, and the loop moves on
                // to the next index. A cancellation raised here is caught the same way and then
                // thrown by the check at the top of the next pass.
                await _onReceived(email).ConfigureAwait(false);
                received++;
            }
            catch (Exception ex) { CpLog.Err($"[POP3]メールの受信に失敗(acct={_owner.AccountId}): {ex.Message}", ex); }
        }
        CpLog.Debug($"[POP3]受信完了(acct={_owner.AccountId}): 新規 {received} 件 / スキップ {skipped} 件 / サーバー総数 {total} 件");
        return received;
    }
}

/// <summary>指定メール群の本文を先読み取得し、取得できた分をローカル ID と共にコールバックへ渡す。</summary>
internal sealed class PrefetchBodiesCommand : CommandBase<Pop3Client, int>
{
    private readonly Dalsanix.Mail.Services.Pop3.Pop3Processor _owner;
    /// <summary>
    /// Each target pairs a local row Id with its server UID; the Id is only handed back through
    /// _onFetched.
    /// </summary>
    private readonly IReadOnlyList<(long Id, string Uid)> _targets;
    private readonly Func<long, EmailDTO, Task> _onFetched;
    private readonly CancellationToken _callerCt;

    public PrefetchBodiesCommand(Dalsanix.Mail.Services.Pop3.Pop3Processor owner, IReadOnlyList<(long Id, string Uid)> targets,
        Func<long, EmailDTO, Task> onFetched, CancellationToken callerCt)
        { _owner = owner; _targets = targets; _onFetched = onFetched; _callerCt = callerCt; }
    public override string Name => "PrefetchBodies";

    protected override async Task<int> RunAsync(Pop3Client client, CancellationToken stopToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var ct = linked.Token;
        int fetched = 0;
        await using var session = await _owner.BeginSessionAsync(ct).ConfigureAwait(false);
        var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
        foreach (var (id, uid) in _targets)
        {
            ct.ThrowIfCancellationRequested();
            await _owner.DrainHighAsync(ct).ConfigureAwait(false);
            var i = uids.IndexOf(uid);
            // A target whose UID is no longer on the server is logged and skipped without being
            // counted.
            if (i < 0) { CpLog.Warn($"[POP3]先読み: UID {uid} がサーバーに見つかりません。"); continue; }
            // Per-target failures are logged and the next target is tried. The filter on the catch
            // lets cancellation escape, so a cancelled prefetch ends with an exception instead of
            // a partial count.
            try
            {
                await using var raw = await client.GetStreamAsync(i, cancellationToken: ct).ConfigureAwait(false);
                var (message, originHash) = await RawMessageLoader.LoadWithHashAsync(raw, ct).ConfigureAwait(false);
                var email = await Dalsanix.Mail.Services.Pop3.Pop3Protocol.BuildFullEmailAsync(message, _owner.AccountId, uid, originHash).ConfigureAwait(false);
                await _onFetched(id, email).ConfigureAwait(false);
                fetched++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { CpLog.Err($"[POP3]先読みに失敗(acct={_owner.AccountId}, uid={uid}): {ex.Message}", ex); }
        }
        return fetched;
    }
}

/// <summary>保持設定で削除対象となった UID を、本文を保存させてからサーバから削除する（QUIT で確定）。</summary>
internal sealed class ApplyRetentionCommand : CommandBase<Pop3Client, int>
{
    private readonly Dalsanix.Mail.Services.Pop3.Pop3Processor _owner;
    private readonly Func<string, bool> _shouldDelete;
    private readonly Func<EmailDTO, Task> _saveBeforeDelete;
    private readonly CancellationToken _callerCt;

    public ApplyRetentionCommand(Dalsanix.Mail.Services.Pop3.Pop3Processor owner, Func<string, bool> shouldDelete,
        Func<EmailDTO, Task> saveBeforeDelete, CancellationToken callerCt)
        { _owner = owner; _shouldDelete = shouldDelete; _saveBeforeDelete = saveBeforeDelete; _callerCt = callerCt; }
    public override string Name => "ApplyRetention";

    protected override async Task<int> RunAsync(Pop3Client client, CancellationToken stopToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var ct = linked.Token;
        int deleted = 0;
        await using var session = await _owner.BeginSessionAsync(ct).ConfigureAwait(false);
        var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
        // Every server position is visited; an empty UID is never deleted, since there is nothing
        // to pass to the predicate.
        for (int i = 0; i < uids.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            await _owner.DrainHighAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(uids[i]) || !_shouldDelete(uids[i])) continue;
            // The full mail is saved first; a failed save keeps the server copy.
            await using (var raw = await client.GetStreamAsync(i, cancellationToken: ct).ConfigureAwait(false))
            {
                var (message, originHash) = await RawMessageLoader.LoadWithHashAsync(raw, ct).ConfigureAwait(false);
                var email = await Dalsanix.Mail.Services.Pop3.Pop3Protocol.BuildFullEmailAsync(message, _owner.AccountId, uids[i], originHash).ConfigureAwait(false);
                // If this save throws, the exception leaves RunAsync before DeleteMessageAsync,
                // and the remaining UIDs are not visited in this run.
                await _saveBeforeDelete(email).ConfigureAwait(false);
            }
            // The same index i serves for download and delete. Under POP3 a delete only marks the
            // message until QUIT, so later indexes in this loop still refer to the same messages.
            await client.DeleteMessageAsync(i, ct).ConfigureAwait(false);
            deleted++;
        }
        CpLog.Debug($"[POP3]保持設定による削除(acct={_owner.AccountId}): {deleted} 件");
        return deleted;
    }
}
