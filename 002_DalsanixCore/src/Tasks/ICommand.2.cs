namespace Dalsanix.Core.Tasks;
public interface ICommand<in TResource>
{
    CommandPriority Priority { get; }
    string Name { get; }
    Task ExecuteAsync(TResource resource, CancellationToken ct);
    /// <summary>
    /// Receives the exception when a command cannot run or complete.
    /// </summary>
    void Fail(Exception ex);
}
