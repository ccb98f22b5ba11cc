/*
 * Keeps the process-wide set of started tasks, keyed by Id, and merges every registered task's
 * Failed event into AnyFailed. CupperTask.Start adds a task, and its DisposeAsync removes it.
 */
using System.Collections.Concurrent;

namespace Dalsanix.Core.Tasks {
    /// <summary>
    /// 生きているプロセッサ／ハンドラの登録簿。
    /// </summary>
    public sealed class TaskRegistry {
        public static TaskRegistry Default { get; } = new TaskRegistry();

        private readonly ConcurrentDictionary<Guid, CupperTask> _tasks = new ConcurrentDictionary<Guid, CupperTask>();

        public event Action<TaskFailure>? AnyFailed;         // 任意のタスク失敗イベント

        public void Register(CupperTask task) {
            // A duplicate Id returns early, so the handler is never attached twice.
            if (!_tasks.TryAdd(task.Id, task)) return;
            task.Failed += OnAnyFailed;
        }

        public void Unregister(CupperTask task) {
            if (_tasks.TryRemove(task.Id, out _)) {
                // Only a task that was actually removed is unsubscribed, so repeated calls are
                // harmless.
                task.Failed -= OnAnyFailed;
            }
        }

        void OnAnyFailed(TaskFailure failure)
            => AnyFailed?.Invoke(failure);

        /// <summary>全タスクのスナップショット</summary>
        public IReadOnlyList<TaskMonitorSnapshot> SnapshotAll()
            => _tasks.Values.Select(t => t.GetSnapshot()).ToList();

        /// <summary>
        /// Each call builds a fresh snapshot of every task.
        /// </summary>
        public IReadOnlyCollection<TaskMonitorSnapshot> Snapshot()
            => _tasks.Values.Select(t => t.GetSnapshot()).ToArray();

        /// <summary>
        /// Returns null when no registered task has that Id.
        /// </summary>
        public TaskMonitorSnapshot Find(Guid id)
            => Snapshot().FirstOrDefault(s => s.Id == id);
    }
}
