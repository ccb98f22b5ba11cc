/*
 * Holds one database connection and hands out commands and transactions on it, optionally owning
 * it. Built through the public constructor it owns the connection: it opens it and applies SQLite
 * settings (WAL journaling, synchronous NORMAL, a 5 second busy timeout and a journal size limit).
 * The protected constructor takes a connection without opening or configuring it. Close and
 * Dispose both drop the reference, after which Connection, CreateCommand and BeginTransaction
 * throw InvalidOperationException; only an owning instance closes or disposes the underlying
 * connection.
 */
using System.Data.Common;
using Dalsanix.Core;

namespace Dalsanix.Data
{
    public class OpenedConnection : IDisposable
    {
        /// <summary>
        /// Null once Close or Dispose has run; IsOpen reports only this, not the connection's
        /// State.
        /// </summary>
        private DbConnection? _connection;
        private readonly bool _ownsConnection;

        /// <summary>
        /// WAL ログファイルの肥大化を防ぐ上限（バイト）。
        /// チェックポイント後に WAL ファイルをこのサイズ以下に切り詰める。
        /// </summary>
        private const long WalSizeLimitBytes = 64L * 1024 * 1024; // 64 MiB

        /// <summary>
        /// 接続が開いているかどうか
        /// DBConnectionの接続状態を確認するプロパティ
        /// </summary>
        public bool IsOpen => _connection != null;

        /// <summary>
        /// トランザクションの接続
        /// トランザクションに関連付けられたDBConnectionを取得する
        /// </summary>
        public DbConnection Connection => _connection ?? throw new InvalidOperationException ("Transaction has already been disposed.");

        /// <summary>
        /// トランザクションのコンストラクタ
        /// 新しいデータベース接続を作成し、トランザクションのスコープを管理する
        /// </summary>
        public OpenedConnection (DbConnection connection) : this (connection, true)
        { }

        /// <summary>
        /// When ownsConnection is false the connection must already be open and configured, since
        /// neither step is taken here.
        /// </summary>
        protected OpenedConnection (DbConnection connection, bool ownsConnection)
        {
            _connection = connection;
            _ownsConnection = ownsConnection;
            
            if (ownsConnection)
            {
                _connection.Open ();
                ApplyPragmas (_connection);
            }
        }

        /// <summary>
        /// SQLite の接続に WAL モードと関連 PRAGMA を適用する。
        /// 接続を開いた直後に1回だけ呼ばれる。
        /// </summary>
        public static void ApplyPragmas(DbConnection connection)
        {
            try
            {
                // WAL モードを有効化（読み書きの並行性向上）。既に WAL の場合は何もしない。
                string currentMode;
                using (var walCmd = connection.CreateCommand())
                {
                    walCmd.CommandText = "PRAGMA journal_mode=WAL;";
                    currentMode = Convert.ToString(walCmd.ExecuteScalar()) ?? string.Empty;
                }

                if (!string.Equals(currentMode, "wal", StringComparison.OrdinalIgnoreCase))
                {
                    CpLog.Warn(
                        $"WAL モードを有効化できませんでした（現在: '{currentMode}'）。" +
                        "書き込みと読み取りの並行性が低下します（ネットワークドライブ等が原因の可能性）。",
                        color: ConsoleColor.Yellow);
                }

                // PRAGMA 調整
                using (var pragmaCmd = connection.CreateCommand())
                {
                    // 64 * 1024 * 1024 gives 67108864; invariant formatting keeps culture-specific
                    // separators out of the SQL.
                    pragmaCmd.CommandText =
                        "PRAGMA synchronous=NORMAL; " +
                        "PRAGMA busy_timeout=5000;" +
                        FormattableString.Invariant($" PRAGMA journal_size_limit={WalSizeLimitBytes};");
                    pragmaCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the connection stays usable with whatever settings
                // it already had.
                CpLog.Warn($"PRAGMA の設定に失敗しました: {ex.Message}", color: ConsoleColor.Yellow);
            }
        }


        /// <summary>
        /// サブトランザクションの開始
        /// 新しいトランザクションを開始して返す
        /// </summary>
        public Transaction BeginTransaction ()
        {
            if (_connection == null)
            {
                throw new InvalidOperationException ("Transaction has already been disposed.");
            }
            // The new Transaction begins immediately but does not own the connection, so ending it
            // leaves this connection open.
            return new Transaction (_connection, true, false);
        }

        /// <summary>
        /// コマンドの作成
        /// トランザクションに関連付けられたDBCommandを作成する
        /// </summary>
        public DbCommand CreateCommand ()
        {
            if (_connection == null)
            {
                throw new InvalidOperationException ("Transaction has already been disposed.");
            }
            return _connection.CreateCommand ();
        }

        /// <summary>
        /// 接続を閉じる
        /// 内部的な接続を閉じて、DBConnectionを解放する
        /// </summary>
        protected void Close ()
        {
            if (_connection != null)
            {
                if (_ownsConnection)
                {
                    // Called by Transaction after COMMIT or ROLLBACK; a non-owner only forgets the
                    // reference.
                    _connection.Close ();
                }
                _connection = null;
            }
        }

        /// <summary>
        /// リソースの解放
        /// 所有している接続を解放する
        /// </summary>
        public virtual void Dispose ()
        {
            if (_connection != null)
            {
                if (_ownsConnection)
                {
                    _connection.Dispose(); // 親接続を閉じる
                }
                _connection = null;
            }
        }
        
    }
}
