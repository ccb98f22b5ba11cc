using System.Collections.Concurrent;

namespace Dalsanix.Core.Tasks {
    /// <summary>
    /// 生きているプロセッサ／ハンドラの登録簿。
    /// </summary>
    public sealed class TaskRegistry {
        /// <summary>
        /// This is process-wide. Start registers each task here and DisposeAsync removes it.
        /// </summary>
        public static TaskRegistry Default { get; } = new TaskRegistry();

        private readonly ConcurrentDictionary<Guid, CupperTask> _tasks = new ConcurrentDictionary<Guid, CupperTask>();

        public void Register(CupperTask task) => _tasks[task.Id] = task;

        public void Unregister(CupperTask task) => _tasks.TryRemove(task.Id, out _);

        public IReadOnlyCollection<TaskMonitorSnapshot> Snapshot()
            => _tasks.Values.Select(t => t.GetSnapshot()).ToArray();

        public TaskMonitorSnapshot Find(Guid id)
            => Snapshot().FirstOrDefault(s => s.Id == id);
    }
}
