/*
 * Immutable records that carry failure and monitoring data out of running tasks.
 * TaskMonitorSnapshot uses init setters so that CupperProcessor can extend the base snapshot with
 * a with expression.
 */
namespace Dalsanix.Core.Tasks {
    /// <summary>
    /// コマンド失敗 1 件分の記録。UI が拾えるだけの素直な読み取り専用の値。
    /// </summary>
    public record TaskFailure(
        string CommandName,
        string Message,
        string StackTrace,
        DateTime At
    );

    /// <summary>
    /// GetSnapshot() の戻り値。
    /// スレッド間の公開表面ではイミュータブルな値だけを渡す方針。
    /// </summary>
    public record TaskMonitorSnapshot {
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Kind { get; init; } = "Task";
        public CupperTaskState State { get; init; }
        /// <summary>
        /// This stays 0, and CurrentCommand stays null, for tasks that are not processors, since
        /// only CupperProcessor sets them.
        /// </summary>
        public int HighQueueDepth { get; init; }
        public int NormalQueueDepth { get; init; }
        public string CurrentCommand { get; init; }
        public long ProcessedCount { get; init; }
        public long FailedCount { get; init; }
        public IReadOnlyList<TaskFailure> RecentErrors { get; init; } = Array.Empty<TaskFailure>();
        public DateTime UpdatedAt { get; init; }
    }
}
