// SKELETON (to be replaced)
namespace IaxTest;
public sealed class TxController : IDisposable
{
    public TxController(IaxCall call, IMicIn mic, RxAudio rx, PttConfig ptt, int tailMs, bool blockWhenLinked, int timeout, Action<string> onLog) => throw new NotImplementedException();
    public double GainDb { get; set; }
    public int LowCutHz { get; set; }
    public bool HoldOffUntilRelease { get; set; }
    public Func<string>? LevelContext;
    public Action<short[]>? OnMicFrame;
    public Func<string?>? CanKey;
    public event Action? OnKeyDown;
    public event Action? OnKeyUp;
    public int Timeouts { get; private set; }
    public long ConnectedAtMs { get; set; }
    public long ConnectedAtMsNow() => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public bool Keyed { get; private set; }
    public double KeyedSeconds => 0;
    public string[] PttInputs => [];
    public double MicDb { get; private set; }
    public void MicFault(string message) => throw new NotImplementedException();
    public string CloseReason { get; set; } = "";
    public double? LastTxRmsDb { get; private set; }
    public string LastTxVerdict { get; private set; } = "";
    public double LastTxPeakDb { get; private set; }
    public double LastTxLimitedPct { get; private set; }
    public bool LevelChecking { get; private set; }
    public void StartLevelCheck() => throw new NotImplementedException();
    public double? FinishLevelCheck() => throw new NotImplementedException();
    public void Dispose() { OnKeyDown?.Invoke(); OnKeyUp?.Invoke(); }
}
