/*
 * Feeds voice frames to RxAudio through an output the test pulls from by hand. It checks that mini
 * frames follow a full frame in order even when their 16-bit timestamps wrap, and that mute
 * silences node audio while a beep still plays.
 */
namespace IaxTest.Tests;

public class RxAudioTests
{
    /// <summary>An output that plays a frame only when the test asks for one.</summary>
    private sealed class PullOut : IAudioOut
    {
        public Func<short[]>? Next;
        public string DeviceName => "pull";
        public void Start(Func<short[]> nextFrame) => Next = nextFrame;
        public void Dispose() { }
    }

    private static byte[] Voice(byte code) => Enumerable.Repeat(code, 160).ToArray();

    [Fact]
    public void FullThenMiniFramesAcrossTheWrapPlayInOrder()
    {
        var output = new PullOut();
        using var rx = new RxAudio(output, minBufferMs: 100);
        rx.Start();
        // A full frame 3 blocks of 65536 up, then mini frames whose low 16 bits wrap past 0xFFFF.
        uint full = 0x3FFC0;
        byte[] codes = [0x10, 0x20, 0x30, 0x40, 0x50, 0x60];
        rx.OnFullVoice(full, Voice(codes[0]));
        for (int i = 1; i < codes.Length; i++)
            rx.OnMiniVoice((ushort)(full + 20 * i), Voice(codes[i]));

        // Each frame is filled with one code, so sample 0 of each pulled frame tells which frame
        // played.
        var heard = Enumerable.Range(0, codes.Length).Select(_ => output.Next!()[0]).ToArray();
        Assert.Equal(codes.Select(c => G711.Decode([c])[0]), heard);
        Assert.Equal(0, rx.Jb.Lost + rx.Jb.Late);
    }

    [Fact]
    public void MuteSilencesTheNodeButNotABeep()
    {
        var output = new PullOut();
        using var rx = new RxAudio(output, minBufferMs: 20) { Mute = true };
        rx.Start();
        for (uint ts = 0; ts < 100; ts += 20) rx.OnFullVoice(ts, Voice(0x80));

        Assert.All(output.Next!(), s => Assert.Equal(0, s));
        // Frames were still taken from the buffer while muted.
        Assert.True(rx.Jb.Played > 0);
        rx.Beep(40);
        Assert.Contains(output.Next!(), s => Math.Abs((int)s) > 1000);
    }
}
