/*
 * Checks the reconnect rules: which end kinds are retried, how the own-node and public-node plans
 * space their tries and when they stop, and when an accepted call that ends is a quick drop.
 */
namespace IaxTest.Tests;

public class ReconnectTests
{
    [Theory]
    [InlineData(EndKind.LinkLost, true)]
    [InlineData(EndKind.RemoteHangup, false)]
    public void OnlyASilentOrUnansweringLinkIsRetried(EndKind kind, bool retry)
        => Assert.Equal(retry, ReconnectPlan.Retryable(kind));

    [Fact]
    public void OwnNodeBacksOffThenRepeatsItsLastDelayUntilItsTimeLimit()
    {
        var p = ReconnectPlan.OwnNode;
        // Twelve attempts, each one minute into the outage. The delays never shrink, and the last
        // two are equal.
        var delays = Enumerable.Range(1, 12).Select(a => p.DelayBefore(a, TimeSpan.FromMinutes(1))!.Value).ToList();
        Assert.True(delays.Zip(delays.Skip(1)).All(d => d.Second >= d.First));
        Assert.Equal(delays[^1], delays[^2]);
        // Past GiveUpAfter, DelayBefore gives null, which means stop trying.
        Assert.Null(p.DelayBefore(100, p.GiveUpAfter));
    }

    [Fact]
    public void PublicNodeGivesUpWhenItsListRunsOut()
    {
        var p = ReconnectPlan.PublicNode;
        int tries = 0;
        TimeSpan? last = TimeSpan.Zero;
        // Counts attempts until the plan gives null, checking along the way that no delay is
        // shorter than the one before.
        while (p.DelayBefore(tries + 1, TimeSpan.FromSeconds(30)) is { } d) { Assert.True(d >= last); last = d; tries++; }
        Assert.InRange(tries, 2, 10);
    }

    /// <summary>
    /// Ending 1.5 s after the call went out is a quick drop, and 40 s after is not. A call with a
    /// refusal reason was never accepted.
    /// </summary>
    [Theory]
    [InlineData(true, false, "", EndKind.Rejected, 1500, true)]         // accepted, hung up at once
    [InlineData(true, false, "", EndKind.Rejected, 40000, false)]       // a drop long after the call went out
    [InlineData(false, false, "Refused", EndKind.Rejected, 300, false)] // a plain refusal
    public void AcceptedThenDroppedIsTheQuickDropOnly(bool accepted, bool answered, string reject, EndKind kind, double ms, bool quick)
        => Assert.Equal(quick, NodeLinkRetry.IsAcceptedThenDropped(accepted, answered, reject, "", kind, ms));
}
