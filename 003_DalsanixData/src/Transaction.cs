/*
 * Runs an explicit transaction with BEGIN TRANSACTION, COMMIT and ROLLBACK over an
 * OpenedConnection. Commit and Rollback each end by calling Close, so whichever runs first ends
 * the object's use and any later Commit or Rollback returns without doing anything. Dispose relies
 * on this: it rolls back only work that was never committed, ignores errors, and then releases an
 * owned connection.
 */
using System.Data.Common;

namespace Dalsanix.Data
{
    /// <summary>
    /// SQLiteトランザクション処理を管理するクラス
    /// BEGIN TRANSACTION/COMMIT/ROLLBACKなどのトランザクション操作をサポート
    /// usingステートメントでの使用を想定し、Disposeメソッドでリソースを解放
    /// </summary>
    public class Transaction : OpenedConnection, Transactional
    {
        /// <summary>
        /// Never reset; after Close it is the IsOpen checks that stop a second COMMIT or ROLLBACK.
        /// </summary>
        private bool _begin_called;

        /// <summary>
        /// トランザクションのコンストラクタ
        /// 新しいデータベース接続を作成し、トランザクションのスコープを管理する
        /// </summary>
        public Transaction (DbConnection connection) : this (connection, true, true)
        { }

        internal Transaction (DbConnection connection, bool beginImmediately, bool ownsConnection)
            : base (connection, ownsConnection)
        {
            if (beginImmediately)
            {
                Begin ();
            }
        }

        /// <summary>
        /// トランザクション開始公開メソッド
        /// BEGIN TRANSACTION文を実行し、トランザクションを開始する
        /// 二重呼び出しを防ぐため、BEGIN_calledフラグで状態を管理
        /// </summary>
        public virtual void Begin ()
        {
            if (_begin_called)
            {
                return;
            }
            using var command = CreateCommand ();
            command.CommandText = "BEGIN TRANSACTION;";
            command.ExecuteNonQuery ();
            _begin_called = true;
        }

        /// <summary>
        /// トランザクションのコミット
        /// トランザクション内の変更をデータベースに確定する
        /// </summary>
        public virtual void Commit ()
        {
            if (!IsOpen)
            {
                return;
            }

            if (!_begin_called)
            {
                return;
            }

            using var command = CreateCommand ();
            command.CommandText = "COMMIT;";
            command.ExecuteNonQuery ();

            // For an owning transaction this closes the connection; for one from BeginTransaction
            // it only drops the reference.
            Close ();
        }

        /// <summary>
        /// トランザクションのロールバック
        /// トランザクション内の変更を破棄し、直前のコミット状態に戻す
        /// </summary>
        public virtual void Rollback ()
        {
            if (!IsOpen)
            {
                return;
            }

            if (!_begin_called)
            {
                return;
            }

            using var command = CreateCommand ();
            command.CommandText = "ROLLBACK;";
            command.ExecuteNonQuery ();

            Close ();
        }

        /// <summary>
        /// リソースの解放
        /// トランザクションを終了し、エラー時はロールバックして接続を解放
        /// </summary>
        public override void Dispose ()
        {
            try
            {
                Rollback ();
            }
            catch
            {
            }
            finally
            {
                base.Dispose ();
            }
        }

        /// <summary>
        /// ネストされたトランザクションの開始
        /// SQLiteのセーブポイント機能を使用してネストされたトランザクションを実現
        /// </summary>
        public NestedTransaction BeginNestedTransaction (int level = 0)
        {
            // The level only picks the savepoint name; with the default 0 it is sp0.
            return new NestedTransaction (this, level);
        }
    }
}
