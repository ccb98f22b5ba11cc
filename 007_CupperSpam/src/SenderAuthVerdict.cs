namespace CupperSpam;

/// <summary>送受信における送信者ドメイン認証評価。</summary>
public enum SenderAuthVerdict
{
    /// <summary>認証結果上も表示名も問題なし。</summary>
    Safe,

    /// <summary>認証で整合が確認できず疑わしい。</summary>
    Suspect,

    /// <summary>表示名の詐称や DMARC 失敗で有害。</summary>
    Spoofed,
}
