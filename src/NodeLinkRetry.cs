// SKELETON (to be replaced)
namespace IaxTest;
public static class NodeLinkRetry
{
    public static IReadOnlyList<TimeSpan> Delays { get; } = [];
    public static bool IsAcceptedThenDropped(bool accepted, bool answered, string rejectCause, string hangupCause, EndKind kind, double elapsedMs) => throw new NotImplementedException();
}
