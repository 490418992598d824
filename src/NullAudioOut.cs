/*
 * Stands in for a sound device: a background thread calls nextFrame once for every 20 ms of
 * elapsed time and throws the audio away, so the audio source is drained at playback pace.
 */
using System.Diagnostics;

namespace IaxTest;

/// <summary>Scripted capture for the test suites; playback discards.</summary>
public sealed class NullAudioOut : IAudioOut
{
    private volatile bool stop;
    private Thread? t;

    public string DeviceName => "(no sound device - test mode)";

    public void Start(Func<short[]> nextFrame)
    {
        t = new Thread(() =>
        {
            var sw = Stopwatch.StartNew();
            long n = 0;
            while (!stop)
            {
                // Catches up after a late wake-up, e.g. with 65 ms elapsed and n at 1, frames 1, 2
                // and 3 are pulled in one pass.
                while (sw.ElapsedMilliseconds >= n * 20)
                {
                    try { nextFrame(); }
                    catch (Exception e) { Diag.Report("audio playback (test)", e); }
                    n++;
                }
                Thread.Sleep(2);
            }
        })
        { IsBackground = true, Name = "null-audio" };
        t.Start();
    }

    /// <summary>
    /// Sets the stop flag for the loop and waits up to half a second for the thread to end.
    /// </summary>
    public void Dispose() { stop = true; t?.Join(500); }
}
