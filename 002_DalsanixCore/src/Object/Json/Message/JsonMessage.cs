/*
 * Base for validated messages: JsonDeserialize parses the text into T, then runs T's Validate, and
 * either step can throw.
 */
namespace Dalsanix.Core.Object.Json.Message;

public abstract class JsonMessage : ValidatableJsonObject
{
    public static T JsonDeserialize<T>(string text)
        where T : JsonMessage
    {
        var deserialized = CpJsonSerializer.Deserialize<T>(text);
        deserialized.Validate();
        return deserialized;
    }
    public JsonMessage() {}
    public JsonMessage(Guid guid):base(guid) { }
}
