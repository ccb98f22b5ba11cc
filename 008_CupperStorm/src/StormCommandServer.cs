/*
 * Serves control commands over a named pipe. A background accept loop creates a pipe instance,
 * waits for a client and hands each connection to its own task. That task reads one JSON line,
 * dispatches it, writes one JSON line back and closes. Built-in commands are answered directly or
 * routed to the database and reputation command helpers; anything else goes to DataHandler when
 * one is set. For a successful stop or shutdown, the reply is written first and ShutdownRequested
 * runs shortly after, so the client sees the answer.
 */
using Dalsanix.Core;
using Dalsanix.Core.Ipc;
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CupperStorm
{
    /// <summary>
    /// 制御コマンド用の名前付きパイプサーバ（CupperStorm 側）。
    /// 1 接続 1 要求の単純な request/response 方式で、停止要求では先に応答を返してからシャット
    /// ダウンを起動する。
    /// </summary>
    internal sealed class StormCommandServer
    {
        private readonly string _pipeName;

        /// <summary>
        /// Both fields are null whenever the loop is not running. Start sets them and Stop clears
        /// them, which lets Start run again after Stop.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _loop;

        /// <summary>停止要求（stop / shutdown）を受けたときに実行する処理（停止開始）。</summary>
        public Action ShutdownRequested { get; set; }

        /// <summary>組込コマンド以外を処理する業務コマンドハンドラ。</summary>
        public Func<string, System.Collections.Generic.Dictionary<string, object>, Task<PipeResponse>> DataHandler
        {
            get;
            set;
        }

        /// <summary>指定した名前付きパイプ名で初期化する。</summary>
        public StormCommandServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>受信待ちのバックグラウンドループを開始する。</summary>
        public void Start()
        {
            // A second Start does nothing while the loop exists.
            if (_loop != null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));
            CpLog.Info("StormCommandServer: パイプ '" + _pipeName + "' で待機開始");
        }

        /// <summary>受信ループを停止する。</summary>
        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                // Waits at most two seconds for the accept loop to see the cancellation.
                // Connection tasks that were already handed off are not waited for.
                _loop?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                CpLog.Err("StormCommandServer: 停止時エラー: " + ex.Message, ex);
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
                _loop = null;
            }
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // MaxAllowedServerInstances lets a fresh instance be created for the next
                    // client while earlier connections are still being served.
                    server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(ct);

                    // 要求の処理は別タスクで行い、ループは次の接続受付へ戻る。
                    var accepted = server;
                    // Clearing the local hands ownership to the handler task, so the catch blocks
                    // below never dispose a stream that task is using.
                    server = null;
                    _ = Task.Run(() => HandleConnectionSafeAsync(accepted, ct));
                }
                catch (OperationCanceledException)
                {
                    server?.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    server?.Dispose();
                    CpLog.Err("StormCommandServer: 接続受付でエラー: " + ex.Message, ex);
                }
            }
        }

        private async Task HandleConnectionSafeAsync(NamedPipeServerStream server, CancellationToken ct)
        {
            // Disposes each accepted stream once its single request is done, whatever the outcome.
            using (server)
            {
                try
                {
                    await HandleConnectionAsync(server, ct);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    CpLog.Err("StormCommandServer: 接続処理でエラー: " + ex.Message, ex);
                }
            }
        }

        private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
        {
            // leaveOpen leaves closing the pipe to HandleConnectionSafeAsync, which owns the
            // stream.
            using var reader = new StreamReader(server, leaveOpen: true);

            // クライアントが要求を送らずに接続したままにしても、このサーバを保持し続けないよう、
            // 受信に制限時間を設ける。超過時は警告を出して切断する。
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(TimeSpan.FromSeconds(10));

            string line;
            try
            {
                line = await reader.ReadLineAsync(readCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter sends only the 10-second timeout here. Cancellation of the server
                // token propagates instead and is swallowed by HandleConnectionSafeAsync.
                CpLog.Warn("StormCommandServer: 要求の受信がタイムアウトしたため切断します。");
                return;
            }

            // A blank line, or null when the client closes without sending anything, ends the
            // connection without a reply.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            string cmd = string.Empty;
            PipeResponse response;
            try
            {
                // A JSON literal null yields an empty request, whose empty command falls to the
                // default branch. Commands are trimmed and lower-cased, so " Stop " matches
                // "stop".
                PipeRequest request = JsonSerializer.Deserialize<PipeRequest>(line) ?? new PipeRequest();
                cmd = (request.Cmd ?? string.Empty).Trim().ToLowerInvariant();
                response = await DispatchAsync(cmd, request.Args);
            }
            catch (Exception ex)
            {
                // Malformed JSON and exceptions from the built-in commands both become a failure
                // response here, so a reply is still written.
                response = PipeResponse.Failure("要求の解釈に失敗: " + ex.Message);
            }

            string json = JsonSerializer.Serialize(response);
            var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
            try
            {
                await writer.WriteLineAsync(json);

                // 書き込み終端側で応答を送り切ってから切断する（受信側が応答を読み取れるように）。
                if (OperatingSystem.IsWindows())
                {
                    // Waits until the client has read the written bytes before the stream can be
                    // disposed.
                    server.WaitForPipeDrain();
                }
            }
            catch (Exception ex)
            {
                // クライアントが応答前に切断した場合などは致命的ではないためデバッグ出力にとどめる。
                CpLog.Debug("StormCommandServer: 応答を送信できませんでした（クライアント切断済み）: " + ex.Message);
            }
            finally
            {
                try { writer.Dispose(); } catch { }
            }

            // 先に応答を返してからシャットダウンを開始する（接続が途中で閉じるのを防ぐ）。
            if (response.Ok && (cmd == "stop" || cmd == "shutdown"))
            {
                if (ShutdownRequested != null)
                {
                    _ = Task.Run(async () =>
                    {
                        // The 200 ms pause gives the client time to read the response before
                        // shutdown begins.
                        await Task.Delay(200);
                        ShutdownRequested();
                    });
                }
            }
        }

        private async Task<PipeResponse> DispatchAsync(string cmd, System.Collections.Generic.Dictionary<string, object> args)
        {
            switch (cmd)
            {
                case "ping":
                    return PipeResponse.Success(new
                    {
                        running = true,
                        version = Version
                    });

                case "stop":
                case "shutdown":
                    // Without a shutdown action the command fails instead of reporting Stopping.
                    if (ShutdownRequested == null)
                    {
                        return PipeResponse.Failure("停止アクションが構成されていません。");
                    }
                    return PipeResponse.Success(new
                    {
                        status = "Stopping",
                        pid = Environment.ProcessId
                    });

                case "status":
                    return PipeResponse.Success(new
                    {
                        service = "CupperStorm",
                        status = "Running",
                        version = Version,
                        portNo = CupperStormApplication.HttpServerPortNo,
                        webRoot = CupperStormApplication.HttpServerWebRoot,
                        pid = Environment.ProcessId
                    });

                case "db.vacuum":
                    return await StormDbCommands.VacuumAsync();

                case "db.stats":
                    return await StormDbCommands.StatsAsync();

                case "reputation.update":
                    return await StormReputationCommands.UpdateAsync();

                case "reputation.check":
                    return await StormReputationCommands.CheckAsync(args);

                default:
                    // Only exceptions from the handler are caught here. Failures in the built-in
                    // commands above propagate to HandleConnectionAsync.
                    if (DataHandler != null)
                    {
                        try
                        {
                            return await DataHandler(cmd, args);
                        }
                        catch (Exception ex)
                        {
                            CpLog.Err("StormCommandServer: コマンド '" + cmd + "' の実行でエラー: " + ex.Message, ex);
                            return PipeResponse.Failure("コマンド実行エラー: " + ex.Message);
                        }
                    }
                    return PipeResponse.Failure("未知のコマンド: '" + cmd + "'");
            }
        }

        private static string Version
        {
            get
            {
                // Falls back to 0.0.0 when the assembly carries no version.
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            }
        }
    }
}
