/*
 * Checks the embedded release policy and how CheckAsync combines Date headers from several time
 * sources into a limited or unlimited result.
 */
namespace UDM.App.Tests;

public sealed class ReleasePolicyTests
{
    private static readonly DateTimeOffset Noon = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Load_ReadsTheEmbeddedConfigurationWhoseExpiryHasPassed()
    {
        var policy = ReleasePolicy.Load();

        Assert.Equal(524288, policy.LimitedMaximumSpeedBytesPerSecond);
        Assert.True(policy.InternetTimeEndpoints.Length >= 2);
        Assert.True(policy.ExpiresAt < DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task CheckAsync_IsLimitedWhenNoSourceAnswersOrSourcesDisagree()
    {
        // Free ports with no listener, so neither source answers and the result is limited.
        var silent = new ReleasePolicy(Noon.AddYears(1), 1024,
            [$"http://127.0.0.1:{TestServer.FreePort()}/", $"http://127.0.0.1:{TestServer.FreePort()}/"]);
        var unverified = await silent.CheckAsync();
        Assert.True(unverified.Limited);
        Assert.Contains("could not be verified", unverified.Message);

        using var first = DateServer(Noon);
        // Sources three minutes apart count as disagreeing.
        using var second = DateServer(Noon.AddMinutes(3));
        var disagreeing = await new ReleasePolicy(Noon.AddYears(1), 1024, [first.Url, second.Url]).CheckAsync();
        Assert.True(disagreeing.Limited);
        Assert.Contains("disagree", disagreeing.Message);
    }

    [Fact]
    public async Task CheckAsync_AveragesAgreeingSourcesAndIsLimitedFromTheExpiryOn()
    {
        using var first = DateServer(Noon);
        using var second = DateServer(Noon.AddMinutes(1));
        // One minute apart they agree, and the verified time is their midpoint, 30 s after Noon.
        var average = Noon.AddSeconds(30);

        var before = await new ReleasePolicy(average.AddSeconds(1), 1024, [first.Url, second.Url]).CheckAsync();
        Assert.False(before.Limited);
        Assert.Equal(average, before.VerifiedTime);

        // An expiry equal to the verified time already counts as limited.
        var at = await new ReleasePolicy(average, 1024, [first.Url, second.Url]).CheckAsync();
        Assert.True(at.Limited);
        Assert.Contains("expired", at.Message);
        Assert.Equal(average, at.VerifiedTime);
    }

    /// <summary>
    /// The server sets only a Date header, which is all CheckAsync is given.
    /// </summary>
    private static TestServer DateServer(DateTimeOffset date) =>
        new(context => context.Response.Headers.Set("Date", date.ToString("r")));
}
