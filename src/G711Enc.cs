/*
 * Converts 16-bit linear PCM to G.711 μ-law bytes, one sample or a whole frame.
 */
namespace IaxTest;

/// <summary>G.711 μ-law encoder: 16-bit linear PCM → 8-bit companded samples.</summary>
public static class G711Enc {
    public static byte Encode(short pcm) {
        int s = pcm;
        int sign = s < 0 ? 0x80 : 0;
        if (s < 0) s = -s;
        if (s > 32635) s = 32635;
        s += 132;
        int exp = 7;
        // Clipping to 32635 keeps s + 132 at or below 32767, so the search for the top set bit can
        // start at bit 14. exp ends between 0 and 7.
        for (int bit = 0x4000; (s & bit) == 0 && exp > 0; exp--, bit >>= 1) { }
        int mant = (s >> (exp + 3)) & 0xF;
        return (byte)~(sign | (exp << 4) | mant);
    }
    public static byte[] Encode(short[] pcm) {
        var o = new byte[pcm.Length];
        for (int i = 0; i < pcm.Length; i++) o[i] = Encode(pcm[i]);
        return o;
    }
}
