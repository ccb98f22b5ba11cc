/*
 * Gathers the rules a view folder inherits from its view-folder ancestors and checks new or edited
 * rules against them. Both validators load every folder of the account into an ID map, collect
 * ancestor rules with CollectAncestorRulesAsync and pass them, with the attribute type map, to
 * ViewFolderValidator.DetectContradiction. For a new folder the parent's own rules count as
 * inherited; for an existing folder its stored rules are left out, because the given rules replace
 * them.
 */
using Dalsanix.Data;
using Dalsanix.Mail.Constants;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services;

/// <summary>
/// ビューフォルダのルール収集（親鎖を辿る）と、新規作成・編集時の矛盾検証。
/// </summary>
public class ViewFolderRuleService
{
    private readonly IDbFolderService _dbFolder;
    private readonly IDbFolderRuleService _dbFolderRule;
    private readonly IDbMailAttributeService _dbMailAttribute;

    public ViewFolderRuleService(IDbFolderService dbFolder, IDbFolderRuleService dbFolderRule, IDbMailAttributeService dbMailAttribute)
    {
        _dbFolder = dbFolder;
        _dbFolderRule = dbFolderRule;
        _dbMailAttribute = dbMailAttribute;
    }

    /// <summary>フォルダ一覧から ID→DTO の辞書を作る。</summary>
    public static Dictionary<long, FolderDTO> BuildFolderMap(List<FolderDTO> folders)
    {
        var map = new Dictionary<long, FolderDTO>();
        foreach (var f in folders ?? new List<FolderDTO>())
        {
            // A duplicate ID keeps the last folder in the list.
            map[f.ID] = f;
        }
        return map;
    }

    /// <summary>
    /// fromId から親へ、ビューフォルダである間だけ辿ってルールを集める（根に近い順）。
    /// includeSelf が false なら fromId 自身のルールは含めない。
    /// </summary>
    public async Task<List<FolderRuleDTO>> CollectAncestorRulesAsync(OpenedConnection conn, Dictionary<long, FolderDTO> byId, long fromId, bool includeSelf, CancellationToken cancellationToken = default)
    {
        var chain = new List<long>();
        var seen = new HashSet<long>();
        long id = fromId;
        bool self = true;
        // 循環した親子関係でも止まるよう、同じフォルダは 2 度辿らない
        while (byId.TryGetValue(id, out var folder) && folder.FolderType == FolderTypeNames.View && seen.Add(id))
        {
            // Only the first folder visited is fromId itself, so includeSelf decides just that
            // one.
            if (!self || includeSelf)
            {
                chain.Add(id);
            }
            self = false;
            id = folder.ParentId;
        }

        var rules = new List<FolderRuleDTO>();
        // The chain is built child first and read backwards, so rules come out root first, with
        // one GetByFolderAsync call per folder.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            rules.AddRange(await _dbFolderRule.GetByFolderAsync(conn, chain[i], cancellationToken).ConfigureAwait(false));
        }
        return rules;
    }

    /// <summary>parentId の下に新しいビューフォルダを作るときの矛盾検証。</summary>
    public async Task<ViewFolderValidator.RuleError> ValidateForNewAsync(OpenedConnection conn, long accountId, long parentId, IReadOnlyList<FolderRuleDTO> own, CancellationToken cancellationToken = default)
    {
        var byId = BuildFolderMap(await _dbFolder.GetByAccountAsync(conn, accountId, cancellationToken).ConfigureAwait(false));
        // includeSelf is true because the parent's own rules also constrain the new child.
        var inherited = await CollectAncestorRulesAsync(conn, byId, parentId, includeSelf: true, cancellationToken).ConfigureAwait(false);
        var types = await _dbMailAttribute.GetTypeMapAsync(conn, cancellationToken).ConfigureAwait(false);
        return ViewFolderValidator.DetectContradiction(inherited, own, types);
    }

    /// <summary>既存のビューフォルダのルールを置き換えるときの矛盾検証。フォルダが無ければ null。</summary>
    public async Task<ViewFolderValidator.RuleError> ValidateForExistingAsync(OpenedConnection conn, long folderId, IReadOnlyList<FolderRuleDTO> own, CancellationToken cancellationToken = default)
    {
        long? accountId = await _dbFolder.GetAccountIdAsync(conn, folderId, cancellationToken).ConfigureAwait(false);
        if (accountId is null)
        {
            return null;
        }
        var byId = BuildFolderMap(await _dbFolder.GetByAccountAsync(conn, accountId.Value, cancellationToken).ConfigureAwait(false));
        // The folder's stored rules are left out so they are not checked against their own
        // replacement.
        var inherited = await CollectAncestorRulesAsync(conn, byId, folderId, includeSelf: false, cancellationToken).ConfigureAwait(false);
        var types = await _dbMailAttribute.GetTypeMapAsync(conn, cancellationToken).ConfigureAwait(false);
        return ViewFolderValidator.DetectContradiction(inherited, own, types);
    }
}
