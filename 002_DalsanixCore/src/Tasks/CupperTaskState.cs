namespace Dalsanix.Core.Tasks;
/// <summary>
/// タスクの状態
/// </summary>
public enum CupperTaskState
{
    /// <summary>
    /// Faulted is a distinct terminal state from Stopped.
    /// Idle is set on timeout and stays until the loop takes its next command, which sets it back
    /// to Running.
    /// </summary>
    Created,   // 生成直後は「受付前」
    Running,
    Idle,
    Stopping,
    Stopped,
    Faulted
}
