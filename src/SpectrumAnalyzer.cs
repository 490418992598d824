/*
 * Turns 160-sample microphone frames into per-frame RMS and peak levels, and into log-spaced
 * spectrum bands in dB taken from a 512-sample sliding window. Push is the only writer. It fills
 * the ring, windows and transforms it, folds FFT bins into bands and merges them into a decaying
 * history under a lock. Smoothed hands out copies of that history, and BuildCydFrame packs one
 * copy with the levels into a checksummed frame for the serial display.
 */
namespace IaxTest;

/// <summary>
/// Live FFT of the microphone feed → log-spaced dB band levels for the panel, plus a
/// CYD display-frame builder. 512-point FFT (15.6 Hz/bin) every 20 ms frame with a
/// recency-weighted history: each band shows max(latest frame, previous minus ~1.5 dB).
///
/// The per-frame RMS and peak levels are kept separately (RmsDb / PeakDb) and travel in
/// the CYD frame's header beside the FFT bands.
/// </summary>
public sealed class SpectrumAnalyzer {
    public const int FftSize = 512;
    public const int SampleRate = 8000;

    public readonly int Bins;       // count of log-spaced FFT bands
    public readonly double FMin, FMax;

    /// <summary>Consistent snapshot for the display loop — never tear a frame mid-update,
    /// and never hand out the live array.</summary>
    public double[] Smoothed {
        get { lock (gate) return (double[])smooth.Clone(); }
    }
    /// <summary>Most recent frame's per-bin levels (not recency-weighted).</summary>
    public double[] Raw { get; private set; }
    public long Frames { get; private set; }

    // ── per-frame RMS / peak, in dB FS ──
    public double RmsDb { get; private set; } = -120;
    public double PeakDb { get; private set; } = -120;

    private readonly double[] ring = new double[FftSize];
    private int ringPos;
    private readonly double[] window = new double[FftSize];
    private readonly double[] re = new double[FftSize], im = new double[FftSize];
    private readonly double[] binCenter, binLo, binHi;
    private double[] smooth;
    private readonly object gate = new();

    /// <summary>
    /// Band edges grow geometrically: band k spans fMin·r^(k/bins) to fMin·r^((k+1)/bins), stored
    /// in FFT-bin units (Hz × 0.064). With the defaults, r = 40 and band 0 spans 100–102.3 Hz, only
    /// 0.15 bin wide. The top band spans about 3909–4000 Hz, which is 5.8 bins wide.
    /// </summary>
    public SpectrumAnalyzer(int bins = 160, double fMin = 100, double fMax = 4000) {
        Bins = bins; FMin = fMin; FMax = fMax;
        for (int n = 0; n < FftSize; n++) window[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (FftSize - 1));
        binCenter = new double[bins]; binLo = new double[bins]; binHi = new double[bins];
        double r = fMax / fMin;
        for (int k = 0; k < bins; k++) {
            double flo = fMin * Math.Pow(r, k / (double)bins), fhi = fMin * Math.Pow(r, (k + 1) / (double)bins);
            binLo[k] = flo * FftSize / SampleRate; binHi[k] = fhi * FftSize / SampleRate;
            binCenter[k] = Math.Sqrt(flo * fhi) * FftSize / SampleRate;
        }
        smooth = Enumerable.Repeat(-120.0, bins).ToArray();
        Raw = Enumerable.Repeat(-120.0, bins).ToArray();
    }

    /// <summary>Feed one microphone frame. Bands narrower than an FFT bin interpolate
    /// between bin centers; wider bands take their loudest bin.</summary>
    public void Push(short[] frame) {
        double sq = 0; int peak = 0;
        foreach (short s in frame) { ring[ringPos] = s; ringPos = (ringPos + 1) % FftSize; sq += (double)s * s; int a = Math.Abs((int)s); if (a > peak) peak = a; }
        double rms = Math.Sqrt(sq / frame.Length);
        RmsDb = rms < 1 ? -120 : 20 * Math.Log10(rms / 32768);
        PeakDb = peak < 1 ? -120 : 20 * Math.Log10(peak / 32768.0);

        // Reading from ringPos unrolls the ring oldest-first, so the window lines up with time
        // order.
        for (int n = 0; n < FftSize; n++) { re[n] = ring[(ringPos + n) % FftSize] * window[n]; im[n] = 0; }
        Fft(re, im);

        // N/2 undoes the one-sided FFT gain, and 32768/2 folds in full scale times the Hann
        // window's 0.5 gain.
        double ampNorm = (FftSize / 2.0) * (32768.0 / 2);    // full-scale sine → amplitude 1.0
        var mag = new double[FftSize / 2 + 1];
        for (int k = 0; k <= FftSize / 2; k++) mag[k] = Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / ampNorm;

        var raw = new double[Bins];
        // With the defaults, bands below roughly 670 Hz are under one bin wide. Band 0, centred at
        // bin 6.47, mixes 53% of bin 6 and 47% of bin 7. Wide bands scan floor(lo) to ceil(hi)
        // inclusive, capped at bin 256. Clamping lo to 255 keeps lo + 1 inside mag.
        for (int k = 0; k < Bins; k++) {
            double m;
            if (binHi[k] - binLo[k] < 1) { double c = binCenter[k]; int lo = (int)Math.Floor(c); double t = c - lo; lo = Math.Clamp(lo, 0, FftSize / 2 - 1); m = mag[lo] * (1 - t) + mag[lo + 1] * t; }
            else { int a = (int)Math.Floor(binLo[k]), b = Math.Min(FftSize / 2, (int)Math.Ceiling(binHi[k])); m = 0; for (int q = a; q <= b; q++) if (mag[q] > m) m = mag[q]; }
            raw[k] = m < 1e-6 ? -120 : 20 * Math.Log10(m);
        }
        // A louder reading is taken at once, but a band falls at most 1.5 dB per Push. A band at
        // -20 dB that goes silent needs 40 calls to reach a -80 dB floor. The lock pairs with
        // Smoothed, so readers never see a half-merged array.
        lock (gate)
            for (int k = 0; k < Bins; k++) smooth[k] = raw[k] >= smooth[k] ? raw[k] : Math.Max(raw[k], smooth[k] - 1.5);   // -1.5 dB/frame ≈ 15 dB/s fall
        Raw = raw;
        Frames++;
    }

    /// <summary>No audio this frame — still advance the decay.</summary>
    public void PushSilence() => Push(new short[160]);

    /// <summary>Radix-2 in-place FFT (size must be a power of two).</summary>
    private static void Fft(double[] re, double[] im) { // size = re.Length
        int size = re.Length;
        for (int i = 1, j = 0; i < size; i++) {
            int bit = size >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1);
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        // Each stage combines pairs len/2 apart. The twiddle starts at 1 and is rotated by
        // e^(-2πi/len) each step instead of calling Cos and Sin per j.
        for (int len = 2; len <= size; len <<= 1) {
            double ang = -2 * Math.PI / len, wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int i = 0; i < size; i += len) {
                double cr = 1, ci = 0;
                for (int j = 0; j < len / 2; j++) {
                    int a = i + j, b = i + j + len / 2;
                    double vr = re[b] * cr - im[b] * ci, vi = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - vr; im[b] = im[a] - vi; re[a] += vr; im[a] += vi;
                    double ncr = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = ncr;
                }
            }
        }
    }

    // ── CYD frame: [AA 55][ver 1][NB][FMIN lo hi][FMAX lo hi][floor][ceil][rms8][peak8][bands...][ck] ──
    /// <summary>Magic opens the frame ([AA 55]); the checksum (low byte of the sum of every
    /// byte after the magic) closes it.</summary>
    public byte[] BuildCydFrame(int dbFloor = -80, int dbCeil = -10) {
        var s = Smoothed;                          // log-spaced FFT bands
        var f = new byte[12 + Bins + 1];
        int i = 0; f[i++] = 0xAA; f[i++] = 0x55;   // magic first — see doc comment above
        int ckStart = i;
        f[i++] = 1; f[i++] = (byte)Bins;
        ushort fmin = (ushort)Math.Round(FMin), fmax = (ushort)Math.Round(FMax);
        f[i++] = (byte)fmin; f[i++] = (byte)(fmin >> 8); f[i++] = (byte)fmax; f[i++] = (byte)(fmax >> 8);
        f[i++] = (byte)Math.Clamp(-dbFloor, 0, 255); f[i++] = (byte)Math.Clamp(-dbCeil, 0, 255);
        // Levels are negated in half-dB steps: -20.3 dB becomes 41, silence at -120 becomes 240,
        // and 0 dB or above becomes 0.
        f[i++] = (byte)Math.Clamp((int)Math.Round(-RmsDb * 2), 0, 255);
        f[i++] = (byte)Math.Clamp((int)Math.Round(-PeakDb * 2), 0, 255);
        // Each band maps floor..ceil linearly onto 0..255. With the defaults, -45 dB gives (35 /
        // 70) × 255 = 127.5, which Math.Round's banker's rounding turns into 128.
        for (int k = 0; k < Bins; k++)
            f[i++] = (byte)Math.Clamp((int)Math.Round((s[k] - dbFloor) / (dbCeil - dbFloor) * 255), 0, 255);
        // Sums version through the last band byte, so the magic and the checksum byte itself are
        // left out.
        int ck = 0; for (int k = ckStart; k < i; k++) ck += f[k];
        f[i++] = (byte)(ck & 0xFF);
        return f;
    }
}
