/*
 * Checks that two JsonMessage instances built from the same GUID expose that GUID and compare
 * equal with equal hash codes.
 */
using Dalsanix.Core.Object.Json.Message;

namespace Dalsanix.Core.Tests;

public class JsonObjectTests
{
    private sealed class Note : JsonMessage
    {
        public Note(Guid guid) : base(guid) { }
    }

    [Fact]
    public void MessagesBuiltWithTheSameGuidAreEqual()
    {
        var guid = Guid.NewGuid();
        var a = new Note(guid);
        var b = new Note(guid);

        Assert.Equal(guid, a.GUID);
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
    }
}
