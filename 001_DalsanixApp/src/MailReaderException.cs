#nullable enable

using System;

namespace Dalsanix.App {
    /// <summary>
    /// アプリケーション内でのメール受信処理に関する例外クラス。
    /// メールサーバへの接続失敗や受信処理中のエラーを通知します。
    /// </summary>
    public class MailReaderException : Exception {
        /// <summary>
        /// 例外の初期化
        /// </summary>
        public MailReaderException() : base() { }

        /// <summary>
        /// メッセージを指定して初期化
        /// </summary>
        /// <param name="message">スローされる例外に関する情報</param>
        public MailReaderException(string message) : base(message) { }

        /// <summary>
        /// 内部例外を指定して初期化
        /// </summary>
        /// <param name="message">スローされる例外に関する情報</param>
        /// <param name="inner">現在の例外の原因となった例外</param>
        public MailReaderException(string message, Exception inner) : base(message, inner) { }
    }
}
