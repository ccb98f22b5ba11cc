using CupperReputation;
using Dalsanix.Mail.Constants;

namespace CupperStorm.Tests;

public class ProReputationScannerTests : IDisposable
{
    /// <summary>
    /// One domain per line: name, reputation, score.
    /// </summary>
    private const string Domains = "evil.example Malicious 95\nshady.example Suspicious 40\ngood.example Safe 5\n";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "repscan_" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private string DbDir => Path.Combine(_dir, "DB");

    public void Dispose()
    {
        _http.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // Updated / NoUpdate / FetchFailed and the judging go through the program: StormProgramTests.
    [Fact]
    public async Task UpdateWithoutAManifestUrlIsUnavailableAndLeavesNoDb()
    {
        var scanner = new ProReputationScanner(DbDir, _http, "");

        var result = await scanner.UpdateAsync();

        Assert.Equal(EnumReputationUpdateStatus.Unavailable, result.Status);
        Assert.Null(result.DbVersion);
        Assert.False(scanner.IsAvailable);
        Assert.Equal(EnumDomainReputation.Unknown,
            (await scanner.EvaluateAsync(new[] { "evil.example" }, Array.Empty<string>()))["evil.example"].Reputation);
    }

    [Fact]
    public async Task AnIncompleteDownloadDoesNotReplaceTheCurrentDb()
    {
        // The first feed installs version 1, which is what later decides evil.example.
        using (var feed = new StubFeed(Path.Combine(_dir, "feed1"), Domains))
            Assert.Equal(EnumReputationUpdateStatus.Updated,
                (await new ProReputationScanner(DbDir, _http, feed.ManifestUrl).UpdateAsync()).Status);

        // Version 2 arrives truncated and would turn evil.example Safe if it were installed.
        using var broken = new StubFeed(Path.Combine(_dir, "feed2"), "evil.example Safe 0\n", "--version", "2", "--truncate");
        var scanner = new ProReputationScanner(DbDir, _http, broken.ManifestUrl);
        var result = await scanner.UpdateAsync();

        // The version stays at 1 after the failed update.
        Assert.Equal((EnumReputationUpdateStatus.Failed, 1L), (result.Status, result.DbVersion));
        Assert.Equal(EnumDomainReputation.Malicious,
            (await scanner.EvaluateAsync(new[] { "evil.example" }, Array.Empty<string>()))["evil.example"].Reputation);
        // The failed download leaves no partial or extra files beside reputation.db.
        Assert.Equal(new[] { "reputation.db" }, Directory.GetFiles(DbDir).Select(Path.GetFileName));
    }
}
