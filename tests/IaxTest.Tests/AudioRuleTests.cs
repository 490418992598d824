/*
 * The audio path's rules: the jitter buffer's priming, order, concealment, late and skipped frames
 * and run end; the μ-law round trip; a tone in the spectrum; the WAV header.
 */
using System.Text;

namespace IaxTest.Tests;

/// <summary>
/// Checks the audio path against exact numbers. Ts gives frame timestamps one frame apart starting
/// at 1000, and F gives frames of one constant sample, 100 plus two per index, so every value that
/// plays back names its frame. The tests then trace the jitter buffer, μ-law coding, the spectrum
/// bands and the WAV byte layout.
/// </summary>
public class AudioRuleTests
{
    static uint Ts(int i) => (uint)(1000 + i * JitterBuffer.FrameMs);
    static short[] F(int i) => Enumerable.Repeat((short)(100 + 2 * i), JitterBuffer.FrameSamples).ToArray();

    [Fact]
    public void JitterBufferPrimesPlaysInOrderAndConcealsAHole()
    {
        var jb = new JitterBuffer(200, 400);
        // Frames 8 down to 0 arrive in reverse order with frame 6 missing, yet the first Get still
        // returns silence and Active stays false.
        for (int i = 8; i >= 0; i--) if (i != 6) jb.Put(Ts(i), F(i));
        Assert.Equal(0, jb.Get()[0]);
        Assert.False(jb.Active);
        jb.Put(Ts(9), F(9));
        jb.Put(Ts(10), F(10));
        // Frames 0 to 5 play as 100 to 110, and the hole at 6 comes out as a concealed 55. Frames
        // 7 to 10 then follow in timestamp order.
        Assert.Equal([100, 102, 104, 106, 108, 110, 55, 114, 116, 118, 120], Enumerable.Range(0, 11).Select(_ => (int)jb.Get()[0]));
        jb.Put(Ts(3), F(3));
        // Frame 3 arrives after its turn, so it is counted late and not played. With the queue
        // empty, the output is 60 and then silence.
        Assert.Equal([60, 0, 0], Enumerable.Range(0, 3).Select(_ => (int)jb.Get()[0]));
        jb.Put(Ts(11), F(11));
        Assert.Equal(122, jb.Get()[0]);
        // Played counts frames 0 to 5 and 7 to 11, Lost is frame 6 and Late is frame 3.
        Assert.Equal((11L, 1L, 1L, 3L), (jb.Played, jb.Lost, jb.Late, jb.Underruns));
        for (int i = 0; i < 10; i++) jb.Get();
        Assert.False(jb.Active);
        Assert.Equal(3, jb.Underruns);
    }

    [Fact]
    public void JitterBufferCutsAnOversizedBacklogToTheNewest()
    {
        var jb = new JitterBuffer(100, 400);
        for (int i = 0; i < 25; i++) jb.Put(Ts(i), F(i));
        Assert.Equal(F(20), jb.Get());
        // Of 25 queued frames the oldest 20 are skipped, so play resumes at frame 20.
        Assert.Equal(20, jb.Skipped);
    }

    [Fact]
    public void MuLawRoundTripKeepsTheSignWithinTheStep()
    {
        for (int x = short.MinValue; x <= short.MaxValue; x += 7)
        {
            int y = G711.Decode([G711Enc.Encode((short)x)])[0];
            int c = Math.Clamp(x, -32635, 32635);
            // The allowed error grows with level: at the clamp it is (32635+132)/32+1 = 1024, and
            // near zero it is 5.
            Assert.True(Math.Abs(y - c) <= (Math.Abs(c) + 132) / 32 + 1 && (y == 0 || Math.Sign(y) == Math.Sign(x)), $"{x} -> {y}");
        }
        Assert.Equal(new short[] { 32124, -32124, 0 }, G711.Decode(G711Enc.Encode([short.MaxValue, short.MinValue, 0])));
    }

    [Fact]
    public void AToneLandsInItsBand()
    {
        var sa = new SpectrumAnalyzer();
        for (int f = 0; f < 4; f++)
            sa.Push(Enumerable.Range(f * 160, 160).Select(n => (short)(16384 * Math.Sin(2 * Math.PI * 1000 * n / 8000))).ToArray());
        int k = Array.IndexOf(sa.Raw, sa.Raw.Max());
        double lo = sa.FMin * Math.Pow(sa.FMax / sa.FMin, k / (double)sa.Bins), hi = lo * Math.Pow(sa.FMax / sa.FMin, 1.0 / sa.Bins);
        Assert.InRange(1000, lo - 16, hi + 16);
        Assert.InRange(sa.Raw[k], -7, -5);
        // A half-scale sine's RMS is 0.5/√2 of full scale, about -9.03 dB.
        Assert.InRange(sa.RmsDb, -9.5, -8.5);
        sa.Push(Enumerable.Repeat(short.MinValue, 160).ToArray());
        Assert.Equal(0, sa.PeakDb);
    }

    [Fact]
    public void WavHeaderDescribesTheData()
    {
        var path = Path.Combine(TestHome.Root, "t.wav");
        using (var w = new WavWriter(path)) { w.Write(F(0)); w.Write([1, 2, -3]); }
        var b = File.ReadAllBytes(path);
        // 326 data bytes are 163 16-bit samples, one 160-sample frame plus three. The RIFF size
        // 362 is 36 + 326.
        Assert.Equal(44 + 326, b.Length);
        Assert.Equal("RIFF WAVEfmt  data", Encoding.ASCII.GetString(b[0..4]) + " " + Encoding.ASCII.GetString(b[8..16]) + " " + Encoding.ASCII.GetString(b[36..40]));
        Assert.Equal([362, 16, 8000, 16000, 326], new[] { 4, 16, 24, 28, 40 }.Select(o => BitConverter.ToInt32(b, o)));
        // Offsets 20 to 34 hold PCM format 1, one channel, block align 2 and 16 bits. Offset 44 is
        // the first sample, 100, and 368 = 44 + 324 is the last, -3.
        Assert.Equal([1, 1, 2, 16, 100, -3], new[] { 20, 22, 32, 34, 44, 368 }.Select(o => (int)BitConverter.ToInt16(b, o)));
    }
}
