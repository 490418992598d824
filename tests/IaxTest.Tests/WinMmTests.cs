/*
 * The sound devices through the winmm stand-in: what the mic WAV holds is captured in order, and
 * what is played reaches the speaker file in order. The stand-in reads its variables with getenv,
 * which Environment.SetEnvironmentVariable does not change here, so they are set through libc.
 */
using System.Runtime.InteropServices;

namespace IaxTest.Tests;

public class WinMmTests
{
    [DllImport("libc", EntryPoint = "setenv")] private static extern int SetEnv(string name, string value, int overwrite);

    private static short[] Ramp(int n, int from) => Enumerable.Range(from, n).Select(i => (short)(i * 37 - 3000)).ToArray();

    [Fact]
    public void MicCapturesTheWavInOrder()
    {
        var wav = Path.Combine(TestHome.Root, "mic.wav");
        using (var w = new WavWriter(wav)) w.Write(Ramp(480, 0));
        SetEnv("WINMM_STUB_MIC", wav, 1);
        var frames = new List<short[]>();
        using (var mic = new WinMmIn(0))
        {
            mic.Start(f => { lock (frames) frames.Add(f); });
            Assert.True(SpinWait.SpinUntil(() => { lock (frames) return frames.Count >= 3; }, 2000));
        }
        Assert.All(frames, f => Assert.Equal(160, f.Length));
        Assert.Equal(Ramp(480, 0), frames.Take(3).SelectMany(f => f));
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
}
