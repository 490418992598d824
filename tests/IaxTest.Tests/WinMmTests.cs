/*
 * The sound devices and the footswitch through the winmm stand-in: what the mic WAV holds is
 * captured, what is played reaches the speaker file, and a footswitch press is learned. The
 * stand-in reads its variables with getenv, which Environment.SetEnvironmentVariable does not
 * change here, so they are set through libc.
 */
using System.Runtime.InteropServices;

namespace IaxTest.Tests;

public class WinMmTests
{
    [DllImport("libc", EntryPoint = "setenv")] private static extern int SetEnv(string name, string value, int overwrite);

    private static short[] Ramp(int n, int from) => Enumerable.Range(from, n).Select(i => (short)(i * 37 - 3000)).ToArray();

    [Fact]
    public void MicCapturesTheWavInOrderAndLoops()
    {
        var wav = Path.Combine(TestHome.Root, "mic.wav");
        using (var w = new WavWriter(wav)) w.Write(Ramp(480, 0));
        SetEnv("WINMM_STUB_MIC", wav, 1);
        var frames = new List<short[]>();
        using (var mic = new WinMmIn(0))
        {
            mic.Start(f => { lock (frames) frames.Add(f); });
            Assert.True(SpinWait.SpinUntil(() => { lock (frames) return frames.Count >= 4; }, 2000));
        }
        Assert.All(frames, f => Assert.Equal(160, f.Length));
        Assert.Equal(Ramp(480, 0), frames.Take(3).SelectMany(f => f));
        Assert.Equal(Ramp(160, 0), frames[3]);
    }

    [Fact]
    public void SpeakerPlaysTheFramesInOrder()
    {
        var speaker = Path.Combine(TestHome.Root, "speaker.raw");
        File.Delete(speaker);
        SetEnv("WINMM_STUB_SPEAKER", speaker, 1);
        int n = 0;
        using (var o = new WinMmOut(0))
        {
            o.Start(() => Ramp(160, 160 * n++));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(speaker) && new FileInfo(speaker).Length >= 3 * 320, 2000));
        }
        var played = MemoryMarshal.Cast<byte, short>(File.ReadAllBytes(speaker)).ToArray();
        Assert.Equal(Ramp(480, 0), played.Take(480));
    }

    [Fact]
    public async Task LearnPicksUpAButtonPressedAfterItStarted()
    {
        var joy = Path.Combine(TestHome.Root, "joystick");
        File.Delete(joy);
        SetEnv("WINMM_STUB_JOYSTICK", joy, 1);
        Assert.Null(Joystick.Buttons(0));

        try
        {
            File.WriteAllText(joy, "1");   // button 0 already held: not a press
            var learn = Task.Run(() => Joystick.Learn(5000, () => false));
            for (int n = 0; !learn.IsCompleted && n < 50; n++)   // press and release button 2 until it is seen
            {
                File.WriteAllText(joy + ".new", n % 2 == 0 ? "5" : "1");   // whole at once: a half-written file reads as no buttons
                File.Move(joy + ".new", joy, true);
                await Task.Delay(100);
            }
            Assert.Equal((0, 2), await learn);
        }
        finally { File.Delete(joy); }   // unplugged again for the tests after this one
    }
}
