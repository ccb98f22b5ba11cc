/*
 * Runs IMAP work on a shared ImapClient through the ImapProcessor owner: receiving inbox and
 * system-folder headers, fetching full mails one at a time or in bulk, deleting by retention, and
 * reading or pushing Seen/Flagged flags. ImapFolders holds the shared helpers. A mail is addressed
 * by a UID key string, which OpenForUidAsync parses back to a folder and UniqueId before opening
 * that folder. Item loops call owner.DrainHighAsync before each item. Commands given a caller
 * token link it with the stop token; FetchBody, PrefetchBodies and PushFlags let cancellation
 * through, but log other errors and return null or false, or skip the item.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

using Dalsanix.Core;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services.Imap;

namespace Dalsanix.Mail.Services.Commands.Imap;

/// <summary>
/// IMAP の UID とフォルダの対応。IMAP の UID はフォルダごとの番号なので、INBOX 以外のメールは
/// "フォルダ名:UID" の形で保存し、アカウント内で重複しないようにする（INBOX は UID そのまま）。
/// </summary>
internal static class ImapFolders
{
    /// <summary>
    /// Example: UID 42 in INBOX gives "42", while UID 42 in a folder named Archive gives
    /// "Archive:42"; the INBOX test ignores case.
    /// </summary>
    public static string UidKey(IMailFolder folder, UniqueId uid)
        => string.Equals(folder.FullName, "INBOX", StringComparison.OrdinalIgnoreCase) ? uid.Id.ToString() : $"{folder.FullName}:{uid.Id}";

    /// <summary>UID キーを (フォルダ名（INBOX は null）, UID) に分ける。</summary>
    public static bool TryParseUidKey(string key, out string? folderName, out UniqueId uid)
    {
        // The split is at the last colon, so a folder name containing ':' stays whole.
        // "Archive:42" gives folder "Archive" and UID 42, while "42" has no colon and gives a null
        // folder, meaning INBOX.
        var sep = key.LastIndexOf(':');
        folderName = sep < 0 ? null : key.Substring(0, sep);
        // Non-numeric text and UID 0 both fail, leaving uid as UniqueId.Invalid. For "Archive:x",
        // folderName is still set even though false is returned.
        var ok = uint.TryParse(sep < 0 ? key : key.Substring(sep + 1), out var id) && id > 0;
        uid = ok ? new UniqueId(id) : UniqueId.Invalid;
        return ok;
    }

    /// <summary>UID キーのフォルダを指定アクセスで開き、(フォルダ, UID) を返す。解釈できないキーは null。</summary>
    public static async Task<(IMailFolder Folder, UniqueId Uid)?> OpenForUidAsync(ImapProcessor owner, ImapClient client, string key,
        FolderAccess access, CancellationToken ct)
    {
        if (!TryParseUidKey(key, out var folderName, out var uid)) return null;
        // An INBOX key is handed to owner.EnsureInboxAsync with the requested access. Other
        // folders need the client connected before GetFolderAsync.
        if (folderName == null) return (await owner.EnsureInboxAsync(access, ct).ConfigureAwait(false), uid);
        await owner.EnsureConnectedAsync(ct).ConfigureAwait(false);
        var folder = await client.GetFolderAsync(folderName, ct).ConfigureAwait(false);
        // An open folder is reused unless ReadWrite is asked for and it is open in another mode. A
        // ReadOnly request accepts a folder already open read-write.
        if (!folder.IsOpen || (access == FolderAccess.ReadWrite && folder.Access != FolderAccess.ReadWrite))
            await folder.OpenAsync(access, ct).ConfigureAwait(false);
        return (folder, uid);
    }

    /// <summary>システムフォルダを探す。SPECIAL-USE 属性を優先し、無ければよく使われる名前で探す。見つからなければ null。</summary>
    public static async Task<IMailFolder?> FindSystemFolderAsync(ImapClient client, EnumImapSystemFolder folder, CancellationToken ct)
    {
        // Any value other than Sent or Trash maps to Junk, both here and in the name list below.
        var special = folder switch
        {
            EnumImapSystemFolder.Sent => SpecialFolder.Sent,
            EnumImapSystemFolder.Trash => SpecialFolder.Trash,
            _ => SpecialFolder.Junk,
        };
        // The special-use lookup is tried only when the server advertises SPECIAL-USE or XLIST; a
        // null result falls through to the name search.
        if ((client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
        {
            var f = client.GetFolder(special);
            if (f != null) return f;
        }
        string[] names = folder switch
        {
            EnumImapSystemFolder.Sent => ["Sent", "Sent Items", "Sent Messages", "Sent Mail", "送信済み", "送信済みアイテム"],
            EnumImapSystemFolder.Trash => ["Trash", "Deleted Items", "Deleted Messages", "ゴミ箱", "ごみ箱", "削除済みアイテム"],
            _ => ["Junk", "Spam", "Junk E-mail", "Junk Email", "迷惑メール"],
        };
        // Only the first personal namespace is listed. Names are tried in list order, so an
        // earlier name wins when several exist. Matching is case-insensitive on the short Name,
        // not FullName.
        var all = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: ct).ConfigureAwait(false);
        foreach (var name in names)
        {
            var match = all.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>開いているフォルダのヘッダを取得し、未知の UID だけをヘッダ専用 DTO にしてコールバックへ渡す。</summary>
    public static async Task<int> ReceiveHeadersAsync(ImapProcessor owner, ImapClient client, IMailFolder folder, ISet<string> existingUids,
        Func<EmailDTO, Task> onReceived, string accountName, CancellationToken ct)
    {
        // The connection is kept between receives; NOOP makes the server report mail that arrived since the folder was opened.
        await client.NoOpAsync(ct).ConfigureAwait(false);
        // An empty folder returns 0 without fetching. Otherwise the range 0 to -1 asks for every
        // message from the first to the last.
        if (folder.Count == 0) return 0;
        var summaries = await folder.FetchAsync(0, -1,
            new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Headers), ct).ConfigureAwait(false);
        int received = 0, total = summaries.Count;
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            await owner.DrainHighAsync(ct).ConfigureAwait(false);
            // Progress is raised for every summary, including ones skipped as known, so it ends at
            // total of total.
            owner.RaiseProgress(accountName, i + 1, total);
            var s = summaries[i];
            var key = UidKey(folder, s.UniqueId);
            // existingUids is only read here, never added to, so the caller's set must hold keys
            // in UidKey form for skipping to work.
            if (existingUids.Contains(key)) continue;
            try
            {
                // A summary without flags counts as unread and unstarred.
                var flags = s.Flags ?? MessageFlags.None;
                var email = ImapProtocol.BuildHeaderEmail(s.Headers, owner.AccountId, key) with
                {
                    IsRead = flags.HasFlag(MessageFlags.Seen),
                    IsStarred = flags.HasFlag(MessageFlags.Flagged),
                };
                await onReceived(email).ConfigureAwait(false);
                // A message is counted only when its callback returns without throwing. A failure
                // is logged and the loop continues, so one bad message does not stop the rest.
                received++;
            }
            catch (Exception ex) { CpLog.Err($"[IMAP4]メールの受信に失敗(acct={owner.AccountId}, folder={folder.FullName}, uid={key}): {ex.Message}", ex); }
        }
        CpLog.Debug($"[IMAP4]受信完了(acct={owner.AccountId}, folder={folder.FullName}): 新規 {received} 件 / サーバー総数 {total} 件");
        return received;
    }

    /// <summary>UID キーのメールを丸ごと取得して EmailDTO にする。見つからなければ null。</summary>
    public static async Task<EmailDTO?> FetchFullAsync(ImapProcessor owner, ImapClient client, string key, CancellationToken ct)
    {
        // ReadOnly is enough for reading; a folder already open read-write is kept as it is.
        var opened = await OpenForUidAsync(owner, client, key, FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        if (opened == null) { CpLog.Warn($"[IMAP4]本文取得: UID {key} を解釈できません。"); return null; }
        var (folder, uid) = opened.Value;
        // The raw stream is disposed when the method returns. RawMessageLoader parses it and
        // yields the origin hash that goes into the DTO.
        await using var raw = await folder.GetStreamAsync(uid, ct).ConfigureAwait(false);
        var (message, originHash) = await RawMessageLoader.LoadWithHashAsync(raw, ct).ConfigureAwait(false);
        return await ImapProtocol.BuildFullEmailAsync(message, owner.AccountId, key, originHash).ConfigureAwait(false);
    }
}

/// <summary>指定 UID の本文を取得する（高優先度）。</summary>
internal sealed class ImapFetchBodyCommand : CommandBase<ImapClient, EmailDTO?>
{
    private readonly ImapProcessor _owner;
    private readonly string _uid;
    private readonly CancellationToken _callerCt;

    public ImapFetchBodyCommand(ImapProcessor owner, string uid, CancellationToken callerCt)
        { _owner = owner; _uid = uid; _callerCt = callerCt; }
    public override string Name => "FetchBody";
    public override CommandPriority Priority => CommandPriority.High;

    protected override async Task<EmailDTO?> RunAsync(ImapClient client, CancellationToken stopToken)
    {
        // Linking lets either the caller's token or the processor's stop token cancel the fetch.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        try
        {
            CpLog.Debug($"[IMAP4]本文取得開始(acct={_owner.AccountId}, uid={_uid})");
            // Cancellation propagates. Any other failure is logged and returns null, the same
            // result as an unparsable key.
            return await ImapFolders.FetchFullAsync(_owner, client, _uid, linked.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { CpLog.Err($"[IMAP4]本文取得に失敗(acct={_owner.AccountId}, uid={_uid}): {ex.Message}", ex); return null; }
    }
}

/// <summary>受信トレイのヘッダを受信する。</summary>
internal sealed class ImapReceiveHeadersCommand : CommandBase<ImapClient, int>
{
    private readonly ImapProcessor _owner;
    private readonly ISet<string> _existingUids;
    private readonly Func<EmailDTO, Task> _onReceived;
    private readonly string _accountName;

    public ImapReceiveHeadersCommand(ImapProcessor owner, ISet<string> existingUids, Func<EmailDTO, Task> onReceived, string accountName)
        { _owner = owner; _existingUids = existingUids; _onReceived = onReceived; _accountName = accountName; }
    public override string Name => "ReceiveHeaders";

    protected override async Task<int> RunAsync(ImapClient client, CancellationToken ct)
    {
        var inbox = await _owner.EnsureInboxAsync(ct).ConfigureAwait(false);
        return await ImapFolders.ReceiveHeadersAsync(_owner, client, inbox, _existingUids, _onReceived, _accountName, ct).ConfigureAwait(false);
    }
}

/// <summary>システムフォルダ（送信済み / ゴミ箱 / 迷惑メール）のヘッダを受信する。フォルダが無ければ 0 件。</summary>
internal sealed class ImapReceiveSystemFolderCommand : CommandBase<ImapClient, int>
{
    private readonly ImapProcessor _owner;
    private readonly EnumImapSystemFolder _folder;
    private readonly ISet<string> _existingUids;
    private readonly Func<EmailDTO, Task> _onReceived;
    private readonly string _accountName;

    public ImapReceiveSystemFolderCommand(ImapProcessor owner, EnumImapSystemFolder folder, ISet<string> existingUids,
        Func<EmailDTO, Task> onReceived, string accountName)
        { _owner = owner; _folder = folder; _existingUids = existingUids; _onReceived = onReceived; _accountName = accountName; }
    public override string Name => $"ReceiveSystemFolder({_folder})";

    protected override async Task<int> RunAsync(ImapClient client, CancellationToken ct)
    {
        // Connecting first matters because FindSystemFolderAsync reads Capabilities and
        // PersonalNamespaces from the live client.
        await _owner.EnsureConnectedAsync(ct).ConfigureAwait(false);
        var folder = await ImapFolders.FindSystemFolderAsync(client, _folder, ct).ConfigureAwait(false);
        if (folder == null) { CpLog.Debug($"[IMAP4]システムフォルダ {_folder} がサーバーにありません(acct={_owner.AccountId})。"); return 0; }
        // The folder is opened only when closed; an already open folder keeps whatever access mode
        // it has.
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        return await ImapFolders.ReceiveHeadersAsync(_owner, client, folder, _existingUids, _onReceived, _accountName, ct).ConfigureAwait(false);
    }
}

/// <summary>指定メール群の本文を先読み取得し、取得できた分をローカル ID と共にコールバックへ渡す。</summary>
internal sealed class ImapPrefetchBodiesCommand : CommandBase<ImapClient, int>
{
    private readonly ImapProcessor _owner;
    private readonly IReadOnlyList<(long Id, string Uid)> _targets;
    private readonly Func<long, EmailDTO, Task> _onFetched;
    private readonly CancellationToken _callerCt;

    public ImapPrefetchBodiesCommand(ImapProcessor owner, IReadOnlyList<(long Id, string Uid)> targets,
        Func<long, EmailDTO, Task> onFetched, CancellationToken callerCt)
        { _owner = owner; _targets = targets; _onFetched = onFetched; _callerCt = callerCt; }
    public override string Name => "PrefetchBodies";

    protected override async Task<int> RunAsync(ImapClient client, CancellationToken stopToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var ct = linked.Token;
        int fetched = 0;
        // Each target pairs a local mail ID with its UID key, and the ID is handed back with the
        // fetched mail.
        foreach (var (id, uid) in _targets)
        {
            ct.ThrowIfCancellationRequested();
            await _owner.DrainHighAsync(ct).ConfigureAwait(false);
            try
            {
                var email = await ImapFolders.FetchFullAsync(_owner, client, uid, ct).ConfigureAwait(false);
                // A null result, meaning an unparsable key, is skipped without counting. Other
                // errors are logged per target so the rest still run.
                if (email == null) continue;
                await _onFetched(id, email).ConfigureAwait(false);
                fetched++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { CpLog.Err($"[IMAP4]先読みに失敗(acct={_owner.AccountId}, uid={uid}): {ex.Message}", ex); }
        }
        return fetched;
    }
}

/// <summary>保持設定で削除対象となった受信トレイのメールを、本文を保存させてからサーバから削除する。</summary>
internal sealed class ImapApplyRetentionCommand : CommandBase<ImapClient, int>
{
    private readonly ImapProcessor _owner;
    private readonly Func<string, bool> _shouldDelete;
    private readonly Func<EmailDTO, Task> _saveBeforeDelete;
    private readonly CancellationToken _callerCt;

    public ImapApplyRetentionCommand(ImapProcessor owner, Func<string, bool> shouldDelete, Func<EmailDTO, Task> saveBeforeDelete,
        CancellationToken callerCt)
        { _owner = owner; _shouldDelete = shouldDelete; _saveBeforeDelete = saveBeforeDelete; _callerCt = callerCt; }
    public override string Name => "ApplyRetention";

    protected override async Task<int> RunAsync(ImapClient client, CancellationToken stopToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var ct = linked.Token;
        // ReadWrite is needed to set \Deleted and expunge. Only INBOX is searched, so each key is
        // the plain UID number, matching UidKey's INBOX form.
        var inbox = await _owner.EnsureInboxAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
        var uids = await inbox.SearchAsync(SearchQuery.All, ct).ConfigureAwait(false);
        var deleted = new List<UniqueId>();
        try
        {
            foreach (var uid in uids)
            {
                ct.ThrowIfCancellationRequested();
                // Built the same way UidKey builds INBOX keys, so the caller's predicate sees the
                // same strings that were stored.
                var key = uid.Id.ToString();
                if (!_shouldDelete(key)) continue;
                // The full mail is saved first; a failed save throws and keeps the server copy.
                await using (var raw = await inbox.GetStreamAsync(uid, ct).ConfigureAwait(false))
                {
                    var (message, originHash) = await RawMessageLoader.LoadWithHashAsync(raw, ct).ConfigureAwait(false);
                    var email = await ImapProtocol.BuildFullEmailAsync(message, _owner.AccountId, key, originHash).ConfigureAwait(false);
                    await _saveBeforeDelete(email).ConfigureAwait(false);
                }
                // Flagging happens only after the save callback returns. The UID is recorded so
                // the finally block can expunge it.
                await inbox.AddFlagsAsync(uid, MessageFlags.Deleted, true, ct).ConfigureAwait(false);
                deleted.Add(uid);
            }
        }
        finally
        {
            // Only the messages flagged here are expunged (UIDPLUS); without it the whole folder is expunged.
            if (deleted.Count > 0)
            {
                // CancellationToken.None lets the expunge finish even when the loop ended by
                // cancellation or an error, so messages already saved and flagged are still
                // removed.
                if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await inbox.ExpungeAsync(deleted, CancellationToken.None).ConfigureAwait(false);
                else await inbox.ExpungeAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        CpLog.Debug($"[IMAP4]保持設定による削除(acct={_owner.AccountId}): {deleted.Count} 件");
        // The count is the number of messages flagged and expunged. It is reached only when no
        // exception left the loop.
        return deleted.Count;
    }
}

/// <summary>受信トレイの指定 UID のフラグ（既読／スター）を取得する。解釈できない UID は結果に含めない。</summary>
internal sealed class ImapFetchFlagsCommand : CommandBase<ImapClient, Dictionary<string, (bool, bool)>>
{
    private readonly ImapProcessor _owner;
    private readonly IReadOnlyCollection<string> _uids;
    private readonly CancellationToken _callerCt;

    public ImapFetchFlagsCommand(ImapProcessor owner, IReadOnlyCollection<string> uids, CancellationToken callerCt)
        { _owner = owner; _uids = uids; _callerCt = callerCt; }
    public override string Name => "FetchFlags";

    protected override async Task<Dictionary<string, (bool, bool)>> RunAsync(ImapClient client, CancellationToken stopToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var result = new Dictionary<string, (bool, bool)>();
        var wanted = new List<UniqueId>();
        foreach (var key in _uids)
            if (ImapFolders.TryParseUidKey(key, out var folderName, out var uid) && folderName == null) wanted.Add(uid);
        // Returning here avoids opening the inbox when nothing is wanted.
        if (wanted.Count == 0) return result;

        var inbox = await _owner.EnsureInboxAsync(linked.Token).ConfigureAwait(false);
        var summaries = await inbox.FetchAsync(wanted, new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Flags), linked.Token)
                                   .ConfigureAwait(false);
        foreach (var s in summaries)
        {
            var flags = s.Flags ?? MessageFlags.None;
            // Keys are rebuilt from the server UID, so they match the plain-number keys passed in;
            // a UID the server no longer has is simply absent. The tuple is (Seen, Flagged).
            result[s.UniqueId.Id.ToString()] = (flags.HasFlag(MessageFlags.Seen), flags.HasFlag(MessageFlags.Flagged));
        }
        return result;
    }
}

/// <summary>既読／スターをサーバへ反映する。null の項目は変更しない。失敗は false。</summary>
internal sealed class ImapPushFlagsCommand : CommandBase<ImapClient, bool>
{
    private readonly ImapProcessor _owner;
    private readonly string _uid;
    private readonly bool? _seen;
    private readonly bool? _starred;
    private readonly CancellationToken _callerCt;

    public ImapPushFlagsCommand(ImapProcessor owner, string uid, bool? seen, bool? starred, CancellationToken callerCt)
        { _owner = owner; _uid = uid; _seen = seen; _starred = starred; _callerCt = callerCt; }
    public override string Name => "PushFlags";

    protected override async Task<bool> RunAsync(ImapClient client, CancellationToken stopToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callerCt, stopToken);
        var ct = linked.Token;
        try
        {
            // ReadWrite is requested because flags change; OpenForUidAsync reopens a folder that
            // is open in another mode.
            var opened = await ImapFolders.OpenForUidAsync(_owner, client, _uid, FolderAccess.ReadWrite, ct).ConfigureAwait(false);
            if (opened == null) return false;
            var (folder, uid) = opened.Value;
            // Each flag is set or cleared separately. If the second call throws, the first change
            // stays on the server and false is returned.
            if (_seen is bool seen)
            {
                if (seen) await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, ct).ConfigureAwait(false);
                else await folder.RemoveFlagsAsync(uid, MessageFlags.Seen, true, ct).ConfigureAwait(false);
            }
            if (_starred is bool starred)
            {
                if (starred) await folder.AddFlagsAsync(uid, MessageFlags.Flagged, true, ct).ConfigureAwait(false);
                else await folder.RemoveFlagsAsync(uid, MessageFlags.Flagged, true, ct).ConfigureAwait(false);
            }
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { CpLog.Warn($"[IMAP4]フラグの反映に失敗(acct={_owner.AccountId}, uid={_uid}): {ex.Message}"); return false; }
    }
}
