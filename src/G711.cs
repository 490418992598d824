/*
 * Expands 8-bit μ-law bytes to 16-bit PCM through a 256-entry table built once when the type
 * loads; Decode maps each byte to exactly one sample.
 */
namespace IaxTest;

/// <summary>
/// μ-law decoder. The table is the standard 8-bit μ-law expansion
/// (invert, sign in bit 7, exponent in bits 4-6, mantissa in bits 0-3) to 16 bit.
/// </summary>
public static class G711
{
    // Built once rather than magic numbers - the derivation is in the doc comment.
    private static readonly short[] Table = BuildTable();

    private static short[] BuildTable()
    {
        var t = new short[256];
        for (int b = 0; b < 256; b++)
        {
            int x = ~b & 0xFF;
            int sign = x & 0x80;
            int exponent = (x >> 4) & 0x07;
            int mantissa = x & 0x0F;
            // Worked values: byte 0xFF inverts to 0 and gives 0; byte 0x00 inverts to 0xFF, giving
            // exponent 7 and mantissa 15, so ((120+132)<<7)-132 = 32124, which is negated to
            // -32124.
            int sample = (((mantissa << 3) + 132) << exponent) - 132;
            t[b] = (short)(sign != 0 ? -sample : sample);
        }
        return t;
    }

    public static short[] Decode(ReadOnlySpan<byte> ulaw)
    {
        // The output has one sample per input byte; an empty span gives an empty array.
        var p = new short[ulaw.Length];
        for (int i = 0; i < ulaw.Length; i++) p[i] = Table[ulaw[i]];
        return p;
    }
}
