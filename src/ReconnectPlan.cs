// SKELETON (to be replaced)
namespace IaxTest;
public sealed class ReconnectPlan
{
    public static readonly ReconnectPlan PublicNode = new(), OwnNode = new();
    public static bool Retryable(EndKind kind) => throw new NotImplementedException();
    public TimeSpan? DelayBefore(int attempt, TimeSpan sinceDrop) => throw new NotImplementedException();
    public bool RepeatLast { get; }
    public TimeSpan GiveUpAfter { get; }
}
