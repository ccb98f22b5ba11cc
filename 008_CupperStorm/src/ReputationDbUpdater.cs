/*
 * Keeps the reputation database current by calling the scanner's UpdateAsync once at start and
 * again after each wait of the configured number of hours, logging every result. Cancellation
 * during either the update or the wait ends the loop. Any other failure is logged and retried on
 * the next cycle.
 */
using CupperReputation;
using Dalsanix.Core;
using Dalsanix.Mail.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CupperStorm
{
    /// <summary>
    /// 外部レピュテーションデータベースの定期自動更新を担う常駐タスク。
    /// 一定の周期でスキャナの更新処理（ProReputationScanner.UpdateAsync）を呼び出し、結果をログへ記録する。
    /// </summary>
    internal sealed class ReputationDbUpdater
    {
        private readonly ProReputationScanner _scanner;
        private readonly int _refreshHours;

        /// <summary>
        /// 指定のスキャナと更新周期で初期化する。
        /// </summary>
        /// <param name="scanner">評価に用いるレピュテーションスキャナ。</param>
        /// <param name="refreshHours">確認の周期（時間）。0 以下なら 24。</param>
        public ReputationDbUpdater(ProReputationScanner scanner, int refreshHours)
        {
            ArgumentNullException.ThrowIfNull(scanner);
            _scanner = scanner;
            // Zero or negative hours fall back to 24, so the delay below is always positive.
            _refreshHours = refreshHours > 0 ? refreshHours : 24;
        }

        /// <summary>
        /// キャンセル要求までローリング更新を継続する常駐ループ。失敗しても例外を飲み込んで次周期へ進む。
        /// </summary>
        /// <param name="cancellationToken">キャンセル要求のトークン。</param>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    ReputationUpdateResult result = await _scanner.UpdateAsync(cancellationToken);
                    CpLog.Info($"ReputationDbUpdater: {result.Status}: {result.Message}");
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    CpLog.Err("ReputationDbUpdater: 更新ループでエラー: " + ex.Message, ex);
                }

                try
                {
                    // The wait starts only after the update finishes. The time between two updates
                    // is therefore the configured hours plus however long the update took.
                    await Task.Delay(TimeSpan.FromHours(_refreshHours), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
