/*
 * The automatic reconnect schedule after a lost link: which ways a call can end allow a retry,
 * and how long to wait before each try. A plan backs off through its list of delays and then
 * either keeps repeating the last one until its time limit or gives up when the list runs out.
 */
namespace IaxTest;

/// <summary>
/// Backoff for reconnecting. Tries are numbered from 1; the time limit counts from the drop.
/// </summary>
public sealed class ReconnectPlan
{
    /// <summary>
    /// Someone else's node: a few tries, backing off, then stop rather than keep calling it.
    /// </summary>
    public static readonly ReconnectPlan PublicNode = new(
        [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)],
        repeatLast: false, giveUpAfter: TimeSpan.FromMinutes(10));
    /// <summary>
    /// One's own node: back off to once a minute and keep trying for half an hour, long enough for
    /// a home connection or the node to come back.
    /// </summary>
    public static readonly ReconnectPlan OwnNode = new(
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)],
        repeatLast: true, giveUpAfter: TimeSpan.FromMinutes(30));

    private readonly TimeSpan[] delays;

    private ReconnectPlan(TimeSpan[] delays, bool repeatLast, TimeSpan giveUpAfter)
    {
        this.delays = delays; RepeatLast = repeatLast; GiveUpAfter = giveUpAfter;
    }

    /// <summary>Once the list runs out, the last delay is used again until GiveUpAfter.</summary>
    public bool RepeatLast { get; }
    /// <summary>No try starts this long after the drop, whatever the list says.</summary>
    public TimeSpan GiveUpAfter { get; }

    /// <summary>
    /// Only a link that went silent or a node that stopped answering is worth calling again. A
    /// refusal, a hangup by the node (an unlink among them) or a local hangup is final.
    /// </summary>
    public static bool Retryable(EndKind kind) => kind is EndKind.LinkLost or EndKind.NoAnswer;

    /// <summary>The wait before try <paramref name="attempt"/>, or null to give up.</summary>
    public TimeSpan? DelayBefore(int attempt, TimeSpan sinceDrop)
    {
        if (sinceDrop >= GiveUpAfter) return null;
        if (attempt <= delays.Length) return delays[Math.Max(attempt, 1) - 1];
        return RepeatLast ? delays[^1] : null;
    }
}
