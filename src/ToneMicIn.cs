/*
 * Generates a sine tone as microphone frames on its own thread, calling the handler from that
 * thread until Dispose sets stop.
 */
namespace IaxTest;

/// <summary>Test mic: synthesises a continuous 600 Hz tone on a free-running background
/// thread, 160-sample frames every 20 ms. Used to drive the TX path without a microphone.</summary>
public sealed class ToneMicIn : IMicIn {
    private volatile bool stop;
    private Thread? t;
    private readonly double freq, amp;
    public ToneMicIn(double freq = 600, double amp = 10000) { this.freq = freq; this.amp = amp; }
    public string DeviceName => "(test tone - no microphone)";
    public void Start(Action<short[]> onFrame) {
        t = new Thread(() => {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long emitted = 0; double ph = 0;
            while (!stop) {
                // Emits as many frames as elapsed time calls for, with frame n due at n × 20 ms,
                // so a late wake-up sends several frames back to back. ph carries over between
                // frames, so the tone has no phase jumps.
                while (sw.ElapsedMilliseconds >= emitted * 20) {
                    var f = new short[160];
                    for (int i = 0; i < 160; i++) { f[i] = (short)(amp * Math.Sin(ph)); ph += 2 * Math.PI * freq / 8000; }
                    onFrame(f);
                    emitted++;
                }
                Thread.Sleep(2);
            }
        }) { IsBackground = true, Name = "tone-mic" };
        t.Start();
    }
    public void Dispose() { stop = true; t?.Join(500); }
}
