/*
 * Checks that StormProcDat reads back the encrypted server-info file. Each test uses its own
 * temporary directory and a key.dat inside it, and writes a JSON object encrypted with CryptoUtil.
 * Reading it back with the same key file yields every field. A missing file, or content that is
 * not base64, yields null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsanix.Core;

namespace Dalsanix.Core.Tests;

/// <summary>CryptoUtil の鍵はプロセス共有なので、鍵に触るテストはこのコレクションにまとめて直列に走らせる。</summary>
[CollectionDefinition("CryptoUtil")]
public class CryptoUtilCollection { }

[Collection("CryptoUtil")]
public class StormProcDatTests
{
    /// <summary>
    /// Each call creates a new uniquely named directory, so the key files and data files of
    /// different tests never collide.
    /// </summary>
    private static string NewDatDir()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stormproc_" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>CupperStormApplication.WriteServerInfoFile と同じ書き方。</summary>
    private static void WriteLikeStorm(string datDir, int port, string token)
    {
        // The key file is created in the same directory, and the test passes that same path to
        // Read.
        CryptoUtil.Init(Path.Combine(datDir, "key.dat"));
        var json = new JsonObject
        {
            ["Port"] = port,
            ["UpdatedAt"] = 1700000000123L,
            ["Pid"] = Environment.ProcessId,
            ["ExePath"] = Environment.ProcessPath ?? string.Empty,
            ["Version"] = "1.2.3",
            ["Token"] = token,
        };
        // The file name here is the literal "storm_proc.dat". The other test uses
        // StormProcDat.FileName instead.
        File.WriteAllText(Path.Combine(datDir, "storm_proc.dat"),
            CryptoUtil.Encrypt(json.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
    }

    [Fact]
    public void FileWrittenByStormReadsBackWithTheSameKeyFile()
    {
        var dir = NewDatDir();
        // The token contains a non-ASCII character, so the encrypt-and-read round trip is also
        // checked for text beyond ASCII.
        WriteLikeStorm(dir, 51234, "tök-en");

        var info = StormProcDat.Read(dir, Path.Combine(dir, "key.dat"));

        Assert.NotNull(info);
        Assert.Equal(51234, info!.Port);
        Assert.Equal(1700000000123L, info.UpdatedAt);
        Assert.Equal(Environment.ProcessId, info.Pid);
        Assert.Equal("1.2.3", info.Version);
        Assert.Equal("tök-en", info.Token);
        // ReadValidated also returns a result for this file, whose Pid and ExePath belong to the
        // running test process.
        Assert.NotNull(StormProcDat.ReadValidated(dir, Path.Combine(dir, "key.dat")));
    }

    [Theory]
    [InlineData(null)]                       // 不在
    [InlineData("not base64 at all!")]       // 壊れた内容
    public void MissingOrDamagedFileGivesNull(string? content)
    {
        var dir = NewDatDir();
        var key = Path.Combine(dir, "key.dat");
        CryptoUtil.Init(key);
        // In the null case no file is written, so Read sees an absent file rather than an empty
        // one.
        if (content != null) File.WriteAllText(Path.Combine(dir, StormProcDat.FileName), content);

        Assert.Null(StormProcDat.Read(dir, key));
    }
}
