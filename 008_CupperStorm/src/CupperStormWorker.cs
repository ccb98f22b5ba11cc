/*
 * Runs the service's main lifetime inside the generic host: it applies optional ReputationDb
 * settings, starts CupperStormApplication, launches a periodic reputation refresh, and then idles
 * until the host's stopping token is cancelled, after which it shuts the application down.
 * StartUpAsync is given a callback that stops the host, so the application can end the service
 * itself, and a false result from startup also stops the host. Exceptions other than cancellation
 * are logged and end the process with exit code 1.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsanix.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CupperStorm
{
    /// <summary>
    /// CupperStorm の常駐サービス本体。
    /// BackgroundService（Host）ベースのメインループで起動・待機・停止を制御する。
    /// </summary>
    public class CupperStormWorker : BackgroundService
    {
        private readonly ILogger<CupperStormWorker> _logger;
        private readonly IConfiguration _configuration;
        private readonly IHostApplicationLifetime _lifetime;

        public CupperStormWorker(
            ILogger<CupperStormWorker> logger,
            IConfiguration configuration,
            IHostApplicationLifetime lifetime)
        {
            _logger = logger;
            _configuration = configuration;
            _lifetime = lifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                CpLog.Debug("Starting up...");

                // ユーザ設定から ReputationDb の更新マニフェスト URL など任意項目を動作前に反映する。
                string reputationManifestUrl = _configuration["ReputationDb:ManifestUrl"];
                // A blank or missing value leaves the static manifest URL as it was, and any
                // configured value is in place before StartUpAsync runs.
                if (!string.IsNullOrWhiteSpace(reputationManifestUrl))
                {
                    CupperStormApplication.ReputationManifestUrl = reputationManifestUrl;
                }

                CupperStormApplication app = new CupperStormApplication();
                bool startedUp = await app.StartUpAsync(
                    () => _lifetime.StopApplication(),
                    stoppingToken);
                if (!startedUp)
                {
                    _lifetime.StopApplication();
                    return;
                }

                CpLog.Debug("Starting up done.");

                // ReputationDb を定期更新するバックグラウンドタスクを稼働させる。
                // 設定 ReputationDb:RefreshHours（既定 24）の周期で更新を確認する。
                int refreshHours = _configuration.GetValue<int?>("ReputationDb:RefreshHours") ?? 24;
                // A missing RefreshHours gives 24 here, and the updater also replaces zero or
                // negative values with 24, so a setting of 6 means a check every 6 hours.
                ReputationDbUpdater reputationUpdater = new ReputationDbUpdater(
                    CupperStormApplication.ReputationScanner,
                    refreshHours);
                // The refresh task is not awaited. It ends on its own when stoppingToken is
                // cancelled, the same signal that ends the wait loop below.
                _ = reputationUpdater.RunAsync(stoppingToken);

                try
                {
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        // On cancellation, Task.Delay throws OperationCanceledException, which
                        // leaves the loop through the catch below.
                        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    CpLog.Debug("Operation canceled.");
                }
                finally
                {
                    CpLog.Debug("Starting shutdown...");
                    // stoppingToken is already cancelled at this point, so shutdown receives a
                    // token that is never cancelled.
                    await app.ShutdownAsync(CancellationToken.None);
                    CpLog.Debug("Shutdown done.");
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation surfaces during startup, before the inner try is
                // entered.
                CpLog.Debug("Operation canceled.");
            }
            catch (Exception ex)
            {
                CpLog.Err(ex.Message, ex);

                // Ends the whole process with a nonzero code instead of leaving the host running
                // without the application.
                Environment.Exit(1);
            }
        }
    }
}
