/*
 * JSON object type with no properties of its own.
 */
namespace Dalsanix.Core.Object.Json;

public class EmptyJson : JsonObject
{
    public EmptyJson()
    {

    }
}
