/*
 * Base object identified by a Guid fixed at construction. Equality and the hash code compare only
 * that Guid, and the virtual GUID setter ignores assignments, so the hash stays stable.
 */
namespace Dalsanix.Core.Object;
/// <summary>
/// GUIDで同一性を判定するオブジェクトの基底クラス
/// </summary>
public class CpObject : IEquatable<CpObject>
{
    private Guid _guid;
    public virtual Guid GUID
    {
        get => _guid;
        set { }
    }
    public CpObject() 
    {
        _guid = Guid.NewGuid();
    }
    public CpObject(Guid guid)
    {
        _guid = guid;
    }
    public override int GetHashCode() => _guid.GetHashCode();

    public override bool Equals(object? obj) => Equals(obj as CpObject);

    public bool Equals(CpObject? other)
    {
        if (other is null) return false;
        return _guid.Equals(other._guid);
    }
}
