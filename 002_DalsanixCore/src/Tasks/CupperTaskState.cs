namespace Dalsanix.Core.Tasks;
/// <summary>
/// タスクの状態
/// </summary>
public enum CupperTaskState
{
    /// <summary>
    /// Faulted is a distinct terminal state from Stopped.
    /// </summary>
    Created,   // 生成直後は「受付前」
    Running,
    Idle,
    Stopping,
    Stopped,
    Faulted
}
