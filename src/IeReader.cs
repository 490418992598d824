/*
 * Reads the information elements of an IAX2 frame into a map by type, the last of a repeated type
 * winning. Num reads a big-endian number of any length and Str an ASCII string; both give zero or
 * empty for a missing element.
 */
using System.Text;

namespace IaxTest;

public static class IeReader
{
    /// <summary>Stops at an element whose length runs past the payload.</summary>
    public static Dictionary<Ie, byte[]> Parse(ReadOnlySpan<byte> payload)
    {
        var ies = new Dictionary<Ie, byte[]>();
        int at = 0;
        while (at + 2 <= payload.Length)
        {
            int len = payload[at + 1];
            if (at + 2 + len > payload.Length) break;
            ies[(Ie)payload[at]] = payload.Slice(at + 2, len).ToArray();
            at += 2 + len;
        }
        return ies;
    }

    public static uint Num(Dictionary<Ie, byte[]> ies, Ie type)
    {
        uint v = 0;
        if (ies.TryGetValue(type, out var b)) foreach (var x in b) v = v << 8 | x;
        return v;
    }

    public static string Str(Dictionary<Ie, byte[]> ies, Ie type)
        => ies.TryGetValue(type, out var b) ? Encoding.ASCII.GetString(b) : "";
}
