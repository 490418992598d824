/*
 * A reliable frame that waits for the node's acknowledgement. The retransmit timer patches its
 * packet and counters in place.
 */
namespace IaxTest;

public sealed class Pending
{
    public byte OSeq;
    public byte[] Packet = [];
    public string Desc = "";
    public long LastSentMs;
    public int Tries;
}
