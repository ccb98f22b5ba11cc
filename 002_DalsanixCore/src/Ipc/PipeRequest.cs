/*
 * A command name plus optional named arguments, sent as one pipe request.
 */
using System.Collections.Generic;

namespace Dalsanix.Core.Ipc;

public sealed class PipeRequest
{
    public string Cmd { get; set; } = string.Empty;
    public Dictionary<string, object?>? Args { get; set; }
}
