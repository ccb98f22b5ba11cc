using CupperReputation;
using Dalsanix.Mail.Constants;

namespace CupperStorm.Tests;

public class ProReputationScannerTests : IDisposable
{
    private const string Domains = "evil.example Malicious 95\nshady.example Suspicious 40\ngood.example Safe 5\n";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "repscan_" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private string DbDir => Path.Combine(_dir, "DB");

    public void Dispose()
    {
        _http.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task UpdateDownloadsTheFeedOnceAndJudgesDomainsAsItSays()
    {
        using var feed = new StubFeed(Path.Combine(_dir, "feed"), Domains);
        var scanner = new ProReputationScanner(DbDir, _http, feed.ManifestUrl);
        Assert.False(scanner.IsAvailable);

        var first = await scanner.UpdateAsync();
        var second = await scanner.UpdateAsync();

        Assert.Equal((EnumReputationUpdateStatus.Updated, 1L), (first.Status, first.DbVersion));
        Assert.Equal((EnumReputationUpdateStatus.NoUpdate, 1L), (second.Status, second.DbVersion));
        Assert.True(scanner.IsAvailable);
        var policies = await scanner.EvaluateAsync(
            new[] { "evil.example", "Unlisted.example" }, new[] { "https://shady.example/login" });
        Assert.Equal((EnumDomainReputation.Malicious, 95), (policies["evil.example"].Reputation, policies["evil.example"].Score));
        Assert.Equal(EnumDomainReputation.Suspicious, policies["shady.example"].Reputation);
        Assert.Equal(EnumDomainReputation.Unknown, policies["unlisted.example"].Reputation);

        // 一覧が変わればフィードは次の版を出し、スキャナはそれを取り込む。
        File.AppendAllText(feed.DomainsPath, "unlisted.example Malicious 80\n");
        var third = await scanner.UpdateAsync();
        Assert.Equal((EnumReputationUpdateStatus.Updated, 2L), (third.Status, third.DbVersion));
        Assert.Equal(EnumDomainReputation.Malicious,
            (await scanner.EvaluateAsync(new[] { "unlisted.example" }, Array.Empty<string>()))["unlisted.example"].Reputation);
    }

    [Theory]
    [InlineData("listening-nothing", EnumReputationUpdateStatus.FetchFailed)]
    [InlineData("", EnumReputationUpdateStatus.Unavailable)]
    public async Task UpdateWithoutAFeedReportsItAndLeavesNoDb(string url, EnumReputationUpdateStatus expected)
    {
        if (url == "listening-nothing")
            url = $"http://127.0.0.1:{StubFeed.FreePort()}/reputation-manifest.json";
        var scanner = new ProReputationScanner(DbDir, _http, url);

        var result = await scanner.UpdateAsync();

        Assert.Equal(expected, result.Status);
        Assert.Null(result.DbVersion);
        Assert.False(scanner.IsAvailable);
        Assert.Equal(EnumDomainReputation.Unknown,
            (await scanner.EvaluateAsync(new[] { "evil.example" }, Array.Empty<string>()))["evil.example"].Reputation);
    }

    [Fact]
    public async Task AnIncompleteDownloadDoesNotReplaceTheCurrentDb()
    {
        using (var feed = new StubFeed(Path.Combine(_dir, "feed1"), Domains))
            Assert.Equal(EnumReputationUpdateStatus.Updated,
                (await new ProReputationScanner(DbDir, _http, feed.ManifestUrl).UpdateAsync()).Status);

        using var broken = new StubFeed(Path.Combine(_dir, "feed2"), "evil.example Safe 0\n", "--version", "2", "--truncate");
        var scanner = new ProReputationScanner(DbDir, _http, broken.ManifestUrl);
        var result = await scanner.UpdateAsync();

        Assert.Equal((EnumReputationUpdateStatus.Failed, 1L), (result.Status, result.DbVersion));
        Assert.Equal(EnumDomainReputation.Malicious,
            (await scanner.EvaluateAsync(new[] { "evil.example" }, Array.Empty<string>()))["evil.example"].Reputation);
        Assert.Equal(new[] { "reputation.db" }, Directory.GetFiles(DbDir).Select(Path.GetFileName));
    }
}
