/*
 * Recognises a node that takes a link and drops it within seconds - what a node does while its
 * copy of the directory doesn't yet have this node's address - and holds the waits before each
 * new try, which together give the directory a few minutes to catch up.
 */
namespace IaxTest;

public static class NodeLinkRetry
{
    /// <summary>A drop later than this after the call went out is not the address check.</summary>
    public const double QuickDropMs = 10000;

    /// <summary>The waits before each retry: 15 s, 30 s, 45 s, 60 s, 90 s, four minutes in all.</summary>
    public static IReadOnlyList<TimeSpan> Delays { get; } =
        [TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(90)];

    /// <summary>
    /// True when the node accepted the call and then ended it itself, unanswered, within
    /// QuickDropMs. A REJECT (it carries a cause) is a plain refusal, never a quick drop, and so is
    /// a call never accepted or one that ended any other way. The hangup's own cause decides
    /// nothing: the node's drop may carry any cause or none.
    /// </summary>
    public static bool IsAcceptedThenDropped(bool accepted, bool answered, string rejectCause, string hangupCause, EndKind kind, double elapsedMs)
        => accepted && !answered && rejectCause.Length == 0
           && kind is EndKind.Rejected or EndKind.RemoteHangup
           && elapsedMs <= QuickDropMs;
}
