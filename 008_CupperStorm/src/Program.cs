/*
 * Entry point. It sets up logging to a file named for the start date, builds the generic host with
 * an optional cupperstorm.json from the config directory, and registers Windows service support
 * and the worker. It then runs the host until the host stops. Logging is configured before the
 * host exists, so the version line is written to the file.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Dalsanix.Core;
using System;
using System.IO;
using System.Runtime.Versioning;

namespace CupperStorm
{
    [SupportedOSPlatform("windows")]
    public class Program
    {
        public static void Main(string[] args)
        {
            // 外部化データディレクトリの起点を実行ファイル位置基準で確定
            CupperHome.SetRootFromExecutable(2);

            CpLog.Init();

            // ログの出力をファイルにして保存する
            string logFileName = $"cupperstorm_{DateTime.Now:yyyyMMdd}.log";
            FileLogger logger = new FileLogger(CupperStormApplication.LogDir, logFileName);
            CpLog.AddLogger(logger, "IWDE");
            // Flush is called after the file logger is attached and before buffering is switched
            // off.
            CpLog.Flush();
            CpLog.Buffered = false;

            CpLog.Info($"CupperStorm {CupperStormApplication.Version} (.NET {Environment.Version})");

            // Later configuration sources override earlier ones. Because optional is true, a
            // missing cupperstorm.json is not an error.
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

            // 外部設定ファイル: 設定ディレクトリの cupperstorm.json
            builder.Configuration.AddJsonFile(
                Path.Combine(CupperStormApplication.ConfigDir, "cupperstorm.json"),
                optional: true,
                reloadOnChange: false);

            // Windows サービス実行時（SCM から起動された場合）はホスト既定のライフタイムを
            // Windows サービス用へ差し替えて、SCM からの Stop コマンドで停止できるようにする。
            bool isWindowsService = WindowsServiceHelpers.IsWindowsService();

            // AddWindowsService has no effect when the process was not started by the service
            // control manager, so console runs act as a normal host.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "CupperStorm";
            });

            if (isWindowsService)
            {
                // Registered after AddWindowsService so that it replaces the lifetime registered
                // there; this custom lifetime is used only when started by the service control manager.
                builder.Services.AddSingleton<IHostLifetime, CupperStormLifetime>();
            }

            // Also sends host log output to the Windows event log.
            if (OperatingSystem.IsWindows()) builder.Logging.AddEventLog();

            builder.Services.AddHostedService<CupperStormWorker>();

            IHost host = builder.Build();
            // Blocks until the host has stopped.
            host.Run();
        }
    }
}
