/*
 * The receive path from the call to the speaker. IaxCall hands in μ-law voice frames, which are
 * decoded and filed in a jitter buffer by their media timestamp (mini frames carry only its low
 * 16 bits, so the full value is rebuilt). The output pulls one 20 ms frame at a time: the buffer's
 * next frame at the set volume, silenced while muted, with any queued beep or tones mixed in.
 */
namespace IaxTest;

/// <summary>
/// Plays what the node sends and the client's own beeps. The frame source runs on the output's
/// thread; the voice calls run on the call's receive thread.
/// </summary>
public sealed class RxAudio : IDisposable
{
    /// <summary>Beep and tone peak: -12 dBFS, so node audio under it is scaled down to fit.</summary>
    private const double ToneAmp = 8192;
    private const int RampSamples = 40;     // 5 ms fade at each end of a tone, so it doesn't click
    private const int BeepHz = 1000;

    private readonly IAudioOut output;
    private readonly object toneGate = new();
    private readonly Queue<(int freq, int samples)> steps = new();
    private (int freq, int samples) step;
    private int stepPos;
    private double phase;
    /// <summary>The last rebuilt media timestamp: the reference for the next mini frame.</summary>
    private uint lastTs;

    public RxAudio(IAudioOut output, int minBufferMs) { Jb = new JitterBuffer(minBufferMs); this.output = output; }

    public JitterBuffer Jb { get; }
    /// <summary>Silences the node's audio (half duplex while keyed); beeps and tones still sound.</summary>
    public volatile bool Mute;
    public double VolumeDb { get; set; }
    public string DeviceName => output.DeviceName;
    /// <summary>Sees every frame that goes to the output, beeps included.</summary>
    public Action<short[]>? OnFrame;

    public void Start() => output.Start(NextFrame);

    public void Beep(int ms) => Tones((BeepHz, ms));

    /// <summary>Queues tones to play one after another; a frequency of 0 is a pause.</summary>
    public void Tones(params (int freq, int ms)[] steps)
    {
        lock (toneGate)
            foreach (var (freq, ms) in steps)
                if (ms > 0) this.steps.Enqueue((freq, ms * JitterBuffer.FrameSamples / JitterBuffer.FrameMs));
    }

    public void OnFullVoice(uint ts, ReadOnlySpan<byte> payload)
    {
        lastTs = ts;
        Jb.Put(ts, G711.Decode(payload));
    }

    /// <summary>
    /// Takes the upper 16 bits from the last timestamp and picks the value nearest to it, so a
    /// low half that wrapped past 0xFFFF moves into the next block (and a slightly late frame from
    /// before a wrap stays in the previous one). Example: after 0x3FFF0, a mini 0x0010 is 0x40010.
    /// </summary>
    public void OnMiniVoice(ushort ts16, ReadOnlySpan<byte> payload)
    {
        uint ts = (lastTs & 0xFFFF0000) | ts16;
        int diff = ts16 - (int)(lastTs & 0xFFFF);
        if (diff < -0x8000) ts += 0x10000;
        else if (diff > 0x8000 && ts >= 0x10000) ts -= 0x10000;
        lastTs = ts;
        Jb.Put(ts, G711.Decode(payload));
    }

    private short[] NextFrame()
    {
        var node = Jb.Get();
        var f = new short[node.Length];
        if (!Mute)
        {
            double gain = Math.Pow(10, VolumeDb / 20);
            for (int i = 0; i < f.Length; i++) f[i] = (short)Math.Clamp(Math.Round(node[i] * gain), short.MinValue, short.MaxValue);
        }
        MixTones(f);
        OnFrame?.Invoke(f);
        return f;
    }

    /// <summary>
    /// Adds the queued tones sample by sample. Where a tone sounds, the node's audio is scaled to
    /// leave room for it, so the sum never goes past full scale.
    /// </summary>
    private void MixTones(short[] f)
    {
        lock (toneGate)
        {
            for (int i = 0; i < f.Length; i++)
            {
                if (stepPos >= step.samples)
                {
                    if (!steps.TryDequeue(out step)) { step = default; stepPos = 0; return; }
                    stepPos = 0;
                }
                if (step.freq > 0)
                {
                    double env = Math.Min(1.0, Math.Min(stepPos, step.samples - stepPos) / (double)RampSamples);
                    phase += 2 * Math.PI * step.freq / SpectrumAnalyzer.SampleRate;
                    if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
                    f[i] = (short)Math.Round(f[i] * (1 - ToneAmp / 32768) + ToneAmp * env * Math.Sin(phase));
                }
                stepPos++;
            }
        }
    }

    public void Dispose() => output.Dispose();
}
