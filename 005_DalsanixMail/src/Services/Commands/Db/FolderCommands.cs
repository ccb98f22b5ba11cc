/*
 * Database commands that change folders and their rules, each running against an open connection
 * inside one transaction begun at the start of RunAsync. Work is committed only after every
 * service call returns. Any exception, including the commands' own InvalidOperationException
 * checks, rolls the transaction back and is rethrown, so multi-step commands such as creating a
 * view folder with its rules never leave half their writes behind. Name gives each command a fixed
 * label.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>システムフォルダ（受信トレイ等）を存在保証する。</summary>
public sealed class EnsureSystemFoldersCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _accountId;
    private readonly IDbFolderService _dbFolder;

    public EnsureSystemFoldersCommand(long accountId, IDbFolderService dbFolder)
    {
        _accountId = accountId;
        _dbFolder = dbFolder;
    }

    public override string Name => "EnsureSystemFolders";

    /// <summary>
    /// Returns true whenever the service call completes; a failure shows up only as an exception.
    /// </summary>
    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            await _dbFolder.EnsureSystemFoldersAsync(conn, _accountId, ct).ConfigureAwait(false);
            trans.Commit();
            return true;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>ビューフォルダを作成し、付随する条件を保存する。</summary>
public sealed class CreateViewFolderCommand : CommandBase<OpenedConnection, long>
{
    private readonly FolderDTO _folder;
    private readonly IReadOnlyList<FolderRuleDTO> _rules;
    private readonly IDbFolderService _dbFolder;
    private readonly IDbFolderRuleService _dbFolderRule;

    public CreateViewFolderCommand(
        FolderDTO folder,
        IReadOnlyList<FolderRuleDTO> rules,
        IDbFolderService dbFolder,
        IDbFolderRuleService dbFolderRule)
    {
        _folder = folder;
        // A null rule list becomes empty, so RunAsync still calls ReplaceForFolderAsync for the
        // new folder, with no rules.
        _rules = rules ?? new List<FolderRuleDTO>();
        _dbFolder = dbFolder;
        _dbFolderRule = dbFolderRule;
    }

    public override string Name => "CreateViewFolder";

    protected override async Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // The folder is inserted first because its new ID is the key the rules are stored
            // under.
            var folderId = await _dbFolder.InsertAsync(conn, _folder, ct).ConfigureAwait(false);
            await _dbFolderRule.ReplaceForFolderAsync(conn, folderId, _rules, ct).ConfigureAwait(false);
            trans.Commit();
            return folderId;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>ビューフォルダを削除する（管理ビューは削除不可）。</summary>
public sealed class DeleteViewFolderCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _folderId;
    private readonly IDbFolderService _dbFolder;
    private readonly IDbFolderRuleService _dbFolderRule;

    public DeleteViewFolderCommand(
        long folderId,
        IDbFolderService dbFolder,
        IDbFolderRuleService dbFolderRule)
    {
        _folderId = folderId;
        _dbFolder = dbFolder;
        _dbFolderRule = dbFolderRule;
    }

    public override string Name => "DeleteViewFolder";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // The child check runs inside the transaction before any delete; the throw lands in
            // the catch, so nothing is changed.
            if (await _dbFolder.HasChildrenAsync(conn, _folderId, ct).ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    $"子フォルダがあるため削除できません (ID={_folderId})。先に子のビューを削除してください。");
            }

            var deleted = await _dbFolder.DeleteViewFolderAsync(conn, _folderId, ct).ConfigureAwait(false);
            // When DeleteViewFolderAsync reports false, the rules are left untouched and the
            // transaction is still committed, so the caller gets false rather than an exception.
            if (deleted)
            {
                await _dbFolderRule.DeleteByFolderAsync(conn, _folderId, ct).ConfigureAwait(false);
            }
            trans.Commit();
            return deleted;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>
/// ビューフォルダ編集ウィザードの「条件を保存」相当。
/// folders_条件 を folder_id で全削除してから rules を入れ直す（管理ビュー＝システムフォルダは拒否、他は通過）。
/// </summary>
public sealed class ReplaceFolderRulesCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _folderId;
    private readonly IReadOnlyList<FolderRuleDTO> _rules;
    private readonly IDbFolderRuleService _dbFolderRule;
    /// <summary>
    /// Optional; when it is null, the system-folder guard in RunAsync is skipped and the rules of
    /// any folder can be replaced.
    /// </summary>
    private readonly IDbFolderService? _dbFolder;

    public ReplaceFolderRulesCommand(
        long folderId,
        IReadOnlyList<FolderRuleDTO> rules,
        IDbFolderRuleService dbFolderRule,
        IDbFolderService? dbFolder = null)
    {
        _folderId = folderId;
        _rules = rules ?? new List<FolderRuleDTO>();
        _dbFolderRule = dbFolderRule;
        _dbFolder = dbFolder;
    }

    public override string Name => "ReplaceFolderRules";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // Checked before the replace so that a system folder's rules are never deleted; the
            // thrown exception goes to the catch and rolls back.
            if (_dbFolder is not null && await _dbFolder.IsSystemAsync(conn, _folderId, ct).ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    $"システムフォルダの条件は編集できません (ID={_folderId})。");
            }

            await _dbFolderRule.ReplaceForFolderAsync(conn, _folderId, _rules, ct).ConfigureAwait(false);
            trans.Commit();
            return true;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}
