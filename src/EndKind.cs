/*
 * Separates calls ended locally from remote hangup, refusal, no answer or lost link.
 */
namespace IaxTest;

/// <summary>
/// How a call ended.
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
