/*
 * The transmit path: the mic test through TxChain and ParrotScale, and TxController through
 * Session on a call to NodeNet's node 2000 (or, linked as node 1999, to the hub 2001), with the
 * on-screen button as the only PTT: the TX timeout, Session's own refusals to key and the level
 * check, with NodeNet's log showing what reached the node.
 */
namespace IaxTest.Tests;

public class TxTests
{
    [Fact]
    public async Task MicTestHearsNothingFromASilentMic()
    {
        // The silent source must give the verdict "nothing heard" with Heard false.
        var r = await MicTest.RunAsync(new ToneMicIn(600, 0), new NullAudioOut(), 0, 0, 2, null, null, CancellationToken.None);
        Assert.Equal(("nothing heard", false), (r.Verdict, r.Heard));
    }

    /// <summary>
    /// Counts NodeNet log lines ending in ": KEY", one for each key-up the node received.
    /// </summary>
    private static int KeysAtTheNode(NodeNetProcess nn) => nn.Log.Split('\n').Count(l => l.EndsWith(": KEY"));

    [Fact]
    public async Task TxTimeoutUnkeysAndStaysUnkeyedWhileHeld()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = CallingTests.NewSession();
        // A one-second timeout keeps the wait short; the log line below quotes this value as "(1
        // s)".
        settings.TxTimeout = 1;
        using (s)
        {
            await s.ConnectAsync(CallingTests.OwnNode(nn), settings, 0, 0);
            s.Ptt.GuiDown = true;
            // The button stays down throughout, and the timeout must unkey within 3 s.
            await CallingTests.Until(() => s.LogLines.Any(l => l.Contains("Unkeyed: TX timeout (1 s)")), 3000, () => string.Join("\n", s.LogLines));
            // The extra wait shows that the still-held button does not key again after the
            // timeout.
            await Task.Delay(400);
            Assert.False(s.Keyed);
        }
        // Exactly one key reached the node: the press before the timeout cut it.
        Assert.Equal(1, KeysAtTheNode(nn));
    }

    [Theory]
    [InlineData("monitor", "monitor only")]
    [InlineData("mic test", "run the Mic test")]
    [InlineData("linked", "Block when linked")]
    public async Task KeyingRefusedLogsOncePerPress(string why, string reason)
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = CallingTests.NewSession();
        // Each case leaves exactly one reason to refuse: monitor-only, the mic test not yet done,
        // or blocking when linked.
        settings.MicTestDone = why != "mic test";
        settings.BlockWhenLinked = why == "linked";
        using (s)
        {
            if (why == "monitor")
                await s.ConnectAsync(CallingTests.PcNode, settings, 0, 0, "2001", monitorOnly: true);
            else await s.ConnectAsync(CallingTests.OwnNode(nn), settings, 0, 0);
            Assert.True(s.Connected, s.StatusText);
            // Waits until LinkedRaw no longer starts with '(' before pressing, so the refusals are
            // checked against the reported links.
            await CallingTests.Until(() => !s.LinkedRaw.StartsWith('('), 2000, () => s.LinkedRaw);
            // Two presses with a release between them show the refusal is logged once per press,
            // not once overall.
            for (int press = 0; press < 2; press++)
            {
                s.Ptt.GuiDown = true;
                await Task.Delay(300);
                Assert.False(s.Keyed);
                s.Ptt.GuiDown = false;
                await Task.Delay(100);
            }
            Assert.Equal(2, s.LogLines.Count(l => l.Contains("PTT: not keying: ") && l.Contains(reason)));
        }
        Assert.Equal(0, KeysAtTheNode(nn));
    }

    [Fact]
    public async Task LevelCheckMeasuresTheMicAndSendsNothing()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = CallingTests.NewSession();
        using (s)
        {
            await s.ConnectAsync(CallingTests.OwnNode(nn), settings, 0, 0);
            // The level check runs during the call, yet the node must see no key.
            Assert.True(s.StartLevelCheck());
            await Task.Delay(1000);
            Assert.InRange(s.FinishLevelCheck()!.Value, -14, -12.5);       // the 10000 sine: -13.3 dBFS
            Assert.Equal("high", s.LastTxVerdict);
        }
        Assert.Equal(0, KeysAtTheNode(nn));
    }

    [Fact]
    public void LimiterHoldsLoudAudioBelowFullScale()
    {
        // A +12 dB gain on a 30000 tone would overshoot full scale, so the limiter's factor must
        // drop below 0.891 (about -1 dB) and the peak must stay at or under 32767 × 0.891.
        var chain = new TxChain { GainDb = 12 };
        int peak = 0; double cut = 1;
        for (int n = 0; n < 10; n++)
        {
            var f = Tone(600, 30000, n);
            chain.Process(f, out _, out var c);
            cut = Math.Min(cut, c);
            peak = Math.Max(peak, f.Max(v => Math.Abs((int)v)));
        }
        Assert.True(cut < 0.891);
        Assert.InRange(peak, 25000, 32767 * 0.891 + 1);
    }

    [Fact]
    public void LowCutTakesOutHumAndFlatFramesHaveNoStep()
    {
        // A 50 Hz tone at 10000 goes through a 300 Hz low cut, and energy is summed only over
        // frames 20 to 24, after the filter has settled.
        var chain = new TxChain { LowCutHz = 300 };
        double e = 0;
        for (int n = 0; n < 25; n++)
        {
            var f = Tone(50, 10000, n);
            chain.Process(f, out _, out _);
            if (n >= 20) e += f.Sum(v => (double)v * v);
        }
        // 800 samples are five frames of 160; an unfiltered sine of 10000 has an RMS of 7071, so
        // the remaining RMS must be under a tenth of that.
        Assert.True(Math.Sqrt(e / 800) < 7071 / 10.0);   // more than 20 dB down
        // A fresh chain given an all-zero frame reports level 0 and gain 1.0.
        new TxChain().Process(new short[160], out var flat, out var untouched);
        Assert.Equal((0, 1.0), (flat, untouched));
    }

    /// <summary>
    /// The bands run -40 "very low", -30 "low", -10 "high" and -5 "very high".
    /// </summary>
    [Theory]
    [InlineData(-40, "very low")]
    [InlineData(-30, "low")]
    [InlineData(-10, "high")]
    [InlineData(-5, "very high")]
    public void VerdictScale(double db, string word) => Assert.Equal(word, ParrotScale.Verdict(db));

    /// <summary>
    /// Frame n holds samples n×160 to n×160+159 at 8000 Hz, so consecutive frames join without a
    /// phase jump.
    /// </summary>
    private static short[] Tone(double freq, double amp, int frame) =>
        Enumerable.Range(frame * 160, 160).Select(i => (short)(amp * Math.Sin(2 * Math.PI * freq * i / 8000))).ToArray();
}
