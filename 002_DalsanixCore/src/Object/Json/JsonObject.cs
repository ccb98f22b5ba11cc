using System.Text.Json.Serialization;
namespace Dalsanix.Core.Object.Json;
/// <summary>
/// JSONシリアライズ可能なオブジェクト
/// </summary>
public abstract class JsonObject : CpObject
{
    /// <summary>
    /// The Guid is kept out of the JSON and held in a new backing field, so a deserialized object
    /// keeps the Guid its constructor produced.
    /// </summary>
    [JsonIgnore]
    public override Guid GUID { get; set; }
    /// <summary>
    /// Copies the Guid the base constructor generated into the overriding property.
    /// </summary>
    public JsonObject() => GUID = base.GUID;
    /// <summary>
    /// Hands the Guid to the base as well, so equality and hashing use it.
    /// </summary>
    public JsonObject(Guid guid) : base(guid) => GUID = guid;

    public string ToJson()
    {
        // Passing the runtime type serializes the derived class's members, not just those of
        // JsonObject.
        return CpJsonSerializer.Serialize(this, GetType());
    }
    public override string ToString() => ToJson();
}
