namespace Dalsanix.Mail.Services.Smtp;

/// <summary>
/// 送信したメッセージの識別子。送信済みコピーはこの値をそのまま保存する（再計算しない）。
/// OriginHash は送信した MIME の SHA-256（RawMessageLoader と同じ書式）、MessageId は山括弧なしの Message-ID。
/// </summary>
public sealed record SmtpSendResult(string OriginHash, string MessageId);
