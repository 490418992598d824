/*
 * The transmit path: the mic test through TxChain and ParrotScale, and TxController on a real
 * IaxCall answered by a minimal loopback IAX2 peer (ACCEPT and ANSWER to NEW, an ACK for every
 * other full frame, and a record of what arrived). PTT comes from the test script or the on-screen
 * button only, so no joystick or keyboard is read.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace IaxTest.Tests;

public class TxTests
{
    [Theory]
    [InlineData(5000, "average")]
    [InlineData(0, "nothing heard")]
    public async Task MicTestGivesLevelAndVerdict(double amp, string verdict)
    {
        var r = await MicTest.RunAsync(new ToneMicIn(600, amp), new NullAudioOut(), 0, 0, 2, null, null, CancellationToken.None);
        Assert.Equal(verdict, r.Verdict);
        Assert.Equal(amp > 0, r.Heard);
        if (r.Heard) Assert.InRange(r.SpeechDb!.Value, -20, -18.5);   // a 5000 sine: -19.3 dBFS
    }

    [Fact]
    public async Task ScriptedBurstSendsKeyVoiceUnkey()
    {
        await using var t = await Rig.StartAsync(timeout: 0, ptt => ptt.Script.Add((0.1, 1.6)));
        await Until(() => t.Peer.Seen.Contains("CONTROL UNKEY"), 5000);
        var seen = t.Peer.Seen.ToList();
        int key = seen.IndexOf("CONTROL KEY"), voice = seen.IndexOf("VOICE"), unkey = seen.IndexOf("CONTROL UNKEY");
        Assert.True(key >= 0 && key < voice && voice < unkey, string.Join(",", seen));
        Assert.True(seen.Count(x => x == "MINI") > 50);
        Assert.Equal("high", t.Tx.LastTxVerdict);                    // the 10000 sine: -13.3 dBFS
        Assert.Contains(t.Log, l => l.StartsWith("TX 1.") && l.Contains("(high)"));
    }

    [Fact]
    public async Task TxTimeoutUnkeysAndStaysUnkeyedWhileHeld()
    {
        await using var t = await Rig.StartAsync(timeout: 1, ptt => ptt.GuiDown = true);
        await Until(() => t.Tx.Timeouts == 1, 3000);
        Assert.False(t.Tx.Keyed);
        Assert.Contains(t.Log, l => l.StartsWith("Unkeyed: TX timeout"));
        await Task.Delay(400);
        Assert.False(t.Tx.Keyed);
        Assert.Single(t.Peer.Seen, "CONTROL KEY");
    }

    [Theory]
    [InlineData(false, "run the Mic test")]
    [InlineData(true, "Block when linked")]
    public async Task KeyingRefusedLogsOncePerPress(bool blockWhenLinked, string reason)
    {
        await using var t = await Rig.StartAsync(timeout: 0, ptt => ptt.GuiDown = true, blockWhenLinked,
            tx => tx.CanKey = () => blockWhenLinked ? null : "run the Mic test once first");
        await Task.Delay(500);
        Assert.False(t.Tx.Keyed);
        Assert.Single(t.Log, l => l.Contains(reason));
        Assert.DoesNotContain("CONTROL KEY", t.Peer.Seen);
    }

    [Fact]
    public async Task HoldOffAfterReconnectWaitsForRelease()
    {
        await using var t = await Rig.StartAsync(timeout: 0, ptt => ptt.GuiDown = true, configure: tx => tx.HoldOffUntilRelease = true);
        await Task.Delay(300);
        Assert.False(t.Tx.Keyed);
        t.Ptt.GuiDown = false;
        await Task.Delay(100);
        t.Ptt.GuiDown = true;
        await Until(() => t.Tx.Keyed, 1000);
    }

    [Fact]
    public void LimiterHoldsLoudAudioBelowFullScale()
    {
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
        var chain = new TxChain { LowCutHz = 300 };
        double e = 0;
        for (int n = 0; n < 25; n++)
        {
            var f = Tone(50, 10000, n);
            chain.Process(f, out _, out _);
            if (n >= 20) e += f.Sum(v => (double)v * v);
        }
        Assert.True(Math.Sqrt(e / 800) < 7071 / 10.0);   // more than 20 dB down
        new TxChain().Process(new short[160], out var flat, out var untouched);
        Assert.Equal((0, 1.0), (flat, untouched));
    }

    [Theory]
    [InlineData(-40, "very low")]
    [InlineData(-30, "low")]
    [InlineData(-10, "high")]
    [InlineData(-5, "very high")]
    public void VerdictScale(double db, string word) => Assert.Equal(word, ParrotScale.Verdict(db));

    private static short[] Tone(double freq, double amp, int frame) =>
        Enumerable.Range(frame * 160, 160).Select(i => (short)(amp * Math.Sin(2 * Math.PI * freq * i / 8000))).ToArray();

    private static async Task Until(Func<bool> cond, int ms)
    {
        for (int waited = 0; !cond(); waited += 20)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>An answered call to the loopback peer and a TxController on it, fed by a tone.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        public readonly Peer Peer = new();
        public readonly ConcurrentQueue<string> Log = new();
        public readonly PttConfig Ptt = new() { HotkeyF12 = false };
        public IaxCall Call = null!;
        public TxController Tx = null!;
        private readonly CancellationTokenSource cts = new();

        public static async Task<Rig> StartAsync(int timeout, Action<PttConfig> press, bool blockWhenLinked = false, Action<TxController>? configure = null)
        {
            var r = new Rig();
            r.Call = new IaxCall(new Options { Host = "127.0.0.1", Port = r.Peer.Port, Node = "2000", User = "u", CallerId = "T3ST" }, r.Log.Enqueue);
            _ = r.Call.RunAsync(r.cts.Token);
            await Until(() => r.Call.Answered, 3000);
            r.Call.LinkedNodes = "T2001,R2002";
            r.Tx = new TxController(r.Call, new ToneMicIn(), new RxAudio(new NullAudioOut(), 100), r.Ptt, 100, blockWhenLinked, timeout, r.Log.Enqueue);
            configure?.Invoke(r.Tx);
            press(r.Ptt);
            r.Tx.Start();
            return r;
        }

        public ValueTask DisposeAsync()
        {
            Tx.Dispose(); cts.Cancel(); Call.Dispose(); Peer.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Just enough of a node: answers NEW, ACKs full frames, records every frame's name.</summary>
    private sealed class Peer : IDisposable
    {
        private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly ConcurrentQueue<string> Seen = new();
        public int Port => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        private byte oseq, iseq;

        public Peer() => new Thread(Run) { IsBackground = true }.Start();

        private void Run()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    var d = udp.Receive(ref from);
                    if (d.Length < 12) continue;                // not ours: a stray datagram
                    if ((d[0] & 0x80) == 0) { Seen.Enqueue("MINI"); continue; }
                    Seen.Enqueue(Iax.Name(d[10], d[11]));
                    if (d[10] == (byte)Ft.IAX && d[11] == Iax.ACK) continue;
                    iseq = (byte)(d[8] + 1);
                    int call = (d[0] << 8 | d[1]) & 0x7FFF;
                    Send(from, call, Ft.IAX, Iax.ACK, false);
                    if (d[10] == (byte)Ft.IAX && d[11] == Iax.NEW)
                    { Send(from, call, Ft.IAX, Iax.ACCEPT, true); Send(from, call, Ft.CONTROL, (byte)CtlCode.ANSWER, true); }
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private void Send(IPEndPoint to, int call, Ft type, byte sub, bool numbered)
        {
            byte[] f = [0x80, 1, (byte)(call >> 8), (byte)call, 0, 0, 0, 0, oseq, iseq, (byte)type, sub];
            if (numbered) oseq++;
            udp.Send(f, f.Length, to);
        }

        public void Dispose() => udp.Dispose();
    }
}
