/*
 * Separates calls ended locally from remote hangup, refusal, no answer or lost link.
 */
namespace IaxTest;

/// <summary>
/// 통화 종료 분류.
/// </summary>
public enum EndKind
{
    Unknown,
    Local,
    RemoteHangup,
    Rejected,
    NoAnswer,
    LinkLost,
}
