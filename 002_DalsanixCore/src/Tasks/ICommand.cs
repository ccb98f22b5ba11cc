/*
 * Defines one unit of work run against a resource, along with how its result reaches the caller.
 * CommandBase pairs each command with a TaskCompletionSource. The processor calls ExecuteAsync on
 * its loop, or Fail when the command cannot run, and callers await Completion. Command adapts a
 * plain delegate to this shape.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsanix.Core.Tasks {
    /// <summary>
    /// リソースに対して行う 1 回分の作業。クラスにしているのは
    /// 委譲先で柔軟に例外を乗せ、キャンセル・優先度のメタ情報を持たせるため。
    /// 結果は TCS で返す——値が要らない投げ捨てコールバック型は Post() 経由で流す。
    /// </summary>
    public interface ICommand<in TResource> {
        string Name { get; }

        CommandPriority Priority { get; }

        Task ExecuteAsync(TResource resource, CancellationToken ct);

        void Fail(Exception ex);
    }

    /// <summary>
    /// 継承して RunAsync() を実装する、もしくは new Command(name, action) を用いることで
    /// コマンドが使えるようになる。
    /// </summary>
    public abstract class CommandBase<TResource, TResult> : ICommand<TResource> {

        /// <summary>
        /// RunContinuationsAsynchronously keeps caller continuations off the processor's loop
        /// thread when the result is set.
        /// </summary>
        private readonly TaskCompletionSource<TResult> _tcs
            = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        public abstract string Name { get; }
        public virtual CommandPriority Priority => CommandPriority.Normal;

        /// <summary>結果を受け取る側が await できる Task。</summary>
        public Task<TResult> Completion => _tcs.Task;

        protected abstract Task<TResult> RunAsync(TResource resource, CancellationToken ct);

        /// <summary>
        /// Set by the processor at enqueue; while it is null, failures reach only the awaiting
        /// caller.
        /// </summary>
        internal Action<string, Exception> OnFault { get; set; }

        public async Task ExecuteAsync(TResource resource, CancellationToken ct) {
            try {
                var result = await RunAsync(resource, ct).ConfigureAwait(false);
                _tcs.TrySetResult(result);
            } catch (OperationCanceledException) {
                // Cancellation completes the task as canceled without calling OnFault, so it does
                // not count as a failure.
                _tcs.TrySetCanceled();
            } catch (Exception ex) {
                // OnFault runs before the exception is set, so the failure is recorded before any
                // awaiting caller resumes.
                OnFault?.Invoke(Name, ex);
                _tcs.TrySetException(ex);
            }
        }

        /// <summary>
        /// TrySetException does nothing if the command has already finished, so a late stop cannot
        /// overwrite a result.
        /// </summary>
        public void Fail(Exception ex) => _tcs.TrySetException(ex);
    }

    public sealed class Command<TResource, TResult> : CommandBase<TResource, TResult> {
        private readonly string _name;
        private readonly CommandPriority _priority;
        private readonly Func<TResource, CancellationToken, Task<TResult>> _action;

        public override string Name => _name;
        public override CommandPriority Priority => _priority;

        public Command(string name,
                       Func<TResource, CancellationToken, Task<TResult>> action,
                       CommandPriority priority = CommandPriority.Normal,
                       Action<string, Exception> onFault = null) {
            _name = name;
            _action = action;
            _priority = priority;
            // This may be replaced later: CupperProcessor.Enqueue(command) sets OnFault itself.
            OnFault = onFault;
        }

        protected override Task<TResult> RunAsync(TResource resource, CancellationToken ct)
            => _action(resource, ct);
    }
}
