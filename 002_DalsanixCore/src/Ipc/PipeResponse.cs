/*
 * Pipe reply in which Ok says whether Data or Error applies; Success sets Ok and Data, and Failure
 * clears Ok and sets Error.
 */
namespace Dalsanix.Core.Ipc;
public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public object? Data { get; set; }
    public string? Error { get; set; }

    public static PipeResponse Success(object? data = null) => new() { Ok = true, Data = data };
    public static PipeResponse Failure(string error) => new() { Ok = false, Error = error };
}
