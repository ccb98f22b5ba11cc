using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CupperStorm.Tests;

/// <summary>stubs/reputation-feed（外部の評判フィードの代役）をテスト用に起動する。</summary>
internal sealed class StubFeed : IDisposable
{
    private readonly Process _proc;
    public string ManifestUrl { get; }
    public string DomainsPath { get; }

    public StubFeed(string dir, string domains, params string[] extraArgs)
    {
        Directory.CreateDirectory(dir);
        DomainsPath = Path.Combine(dir, "domains.txt");
        File.WriteAllText(DomainsPath, domains);
        var psi = new ProcessStartInfo("/usr/bin/python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(RepoRoot, "stubs", "reputation-feed", "reputation_feed.py"));
        psi.ArgumentList.Add("--domains");
        psi.ArgumentList.Add(DomainsPath);
        foreach (var a in extraArgs) psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginErrorReadLine();
        var line = _proc.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).Result;
        ManifestUrl = line!.Substring("MANIFEST_URL=".Length);
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>何も待ち受けていないループバックのポート。</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { _proc.Kill(); _proc.WaitForExit(5000); } catch (InvalidOperationException) { }
        _proc.Dispose();
    }
}
