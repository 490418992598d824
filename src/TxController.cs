/*
 * Transmits on one call. Mic frames (20 ms) run through a TxChain on the mic's thread; while keyed
 * each is μ-law encoded and sent as voice. A poll thread, every 20 ms, reads the PTT sources, keys
 * up when they are held and keying is allowed, unkeys after the tail once they are released, and
 * unkeys by itself on the TX timeout, a silent node, an ended call, an unplugged footswitch or a
 * mic that stopped. Both threads share the key state under one lock; the key events are raised
 * outside it. Each transmission, and each level check, is measured the way the mic test measures.
 */
using System.Diagnostics;

namespace IaxTest;

/// <summary>Push-to-talk and the transmit audio for one call.</summary>
public sealed class TxController : IDisposable
{
    /// <summary>Longer than the call's 10 s ping interval plus a round trip, so a quiet but live
    /// node never trips it.</summary>
    private const long NodeSilentMs = 12000;
    /// <summary>No mic frame for this long counts as a stopped mic.</summary>
    private const long MicStalledMs = 1000;

    private readonly IaxCall call;
    private readonly IMicIn mic;
    private readonly RxAudio rx;
    private readonly PttConfig ptt;
    private readonly int tailMs;
    private readonly bool blockWhenLinked;
    private readonly int timeout;
    private readonly Action<string> log;
    private readonly TxChain chain = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly object gate = new();
    private Thread? poll;
    private volatile bool stop;
    private bool disposed;

    // Under gate.
    private long keyedAtMs, lastFrameMs;
    private long? releasedAtMs;
    private uint ts;
    private bool holdOff, refusalLogged, warned;
    private readonly List<double> txEnergy = [], txCut = [], lcEnergy = [], lcCut = [];
    private double txPeak, lcPeak;
    private bool txFlat;

    // Poll thread only.
    private List<int>? joyIds;
    private long joyProbeMs;
    private int footId = -1;
    private string? lastPollError;

    public TxController(IaxCall call, IMicIn mic, RxAudio rx, PttConfig ptt, int tailMs, bool blockWhenLinked, int timeout, Action<string> onLog)
    {
        this.call = call; this.mic = mic; this.rx = rx; this.ptt = ptt; this.tailMs = tailMs;
        this.blockWhenLinked = blockWhenLinked; this.timeout = timeout; log = onLog;
    }

    public double GainDb { get => chain.GainDb; set => chain.GainDb = value; }
    public int LowCutHz { get => chain.LowCutHz; set => chain.LowCutHz = value; }
    /// <summary>Set before Start: nothing keys until every PTT input has been seen released.</summary>
    public bool HoldOffUntilRelease { get; set; }
    /// <summary>Appended to each transmission's level line.</summary>
    public Func<string>? LevelContext;
    /// <summary>Every mic frame after the chain, keyed or not.</summary>
    public Action<short[]>? OnMicFrame;
    /// <summary>Null to allow keying, else why not.</summary>
    public Func<string?>? CanKey;
    public event Action? OnKeyDown;
    public event Action? OnKeyUp;
    /// <summary>How many times the TX timeout has unkeyed this call.</summary>
    public int Timeouts { get; private set; }
    /// <summary>When the call came up, on ConnectedAtMsNow's clock; the test script counts from it.</summary>
    public long ConnectedAtMs { get; set; }
    public long ConnectedAtMsNow() => clock.ElapsedMilliseconds;
    public bool Keyed { get; private set; }
    public double KeyedSeconds { get { lock (gate) return Keyed ? (clock.ElapsedMilliseconds - keyedAtMs) / 1000.0 : 0; } }
    /// <summary>The PTT inputs held at the last poll.</summary>
    public string[] PttInputs { get; private set; } = [];
    /// <summary>Level of the last mic frame after the chain, dBFS.</summary>
    public double MicDb { get; private set; } = -90;
    /// <summary>Logged on Dispose if keyed: what the node hears us ending, and why.</summary>
    public string CloseReason { get; set; } = "";
    public double? LastTxRmsDb { get; private set; }
    public string LastTxVerdict { get; private set; } = "";
    public double LastTxPeakDb { get; private set; }
    public double LastTxLimitedPct { get; private set; }
    public bool LevelChecking { get; private set; }

    /// <summary>Starts the mic and the PTT poll; the test script's times count from here.</summary>
    public void Start()
    {
        lock (gate) { lastFrameMs = ConnectedAtMs = clock.ElapsedMilliseconds; holdOff = HoldOffUntilRelease; }
        mic.Start(OnFrame);
        poll = new Thread(() =>
        {
            while (!stop)
            {
                try { Tick(); lastPollError = null; }
                catch (Exception e) { if (e.Message != lastPollError) { lastPollError = e.Message; Diag.Report("push-to-talk", e); } }
                Thread.Sleep(20);
            }
        }) { IsBackground = true, Name = "ptt-poll" };
        poll.Start();
    }

    private void OnFrame(short[] f) => Diag.Guard("transmit audio", () =>
    {
        var rec = (short[])f.Clone();
        chain.Process(rec, out var maxDelta, out var cut);
        double e = 0; int p = 0;
        foreach (var v in rec) { e += (double)v * v; if (Math.Abs((int)v) > p) p = Math.Abs((int)v); }
        double rms = Math.Sqrt(e / rec.Length);
        MicDb = rms < 1 ? -90 : 20 * Math.Log10(rms / 32768);
        OnMicFrame?.Invoke(rec);
        lock (gate)
        {
            if (disposed) return;
            lastFrameMs = clock.ElapsedMilliseconds;
            if (LevelChecking) { lcEnergy.Add(e); lcCut.Add(cut); lcPeak = Math.Max(lcPeak, p); }
            if (!Keyed) return;
            txEnergy.Add(e); txCut.Add(cut); txPeak = Math.Max(txPeak, p);
            if (maxDelta != 0) txFlat = false;
            call.SendVoice(ts, G711Enc.Encode(rec));
            ts += 20;
        }
    });

    /// <summary>One poll: the self-unkeys first, then the inputs, the tail and key-up.</summary>
    private void Tick()
    {
        bool up = false, down = false;
        long now = clock.ElapsedMilliseconds;
        lock (gate)
        {
            if (Keyed)
            {
                long keyedMs = now - keyedAtMs;
                string? why = call.Ended.Task.IsCompleted ? "the call ended"
                    : call.SilentMs >= NodeSilentMs ? $"nothing heard from the node for {call.SilentMs / 1000} s"
                    : now - lastFrameMs >= MicStalledMs ? "the mic stopped sending audio"
                    : null;
                if (why != null) up = Unkey(why);
                else if (timeout > 0 && keyedMs >= timeout * 1000L)
                {
                    Timeouts++;
                    up = Unkey($"TX timeout ({timeout} s). Release PTT and press again to carry on");
                }
                else if (timeout > 10 && !warned && keyedMs >= (timeout - 10) * 1000L)
                {
                    warned = true;
                    log("TX timeout in 10 s.");
                    rx.Beep(300);
                }
            }
        }
        if (up) { OnKeyUp?.Invoke(); return; }

        var held = ReadInputs(now, out bool footGone);
        PttInputs = held.ToArray();
        lock (gate)
        {
            if (held.Count == 0) { holdOff = false; refusalLogged = false; }
            if (Keyed)
            {
                if (footGone) up = Unkey("the footswitch was unplugged");
                else if (held.Count > 0) releasedAtMs = null;
                else if (now - (releasedAtMs ??= now) >= tailMs) up = Unkey(null);
            }
            else if (held.Count > 0 && !holdOff)
                down = TryKey(now);
        }
        if (up) OnKeyUp?.Invoke();
        if (down) OnKeyDown?.Invoke();
    }

    /// <summary>The names of the PTT inputs held now; <paramref name="footGone"/> when the
    /// joystick that was holding PTT at the last poll no longer answers.</summary>
    private List<string> ReadInputs(long now, out bool footGone)
    {
        var held = new List<string>();
        int? holder = null;
        if (ptt.AnyJoystick)
        {
            if (joyIds == null || now - joyProbeMs >= 1000) { joyIds = Joystick.Connected(); joyProbeMs = now; }
            foreach (int id in joyIds) if (Joystick.Buttons(id) is uint b && b != 0) { holder = id; break; }
        }
        else if (ptt.JoyId >= 0 && ptt.JoyButton >= 0 && Joystick.Buttons(ptt.JoyId) is uint b && (b >> ptt.JoyButton & 1) != 0)
            holder = ptt.JoyId;
        footGone = holder == null && footId >= 0 && Joystick.Buttons(footId) == null;
        footId = holder ?? -1;
        if (holder != null) held.Add("footswitch");
        if (ptt.HotkeyF12 && Hotkey.Down(Hotkey.VK_F12)) held.Add("F12");
        double t = (now - ConnectedAtMs) / 1000.0;
        if (ptt.Script.Any(b => t >= b.s && t < b.e)) held.Add("script");
        if (ptt.GuiDown) held.Add("PTT button");
        return held;
    }

    /// <summary>Under gate: keys up unless something refuses it (logged once a press).</summary>
    private bool TryKey(long now)
    {
        string links = call.LinkedNodes;
        string? no = call.Ended.Task.IsCompleted ? "the call has ended"
            : CanKey?.Invoke() is { } reason ? reason
            : blockWhenLinked && !links.StartsWith('(') && Session.SplitLinks(links).Count > 0
                ? $"the node has other nodes linked ({links}) and Block when linked is on"
            : now - lastFrameMs >= MicStalledMs ? "the mic isn't sending audio"
            : null;
        if (no != null)
        {
            if (!refusalLogged) { refusalLogged = true; log("PTT: not keying: " + no + "."); }
            return false;
        }
        ts = call.VoiceStartTs();
        call.SendKey();
        Keyed = true; keyedAtMs = now; releasedAtMs = null; warned = false;
        txEnergy.Clear(); txCut.Clear(); txPeak = 0; txFlat = true;
        return true;
    }

    /// <summary>Under gate: sends UNKEY and logs the transmission; <paramref name="why"/> for a
    /// self-unkey, which then holds off until every input is released.</summary>
    private bool Unkey(string? why)
    {
        call.SendUnkey();
        Keyed = false;
        if (why != null) { holdOff = true; log("Unkeyed: " + why + "."); }
        var r = SetLast(txEnergy, txCut, txPeak);
        log($"TX {(clock.ElapsedMilliseconds - keyedAtMs) / 1000.0:0.0} s: {Describe(r)}"
            + (txFlat && txEnergy.Count > 0 ? " The mic sent only flat samples: is it muted?" : ""));
        return true;
    }

    private MicTest.Result SetLast(List<double> energy, List<double> cut, double peak)
    {
        var r = MicTest.Measure(energy, cut, peak);
        LastTxRmsDb = r.SpeechDb; LastTxVerdict = r.Verdict; LastTxPeakDb = r.PeakDb; LastTxLimitedPct = r.LimitedPct;
        return r;
    }

    private string Describe(MicTest.Result r) =>
        (r.SpeechDb is { } db ? $"speech {db:0.0} dBFS ({r.Verdict})" : "speech: nothing heard")
        + $", peak {r.PeakDb:0.0} dBFS, {r.LimitedPct:0}% limited" + (LevelContext is { } c ? "; " + c() : "");

    /// <summary>A mic driver error: unkeys if keyed.</summary>
    public void MicFault(string message)
    {
        bool up;
        lock (gate) up = Keyed && !disposed && Unkey("the mic reported a problem (" + message + ")");
        if (up) OnKeyUp?.Invoke();
    }

    /// <summary>Measures the mic after the chain, without transmitting, until FinishLevelCheck.</summary>
    public void StartLevelCheck()
    {
        lock (gate) { lcEnergy.Clear(); lcCut.Clear(); lcPeak = 0; LevelChecking = true; }
    }

    /// <summary>Ends the level check: the speech level, or null when nothing was heard.</summary>
    public double? FinishLevelCheck()
    {
        MicTest.Result r;
        lock (gate) { LevelChecking = false; r = SetLast(lcEnergy, lcCut, lcPeak); }
        log("Level check: " + Describe(r));
        return r.SpeechDb;
    }

    /// <summary>Stops the poll and the mic (which it owns), then unkeys if keyed.</summary>
    public void Dispose()
    {
        stop = true;
        poll?.Join(500);
        mic.Dispose();
        bool up;
        lock (gate)
        {
            up = Keyed && Unkey(CloseReason.Length > 0 ? CloseReason : "closing");
            disposed = true;
        }
        if (up) OnKeyUp?.Invoke();
    }
}
