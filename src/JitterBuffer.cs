/*
 * Reorders incoming PCM frames by timestamp and hands the player one 20 ms frame per Get. Put
 * files each frame under its slot. Get waits for a primed backlog, then plays the slots in order,
 * trims an oversized backlog, conceals holes and stops after ten empty calls, updating the public
 * counters and the level meter as it goes. Put and Get take the same lock, so they can run on
 * different threads.
 */
using System.Diagnostics;

namespace IaxTest;

/// <summary>
/// Jitter buffer: 20 ms frames, playback primed at the target delay (100 ms by
/// default) and cut back when more than the maximum (400 ms) is buffered, with
/// concealment and late/lost/skipped accounting.
///
/// Every frame owns a fixed 20 ms slot indexed by its media timestamp, and once
/// playback has started the player takes the next slot every 20 ms and conceals on
/// a hole.
/// </summary>
public sealed class JitterBuffer
{
    public const int FrameMs = 20;
    public const int FrameSamples = 160;

    public long Received, Played, Lost, Late, Skipped, Spurts, Underruns;

    private readonly int primeFrames;
    private readonly int maxFrames;
    private readonly object gate = new();
    private readonly SortedDictionary<long, short[]> frames = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private bool playing;
    private long nextSlot;
    private long firstArrivalMs = -1;
    private int emptyGets;
    private short[]? lastGood;
    private bool concealed;
    /// <summary>Get calls that found the buffer empty - conceal or silence rather
    /// than a frame - since the last played Get; added to <see cref="Underruns"/>
    /// when playback resumes.</summary>
    private long pendingWaits;

    public bool Active => playing;

    /// <summary>Level in dBFS of the frame last handed to the sound card ("Speaker level").</summary>
    public double LevelDb = -90;

    public JitterBuffer(int targetMs = 100, int maxMs = 400)
    {
        // With the defaults, 100 ms gives 5 prime frames and 400 ms gives 20 at most; the maximum
        // is always at least two above the prime count.
        primeFrames = Math.Max(1, targetMs / FrameMs);
        maxFrames = Math.Max(primeFrames + 2, maxMs / FrameMs);
    }

    public void Put(uint ts, short[] pcm)
    {
        // Rounds to the nearest slot, e.g. ts 169 goes to slot 8 and ts 170 to slot 9; a second
        // frame for the same slot replaces the first.
        long slot = ((long)ts + FrameMs / 2) / FrameMs;   // nearest 20 ms slot
        lock (gate)
        {
            Received++;
            // Once playing, a frame behind the play position is counted late and dropped.
            if (playing && slot < nextSlot)
            {
                Late++;
                return;
            }
            // Notes when the first frame of a new run arrived, for the time-based start.
            if (frames.Count == 0 && !playing) firstArrivalMs = clock.ElapsedMilliseconds;
            frames[slot] = pcm;
        }
    }

    /// <summary>The next 20 ms of audio for the playback device.</summary>
    public short[] Get()
    {
        lock (gate)
        {
            if (!playing)
            {
                // Start when the target delay is buffered, or when the first frame
                // has waited that long.
                bool full = frames.Count >= primeFrames
                            || (frames.Count > 0
                                && clock.ElapsedMilliseconds - firstArrivalMs >= primeFrames * FrameMs);
                // With 5 prime frames, playback starts once 5 frames are buffered, or once a
                // single frame has waited 100 ms.
                if (!full)
                {
                    var s = Silence();
                    UpdateLevel(s);
                    return s;
                }
                playing = true;
                Spurts++;
                emptyGets = 0;
                lastGood = null;
                concealed = false;
                // Playback begins at the oldest buffered slot.
                nextSlot = frames.Keys.First();
            }

            // Too much buffered: drop down.
            if (frames.Count > maxFrames)
            {
                // Keeps the newest prime-count frames: with 21 buffered and 5 to keep, the 16
                // oldest are dropped as skipped and play jumps to the 17th.
                long keep = frames.Keys.Skip(frames.Count - primeFrames).First();
                foreach (var k in frames.Keys.Where(k => k < keep).ToList())
                {
                    frames.Remove(k);
                    Skipped++;
                }
                nextSlot = keep;
            }
            // Frames behind nextSlot are removed and counted late.
            foreach (var k in frames.Keys.TakeWhile(k => k < nextSlot).ToList())
            {
                frames.Remove(k);
                Late++;
            }

            short[] pcm;
            if (frames.Remove(nextSlot, out var f))
            {
                pcm = f;
                Played++;
                // Waits count as underruns only once playback resumes after them; a run that ends
                // discards them.
                Underruns += pendingWaits;
                pendingWaits = 0;
                emptyGets = 0;
                lastGood = f;
                concealed = false;
            }
            else if (frames.Count > 0)
            {
                // A hole while later frames are waiting counts as lost, and its slot is still used
                // up.
                Lost++;
                Underruns += pendingWaits;
                pendingWaits = 0;
                pcm = Conceal();
            }
            else
            {
                pcm = Conceal();
                // Ten empty calls in a row end the run, and the buffer must prime again before the
                // next start.
                if (++emptyGets >= 10)
                {
                    // Run ended; build up again before starting.
                    playing = false;
                    nextSlot++;
                    pendingWaits = 0;
                    UpdateLevel(pcm);
                    return pcm;
                }
                // Without a frame the slot is not advanced, so a frame arriving later for it can
                // still play.
                pendingWaits++;
                UpdateLevel(pcm);
                return pcm;
            }
            nextSlot++;
            UpdateLevel(pcm);
            return pcm;
        }
    }

    private void UpdateLevel(short[] pcm)
    {
        double sum = 0;
        foreach (short s in pcm) sum += (double)s * s;
        double rms = Math.Sqrt(sum / pcm.Length);
        double db = rms < 1 ? -90 : 20 * Math.Log10(rms / 32768.0);
        // The meter rises at once but falls at most 1.5 dB per frame, e.g. from -20 dB to silence
        // it next reads -21.5.
        LevelDb = db > LevelDb ? db : Math.Max(db, LevelDb - 1.5);   // meter decay
    }

    private static short[] Silence() => new short[FrameSamples];

    /// <summary>Repeat the last frame at half amplitude on the first miss, then silence.</summary>
    private short[] Conceal()
    {
        // Only one concealed frame per gap: further misses give silence until a real frame clears
        // concealed.
        if (lastGood is null || concealed) return Silence();
        concealed = true;
        var p = new short[FrameSamples];
        for (int i = 0; i < FrameSamples; i++) p[i] = (short)(lastGood[i] / 2);
        return p;
    }
}
