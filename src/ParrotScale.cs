/*
 * Names a speech level in words, on the scale of the parrot test node (55553) that the on-air tips
 * send people to; "average" is the range to aim for.
 */
namespace IaxTest;

/// <summary>The word for a speech RMS level in dBFS (speech between first and last voiced frame).</summary>
public static class ParrotScale
{
    /// <summary>For example, -20 dBFS is "average" and -30 dBFS is "low".</summary>
    public static string Verdict(double db) =>
        db < -36 ? "very low"
        : db < -26 ? "low"
        : db <= -14 ? "average"
        : db <= -8 ? "high"
        : "very high";
}
