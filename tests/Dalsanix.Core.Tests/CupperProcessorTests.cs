/*
 * Tests how CupperProcessor runs its queue. In each test a "block" command is made to wait on a
 * gate, which keeps the processor busy so that later commands queue up behind it. This shows that
 * High priority runs before normal, that failures are reported through TaskRegistry, that queued
 * work is cancelled on dispose, and that PooledProcessorMap hands out processors round-robin.
 */
using Dalsanix.Core.Tasks;

namespace Dalsanix.Core.Tests;

public class CupperProcessorTests
{
    /// <summary>
    /// Every wait is bounded by this limit, so a stuck processor fails the test instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The resource handed to each command as r is the public Log list, so tests can see which
    /// commands ran and in what order.
    /// </summary>
    private sealed class ListProcessor : CupperProcessor<List<string>>
    {
        public readonly List<string> Log = new();
        public ListProcessor(string name) : base(name) { }
        protected override List<string> Resource => Log;
    }

    /// <summary>実行中のコマンドで処理を塞ぎ、開始を待つ。gate を完了させると抜ける。</summary>
    private static async Task<Task<int>> BlockAsync(ListProcessor p, Task gate)
    {
        // RunContinuationsAsynchronously stops SetResult from running the test's continuation
        // inline inside the processor's command.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The command signals that it has started, then waits on the gate using the command's
        // token. It returns 0 once the gate completes, or is cancelled through the token.
        var blocker = p.Enqueue("block", async (r, ct) => { started.SetResult(); await gate.WaitAsync(ct); return 0; });
        // Waiting for the start signal guarantees the blocker is actually running, not just
        // queued, before any other command is enqueued.
        await started.Task.WaitAsync(Limit);
        return blocker;
    }

    [Fact]
    public async Task HighRunsBeforeNormalAndEnqueueReturnsTheResult()
    {
        await using var p = new ListProcessor("order");
        p.Start();
        var gate = new TaskCompletionSource();
        var blocker = await BlockAsync(p, gate.Task);

        // Both commands are queued while the blocker is running. After the gate opens, the High
        // command runs first even though it was enqueued second, giving the Log ["high",
        // "normal"].
        var normal = p.Enqueue("normal", (r, ct) => { r.Add("normal"); return Task.FromResult(1); });
        var high = p.Enqueue("high", (r, ct) => { r.Add("high"); return Task.FromResult(2); }, CommandPriority.High);
        gate.SetResult();

        Assert.Equal(1, await normal.WaitAsync(Limit));
        Assert.Equal(2, await high.WaitAsync(Limit));
        Assert.Equal(0, await blocker.WaitAsync(Limit));
        Assert.Equal(new[] { "high", "normal" }, p.Log);
    }

    [Fact]
    public async Task ThrowingCommandFaultsItsTaskIsCountedAndRaisesAnyFailed()
    {
        // TaskRegistry.Default is shared by the whole process, so a unique command name lets the
        // handler ignore failures raised by other tests.
        var name = "fail-" + Guid.NewGuid().ToString("N");
        var seen = new TaskCompletionSource<TaskFailure>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<TaskFailure> onFailed = f => { if (f.CommandName == name) seen.TrySetResult(f); };
        // The handler is subscribed before the failing command is queued, and the finally block
        // removes it.
        TaskRegistry.Default.AnyFailed += onFailed;
        try
        {
            await using var p = new ListProcessor("failing");
            p.Start();

            // The type argument is explicit because a lambda that only throws gives no result type
            // to infer.
            var failed = p.Enqueue<int>(name, (r, ct) => throw new InvalidOperationException("boom"));

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => failed.WaitAsync(Limit));
            Assert.Equal("boom", ex.Message);
            Assert.Equal("boom", (await seen.Task.WaitAsync(Limit)).Message);
            // The registry snapshot for this processor's Id should show exactly one failure,
            // recorded under the command's name.
            var snap = TaskRegistry.Default.Find(p.Id);
            Assert.Equal(1, snap.FailedCount);
            Assert.Equal(name, Assert.Single(snap.RecentErrors).CommandName);
            // 失敗後もループは次のコマンドを処理する
            Assert.Equal(7, await p.Enqueue("after", (r, ct) => Task.FromResult(7)).WaitAsync(Limit));
        }
        finally
        {
            TaskRegistry.Default.AnyFailed -= onFailed;
        }
    }

    [Fact]
    public async Task DisposingFailsWhatIsStillQueued()
    {
        var p = new ListProcessor("dispose");
        p.Start();
        // A Task.Delay with an infinite timeout never completes, so the blocker can only end
        // through cancellation of the command's token.
        var blocker = await BlockAsync(p, Task.Delay(Timeout.Infinite));
        var queued = p.Enqueue("queued", (r, ct) => { r.Add("queued"); return Task.FromResult(1); });

        // Dispose must cancel the running blocker and fail the queued command within the limit.
        await p.DisposeAsync().AsTask().WaitAsync(Limit);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => blocker);
        Assert.Empty(p.Log);
        // A disposed processor is no longer listed in the registry.
        Assert.Null(TaskRegistry.Default.Find(p.Id));
        // 停止後の投入はキューに積まれず、失敗済みの Task が返る
        await Assert.ThrowsAsync<InvalidOperationException>(() => p.Enqueue("late", (r, ct) => Task.FromResult(2)));
    }

    [Fact]
    public async Task PooledProcessorMapHandsOutRoundRobinOnceFull()
    {
        // Allows at most 2 processors per key. The factory receives the key and the slot index, so
        // the names are "a-0", "a-1" and so on.
        await using var map = new PooledProcessorMap<string, ListProcessor>(2, (key, i) => new ListProcessor($"{key}-{i}"));

        // Five acquires for "a" create a-0 and a-1, then cycle through them as a-0, a-1, a-0.
        var names = Enumerable.Range(0, 5).Select(_ => map.Acquire("a").Name).ToArray();

        Assert.Equal(new[] { "a-0", "a-1", "a-0", "a-1", "a-0" }, names);
        Assert.Equal("b-0", map.Acquire("b").Name);
        // Two processors for "a" plus one for "b" give 3 in total.
        Assert.Equal(3, map.All.Count);
    }
}
