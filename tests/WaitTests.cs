/*
 * Tests a per-name OAuth wait registry, each test on a freshly built service provider: watching a
 * name streams whether a wait under it is open, and a cancel request reaches only that name's
 * wait.
 */
using Jalronor.Sdk.Desktop.OAuth.Waits;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalronor.Sdk.Desktop.OAuth.Tests;

public class WaitTests
{
    [Fact]
    public async Task WatchingAWaitFollowsItsBeginAndEnd()
    {
        using var provider = Host.Build();
        var waits = provider.GetRequiredService<OAuthWaits>();
        // The ten-second timeout ends the stream, so a missing update fails the test rather than
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var watch = provider.Dispatcher().StreamAsync(new WatchOAuthWait("project"), timeout.Token).GetAsyncEnumerator();

        // The first value comes before any Begin and reports false.
        Assert.True(await watch.MoveNextAsync());
        Assert.False(watch.Current);

        var wait = waits.Begin("project", default);
        // The next value read while "other" is also open is expected to be true.
        using (waits.Begin("other", default))
        {
            Assert.True(await watch.MoveNextAsync());
            Assert.True(watch.Current);
        }

        // Ending the "project" wait turns the stream back to false.
        wait.Dispose();
        Assert.True(await watch.MoveNextAsync());
        Assert.False(watch.Current);
    }

    [Fact]
    public async Task CancellingAWaitLeavesOtherNamesAlone()
    {
        using var provider = Host.Build();
        var waits = provider.GetRequiredService<OAuthWaits>();
        using var wait = waits.Begin("project", default);
        using var other = waits.Begin("other", default);

        // Only "project" is named in the cancel request.
        await provider.Dispatcher().SendAsync(new CancelOAuthWait("project"));

        Assert.True(wait.Token.IsCancellationRequested);
        Assert.False(other.Token.IsCancellationRequested);
    }
}
