using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Dalsanix.Core;

namespace CupperStorm.Tests;

/// <summary>
/// CupperStorm を利用者と同じく別プロセスで起動する。temp の root に公開配置（root/bin/storm）を作り、
/// CupperHome.SetRootFromExecutable(2) がその root を起点にする。メールDB とパイプ名も root ごとに分ける。
/// </summary>
internal sealed class StormProcess : IDisposable
{
    /// <summary>
    /// One limit covers startup, exit and each pipe reply.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
    private readonly Process _proc;

    public string Root { get; }
    public int Port { get; }
    public string PipeName { get; }
    public string DatDir => Path.Combine(Root, "Storm", "dat");
    public int Pid => _proc.Id;

    public StormProcess(string root, string mailDb, string? manifestUrl = null, string? pipeSuffix = null)
    {
        Root = root;
        Port = StubFeed.FreePort();
        // Passed as CUPPER_PIPE_SUFFIX so the program's pipe name matches PipeName.
        var suffix = pipeSuffix ?? Guid.NewGuid().ToString("N")[..8];
        PipeName = "cupper.storm.cmd." + suffix;
        var progDir = Path.Combine(root, "bin", "storm");
        // Copied once per root. Later instances on the same root reuse the copy.
        if (!File.Exists(Path.Combine(progDir, "CupperStorm.dll")))
            CopyDir(ProgramDir, progDir);
        Directory.CreateDirectory(Path.Combine(root, "Storm", "config"));
        File.WriteAllText(Path.Combine(root, "Storm", "config", "cupperstorm.json"),
            JsonSerializer.Serialize(new { Server = new { Ports = new { AsCommand = Port.ToString() } } }));

        // Both streams are redirected and drained with empty handlers, so the child never blocks
        // on a full pipe.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(progDir, "CupperStorm.dll"));
        // 既定の実フィードへは出ない: 指定がなければ何も待ち受けていないループバックを指す。
        psi.ArgumentList.Add("--ReputationDb:ManifestUrl="
            + (manifestUrl ?? $"http://127.0.0.1:{StubFeed.FreePort()}/reputation-manifest.json"));
        psi.Environment["CUPPER_MAILDB"] = mailDb;
        psi.Environment["CUPPER_PIPE_SUFFIX"] = suffix;
        _proc = Process.Start(psi)!;
        _proc.OutputDataReceived += (_, _) => { };
        _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
    }

    /// <summary>ビルド済みの CupperStorm（ProjectReference でテストと同じ構成にビルドされる）。</summary>
    private static string ProgramDir
    {
        get
        {
            var testBin = new DirectoryInfo(AppContext.BaseDirectory); // tests/X/bin/<cfg>/net10.0/
            // For example, tests/X/bin/Debug/net10.0 maps to 008_CupperStorm/bin/Debug/net10.0.
            return Path.Combine(StubFeed.RepoRoot, "008_CupperStorm", "bin", testBin.Parent!.Name, testBin.Name);
        }
    }

    private static void CopyDir(string from, string to)
    {
        // Directories are made before the files are copied so every target folder exists. The next
        // line covers a source with no subfolders.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), true);
    }

    /// <summary>storm_proc.dat が読めるまで待つ。起動せずに終わったら null。</summary>
    public async Task<StormProcDat.Info?> WaitStartedAsync()
    {
        var keyPath = Path.Combine(DatDir, "key.dat");
        var until = DateTime.UtcNow + Limit;
        while (DateTime.UtcNow < until && !_proc.HasExited)
        {
            // Both files must exist. ReadValidated can still return null while they are being
            // written, so the loop retries.
            if (File.Exists(Path.Combine(DatDir, StormProcDat.FileName)) && File.Exists(keyPath))
            {
                // 鍵はプロセス全体で 1 つなので、root ごとに読み直す。
                CryptoUtil.Init(keyPath);
                var info = StormProcDat.ReadValidated(DatDir, keyPath);
                if (info != null) return info;
            }
            await Task.Delay(100);
        }
        return null;
    }

    public async Task<bool> WaitExitAsync()
    {
        // On timeout the process is left running and false is returned.
        try { await _proc.WaitForExitAsync().WaitAsync(Limit); return true; }
        catch (TimeoutException) { return false; }
    }

    /// <summary>Ctrl+C と同じ SIGINT を送る。</summary>
    public void Interrupt() => Process.Start("kill", new[] { "-INT", _proc.Id.ToString() })!.WaitForExit();

    /// <summary>パイプ cupper.storm.cmd に 1 行の JSON を送り、応答の JSON を返す。</summary>
    public async Task<JsonElement> PipeAsync(string cmd, object? args = null)
    {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws TimeoutException if the program does not open the pipe within 10 s.
        await client.ConnectAsync(10_000);
        // leaveOpen keeps disposing the writer from closing the pipe before the reply is read.
        // AutoFlush sends the line at once.
        using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(new { Cmd = cmd, Args = args ?? new { } }));
        var line = await reader.ReadLineAsync().WaitAsync(Limit);
        // Cloned so the element outlives the parsed document.
        return JsonDocument.Parse(line!).RootElement.Clone();
    }

    public void Dispose()
    {
        if (!_proc.HasExited)
        {
            Interrupt();
            // SIGINT first for a normal shutdown. The process tree is killed only after 15 s.
            if (!_proc.WaitForExit(15_000)) _proc.Kill(true);
        }
        _proc.Dispose();
    }
}
