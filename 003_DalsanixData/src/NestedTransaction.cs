/*
 * Wraps an SQLite savepoint so work inside an already open transaction can be kept or undone on
 * its own. It shares the parent's connection without opening it or issuing BEGIN, and runs
 * SAVEPOINT sp<level> at once. Commit releases that savepoint, Rollback rolls back to it, and
 * Dispose rolls back whatever was left unfinished.
 */
namespace Dalsanix.Data
{
    /// <summary>
    /// ネストされたトランザクションクラス
    /// SQLiteのネストされたトランザクションのセーブポイント機能をラップし、
    /// トランザクションの入れ子を実現
    /// </summary>
    public class NestedTransaction : Transaction, Transactional
    {
        private readonly int _level;
        private bool _begun;
        /// <summary>
        /// Set by Commit or Rollback; after that both do nothing, which is what lets Dispose call
        /// Rollback unconditionally.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// ネストされたトランザクションのコンストラクタ
        /// 親トランザクションからネストされたトランザクションを作成し、
        /// SQLiteのセーブポイント機能を使用してネストを実現
        /// </summary>
        /// <param name="trans">親トランザクション</param>
        /// <param name="level">ネストレベル</param>
        public NestedTransaction (Transaction trans, int level) : base (trans.Connection, false, false)
        {
            // The base call passes false, false, so the base constructor never runs the overridden
            // Begin before _level is set, and the parent keeps ownership of the connection;
            // reading trans.Connection throws if the parent has already ended.
            _level = level;
            Begin ();
        }

        /// <summary>
        /// セーブポイント（トランザクションポイント）を開始
        /// ネストされたトランザクションを開始する際に呼び出され、一意のセーブポイント名を生成
        /// </summary>
        public override void Begin ()
        {
            if (_begun)
            {
                return;
            }
            using var command = this.CreateCommand ();
            command.CommandText = $"SAVEPOINT sp{_level};";
            command.ExecuteNonQuery ();
            _begun = true;
        }

        /// <summary>
        /// ネストされたトランザクションのコミット
        /// セーブポイントを解放してトランザクションの変更を確定
        /// </summary>
        public override void Commit ()
        {
            if (!_begun || _completed)
            {
                return;
            }
            using var command = CreateCommand ();
            command.CommandText = $"RELEASE SAVEPOINT sp{_level};";
            command.ExecuteNonQuery ();
            _completed = true;
        }

        /// <summary>
        /// ネストされたトランザクションのロールバック
        /// セーブポイントに戻し、ネストされたトランザクション内の変更を破棄
        /// </summary>
        public override void Rollback ()
        {
            if (!_begun || _completed)
            {
                return;
            }
            using var command = CreateCommand ();
            // ROLLBACK TO undoes the changes but keeps the savepoint on SQLite's stack, so the
            // RELEASE that follows removes it.
            command.CommandText = $"ROLLBACK TO SAVEPOINT sp{_level}; RELEASE SAVEPOINT sp{_level};";
            command.ExecuteNonQuery ();
            _completed = true;
        }

        /// <summary>
        /// リソースの解放
        /// ネストされたトランザクションの終了時に呼び出され、未完了の場合はロールバック
        /// </summary>
        public override void Dispose ()
        {
            // ネストされた場合、未コミットの場合はロールバック
            try
            {
                Rollback ();
            }
            catch
            {
                // エラーは無視
            }
        }

        /// <summary>
        /// 新しいネストされたトランザクションの開始
        /// より深いネストレベルのネストされたトランザクションを開始
        /// </summary>
        public NestedTransaction BeginNestedTransaction ()
        {
            // Each level gets its own name: a nested transaction on sp0 returns one on sp1.
            return new NestedTransaction (this, _level + 1);
        }
    }
}
