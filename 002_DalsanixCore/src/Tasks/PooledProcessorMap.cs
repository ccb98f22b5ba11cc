/*
 * Hands out processors per key from a pool capped at _max. New processors are built until the cap
 * is reached, and after that the existing ones are returned in rotation. One lock guards the lists
 * and cursors of every key's pool.
 */
using System.Collections.Concurrent;

namespace Dalsanix.Core.Tasks {

    /// <summary>
    /// キーごとに最大 max 本のプロセッサをプールし、ラウンドロビンで配るマップ。
    /// </summary>
    public sealed class PooledProcessorMap<TKey, TProc> : IAsyncDisposable
        where TProc : CupperTask {

        private readonly int _max;
        private readonly Func<TKey, int, TProc> _factory;
        private readonly ConcurrentDictionary<TKey, Pool> _pools = new ConcurrentDictionary<TKey, Pool>();
        private readonly object _lock = new object();

        public PooledProcessorMap(int max, Func<TKey, int, TProc> factory) {
            // Values below 1 become 1, so every pool has room for at least one processor.
            _max = max < 1 ? 1 : max;
            _factory = factory;
        }

        /// <summary>
        /// キーに紐づくプールから 1 本取り出す。
        ///     → 空いていれば足す
        ///     → いっぱいならラウンドロビンで配る
        /// </summary>
        public TProc Acquire(TKey key) {
            var pool = _pools.GetOrAdd(key, _ => new Pool());
            lock (_lock) {
                if (pool.Items.Count < _max) {
                    // 左から順に足して新しいハンドラを返す
                    var proc = _factory(key, pool.Items.Count);
                    pool.Items.Add(proc);
                    return proc;
                }
                // いっぱいならラウンドロビンで既存のプロセッサを返す
                var i = pool.Next % pool.Items.Count;
                pool.Next = (pool.Next + 1) % pool.Items.Count;
                return pool.Items[i];
            }
        }

        /// <summary>
        /// 全キーに紐づくプロセッサのスナップショット
        /// </summary>
        public IReadOnlyCollection<TProc> All {
            get {
                lock (_lock) return _pools.Values.SelectMany(p => p.Items).ToArray();
            }
        }

        public async ValueTask DisposeAsync() {
            TProc[] all;
            // Copied under the lock, then disposed outside it so that awaiting never holds the
            // lock.
            lock (_lock) all = _pools.Values.SelectMany(p => p.Items).ToArray();
            foreach (var p in all) await p.DisposeAsync().ConfigureAwait(false);
            _pools.Clear();
        }

        /// <summary>
        /// ハンドラの管理資料を足し重ねているだけ
        /// </summary>
        private sealed class Pool {
            public int Next;
            public readonly List<TProc> Items = new List<TProc>();
        }
    }
}
