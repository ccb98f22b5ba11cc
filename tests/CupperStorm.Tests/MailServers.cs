/*
 * Gives tests the local mail servers' settings from CUPPER_TEST_* environment variables. If those
 * are missing, the first lookup runs the server script, copies its exported values into this
 * process, and stops the servers when the process exits. AppendAsync uses the same settings to
 * drop a plain text mail into a user's inbox.
 */
using System.Diagnostics;
using MailKit.Net.Imap;
using MimeKit;

namespace CupperStorm.Tests;

/// <summary>tests/servers.sh のローカルサーバ（./test.sh が起動し CUPPER_TEST_* を渡す。単独実行時はここで起動）。</summary>
internal static class MailServers
{
    /// <summary>
    /// Serializes the check, so concurrent first callers do not both start the servers.
    /// </summary>
    private static readonly object _lock = new();

    public static string Env(string name)
    {
        lock (_lock)
        {
            // A set IMAP port is taken to mean the servers are already running.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CUPPER_TEST_IMAP_PORT")))
            {
                var psi = new ProcessStartInfo(Path.Combine(StubFeed.RepoRoot, "tests", "servers.sh"), "start") { RedirectStandardOutput = true };
                using var p = Process.Start(psi)!;
                foreach (var line in p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Turns each "export NAME=VALUE" line into a process variable; the limit of 2
                    // keeps any '=' inside the value.
                    var kv = line.Replace("export ", "").Split('=', 2);
                    Environment.SetEnvironmentVariable(kv[0], kv[1]);
                }
                p.WaitForExit();
                // Registered only when this process started the servers, so servers passed in by
                // ./test.sh are left running.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(
                    Path.Combine(StubFeed.RepoRoot, "tests", "servers.sh"), "stop")!.WaitForExit();
            }
        }
        return Environment.GetEnvironmentVariable(name)!;
    }

    public static int Port(string name) => int.Parse(Env(name));

    /// <summary>利用者の INBOX へ IMAP APPEND でメールを置く。</summary>
    public static async Task AppendAsync(string userVar, string subject)
    {
        var m = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = subject } };
        m.From.Add(MailboxAddress.Parse("sender@example.test"));
        m.To.Add(MailboxAddress.Parse(Env(userVar)));
        using var client = new ImapClient();
        // Plain connection without TLS to the local IMAP port.
        await client.ConnectAsync("127.0.0.1", Port("CUPPER_TEST_IMAP_PORT"), MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(Env(userVar), Env("CUPPER_TEST_PASSWORD"));
        await client.Inbox.AppendAsync(new MailKit.AppendRequest(m));
        await client.DisconnectAsync(true);
    }
}
