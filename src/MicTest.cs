/*
 * Captures microphone frames through a TxChain, records each frame's energy, limiter cut level and
 * the overall sample peak, and reports a live level as it goes. After the capture period it
 * reduces those figures to a Result through Measure. Unless the test was cancelled, it then plays
 * the captured frames back after a G.711 encode and decode. The mic callback runs alongside the
 * awaiting method, so the lists and the peak are shared and guarded by locking frames.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace IaxTest;

/// <summary>The GUI's "Test mic" measurement: one capture run through the Tx chain,
/// reduced to the speech level and a verdict, and optionally played back.</summary>
public sealed class MicTest
{
    /// <summary>Frame energy above this counts as voice.</summary>
    private const double Voiced = 5_428_838.662144001;

    /// <summary>Run one test: <paramref name="seconds"/> of capture through the Tx
    /// chain, then optionally play it back through <paramref name="output"/>, the
    /// way a node would hear it. <paramref name="gainDb"/> and <paramref name="lowCutHz"/>
    /// are the Tx tunings the GUI has applied.</summary>
    public static async Task<Result> RunAsync(IMicIn mic, IAudioOut output, double gainDb,
        int lowCutHz, int seconds, Action<double>? onLevel, Action<string>? onState,
        CancellationToken ct)
    {
        // The Tx chain with the GUI's gain and low cut.
        var tx = new TxChain { GainDb = gainDb, LowCutHz = lowCutHz };
        // These three lists stay index-aligned, one entry per captured frame, because every append
        // happens together under the same lock.
        var frames = new List<short[]>();
        var energy = new List<double>();
        var cut = new List<double>();
        double peak = 0;
        Exception? fault = null;
        try
        {
            onState?.Invoke($"Recording {seconds} s: talk the way you would on the air...");
            mic.Start(f =>
            {
                try
                {
                    var rec = (short[])f.Clone();          // the buffer is reused
                    // TxChain works on the buffer in place, so energy and peak are measured after
                    // gain and low cut, and the frame's limiter cut level is kept for Measure.
                    tx.Process(rec, out var maxDelta, out var cutLevel);
                    double e = 0; int p = 0;
                    // Each sample is widened to int before Math.Abs, because Math.Abs on a short
                    // of -32768 throws OverflowException.
                    foreach (var v in rec) { e += (double)v * v; if (Math.Abs((int)v) > p) p = Math.Abs((int)v); }
                    lock (frames) { frames.Add(rec); energy.Add(e); cut.Add(cutLevel); if (p > peak) peak = p; }
                    double rms = Math.Sqrt(e / rec.Length);
                    // Values of RMS below 1 are held at -90 dB so Log10 never sees zero; for
                    // example, an RMS of 3277 gives 20 × log10(0.1) = -20 dB.
                    onLevel?.Invoke(rms < 1 ? -90 : 20 * Math.Log10(rms / 32768));
                }
                catch (Exception ex) { fault = ex; }
            });
            // ContinueWith turns a cancelled delay into a normal completion, so cancelling ends
            // the recording early without throwing, and the measurement is still made.
            await Task.Delay(TimeSpan.FromSeconds(seconds), ct).ContinueWith(_ => { });
        }
        finally { mic.Dispose(); }
        if (fault is not null) throw fault;                // a pipeline error propagates as the original exception type
        short[][] recorded; double[] energies, cuts; double peakSample;
        // The lists are copied under the lock because the mic callback may still be appending
        // while this line runs.
        lock (frames) { recorded = frames.ToArray(); energies = energy.ToArray(); cuts = cut.ToArray(); peakSample = peak; }
        var result = Measure(energies, cuts, peakSample);
        // Playback is the optional half. A cancelled test or a missing output
        // device still returns the measurement; only a dying capture above
        // propagates, because that result would be a lie.
        if (ct.IsCancellationRequested || output is null || recorded.Length == 0) return result;
        onState?.Invoke("Playing back what a node would hear...");
        // Every frame goes through an encode and decode before playback, so the listener hears the
        // codec's loss, and the whole queue is filled before output starts.
        var queue = new ConcurrentQueue<short[]>(recorded.Select(f => G711.Decode(G711Enc.Encode(f))));
        var silence = new short[160];
        try
        {
            // When the queue is empty the device gets silence instead, so the output callback
            // always has a frame to return.
            output.Start(() => queue.TryDequeue(out var f) ? f : silence);
            var sw = Stopwatch.StartNew();
            // The wait ends when the queue drains, on cancellation, or when the time budget runs
            // out; for 250 frames that budget is 250 × 20 + 3000 = 8000 ms.
            while (!queue.IsEmpty && !ct.IsCancellationRequested && sw.ElapsedMilliseconds < recorded.Length * 20L + 3000)
                await Task.Delay(50).ConfigureAwait(false);
            await Task.Delay(300).ConfigureAwait(false);   // let the device's own ring drain
        }
        finally { output.Dispose(); }
        return result;
    }

    /// <summary>Reduces per-frame energies and limiter cuts to the speech level
    /// between the first and last voiced frame.</summary>
    public static Result Measure(IReadOnlyList<double> energy,
        IReadOnlyList<double> limiterCut, double peakSample)
    {
        // A peak sample of 16384 gives 20 × log10(0.5) ≈ -6 dB; below 1 the value is held at -90
        // dB.
        double peakDb = peakSample < 1 ? -90 : 20 * Math.Log10(peakSample / 32768);
        int onset = -1, end = -1, voiced = 0, limited = 0;
        for (int i = 0; i < energy.Count; i++)
        {
            if (energy[i] <= Voiced) continue;
            if (onset < 0) onset = i;
            end = i; voiced++;
            // A voiced frame with no cut entry at its index is not counted as limited.
            if (i < limiterCut.Count && limiterCut[i] < 0.891) limited++;
        }
        // If 12 of 60 voiced frames were limited, this gives 20; with no voiced frames it is 0
        // instead of a division by zero.
        double limitedPct = voiced > 0 ? 100.0 * limited / voiced : 0;
        // Fewer than 50 voiced frames gives a null SpeechDb, so Heard is false, but the peak and
        // limited figures are still returned.
        if (onset < 0 || voiced < 50) return new Result(null, "nothing heard", peakDb, limitedPct, energy.Count);
        double e = 0;
        for (int i = onset; i <= end; i++) e += energy[i];
        // Unvoiced frames between onset and end count too, and each frame is taken as 160 samples;
        // if voice runs from frame 3 to frame 99, the divisor is 97 × 160.
        double rms = Math.Sqrt(e / ((end - onset + 1) * 160.0));
        double db = rms < 1 ? -90 : 20 * Math.Log10(rms / 32768);
        return new Result(db, ParrotScale.Verdict(db), peakDb, limitedPct, energy.Count);
    }

    /// <summary>
    /// SpeechDb is null only on the "nothing heard" path, and Frames counts every captured frame,
    /// voiced or not.
    /// </summary>
    public sealed record Result(double? SpeechDb, string Verdict, double PeakDb,
        double LimitedPct, int Frames)
    {
        /// <summary>True when enough voice was heard to give a speech level.</summary>
        public bool Heard => SpeechDb.HasValue;
    }
}
