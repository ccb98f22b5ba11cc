/*
 * Base for the background workers. It owns the stop token, the single loop Task that Start
 * launches, the processed and failed counters and a bounded failure history, and it registers with
 * TaskRegistry.Default when started. Subclasses supply RunLoopAsync and watch StopToken;
 * SafeRunAsync turns how the loop ends into the final State. OnFailure is where failures are
 * recorded, counted, logged and raised through Failed. ExclusiveProcessorMap, in the same file,
 * builds at most one processor per key on first request.
 */
using System.Diagnostics;

namespace Dalsanix.Core.Tasks {
    /// <summary>
    /// プロセッサ／ハンドラの基底。**共有状態を持たない前提**。
    /// 分割races を防ぐのは「リソース 1 本につきプロセッサ 1 つ」という設計側の制約。
    /// </summary>
    public abstract class CupperTask : IAsyncDisposable {

        // 例外は静かに握りつぶさない方針を取るが、履歴は有限持ち
        private const int MaxErrorHistory = 50;

        private readonly CancellationTokenSource _stopCts = new CancellationTokenSource();
        private readonly object _errLock = new object();
        /// <summary>
        /// The newest failure is kept first; adding a 51st drops the oldest, so the list never
        /// holds more than MaxErrorHistory entries.
        /// </summary>
        private readonly LinkedList<TaskFailure> _errors = new LinkedList<TaskFailure>();
        private Task _loop;
        private long _processedCount;
        private long _failedCount;

        protected CupperTask(string name) {
            Name = name;
            StopToken = _stopCts.Token;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; }

        public CupperTaskState State { get; protected set; }

        public void Start() {
            // A second call does nothing once the loop exists.
            if (_loop != null) return;
            State = CupperTaskState.Running;
            TaskRegistry.Default.Register(this);
            // The loop runs off the caller's thread, and DisposeAsync later awaits this Task.
            _loop = Task.Run(SafeRunAsync);
        }

        private async Task SafeRunAsync() {
            try {
                await RunLoopAsync().ConfigureAwait(false);
                State = CupperTaskState.Stopped;
            } catch (OperationCanceledException) {
                State = CupperTaskState.Stopped;
            } catch (Exception ex) {
                // Any other exception that escapes the loop is recorded under the name "<loop>"
                // and leaves the task Faulted; Start will not run it again because _loop is
                // already set.
                OnFailure("<loop>", ex);
                State = CupperTaskState.Faulted;
            }
        }

        protected abstract Task RunLoopAsync();

        protected void OnCommandProcessed() => Interlocked.Increment(ref _processedCount);

        protected virtual void OnFailure(string commandName, Exception ex) {
            // Only the message and stack trace are kept, not the exception object.
            var failure = new TaskFailure(commandName, ex.Message, ex.StackTrace, DateTime.Now);
            lock (_errLock) {
                _errors.AddFirst(failure);
                while (_errors.Count > MaxErrorHistory) _errors.RemoveLast();
            }
            Interlocked.Increment(ref _failedCount);
            Dalsanix.Core.CpLog.Err($"[{Name}] コマンド '{commandName}' が失敗しました: {ex.Message}",ex, ConsoleColor.Red, 100);
            // Raised outside the lock; TaskRegistry subscribes here in order to forward to
            // AnyFailed.
            Failed?.Invoke(failure);
        }

        /// <summary>失敗通知。UI はこれを監視して赤く塗る。</summary>
        public event Action<TaskFailure> Failed;

        public virtual int PendingCount => 0;

        /// <summary>
        /// Taken once at construction, so it can still be read after DisposeAsync has disposed _stopCts.
        /// </summary>
        protected CancellationToken StopToken { get; }

        protected void RequestStop() {
            State = CupperTaskState.Stopping;
            if (!_stopCts.IsCancellationRequested) _stopCts.Cancel();
        }

        public virtual TaskMonitorSnapshot GetSnapshot() {
            TaskFailure[] recent;
            // Copied under the lock so the snapshot holds a stable array while OnFailure keeps
            // adding.
            lock (_errLock) recent = _errors.ToArray();
            return new TaskMonitorSnapshot {
                Id = Id,
                Name = Name,
                Kind = Kind,
                State = State,
                ProcessedCount = Interlocked.Read(ref _processedCount),
                FailedCount = Interlocked.Read(ref _failedCount),
                RecentErrors = recent,
                UpdatedAt = DateTime.Now
            };
        }

        protected virtual string Kind => "Task";

        public virtual async ValueTask DisposeAsync() {
            RequestStop();
            if (_loop != null) {
                // Exceptions from the loop are ignored here because SafeRunAsync has already
                // recorded them.
                try { await _loop.ConfigureAwait(false); } catch { /* 終了時は握りつぶす */ }
            }
            TaskRegistry.Default.Unregister(this);
            State = CupperTaskState.Stopped;
            _stopCts.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// リソースキー → プロセッサ の遅延生成マップ。
    /// </summary>
    public sealed class ExclusiveProcessorMap<TKey, TProc> : IAsyncDisposable
        where TProc : CupperTask {

        private readonly System.Collections.Concurrent.ConcurrentDictionary<TKey, Lazy<TProc>> _map
            = new System.Collections.Concurrent.ConcurrentDictionary<TKey, Lazy<TProc>>();

        public TProc GetOrAdd(TKey key, Func<TKey, TProc> factory) {
            // Under contention ConcurrentDictionary may run this value factory more than once, but
            // only one Lazy is stored, and ExecutionAndPublication runs that Lazy's factory at
            // most once per key.
            var lazy = _map.GetOrAdd(key, k => new Lazy<TProc>(() => factory(k),
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication));
            return lazy.Value;
        }

        public bool TryGet(TKey key, out TProc proc) {
            // A key whose processor has not been built yet is reported as absent, without
            // blocking.
            if (_map.TryGetValue(key, out var lazy) && lazy.IsValueCreated) { proc = lazy.Value; return true; }
            proc = null; return false;
        }

        public IReadOnlyCollection<TProc> All
            => _map.Values.Where(l => l.IsValueCreated).Select(l => l.Value).ToArray();

        public int Count => _map.Values.Count(l => l.IsValueCreated);

        public async ValueTask DisposeAsync() {
            // Disposes the processors one after another, skipping keys whose factory never ran.
            foreach (var l in _map.Values) {
                if (!l.IsValueCreated) continue;
                await l.Value.DisposeAsync().ConfigureAwait(false);
            }
            _map.Clear();
        }
    }
}
