/*
 * Runs commands one at a time against a single resource on the background loop that CupperTask
 * starts. Commands come from a high-priority queue before a normal one. Enqueue and Post both
 * reach EnqueueCore, which queues the command and releases one semaphore slot for it, so
 * TakeNextAsync wakes once per queued item. While a command runs, the loop holds it in _current so
 * that PendingCount and GetSnapshot can report it. A wait longer than IdleTimeout with no work
 * calls OnIdleAsync. DisposeAsync stops the loop and fails whatever is still queued.
 */
using System.Collections.Concurrent;

namespace Dalsanix.Core.Tasks {

    /// <summary>
    /// リソースを排他的に操作するプロセッサ。
    /// 1 つのプロセッサは 1 本のリソース（HTTP なら IHttpSession、ファイルなら Stream 等）を
    /// 操っている間 **他のエンティティには手を出さない**。
    /// </summary>
    public abstract class CupperProcessor<TResource> : CupperTask {
        /// <summary>
        /// Both queues share one semaphore, so its count tracks the total number of commands across
        /// the two queues, not a count per queue.
        /// </summary>
        private readonly ConcurrentQueue<ICommand<TResource>> _highQ = new ConcurrentQueue<ICommand<TResource>>();
        private readonly ConcurrentQueue<ICommand<TResource>> _normalQ = new ConcurrentQueue<ICommand<TResource>>();
        /// <summary>
        /// Starts at zero, gains one for each enqueue and loses one for each dequeue, which is why
        /// DrainHighPriorityAsync also takes a slot.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        /// <summary>
        /// Volatile because the loop writes it while other threads read it through PendingCount and
        /// GetSnapshot.
        /// </summary>
        private volatile ICommand<TResource> _current;

        protected CupperProcessor(string name) : base(name) { }

        protected abstract TResource Resource { get; }

        /// <summary>
        /// The running command counts as one, so two high commands, one normal command and one
        /// executing command give 4.
        /// </summary>
        public override int PendingCount
            => _highQ.Count + _normalQ.Count + (_current != null ? 1 : 0);

        protected override string Kind => "Processor";

        /// <summary>アイドルとみなして OnIdleAsync を呼ぶまでの時間。既定は 5 分。</summary>
        protected virtual TimeSpan IdleTimeout => TimeSpan.FromMinutes(5);

        /// <summary>IdleTimeout を超えて次のコマンドが来なかったときに呼ばれる。遅延終了用。</summary>
        protected virtual Task OnIdleAsync() => Task.CompletedTask;

        /// <summary>
        /// コマンドを投入し、完了を Await できる Task で返す。
        /// 呼び出し側が返却値で値・例外を参照したくない「火を投げてコールバック」スタイルは
        /// Post() を、返却値が欲しい場合は Enqueue() を使う。
        /// 失敗は例外として伝播し、OnFailure に通知される。
        /// </summary>
        public Task<TResult> Enqueue<TResult>(string name,
                                              Func<TResource, CancellationToken, Task<TResult>> action,
                                              CommandPriority priority = CommandPriority.Normal) {
            // The command is built with OnFailure as its fault callback, so a throwing action is
            // both recorded by this task and passed on through the returned Task.
            return EnqueueCore(new Command<TResource, TResult>(name, action, priority, OnFailure));
        }

        /// <summary>
        /// 作成済みのコマンドを投入する。失敗は OnFailure に通知される。
        /// </summary>
        public Task<TResult> Enqueue<TResult>(CommandBase<TResource, TResult> command) {
            // Overwrites any fault callback the caller set, so a failure of this command reaches
            // this processor's OnFailure.
            command.OnFault = OnFailure;
            return EnqueueCore(command);
        }

        /// <summary>
        /// 呼び出し側が結果を必要としない「投げ捨て」入口。コールバック型。
        /// 異常終了は OnFailure に流れる（Enqueue と同じ扱い）。
        /// </summary>
        public void Post<TResult>(CommandBase<TResource, TResult> command) {
            // The continuation runs only when the command faults and only reads t.Exception, which
            // marks the exception as observed; the failure itself has already gone to OnFailure.
            _ = Enqueue(command).ContinueWith(t => _ = t.Exception,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously);
        }

        public void Post<TResult>(string name,
                                  Func<TResource, CancellationToken, Task<TResult>> action,
                                  CommandPriority priority = CommandPriority.Normal) {
            _ = Enqueue(name, action, priority).ContinueWith(t => _ = t.Exception,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously);
        }

        private Task<TResult> EnqueueCore<TResult>(CommandBase<TResource, TResult> command) {
            // When the processor is already stopped, the command is completed as failed without
            // being queued, so the caller's await still finishes.
            if (StopToken.IsCancellationRequested) {
                command.Fail(new InvalidOperationException($"プロセッサ '{Name}' は停止しています。"));
                return command.Completion;
            }
            (command.Priority == CommandPriority.High ? _highQ : _normalQ).Enqueue(command);
            // DisposeAsync disposes the semaphore at its end; a Release racing with that is
            // ignored here, and the stop check below then fails the command.
            try { _signal.Release(); } catch (ObjectDisposedException) { }
            // 停止と enqueue が競合しても取りこぼさないよう、投入後にも停止を確認する
            if (StopToken.IsCancellationRequested) {
                // Fail uses TrySetException, so if DisposeAsync also fails this command, the first
                // completion stands and the later one is ignored.
                command.Fail(new OperationCanceledException($"プロセッサ '{Name}' 停止"));
            }
            return command.Completion;
        }

        protected override async Task RunLoopAsync() {
            try {
                while (!StopToken.IsCancellationRequested) {
                    var cmd = await TakeNextAsync().ConfigureAwait(false);
                    // Null comes back on cancellation, on an idle timeout, or on a wake-up with
                    // both queues empty, such as the extra release in DisposeAsync; the while
                    // condition then decides whether to keep going.
                    if (cmd == null) continue;

                    _current = cmd;
                    State = CupperTaskState.Running;
                    // If reading Resource throws, TryGetResource has already reported and failed
                    // the command, so the loop moves on.
                    if (!TryGetResource(cmd, out var resource)) {
                        _current = null;
                        continue;
                    }

                    // ExecuteAsync catches exceptions from the command and settles its Completion,
                    // so one failing command does not end the loop.
                    await cmd.ExecuteAsync(resource, StopToken).ConfigureAwait(false);
                    _current = null;
                    OnCommandProcessed();
                }
            } finally {
                // Runs once more when the loop exits, so idle cleanup also happens on stop.
                await OnIdleAsync().ConfigureAwait(false);
            }
        }

        private async Task<ICommand<TResource>> TakeNextAsync() {
            bool signaled;
            try {
                // Returns false after IdleTimeout passes with no release; a cancelled StopToken
                // throws instead, and that is turned into null.
                signaled = await _signal.WaitAsync(IdleTimeout, StopToken).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                return null;
            }
            if (!signaled) {
                // After the idle callback the caller's loop simply waits again, so idle can be
                // reported many times between commands.
                State = CupperTaskState.Idle;
                await OnIdleAsync().ConfigureAwait(false);
                return null;
            }
            // High is tried first, so a normal command waits for as long as any high command is
            // queued.
            if (_highQ.TryDequeue(out var cmd)) return cmd;
            if (_normalQ.TryDequeue(out var normalCmd)) return normalCmd;
            return null;
        }

        /// <summary>
        /// 長い転送の合間に高優先を差し込む用のヘルパ。
        /// </summary>
        protected async Task DrainHighPriorityAsync(CancellationToken ct) {
            while (_highQ.TryDequeue(out var cmd)) {
                // Wait(0) takes the slot that this command's enqueue released, without blocking,
                // so the main loop does not wake later for a command already run here.
                _signal.Wait(0);
                // Unlike the main loop, this sets neither _current nor State, so snapshots keep
                // showing whatever _current already holds.
                if (TryGetResource(cmd, out var resource)) {
                    await cmd.ExecuteAsync(resource, ct).ConfigureAwait(false);
                    OnCommandProcessed();
                }
            }
        }

        private bool TryGetResource(ICommand<TResource> cmd, out TResource resource) {
            try {
                // Resource is read again for each command, and a throw from the getter counts as
                // that command's failure.
                resource = Resource;
                return true;
            } catch (Exception ex) {
                OnFailure(cmd.Name, ex);
                cmd.Fail(ex);
                resource = default;
                return false;
            }
        }

        /// <summary>
        /// The with expression copies the base snapshot and fills in the fields that only a
        /// processor knows.
        /// </summary>
        public override TaskMonitorSnapshot GetSnapshot()
            => base.GetSnapshot() with {
                HighQueueDepth = _highQ.Count,
                NormalQueueDepth = _normalQ.Count,
                CurrentCommand = _current?.Name
            };

        public override async ValueTask DisposeAsync() {
            // Order matters: cancel first, then release so a pending WaitAsync wakes, then await
            // the loop in base.DisposeAsync, then fail what is left, and dispose the semaphore
            // only once no loop can touch it.
            RequestStop();
            _signal.Release();      // WaitAsync を抜けさせる
            await base.DisposeAsync().ConfigureAwait(false);
            while (_highQ.TryDequeue(out var c)) c.Fail(new OperationCanceledException($"プロセッサ '{Name}' 停止"));
            while (_normalQ.TryDequeue(out var c2)) c2.Fail(new OperationCanceledException($"プロセッサ '{Name}' 停止"));
            _signal.Dispose();
        }
    }
}
