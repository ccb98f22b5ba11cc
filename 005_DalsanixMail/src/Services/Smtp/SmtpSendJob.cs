using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Smtp;

/// <summary>
/// 送信トレイの 1 件。<see cref="SmtpSendProcessor"/> が <see cref="Stage"/> を Queued から Done / Failed まで進める。
/// 呼び出し側は Stage で完了を見て、Done なら <see cref="OriginHash"/> / <see cref="MessageId"/> で送信済みコピーを保存する。
/// </summary>
public sealed class SmtpSendJob
{
    private volatile SmtpSendStage _stage = SmtpSendStage.Queued;

    internal SmtpSendJob(BaseAccountDTO baseacc, SmtpAccountDTO smtp, SendMessageDTO message, string recipient)
    {
        Base = baseacc;
        Smtp = smtp;
        Message = message;
        Recipient = recipient;
    }

    public BaseAccountDTO Base { get; }
    public SmtpAccountDTO Smtp { get; }
    public SendMessageDTO Message { get; }
    /// <summary>トレイ表示用の宛先（To を ", " で連結したもの）。</summary>
    public string Recipient { get; }

    public SmtpSendStage Stage { get => _stage; internal set => _stage = value; }
    /// <summary>Failed のときの理由。</summary>
    public string Error { get; internal set; } = string.Empty;
    /// <summary>Done のとき、送信した MIME の origin hash。</summary>
    public string OriginHash { get; internal set; } = string.Empty;
    /// <summary>Done のとき、送信した Message-ID。</summary>
    public string MessageId { get; internal set; } = string.Empty;
}
