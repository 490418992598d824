/*
 * The transmit audio chain, applied in place to each 160-sample mic frame: a high-pass at
 * LowCutHz, the gain in dB, then a peak limiter that holds the output below full scale. Process
 * also reports the frame's largest step between neighbouring samples and the lowest gain the
 * limiter applied in it. The filter and limiter keep their state from frame to frame.
 */
namespace IaxTest;

/// <summary>Gain, low cut and limiter for 8 kHz mic audio on its way to the node.</summary>
public sealed class TxChain
{
    private const double Rate = 8000;
    /// <summary>The limiter's ceiling: -1 dBFS.</summary>
    private const double Ceiling = 0.891 * 32767;
    /// <summary>Per-sample recovery of the limiter gain toward 1: a 100 ms time constant.</summary>
    private static readonly double Release = 1 - Math.Exp(-1 / (0.1 * Rate));

    /// <summary>Gain in dB; may change between frames.</summary>
    public double GainDb { get; set; }
    /// <summary>High-pass corner in Hz; 0 = off. May change between frames.</summary>
    public int LowCutHz { get; set; }

    private int coeffHz;
    private double b0, b1, b2, a1, a2;
    private double x1, x2, y1, y2;
    private double limGain = 1;

    /// <summary>Runs <paramref name="frame"/> through the chain in place. <paramref name="maxDelta"/>
    /// is the largest step between neighbouring output samples (0 for a flat frame);
    /// <paramref name="cutLevel"/> the lowest limiter gain in the frame (1 = untouched).</summary>
    public void Process(short[] frame, out int maxDelta, out double cutLevel)
    {
        int hz = LowCutHz;
        if (hz > 0 && hz != coeffHz) SetHighPass(hz);
        double gain = Math.Pow(10, GainDb / 20);
        maxDelta = 0; cutLevel = 1;
        for (int i = 0; i < frame.Length; i++)
        {
            double x = frame[i], v = x;
            if (hz > 0)
            {
                // Second-order Butterworth high-pass, direct form I.
                v = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = v;
            }
            v *= gain;
            // Instant attack, so no sample passes the ceiling; the gain then recovers slowly.
            limGain += (1 - limGain) * Release;
            double a = Math.Abs(v);
            if (a * limGain > Ceiling) limGain = Ceiling / a;
            if (limGain < cutLevel) cutLevel = limGain;
            short s = (short)Math.Round(v * limGain);
            if (i > 0 && Math.Abs(s - frame[i - 1]) > maxDelta) maxDelta = Math.Abs(s - frame[i - 1]);
            frame[i] = s;
        }
    }

    /// <summary>RBJ cookbook high-pass with Q = 1/√2; the filter's memory is kept.</summary>
    private void SetHighPass(int hz)
    {
        double w = 2 * Math.PI * hz / Rate, cos = Math.Cos(w), alpha = Math.Sin(w) / Math.Sqrt(2), a0 = 1 + alpha;
        b0 = (1 + cos) / 2 / a0; b1 = -(1 + cos) / a0; b2 = b0;
        a1 = -2 * cos / a0; a2 = (1 - alpha) / a0;
        coeffHz = hz;
    }
}
