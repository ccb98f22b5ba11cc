/*
 * Checks that SpamAllowlist.IsSafe trims, ignores case and a trailing dot, and accepts a listed
 * host or its subdomains, but not look-alikes, a leading dot, dots only or null.
 */
using CupperSpam;

namespace CupperSpam.Tests;

public class SpamAllowlistTests
{
    [Theory]
    [InlineData("github.com", true)]
    [InlineData(" API.GitHub.com. ", true)]
    [InlineData("evilgithub.com", false)]
    [InlineData(".github.com", false)]
    [InlineData("...", false)]
    [InlineData(null, false)]
    public void IsSafeAcceptsListedHostsAndSubdomainsOnly(string? host, bool expected)
        => Assert.Equal(expected, SpamAllowlist.IsSafe(host));
}
