/*
 * Database commands for mail attributes and per-mail attribute values, each running its service
 * calls in one transaction on the given connection. Each commits on success and rolls back and
 * rethrows on an exception. The single-row commands pass the service's result straight back.
 * ApplyMailAttributeBatchCommand applies a whole dialog's deletes, updates and inserts atomically
 * and reports refused deletions as a result value instead of an exception.
 */
using Dalsanix.Core.Tasks;
using Dalsanix.Data;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Commands.Db;

/// <summary>mails_属性値: 単一行 UPSERT。</summary>
public sealed class SetMailAttributeValueCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _mailId;
    private readonly long _attributeId;
    private readonly string _value;
    private readonly IDbMailAttributeService _dbMailAttribute;

    public SetMailAttributeValueCommand(long mailId, long attributeId, string value, IDbMailAttributeService dbMailAttribute)
    {
        _mailId = mailId;
        _attributeId = attributeId;
        // A null value is stored as an empty string rather than passed on to the service.
        _value = value ?? string.Empty;
        _dbMailAttribute = dbMailAttribute;
    }

    public override string Name => "SetMailAttributeValue";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            await _dbMailAttribute.SetValueAsync(conn, _mailId, _attributeId, _value, ct).ConfigureAwait(false);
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

/// <summary>mails_属性: Insert（ダイアログの「追加」相当）。InsertID を返す。</summary>
public sealed class InsertMailAttributeCommand : CommandBase<OpenedConnection, long>
{
    private readonly MailAttributeDTO _dto;
    private readonly IDbMailAttributeService _dbMailAttribute;

    public InsertMailAttributeCommand(MailAttributeDTO dto, IDbMailAttributeService dbMailAttribute)
    {
        _dto = dto;
        _dbMailAttribute = dbMailAttribute;
    }

    public override string Name => "InsertMailAttribute";

    protected override async Task<long> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            var id = await _dbMailAttribute.InsertAsync(conn, _dto, ct).ConfigureAwait(false);
            trans.Commit();
            return id;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>mails_属性: Update（ダイアログの「編集」相当）。AttributeID から特定。</summary>
public sealed class UpdateMailAttributeCommand : CommandBase<OpenedConnection, bool>
{
    private readonly MailAttributeDTO _dto;
    private readonly IDbMailAttributeService _dbMailAttribute;

    public UpdateMailAttributeCommand(MailAttributeDTO dto, IDbMailAttributeService dbMailAttribute)
    {
        _dto = dto;
        _dbMailAttribute = dbMailAttribute;
    }

    public override string Name => "UpdateMailAttribute";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // The transaction is committed even when UpdateAsync returns false, and that false
            // reaches the caller as the result.
            var ok = await _dbMailAttribute.UpdateAsync(conn, _dto, ct).ConfigureAwait(false);
            trans.Commit();
            return ok;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>
/// mails_属性 の Delete + Update + Insert を 1 トランザクションで適用する複合コマンド。
/// MailAttributeAdminDialog の OK バインダー（DELETE→UPSERT→INSERT 順）に対応する。
///
/// 各エントリは個別に <c>new InsertMailAttributeCommand(dto, task)</c> /
/// <c>new UpdateMailAttributeCommand(dto, task)</c> /
/// <c>new DeleteMailAttributeCommand(id, task)</c> を <see cref="CommandRunner"/> に postAsync で
/// 渡しても同じことはできるが、複数行を 1 atomic にして merge_folder のような
/// 「全行整合」が必要な編集 UI に対応するために本コマンドを提供する。
/// </summary>
public sealed class ApplyMailAttributeBatchCommand : CommandBase<OpenedConnection, MailAttributeBatchResult>
{
    private readonly IReadOnlyList<long> _deleteIds;
    private readonly IReadOnlyList<MailAttributeDTO> _updates;
    private readonly IReadOnlyList<MailAttributeDTO> _inserts;
    private readonly IDbMailAttributeService _dbMailAttribute;

    public ApplyMailAttributeBatchCommand(MailAttributeBatch batch, IDbMailAttributeService dbMailAttribute)
    {
        // A null batch, or any null list inside it, is treated as empty, so the loops in RunAsync
        // never see null.
        var b = batch ?? MailAttributeBatch.Empty;
        _deleteIds = b.DeleteIds ?? Array.Empty<long>();
        _updates = b.Updates ?? Array.Empty<MailAttributeDTO>();
        _inserts = b.Inserts ?? Array.Empty<MailAttributeDTO>();
        _dbMailAttribute = dbMailAttribute;
    }

    /// <summary>
    /// The counts make the label self-describing: for example, two deletes, one update and three
    /// inserts give "ApplyMailAttributeBatch[-2/~1/+3]".
    /// </summary>
    public override string Name =>
        $"ApplyMailAttributeBatch[-{_deleteIds.Count}/~{_updates.Count}/+{_inserts.Count}]";

    protected override async Task<MailAttributeBatchResult> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // --- 事前: 削除対象の参照をスキャンし、1件でも参照があれば 0 件削除で失敗返却 ---
            var rejectedIds = new List<long>();
            // Referencing view names are collected without repeats, in first-seen order. For
            // example, deleting IDs 5 and 7, where view A uses both and view B uses 7, gives
            // rejected [5, 7] and names [A, B]. A duplicated delete ID is scanned and listed
            // again.
            var viewNames = new List<string>();
            var seenViewNames = new HashSet<string>();
            foreach (var id in _deleteIds)
            {
                var refs = await _dbMailAttribute.GetReferencingViewNamesAsync(conn, id, ct).ConfigureAwait(false);
                if (refs.Count == 0) continue;
                rejectedIds.Add(id);
                foreach (var n in refs)
                {
                    if (seenViewNames.Add(n)) viewNames.Add(n);
                }
            }
            // If any deletion is refused, nothing is written: the transaction is rolled back and a
            // Rejected result is returned without an exception, so the updates and inserts in the
            // same batch are dropped too.
            if (rejectedIds.Count > 0)
            {
                trans.Rollback();
                return MailAttributeBatchResult.Rejected(rejectedIds, viewNames);
            }

            // --- 本処理 ---
            foreach (var id in _deleteIds)
                await _dbMailAttribute.DeleteAsync(conn, id, ct).ConfigureAwait(false);

            // Deletes run first, then updates, then inserts; a false result from DeleteAsync or
            // UpdateAsync does not stop the batch.
            foreach (var dto in _updates)
                await _dbMailAttribute.UpdateAsync(conn, dto, ct).ConfigureAwait(false);

            // New IDs are collected in the order of the inserts list, so the caller can match each
            // ID to its DTO by index.
            var insertedIds = new List<long>(_inserts.Count);
            foreach (var dto in _inserts)
            {
                var id = await _dbMailAttribute.InsertAsync(conn, dto, ct).ConfigureAwait(false);
                insertedIds.Add(id);
            }

            // The commit comes only after every step; an exception in any delete, update or insert
            // rolls back the whole batch, including the earlier steps.
            trans.Commit();
            return MailAttributeBatchResult.Success(insertedIds);
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}

/// <summary>mails_属性: Delete。</summary>
public sealed class DeleteMailAttributeCommand : CommandBase<OpenedConnection, bool>
{
    private readonly long _attributeId;
    private readonly IDbMailAttributeService _dbMailAttribute;

    public DeleteMailAttributeCommand(long attributeId, IDbMailAttributeService dbMailAttribute)
    {
        _attributeId = attributeId;
        _dbMailAttribute = dbMailAttribute;
    }

    public override string Name => "DeleteMailAttribute";

    protected override async Task<bool> RunAsync(OpenedConnection conn, CancellationToken ct)
    {
        var trans = conn.BeginTransaction();
        try
        {
            // As with update, a false result is still committed and returned.
            var ok = await _dbMailAttribute.DeleteAsync(conn, _attributeId, ct).ConfigureAwait(false);
            trans.Commit();
            return ok;
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }
}
