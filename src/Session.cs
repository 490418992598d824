/*
 * Runs one voice connection to a node from start to finish. ConnectAsync picks one of three ways
 * to build the call options: an app sign-in plan, a node registration plan, or a plain IAX user
 * login. It then hands off to AttemptAsync and TryConnectAsync, which build RX audio, the call and
 * the TX controller, wait for the node to accept, and start the background loops. WatchAsync
 * notices when the call ends and either fails or starts a reconnect loop that backs off between
 * tries and is woken early by network changes. Teardown, disconnect and failure all share the rx,
 * tx, call, ami and log-file fields, which are set to null before anything is closed. Every log
 * line is redacted and timestamped, then goes both to LogLines for display and to one file per
 * connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace IaxTest;

/// <summary>
/// State runs Idle, Connecting, Connected, then back to Idle through Disconnecting, or to Failed.
/// It also sits at Connecting during automatic reconnects. ConnectAsync accepts a new request only
/// from Idle or Failed.
/// </summary>
public sealed class Session : IDisposable
{
    public static string ClientName { get; set; } = "AllStar Desktop";
    /// <summary>
    /// The entry assembly's version to three parts, or "0.0.0" when there is none. It goes into the
    /// log header, the HTTP user agent and the device type sent to the node.
    /// </summary>
    public static string ClientVersion { get; set; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    private IaxCall? call;
    private RxAudio? rx;
    private TxController? tx;
    private AmiClient? ami;
    private CancellationTokenSource? amiCts;
    private CydSender? cyd;
    /// <summary>
    /// cts cancels the loops tied to one live call. stopCts, declared below, cancels a whole
    /// connect run, including retries and reconnects.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Both factories take a device index. The default output reports its errors to the log, and
    /// the default mic also passes them to the current TxController through MicFault.
    /// </summary>
    private readonly Func<int, IAudioOut> makeOut;
    private readonly Func<int, IMicIn> makeMic;
    private StreamWriter? logFile;
    public SessionState State { get; private set; } = SessionState.Idle;
    public string StatusText { get; private set; } = "Not connected";
    public NodeProfile? Profile { get; private set; }
    /// <summary>
    /// The queue is read by the UI, and the same object serves as the lock for logFile and
    /// earlyLines.
    /// </summary>
    public readonly ConcurrentQueue<string> LogLines = new();
    public readonly PttConfig Ptt = new();
    /// <summary>
    /// Each connect attempt replaces both analyzers, so a reader that kept an old instance stops
    /// seeing new frames. Always go through CurrentSpectrum.
    /// </summary>
    public SpectrumAnalyzer RxSpec { get; private set; } = new(160, fMin: 100, fMax: 4000);
    public SpectrumAnalyzer MicSpec { get; private set; } = new(160, fMin: 100, fMax: 4000);
    public string SpectrumSource = "auto"; // "mic" | "rx" | "auto" (mic while keyed, else RX)
    /// <summary>
    /// In "auto", the spectrum follows Keyed: the mic while transmitting, RX otherwise. Any other
    /// unknown value behaves like "rx".
    /// </summary>
    public bool SpectrumIsMic => SpectrumSource == "mic" || (SpectrumSource == "auto" && Keyed);
    public SpectrumAnalyzer CurrentSpectrum => SpectrumIsMic ? MicSpec : RxSpec;

    public string AmiStatus { get; private set; } = "AMI: not set up for this node";
    /// <summary>
    /// True only when the AMI client is logged in and the call is also Connected.
    /// </summary>
    public bool AmiReady => (ami?.IsConnected ?? false) && Connected;

    public sealed record LinkView(string Node, string Mode, string Time, string Direction);
    /// <summary>
    /// RefreshLinksAsync replaces the whole list each time, and TeardownAsync empties it.
    /// </summary>
    public IReadOnlyList<LinkView> DirectLinks { get; private set; } = Array.Empty<LinkView>();
    /// <summary>
    /// Fail compares against this so an error already logged with the ERROR: prefix is not logged
    /// twice.
    /// </summary>
    private string lastErrorLine = "";
    /// <summary>
    /// Holds up to 300 lines logged before any log file has existed. OpenLogFile copies them into
    /// the first file only.
    /// </summary>
    private readonly List<string> earlyLines = [];
    private readonly HashSet<string> secrets = [];   // passwords etc., redacted from logs
    public string SentCallerId { get; private set; } = "";
    /// <summary>
    /// The device indexes from the last ConnectAsync, reused by automatic reconnects. -1 until the
    /// first connect.
    /// </summary>
    private int lastPlayback = -1;
    private int lastMic = -1;
    private string micName = "";

    /// <summary>
    /// Null factories fall back to the WinMm devices. A failure to subscribe to the network-change
    /// events is ignored, so the session still works but reconnect waits then always run their full
    /// length.
    /// </summary>
    public Session(Func<int, IAudioOut>? makeOut = null, Func<int, IMicIn>? makeMic = null)
    {
        this.makeOut = makeOut ?? (i => new WinMmOut(i) { OnError = m => Log("WARNING: " + m) });
        this.makeMic = makeMic ?? (i => new WinMmIn(i) { OnError = m => { Log("WARNING: " + m); tx?.MicFault(m); } });
        Diag.Error += OnDiagError;
        // A saved joystick and button restore that exact binding. With none saved, any joystick's
        // button counts as PTT.
        if (PttConfig.LoadSaved() is var b && b != null) { Ptt.JoyId = b.Value.id; Ptt.JoyButton = b.Value.button; }
        else Ptt.AnyJoystick = true;
        // Network changes (DHCP renewals, Wi-Fi flaps, waking from sleep) should end
        // a reconnect wait at once rather than waiting out the backoff.
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch { }
    }
    private void OnDiagError(string message) => Log(message);
    /// <summary>
    /// Stores the raw error line before redaction so Fail's comparison uses the same unredacted
    /// text it builds. Everything after that point sees only the redacted message.
    /// </summary>
    public void Log(string msg)
    {
        if (msg.StartsWith("ERROR: ", StringComparison.Ordinal)) lastErrorLine = msg;
        msg = Redact(msg);
        string t = $"{DateTime.Now:HH:mm:ss}  {msg}";
        // The enqueue needs no lock because the queue is concurrent. The lock below guards only
        // the file and the early buffer.
        LogLines.Enqueue(t);
        lock (LogLines)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd} {t}";
            // Before the first file opens, lines are buffered. After a disconnect or failure
            // closes the file, lines reach only LogLines until the next connect opens a new file.
            if (logFile == null)
            { if (!firstLogOpened && earlyLines.Count < 300) earlyLines.Add(line); }
            else { try { logFile.WriteLine(line); logFile.Flush(); } catch { } }
        }
    }
    /// <summary>
    /// Creates one file per connection under the settings directory's logs folder, named with the
    /// local date and time, and writes a header with the client name and version. If a file is
    /// already open, as during reconnects that never call ConnectAsync, it leaves that file alone.
    /// </summary>
    private void OpenLogFile()      // called on Connect
    {
        lock (LogLines)
        {
            if (logFile != null) return;
            // Cleared so the same error in a new connection is written to the new file again.
            lastErrorLine = "";
            try
            {
                Directory.CreateDirectory(Path.Combine(AppSettings.Dir, "logs"));
                logFile = new StreamWriter(Path.Combine(AppSettings.Dir, "logs",
                    $"allstardesktop-{DateTime.Now:yyyyMMdd-HHmmss}.log"));
                logFile.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {ClientName} {ClientVersion}");
                if (!firstLogOpened) { foreach (var l in earlyLines) logFile.WriteLine(l); earlyLines.Clear(); }
                logFile.Flush();
            }
            catch { logFile = null; }
            firstLogOpened = true;
        }
    }
    /// <summary>
    /// Ignores null, empty and shorter-than-4 values, because a very short string would be masked
    /// wherever those few characters happen to appear in ordinary text.
    /// </summary>
    public void RegisterSecret(string secret)        // a password, a join cookie: never shown or logged
    {
        if (string.IsNullOrEmpty(secret) || secret.Length < 4) return;
        lock (secrets) secrets.Add(secret);
    }
    /// <summary>
    /// Replaces each registered secret with ***, using ordinal, case-sensitive matching. For
    /// example, with "hunter42" registered, "login hunter42 ok" becomes "login *** ok".
    /// </summary>
    private string Redact(string msg)
    {
        lock (secrets)
            foreach (var s in secrets)
                if (msg.Contains(s, StringComparison.Ordinal)) msg = msg.Replace(s, "***", StringComparison.Ordinal);
        return msg;
    }

    public bool Connected => State == SessionState.Connected;
    public bool Keyed => tx?.Keyed ?? false;
    public double KeyedSeconds => tx?.KeyedSeconds ?? 0;
    /// <summary>
    /// True while any PTT input is held. False when there is no TX controller.
    /// </summary>
    public bool PttPressed => (tx?.PttInputs.Length ?? 0) > 0;
    /// <summary>
    /// -90 dB stands in for silence when there is no RX path.
    /// </summary>
    public double RxDb => rx?.Jb.LevelDb ?? -90;
    public bool RxActive => rx?.Jb.Active ?? false;
    public bool RxMuted => rx?.Mute ?? false;
    public string RxCounters
    {
        get
        {
            // Empty when not connected.
            var j = rx?.Jb; if (j == null) return "";
            return $"recv={j.Received} played={j.Played} lost={j.Lost} late={j.Late} skip={j.Skipped} waits={j.Underruns} spurts={j.Spurts}";
        }
    }
    public double MicDb => tx?.MicDb ?? -90;
    public string LinkedRaw => call?.LinkedNodes ?? "";
    /// <summary>
    /// -1 when there is no call or no round-trip time has been measured.
    /// </summary>
    public long RttMs => call?.LastPongRttMs ?? -1;

    public string LinkedSummary
    {
        get
        {
            string raw = LinkedRaw;
            // Empty raw text shows "-". A parenthesised note is shown without its parentheses, so
            // "(none)" becomes "none".
            if (raw.Length == 0 || raw.StartsWith("(")) return raw.Length == 0 ? "-" : raw.Trim('(', ')');
            var list = SplitLinks(raw);
            if (list.Count == 0) return "none";
            // For example, "T2000,R3000,T4000" gives "2000 + 2 more".
            return list.Count == 1 ? list[0] : $"{list[0]} + {list.Count - 1} more";
        }
    }

    /// <summary>
    /// Splits on commas, trims, removes one leading T, R, C or M from entries longer than one
    /// character, and drops "snip" entries. For example, "T2000, R3000,snip" gives ["2000",
    /// "3000"].
    /// </summary>
    public static List<string> SplitLinks(string raw)
        => raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
              .Select(s => s.Length > 1 && "TRCM".Contains(s[0]) ? s[1..] : s)
              .Where(s => !s.Equals("snip", StringComparison.OrdinalIgnoreCase))
              .ToList();

    /// <summary>
    /// Case-insensitive match on the device name. Returns -1 for an empty name or when no device
    /// matches.
    /// </summary>
    public static int DeviceIndex(List<string> names, string wanted)
        => wanted.Length == 0 ? -1 : names.FindIndex(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The app plan's node if there is one, otherwise the node-mode link target, otherwise empty.
    /// </summary>
    public string Target => appPlan?.Node ?? (nodePlan != null ? nodeTarget : "");
    public bool IsAppAuth => Profile?.IsAppAuth ?? false;
    public bool IsNodeMode => Profile?.IsNodeMode ?? false;
    public bool CallsAnyNode => Profile?.CallsAnyNode ?? false;

    // The profile's mode, for the badge and the debug log.
    public static string ModeBadge(NodeProfile p) =>
        p.IsNodeMode ? "NODE " + Digits(p.Node) :
        p.IsAppAuth ? "APP AUTH" : "IAX USER";
    /// <summary>
    /// The target is appended only when it is non-empty. The IAX-user text adds the AMI sentence
    /// only when the profile has an AMI user.
    /// </summary>
    public static string ModeDescription(NodeProfile p, string target = "")
    {
        if (p.IsNodeMode) return "Node mode: this PC is node " + Digits(p.Node) + (target.Length > 0 ? ", linking to " + target + "." : ".");
        if (p.IsAppAuth) return "App Authentication as " + p.CallerId.Trim().ToUpperInvariant() + (target.Length > 0 ? ", calling node " + target + "." : ".");
        return $"IAX user \"{p.User.Trim()}\" on node {Digits(p.Node)} (profile {p.Name}). " +
            $"Other nodes see {Digits(p.Node)}, not this PC" +
            (p.AmiUser.Trim().Length > 0 ? "; links you make here go out from " + Digits(p.Node) + " through its AMI login." : ".");
    }
    /// <summary>
    /// Keeps digits only. For example, " 12-34 " becomes "1234".
    /// </summary>
    private static string Digits(string s) => new string(s.Where(char.IsDigit).ToArray());
    /// <summary>
    /// Also requires a node plan, so the flag has no effect outside node mode.
    /// </summary>
    public bool MonitorOnly => monitorOnly && nodePlan != null;

    /// <summary>
    /// Ignored while a connection is starting, running or closing. It resets all per-run fields,
    /// resolves the target, opens the log file, builds the plan for the profile's mode, and runs
    /// AttemptAsync. It never throws: the outcome shows in State and StatusText, and Fail runs only
    /// if the run wasn't stopped meanwhile.
    /// </summary>
    public async Task ConnectAsync(NodeProfile p, AppSettings s, int playbackIndex, int micIndex, string? target = null, bool monitorOnly = false)
    {
        if (State is SessionState.Connecting or SessionState.Connected or SessionState.Disconnecting) return;
        Profile = p; lastSettings = s; lastPlayback = playbackIndex; lastMic = micIndex;
        appPlan = null;
        appOnly = null; appFallbackTried = false;
        nodePlan = null; nodeTarget = ""; nodeHttp = null; stats = null;
        this.monitorOnly = monitorOnly && p.IsNodeMode;
        bigHubChecked = false;
        // Keeps only the digits of the typed target. If none remain, node mode uses the profile's
        // DefaultTarget and the other modes use the profile's own Node. For example, "  2 0 0 0"
        // gives "2000".
        var typedTarget = new string((target ?? "").Where(char.IsDigit).ToArray());
        if (typedTarget.Length == 0)
            typedTarget = new string((p.IsNodeMode ? p.DefaultTarget : p.Node).Where(char.IsDigit).ToArray());
        State = SessionState.Connecting;
        Log("Mode: " + ModeDescription(p, p.CallsAnyNode ? typedTarget : ""));
        StatusText = p.IsAppAuth ? "Signing in to call node " + typedTarget + "..."
                   : p.IsNodeMode ? $"Registering node {p.Node.Trim()} to link to {typedTarget}..."
                   : "Connecting to " + p.Name + "...";
        OpenLogFile();
        // Cancelling the previous stop source ends any wait or reconnect loop left from an earlier
        // run before the new run starts.
        stopCts?.Cancel();
        var stop = stopCts = new CancellationTokenSource();
        if (p.IsAppAuth)
        {
            RegisterSecret(p.Secret);
            // The user agent is the client name with spaces removed, a slash, the version, then
            // "(Windows)". TestHttp replaces the portal connection in tests.
            var http = TestHttp?.Invoke() ?? new HttpWtHttp(ClientName.Replace(" ", "") + "/" + ClientVersion + " (Windows)", timeoutMs: 10000);
            var wt = new WtAuth(http, s.EnsureClientId(), Log, TestToday);
            // The node's own address goes to the portal only when the target is that
            // node: art must equal the requesting address.
            string localArt = typedTarget == new string(p.Node.Where(char.IsDigit).ToArray()) ? p.LocalAddress : "";
            appPlan = new AppAuthPlan(typedTarget, p.CallerId, p.Secret, WtMethods.Parse(p.SignInMethod), wt, Log, RegisterSecret, TestLookup, localArt);
            // In Auto mode, the log also spells out the order in which the sign-in methods will be
            // tried today.
            Log($"AppAuth profile {p.Name}: calling node {typedTarget} as {p.CallerId.Trim().ToUpperInvariant()}, sign-in {WtMethods.Label(appPlan.Method)}"
                + (appPlan.Method == WtMethod.Auto ? " (today: " + string.Join(", then ", wt.Order(WtMethod.Auto).Select(WtMethods.Label)) + ")" : "") + ".");
        }
        if (p.IsNodeMode)
        {
            RegisterSecret(p.Secret);
            var http = TestHttp?.Invoke() ?? new HttpWtHttp(ClientName.Replace(" ", "") + "/" + ClientVersion + " (Windows)", timeoutMs: 10000);
            nodePlan = new NodePlan(p.Node, p.Secret, http, ClientName + " " + ClientVersion + " (Windows)", Log, 0, TestProbe, TestLookup);
            nodeTarget = typedTarget; nodeHttp = http;
            // Written after MonitorOnly can be evaluated, since that depends on nodePlan being set
            // just above.
            Log($"Node profile {p.Name}: node {nodePlan.Node} {(MonitorOnly ? "monitoring" : "linking to")} {typedTarget}, local UDP port {nodePlan.LocalPort}.");
            if (MonitorOnly) Log("Monitor only: transmit is locked out for this link.");
            // The stats poster exists only when the settings allow posting. Every stats hook later
            // checks for null.
            if (s.PostStats)
                stats = new StatsPoster(nodePlan.Node, ClientName.Replace(" ", "") + "-" + ClientVersion, http, Log);
            else
                Log("Stats posting to stats.allstarlink.org is off (Setup > PTT, DTMF & Safety).");
        }
        // A failure that arrives after Disconnect cancelled the run is dropped, so Disconnect's
        // Idle state isn't overwritten by Failed.
        var failure = await AttemptAsync(p, s, playbackIndex, micIndex, false, stop.Token);
        if (failure != null && !stop.IsCancellationRequested) Fail(failure.Value.why);
    }

    /// <summary>
    /// Makes one try, then two kinds of extra try. In node mode it retries quick drops on the
    /// NodeLinkRetry.Delays schedule. For app sign-in it makes one try with the other method.
    /// lastQuickDrop and lastRefusedSignIn are reset by every TryConnectAsync call, so they always
    /// describe the latest try only.
    /// </summary>
    private async Task<(string why, EndKind kind)?> AttemptAsync(NodeProfile p, AppSettings s,
                                                                 int playbackIndex, int micIndex,
                                                                 bool reconnecting, CancellationToken stop)
    {
        var failure = await TryConnectAsync(p, s, playbackIndex, micIndex, reconnecting, stop);
        int quick = 0;                                   // "took the link and dropped within seconds"
        var quickDelays = NodeLinkRetry.Delays;         // the waits before each retry
        // Continues only while the latest failure was a quick drop. It stops when the delay list
        // runs out or the run is stopped.
        while (failure != null && lastQuickDrop)
        {
            if (nodePlan is not { } plan) break;
            if (quick >= quickDelays.Count || stop.IsCancellationRequested) break;
            var wait = quickDelays[quick++];
            Log($"Node {nodeTarget} took the link and dropped it at once: it probably doesn't have node {plan.Node}'s address yet. " +
                $"Trying again in {wait.TotalSeconds:0} s ({quick} of {quickDelays.Count}; Disconnect stops it).");
            // Put back to Connecting so the UI shows a waiting link rather than a failure during
            // the pause.
            State = SessionState.Connecting;
            StatusText = $"Waiting for node {nodeTarget} to see this node's address. Trying again in {wait.TotalSeconds:0} s ({quick} of {quickDelays.Count})";
            try { await Task.Delay(wait, stop); }
            catch (OperationCanceledException) { return ("Stopped.", EndKind.Local); }
            Log($"Link retry {quick} of {quickDelays.Count} to {nodeTarget}.");
            failure = await TryConnectAsync(p, s, playbackIndex, micIndex, true, stop);
            if (failure == null) Log($"Linked to {nodeTarget} on retry {quick}.");
        }
        // Reworded only if at least one retry ran and the last one still dropped quickly. The
        // count includes the first try, and the minutes are the sum of all delays. For example,
        // waits totalling 240 s give "4 minutes".
        if (failure != null && quick > 0 && lastQuickDrop)
            failure = ($"Node {nodeTarget} kept accepting the link and dropping it ({quick + 1} tries over {quickDelays.Sum(x => x.TotalSeconds) / 60:0} minutes). " +
                       $"It may not accept links from this node, or the directory hasn't caught up: try again later.", failure.Value.kind);

        // A personal node can end the call the instant our sign-in word arrives, before it
        // has checked the word. That one refusal gets a single second try with
        // the other sign-in method, and only once.
        if (failure != null && lastRefusedSignIn && !stop.IsCancellationRequested
            && appPlan is { } app && !appFallbackTried
            && app.FallbackAfterRefusal() is { } other)
        {
            appFallbackTried = true;
            Log($"Node {app.Node} ended the call during sign-in ({WtMethods.Label(app.LastToken!.Method)}); trying {WtMethods.Label(other)} once.");
            appOnly = other;
            // appOnly forces the other method inside TryConnectAsync. It is cleared in finally so
            // later tries go back to the plan's own choice.
            try { return await TryConnectAsync(p, s, playbackIndex, micIndex, reconnecting, stop); }
            finally { appOnly = null; }
        }
        return failure;
    }

    /// <summary>
    /// Returns null on success, otherwise the message and end kind. Every failure path tears the
    /// call down and disposes the mic, unless the TxController already owns it. SetupProblem, and
    /// WtAuthException with Stop set, come back as Rejected. All other exceptions come back as
    /// NoAnswer.
    /// </summary>
    private async Task<(string why, EndKind kind)?> TryConnectAsync(NodeProfile p, AppSettings s,
                                                                    int playbackIndex, int micIndex,
                                                                    bool reconnecting, CancellationToken stop)
    {
        IMicIn? mic = null;
        lastRefusedSignIn = false;
        lastQuickDrop = false;
        try
        {
            var callerId = p.CallerId.Trim().ToUpperInvariant();
            // A callsign is required for app sign-in and IAX user logins. Node mode can call
            // without one.
            if (callerId.Length == 0 && !p.IsNodeMode)
                throw new SetupProblem(p.IsAppAuth
                    ? "Enter your callsign in Setup > Nodes. AppAuth signs in with it."
                    : "Enter your callsign as the Caller ID in Setup > Nodes. A connection needs it.");
            SentCallerId = callerId;
            string deviceType = ClientName + " " + ClientVersion + " (Windows)";

            Options opts;
            if (appPlan is { } plan)
            {
                if (plan.Node.Length == 0)
                    throw new SetupProblem("Type the node to call in the node box (or set a default node for the profile in Setup > Nodes).");
                if (p.Secret.Length == 0)
                    throw new SetupProblem("The AppAuth profile has no AllStarLink portal password. Set it in Setup > Nodes.");
                // Copied to a local so the lambda uses the method set for this try, even if the
                // fallback's finally clears the field.
                var only = appOnly;
                StatusText = "Signing in to AllStarLink to call node " + plan.Node + "...";
                // Prepare runs through Task.Run. The token only stops the work from starting, so
                // stop is checked again once it returns.
                opts = await Task.Run(() => plan.Prepare(deviceType, only), stop);
                if (stop.IsCancellationRequested) return ("Stopped.", EndKind.Local);
            }
            else if (nodePlan is { } np)
            {
                if (np.Node.Length == 0 || !np.Node.All(char.IsDigit))
                    throw new SetupProblem("The node profile needs this PC's node number (Setup > Nodes).");
                if (nodeTarget.Length == 0)
                    throw new SetupProblem("Type the node to link to in the node box (or set a default in Setup > Nodes).");
                if (p.Secret.Length == 0)
                    throw new SetupProblem("The node profile has no node password. Set it in Setup > Nodes (Portal > Node Settings).");
                StatusText = "Registering node " + np.Node + " with AllStarLink...";
                // Only the first connect passes ConfirmOtherDevice. Reconnects pass null, so an
                // automatic retry never waits on the UI.
                var confirm = reconnecting ? null : ConfirmOtherDevice;
                var tgt = nodeTarget;
                opts = await Task.Run(() => np.Prepare(tgt, confirm), stop);
                if (stop.IsCancellationRequested) return ("Stopped.", EndKind.Local);
                StatusText = $"Linking {np.Node} to {tgt}...";
            }
            else
            {
                // Plain IAX user login: the options come straight from the trimmed profile fields.
                opts = new Options
                {
                    Host = p.Host.Trim(), Port = p.Port, Node = p.Node.Trim(),
                    User = p.User.Trim(), CallerId = SentCallerId, Secret = p.Secret,
                    DeviceType = deviceType,
                };
                if (opts.Host.Length == 0 || opts.Node.Length == 0)
                    throw new SetupProblem("The profile needs a host and a node number.");
            }

            // Each try creates a new RX path with its own jitter buffer starting at zero. The
            // interval counters are reset to match, so the five-minute figures aren't computed
            // against the old buffer.
            rx = new RxAudio(makeOut(playbackIndex), minBufferMs: 100)
            { VolumeDb = s.VolumeDb };
            statRecv = statLost = statLate = statSkip = statWait = 0;
            // The mic stays owned by this method until the TxController takes it. Until then,
            // every exit disposes it.
            mic = makeMic(micIndex);
            Ptt.HotkeyF12 = s.HotkeyF12;
            Log($"Connecting to {p.Name}: node {opts.Node} at {opts.Host}:{opts.Port}, user '{opts.User}', " +
                (opts.NodeLink ? $"as node {opts.CallingNumber}" : "caller ID '" + (opts.CallerIdForLog.Length > 0 ? opts.CallerIdForLog : opts.CallerId) + "'"));
            Log($"Playback: {rx.DeviceName}.  Mic: {mic.DeviceName}.  PTT: {Ptt.Describe()}.");
            micName = s.MicDevice;
            if (OperatingSystem.IsWindows())
            {
                // Set returns null when the device isn't in Windows Sound settings. Otherwise it
                // returns the level and mute state it found, and the log says whether that had to
                // be changed.
                if (s.LockMicLevel)
                {
                    // Hold the line: AllStar Desktop owns the node's Windows recording
                    // level. Anything else Windows shares (Zoom, Teams, Discord)
                    // changes it for every use, and leaving it where that left it changes
                    // on-air loudness, so AllStar pins the saved value for the session.
                    var set = WinMicLevel.Set(micName, s.MicLevelPercent);
                    if (set == null) Log($"Windows recording level: could not set it to {s.MicLevelPercent}% (device not found in Windows Sound settings).");
                    else if (set.Value.level != s.MicLevelPercent || set.Value.muted)
                        Log($"Windows recording level for {set.Value.name} was {set.Value.level}%{(set.Value.muted ? " and MUTED" : "")}; set back to {s.MicLevelPercent}% (Setup > Audio).");
                    else Log($"Windows recording level: {s.MicLevelPercent}% (held by AllStar Desktop).");
                }
                else if (WinMicLevel.Get(micName) is { } lvl)
                    Log($"Windows recording level: {lvl.level}%{(lvl.muted ? " - MUTED" : "")} (not held; Setup > Audio can hold it).");
            }
            // The AMI secret is registered here so the login details never reach the log, even if
            // the AMI loop reports an error.
            RegisterSecret(p.Secret);
            RegisterSecret(p.AmiSecret);

            var sessionCall = new IaxCall(opts, Log) { Rx = rx };
            call = sessionCall;
            // New analyzers every try, so a reconnect starts with an empty display.
            RxSpec = new SpectrumAnalyzer(160, fMin: 100, fMax: 4000);
            MicSpec = new SpectrumAnalyzer(160, fMin: 100, fMax: 4000);
            rx.OnFrame = f => RxSpec.Push(f);
            rx.Start();
            cts = new CancellationTokenSource();
            // RunAsync is not awaited. The call's end is observed through Ended, both below and in
            // WatchAsync.
            sessionCall.RunAsync(cts.Token);

            var sw = Stopwatch.StartNew();
            // Polls every 50 ms until the call is answered, ends, 15 s pass, or the run is
            // stopped.
            while (!sessionCall.Answered && !sessionCall.Ended.Task.IsCompleted && sw.ElapsedMilliseconds < 15000 && !stop.IsCancellationRequested)
                await Task.Delay(50);
            if (stop.IsCancellationRequested) { mic.Dispose(); return ("Stopped.", EndKind.Local); }

            if (!sessionCall.Answered)
            {
                string why = sessionCall.Error ?? "No answer from the node within 15 s.";
                // A Local end before any answer is reported as NoAnswer, so it reads as the node's
                // silence.
                var kind = sessionCall.Kind == EndKind.Local ? EndKind.NoAnswer : sessionCall.Kind;
                if (appPlan != null && kind == EndKind.Rejected)
                    why = "Node " + opts.Node + " doesn't accept app connections: it refused the call before the sign-in" +
                          (sessionCall.RejectCause.Length > 0 ? " (\"" + sessionCall.RejectCause + "\")" : "") +
                          ". Your sign-in wasn't checked, so this isn't your password. Node mode can still link to it.";
                if (nodePlan is { } nd && kind is EndKind.NoAnswer or EndKind.Rejected or EndKind.RemoteHangup)
                {
                    var refusedAfter = sw.Elapsed;
                    // A refusal within 60 s of this node unlinking from the same node, as recorded
                    // by DisconnectAsync, gets its own advice.
                    bool justUnlinked = unlinkedAt.TryGetValue(opts.Node, out var t) && DateTime.UtcNow - t < TimeSpan.FromSeconds(60);
                    why = kind == EndKind.NoAnswer
                        ? $"No answer from node {opts.Node} at {opts.Host}:{opts.Port}. It may be offline, or (a node in your own house) your router may not reach it at your public address."
                        : justUnlinked
                            ? "Node " + opts.Node + " refused the link. This node unlinked from it under a minute ago: " +
                              "wait 15-20 s and link again."
                            : "Node " + opts.Node + " refused the link" + (sessionCall.RejectCause.Length > 0 ? " (\"" + sessionCall.RejectCause + "\")" : "") +
                              ". Its copy of the directory may not have node " + nd.Node + "'s address yet (try again in a minute), or it doesn't accept links.";
                    // Decided by NodeLinkRetry from the accept and answer flags, both causes, the
                    // end kind and how long the refusal took. This flag drives the retry loop in
                    // AttemptAsync.
                    lastQuickDrop = NodeLinkRetry.IsAcceptedThenDropped(
                        sessionCall.Accepted, sessionCall.Answered, sessionCall.RejectCause,
                        sessionCall.HangupCause, kind, refusedAfter.TotalMilliseconds);
                    // A remote hangup before any answer is passed on as Rejected.
                    if (kind == EndKind.RemoteHangup) kind = EndKind.Rejected;
                }
                else if (appPlan is { } apx && kind == EndKind.NoAnswer)
                    why = $"No answer from node {opts.Node} at {opts.Host}:{opts.Port}." + (apx.LocalAddress.Length > 0
                        ? " Check the local address in Setup > Nodes."
                        : " If the node is on your own network, your router may not let this PC reach it at your public address: put its local address in the profile (Setup > Nodes > Address on my network).");
                mic.Dispose();
                await TeardownAsync("disconnected");
                return (why, kind);
            }

            // The app path waits a second time, up to 20 s, for text or an answer after ringing,
            // which shows the node accepted the sign-in.
            if (appPlan is not null)
            {
                // The node answers before it checks our word, then asks (PING then LOGIN),
                // waits, and accepts or hangs up.
                StatusText = "Node " + opts.Node + " is checking the sign-in with AllStarLink...";
                var ack = Stopwatch.StartNew();
                while (!sessionCall.HeardText && !sessionCall.AnsweredAfterRinging
                       && !sessionCall.Ended.Task.IsCompleted && ack.ElapsedMilliseconds < 20000 && !stop.IsCancellationRequested)
                    await Task.Delay(50);
                if (stop.IsCancellationRequested) { mic.Dispose(); return ("Stopped.", EndKind.Local); }
                if (sessionCall.Ended.Task.IsCompleted && !sessionCall.HeardText)
                {
                    string why = sessionCall.Error ?? "The call ended during sign-in.";
                    // Only a rejection or a remote hangup counts as a refused sign-in, which is
                    // what allows AttemptAsync's one try with the other method.
                    lastRefusedSignIn = sessionCall.Kind is EndKind.Rejected or EndKind.RemoteHangup;
                    if (lastRefusedSignIn)
                        why = $"Node {opts.Node} ended the call during sign-in. It may not accept app connections, or it refused the sign-in ({WtMethods.Label(appPlan.LastToken?.Method ?? WtMethod.Auto)}).";
                    var kind = lastRefusedSignIn ? EndKind.Rejected : sessionCall.Kind == EndKind.Local ? EndKind.NoAnswer : sessionCall.Kind;
                    mic.Dispose();
                    await TeardownAsync("disconnected");
                    return (why, kind);
                }
                // A timeout without confirmation isn't treated as a failure: the call goes ahead.
                if (!sessionCall.HeardText && !sessionCall.AnsweredAfterRinging)
                    Log("Node " + opts.Node + " is up but hasn't confirmed the sign-in after 20 s; carrying on.");
                else Log($"Signed in: node {opts.Node} accepted the call after {ack.Elapsed.TotalSeconds:0.0} s.");
            }
            // On a reconnect, HoldOffUntilRelease stops a footswitch still held from before the
            // drop from keying the new call.
            tx = new TxController(sessionCall, mic, rx, Ptt, 100, blockWhenLinked: s.BlockWhenLinked, timeout: s.TxTimeout, onLog: Log)
            { GainDb = s.MicGainDb, LowCutHz = s.LowCutHz, HoldOffUntilRelease = reconnecting };
            // Cleared so the catch block can't dispose a mic the TxController now disposes.
            mic = null; // owned by the TxController now
            // The lambdas below capture txRef and rxRef rather than the fields, which teardown
            // sets to null.
            var txRef = tx;
            // RMS of the signal WE send, plus the mic gain and Windows level at that moment
            tx.LevelContext = () =>
            {
                var lv = OperatingSystem.IsWindows() ? WinMicLevel.Get(micName) : null;
                return $"mic gain {txRef.GainDb:+0;-0;0} dB, Windows level {(lv != null ? $"{lv.Value.level}%{(lv.Value.muted ? " MUTED" : "")}" : "unknown")}";
            };
            tx.OnMicFrame = f => MicSpec.Push(f);
            // Keying is refused while monitoring only, and until the Mic test has been run.
            tx.CanKey = () =>
                MonitorOnly ? "monitor only: transmit is off for this link (use Link instead of Monitor to talk)"
                : s.MicTestDone ? null
                : "run the Mic test once first (main window, next to Level check), so your audio is checked before you go on the air";
            var rxRef = rx;
            // Without full duplex, RX is muted while keyed. Key-up always unmutes, whatever the
            // duplex setting.
            tx.OnKeyDown += () => { if (!s.FullDuplex) rxRef.Mute = true; };  // half duplex
            tx.OnKeyUp += () => rxRef.Mute = false;
            if (stats is { } spRef)
            {
                // Local to this try. OnTimeout is reported only when the TX timeout count has
                // risen since the last key-up.
                long timeoutsSeen = 0;
                // Posts run on the thread pool without being awaited, so a slow stats server never
                // delays keying.
                tx.OnKeyDown += () => { spRef.OnKey(true); _ = Task.Run(() => spRef.PostKey()); };
                tx.OnKeyUp += () => { if (txRef.Timeouts > timeoutsSeen) { timeoutsSeen = txRef.Timeouts; spRef.OnTimeout(); } spRef.OnKey(false); _ = Task.Run(() => spRef.PostKey()); };
            }
            tx.Start();
            tx.ConnectedAtMs = tx.ConnectedAtMsNow();
            // Checked again because Disconnect may have fired while TX was starting.
            if (stop.IsCancellationRequested) { await TeardownAsync("disconnected"); return ("Stopped.", EndKind.Local); }
            State = SessionState.Connected;
            StatusText = appPlan != null ? "Connected to node " + opts.Node + " (AppAuth)"
                       : nodePlan != null ? $"Node {nodePlan.Node} {(MonitorOnly ? "monitoring" : "linked to")} {opts.Node}"
                       : $"Connected to {p.Name} (node {opts.Node})";
            // The refresh, stats and RX-stats loops use cts and stop with the call. WatchAsync
            // uses stop so it can tell a user stop from a drop.
            if (nodePlan is { } npRef) _ = NodeRefreshLoopAsync(npRef, sessionCall, cts.Token);
            if (stats is { } spp) _ = StatsLoopAsync(spp, opts.Node, sessionCall, cts.Token);
            _ = WatchAsync(sessionCall, stop);
            _ = RxStatsLoopAsync(cts.Token);
            // On each key-down, check the held Windows recording level in the background
            // and put it back if another program has moved it.
            if (OperatingSystem.IsWindows() && s.LockMicLevel)
            {
                int hold = s.MicLevelPercent; string mn = micName;
                // Interlocked.Exchange lets only one check run at a time. Key-downs while a check
                // is running skip theirs.
                int busy = 0;                    // at most one check; keying stays responsive
                tx.OnKeyDown += () => { if (Interlocked.Exchange(ref busy, 1) == 1) return; _ = Task.Run(() => { try
                {
                    var lvlNow = WinMicLevel.Get(mn);       // a UAC prompt can stall this
                    if (lvlNow is { } lv && (lv.level != hold || lv.muted)) { WinMicLevel.Set(mn, hold); Log($"Windows recording level had drifted to {lv.level}%{(lv.muted ? " and MUTED" : "")} - another program is changing it (Zoom's \"Automatically adjust microphone volume\" does this). Set back to {hold}%."); }
                } finally { Volatile.Write(ref busy, 0); } }); };
            }
            // Only a plain IAX profile with an AMI user starts the AMI loop. The other modes just
            // set a status line.
            if (appPlan != null) AmiStatus = "AppAuth call: one node at a time; linking needs the node owner's login";
            else if (nodePlan != null) AmiStatus = $"Node mode: {nodePlan.Node} linked to {opts.Node}; one link at a time";
            else if (p.AmiUser.Trim().Length > 0)
            {
                amiCts = new CancellationTokenSource();
                _ = AmiLoopAsync(p, amiCts.Token);
            }
            else AmiStatus = "AMI: not set up for this node (Setup > Nodes)";
            return null;
        }
        catch (Exception ex)
        {
            mic?.Dispose();
            await TeardownAsync("disconnected");
            // A cancellation caused by stop reports Stopped. Any other cancellation falls through
            // as an ordinary failure.
            if (ex is OperationCanceledException && stop.IsCancellationRequested)
                return ("Stopped.", EndKind.Local);
            // Outside node mode, a WtAuthException is prefixed "Sign-in failed:".
            string err = ex is WtAuthException && nodePlan == null ? "Sign-in failed: " + ex.Message : ex.Message;
            bool stopRetry = ex is SetupProblem || ex is WtAuthException { Stop: true };
            return (err, stopRetry ? EndKind.Rejected : EndKind.NoAnswer);
        }
    }
    /// <summary>
    /// Closes the log file, so the next ConnectAsync starts a new file.
    /// </summary>
    private void Fail(string why)
    {
        State = SessionState.Failed;
        StatusText = "Not connected: " + why;
        if (lastErrorLine != "ERROR: " + why) Log("ERROR: " + why);
        lock (LogLines) { logFile?.Dispose(); logFile = null; }
    }

    // After the call is up: watch for the peer hanging up.
    private async Task WatchAsync(IaxCall c, CancellationToken stop)
    {
        await c.Ended.Task;
        if (State != SessionState.Connected || c != call || stop.IsCancellationRequested) return;
        string why = c.Error ?? "The connection ended.";
        // Reconnect only when the profile asks for it and the way the call ended allows it.
        bool retry = (Profile?.AutoReconnect ?? false) && ReconnectPlan.Retryable(c.Kind);
        if (retry)
        {
            State = SessionState.Connecting;
            StatusText = "Connection lost. Reconnecting...";
        }
        // With a retry, teardown keeps the answered call as deadCall so each reconnect try can
        // send it a goodbye first.
        await TeardownAsync("connection lost", keepForGoodbye: retry);
        // Stopped during teardown: no reconnect loop will drop the kept call, so it is dropped
        // here.
        if (stop.IsCancellationRequested) { DropDeadCall(); return; }
        if (retry) _ = ReconnectLoopAsync(why, stop);
        else Fail(why);
    }

    private async Task ReconnectLoopAsync(string why, CancellationToken stop)
    {
        try { await ReconnectTriesAsync(why, stop); }
        finally { DropDeadCall(); }          // ours is gone on every exit
    }

    // The goodbye to the lost call is logged once per reconnect run.
    private bool goodbyeLogged;

    // Let the node know the dead call is really over, each retry: an ended
    // call whose node still holds it is refused until the node forgets.
    private void SayGoodbyeToDeadCall()
    {
        // The call is kept for the next try. Send errors are ignored, and the log line appears
        // once per run because ReconnectTriesAsync resets goodbyeLogged.
        var held = deadCall;
        if (held == null) return;
        try { held.SendGoodbye(); } catch { }
        if (!goodbyeLogged) { goodbyeLogged = true; Log("Sent UNKEY and HANGUP for the lost call (in case the node still holds it); again before each try."); }
    }

    private void DropDeadCall()
    {
        // The exchange hands the call to exactly one caller, so concurrent drops can't dispose it
        // twice. One last goodbye goes out before disposal.
        var held = Interlocked.Exchange(ref deadCall, null);
        if (held == null) return;
        try { held.SendGoodbye(); } catch { }
        held.Dispose();
    }

    // The call went silent: keep trying, backing off, until the peer comes back or the plan gives up.
    private async Task ReconnectTriesAsync(string why, CancellationToken stop)
    {
        var p = Profile!; var s = lastSettings!;
        // Profiles that can call any node use the PublicNode schedule, others the OwnNode
        // schedule.
        var plan = p.CallsAnyNode ? ReconnectPlan.PublicNode : ReconnectPlan.OwnNode;
        goodbyeLogged = false;
        var dropped = Stopwatch.StartNew();
        Log("Connection lost: " + why + " Reconnecting automatically (Disconnect stops it).");
        int attempt = 1;
        while (true)
        {
            // DelayBefore gets the try number and the time since the drop, and null means give up.
            // The give-up message depends on whether the plan repeats its last delay.
            var wait = plan.DelayBefore(attempt, dropped.Elapsed);
            if (wait == null)
            {
                Fail(plan.RepeatLast
                    ? $"Couldn't reconnect for {plan.GiveUpAfter.TotalMinutes:0} minutes ({why}). Press Connect to try again."
                    : $"Couldn't reconnect after {attempt - 1} tries ({why}). Press Connect to try again.");
                return;
            }
            StatusText = $"Connection lost. Reconnecting in {wait.Value.TotalSeconds:0} s (try {attempt})";
            bool byNetwork;
            try { byNetwork = await WaitOrNetworkBackAsync(wait.Value, stop); }
            catch (OperationCanceledException) { break; }    // stopping the session
            if (stop.IsCancellationRequested) return;
            StatusText = $"Reconnecting to {p.Name} (try {attempt})...";
            Log($"Reconnect try {attempt}{(byNetwork ? " (the network is back)" : "")}.");
            SayGoodbyeToDeadCall();
            // Each try goes through AttemptAsync with reconnecting set, so the quick-drop retries
            // and the sign-in fallback apply here too.
            var failed = await AttemptAsync(p, s, lastPlayback, lastMic, true, stop);
            if (stop.IsCancellationRequested) return;
            if (failed == null)
            {
                Log($"Reconnected after {dropped.Elapsed.TotalSeconds:0} s ({attempt} " +
                    $"{(attempt == 1 ? "try" : "tries")}). " +
                    "Release the footswitch if it's held: nothing keys until it's pressed again.");
                Beep();
                return;
            }
            (string why, EndKind kind) f = failed.Value;
            why = f.why;
            // A failure the plan won't retry ends the run with Fail at once.
            if (!ReconnectPlan.Retryable(f.kind)) { Fail(why); return; }   // node refused, not a silent link
            State = SessionState.Connecting;
            Log($"Reconnect try {attempt} failed: {why}");
            attempt++;
        }
    }

    // Up to `delay`, but cut short by a network change (waking from sleep,
    // a DHCP renewal, a Wi-Fi flap), plus a little settle time to let the first
    // DNS and route attempts after the change be.
    private async Task<bool> WaitOrNetworkBackAsync(TimeSpan delay, CancellationToken stop)
    {
        var wake = networkBack.Task;            // what this session checks, not the field
        var timer = Task.Delay(delay, stop);
        if (await Task.WhenAny(timer, wake) == timer)
        { await timer; return false; }          // the timer finished, or the session stopped
        await Task.Delay(TimeSpan.FromSeconds(2), stop);
        return true;
    }

    // NetworkAddressChanged fires for every interface change on the PC, up and
    // down, and AvailabilityChanged as well; only a change that leaves a network
    // available ends the wait, and while connecting or connected they land in the
    // debug log so a test log shows what the OS actually did this session.
    private bool? lastNetUp;
    /// <summary>
    /// Starts at -10000 so the first event passes the 3 s rule. netClock is a monotonic clock, so
    /// clock changes can't affect the spacing.
    /// </summary>
    private long lastNetLogMs = -10000;
    private readonly Stopwatch netClock = Stopwatch.StartNew();
    /// <summary>
    /// Logs while connecting or connected when availability changes, or at most once every 3 s
    /// otherwise. Only an event that leaves a network available wakes a waiting reconnect.
    /// </summary>
    private void OnNetworkChanged(string what)
    {
        bool up;
        try { up = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch { up = true; }
        if (State is SessionState.Connecting or SessionState.Connected
            && (up != lastNetUp || netClock.ElapsedMilliseconds - lastNetLogMs > 3000))
        {
            lastNetLogMs = netClock.ElapsedMilliseconds;
            Log($"Network: Windows reports {what}; network {(up ? "available" : "NOT available")}.");
        }
        lastNetUp = up;
        if (!up) return;                        // down is the normal case after sleep
        // A fresh source for the next wait; the old one is completed to end any wait on it.
        Interlocked.Exchange(ref networkBack, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }
    private void OnNetworkAddressChanged(object? sender, EventArgs e) => OnNetworkChanged("an address change");
    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        => OnNetworkChanged(e.IsAvailable ? "the network is available" : "the network is unavailable");

    /// <summary>
    /// Only acts while connecting or connected. stopCts is cancelled first so connect and reconnect
    /// loops stop before teardown.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (State is not (SessionState.Connecting or SessionState.Connected)) return;
        stopCts?.Cancel();
        State = SessionState.Disconnecting;
        StatusText = "Disconnecting...";
        // Read before TeardownAsync, which sets call to null.
        bool nodeLinked = nodePlan != null && State == SessionState.Disconnecting && call?.Answered == true;
        await TeardownAsync();
        DropDeadCall();                       // a waiting reconnect has given up the call
        // Records when this node last unlinked from the target, for TryConnectAsync's "unlinked
        // under a minute ago" message.
        if (nodeLinked && nodeTarget.Length > 0) unlinkedAt[nodeTarget] = DateTime.UtcNow;
        State = SessionState.Idle;
        StatusText = "Not connected";
        Log(nodePlan != null ? $"Unlinked. Node {nodePlan.Node} is no longer refreshing its registration." : "Disconnected.");
        lock (LogLines) { logFile?.Dispose(); logFile = null; }
    }

    /// <summary>
    /// Refreshes the node registration every 60 s until the call ends or is cancelled. The end of
    /// the call wakes the wait early. An exception from Refresh stops the loop and is reported
    /// through Diag.
    /// </summary>
    private async Task NodeRefreshLoopAsync(NodePlan plan, IaxCall c, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !c.Ended.Task.IsCompleted)
            {
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(60), ct), c.Ended.Task);
                if (ct.IsCancellationRequested || c.Ended.Task.IsCompleted) break;
                await Task.Run(plan.Refresh);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Diag.Report("node registration refresh", ex); }
    }

    // Post this node's link to the stats server every minute while the link is up.
    private async Task StatsLoopAsync(StatsPoster sp, string target, IaxCall c, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !c.Ended.Task.IsCompleted)
            {
                char mode = MonitorOnly ? 'R' : 'T';
                await Task.Run(() => sp.PostLinks(mode, target));
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(60), ct), c.Ended.Task);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Diag.Report("stats posting", ex); }
        // one last post with no links stops the stats page showing us as linked
        try { await Task.Run(() => sp.PostLinks(null, null)); } catch { }
    }

    // A hub with 50 or more linked nodes gets an on-air reminder, checked once
    // per connection. Returns what to tell the user.
    public const int BigHubNodes = 50;
    /// <summary>
    /// Reset only by ConnectAsync, so reconnects within one run don't check again.
    /// </summary>
    private bool bigHubChecked;
    // The debug log's RX audio counters: what reached this PC from the node.
    private long statRecv, statLost, statLate, statSkip, statWait;
    /// <summary>
    /// Returns null until links are known, since a list starting "(none" leaves it unchecked. It
    /// also returns null for small hubs and for targets the user has already seen or turned off. A
    /// "snip" entry counts as big at any size and is reported with "+".
    /// </summary>
    public (string target, int links, bool unreadable)? BigHubCheck(AppSettings s)
    {
        if (bigHubChecked || !Connected || !CallsAnyNode) return null;
        string raw = LinkedRaw;
        if (raw.StartsWith("(none")) return null;          // not seen yet: ask next time
        var list = SplitLinks(raw);
        bool snip = raw.Split(',').Any(x => x.Trim().TrimStart('T', 'R', 'C', 'M').Equals("snip", StringComparison.OrdinalIgnoreCase));
        bigHubChecked = true;
        if (list.Count < BigHubNodes && !snip) return null;
        var target = Target;
        if (target.Length == 0 || s.BigHubNever || s.BigHubsSeen.Contains(target)) return null;
        Log($"Big hub: {target} has {list.Count}{(snip ? "+" : "")} nodes linked; showing the on-air reminder.");
        return (target, list.Count, snip);
    }

    // Every five minutes on a live link: how much audio came from the node and how
    // much of it was missing, so a debug log shows whether the RX path was the one
    // that lost it
    private async Task RxStatsLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
                LogRxStats(rx?.Jb, "last 5 min", total: false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// In interval mode it reports the differences since the last call and stores the new totals.
    /// In total mode it reports raw totals. Underruns are clamped to zero.
    /// </summary>
    private void LogRxStats(JitterBuffer? j, string label, bool total)
    {
        if (j == null) return;
        long r = j.Received, l = j.Lost, e = j.Late, sk = j.Skipped, w = Math.Max(0, j.Underruns);
        long dr = total ? r : r - statRecv, dl = total ? l : l - statLost,
             de = total ? e : e - statLate, ds = total ? sk : sk - statSkip,
             dw = total ? w : w - statWait;
        if (!total) { statRecv = r; statLost = l; statLate = e; statSkip = sk; statWait = w; }
        // An interval with no frames received is skipped, but a whole-session report is always
        // written.
        if (dr == 0 && !total) return;
        double pct = dr + dl > 0 ? 100.0 * dl / (dr + dl) : 0;     // what WE missed, of audio due
        // Each frame is counted as 20 ms. For example, 15000 frames is 5.0 min. 150 missing
        // against 15000 received is 150/15150, which is 0.99%, below the 1% mark.
        Log($"RX audio ({label}): {dr} frames ({dr * 20 / 1000.0 / 60:0.0} min of audio) from the node, {dl} missing ({pct:0.00}%), {de} late, {ds} skipped, {dw} buffer waits."
            + (pct >= 1 ? "  <- noticeable loss between the node and this PC" : ""));
    }
    /// <summary>
    /// Moves every live field into a local and sets the field to null before closing anything, so
    /// other code sees no live call. The order is: AMI, the whole-session RX stats, TX with its
    /// close reason, the hangup, cancelling the loops, a 100 ms pause, then RX.
    /// </summary>
    private async Task TeardownAsync(string txReason = "disconnected", bool keepForGoodbye = false)
    {
        var rxToClose = rx; rx = null;
        var txToClose = tx; tx = null;
        var callToClose = call; call = null;
        var amiToClose = ami; ami = null; amiCts?.Cancel(); amiCts = null; amiToClose?.Dispose();
        DirectLinks = Array.Empty<LinkView>();
        // RX audio quality for the WHOLE session, in the debug log: whether
        // what reached this PC was complete
        if (rxToClose != null && rxToClose.Jb.Received > 0) LogRxStats(rxToClose.Jb, "whole session", total: true);
        if (txToClose != null)
        {
            txToClose.CloseReason = txReason;            // what the node hears us ending, and why
            txToClose.Dispose();
            await Task.Delay(150);  // let the UNKEY go out before the socket closes
        }
        if (callToClose != null) await callToClose.HangupAsync();
        cts?.Cancel();
        await Task.Delay(100);
        rxToClose?.Dispose();
        // Only an answered call is kept for a goodbye. Any older dead call that gets replaced is
        // disposed.
        if (keepForGoodbye && callToClose != null && callToClose.Answered)
            Interlocked.Exchange(ref deadCall, callToClose)?.Dispose();
        else
            callToClose?.Dispose();
    }

    // IAX DTMF: begin/end pair per AST_FRAME_DTMF_BEGIN/END.
    private int dtmfSeq;
    /// <summary>
    /// Refused when not connected or while keyed. Keeps only 0-9, *, # and A-D after upper-casing,
    /// so "12a#x" sends "12A#".
    /// </summary>
    public async Task SendDtmfAsync(string digits, string method = "beginend")
    {
        if (call == null || !Connected) { Log("DTMF: not connected."); return; }
        if (Keyed) { Log("DTMF: release PTT first."); return; }
        var valid = new string(digits.ToUpperInvariant().Where(ch => "0123456789*#ABCD".Contains(ch)).ToArray());
        if (valid.Length == 0) return;
        Log($"DTMF: sending {valid} ({(method == "text" ? "app_rpt text messages" : method == "end" ? "end frames only" : "begin + end frames")})");
        // Without a caller ID, as in node mode, the text message uses "0" as its source.
        string src = SentCallerId; if (src.Length == 0) src = "0";

        foreach (char ch in valid)
        {
            // Re-read for each digit, so a disconnect partway through stops the rest of the
            // string.
            var c = call; if (c == null) return;
            switch (method)
            {
                case "text": // app_rpt DTMF text message
                    // dtmfSeq keeps increasing across all text sends for the life of the Session.
                    c.SendText($"D 0 {src} {++dtmfSeq} {ch}");
                    await Task.Delay(150); break;
                case "end": // digit with no begin
                    c.SendDtmf(ch);
                    await Task.Delay(150); break;
                default: // beginend: begin, pause, end
                    c.SendDtmfBegin(ch);
                    await Task.Delay(100);
                    c.SendDtmf(ch);
                    await Task.Delay(80); break;
            }
        }
    }

    public void Beep() => rx?.Beep(300);
    public void Tones(params (int freq, int ms)[] steps) => rx?.Tones(steps);

    // ---- AMI (optional): rpt lstats/ilink for this node ----
    private async Task AmiLoopAsync(NodeProfile p, CancellationToken ct)
    {
        string where = $"{p.AmiUser}@{p.Host}:{p.AmiPort}";
        while (!ct.IsCancellationRequested)
        {
            if (ami == null || !ami.IsConnected)
            {
                ami?.Dispose();
                var a = new AmiClient();
                AmiStatus = "AMI: connecting to " + where + "...";
                var err = await a.ConnectAsync(p.Host.Trim(), p.AmiPort, p.AmiUser.Trim(), p.AmiSecret);
                if (ct.IsCancellationRequested) { a.Dispose(); return; }
                if (err != null)
                {
                    a.Dispose();
                    AmiStatus = "AMI: " + err;
                    Log("AMI: " + err);
                    try { await Task.Delay(15000, ct); } catch { break; }
                    continue;
                }
                ami = a;
                AmiStatus = "AMI · " + where;
                Log("AMI: logged in to " + where + ".");
            }
            await RefreshLinksAsync();
            try { await Task.Delay(3000, ct); } catch { break; }
        }
    }

    /// <summary>
    /// A null row list means the lstats command failed. The session's own caller ID is left out. A
    /// row whose state is set but doesn't start with EST shows "connecting". Otherwise the mode
    /// letter from the linked list is used, with "linked" when there is none.
    /// </summary>
    public async Task RefreshLinksAsync()
    {
        var a = ami; var p = Profile; if (a == null || p == null) return;
        var rows = await a.LinkStatsAsync(p.Node.Trim());
        if (rows == null) { AmiStatus = $"AMI: 'rpt lstats {p.Node}' failed. Is {p.Node} the node's number?"; return; }
        var me = SentCallerId;
        var lmodes = SplitLinkModes(LinkedRaw);
        DirectLinks = rows
            .Where(r => !r.Node.Equals(me, StringComparison.OrdinalIgnoreCase))
            .Select(r => new LinkView(r.Node, r.State.Length > 0 && !r.State.StartsWith("EST", StringComparison.OrdinalIgnoreCase) ? "connecting" : (lmodes.TryGetValue(r.Node, out var m) ? m : "linked"), r.Time, r.Direction))
            .ToList();
    }

    /// <summary>
    /// Tokens shorter than two characters or starting with another letter are skipped. A later
    /// duplicate node overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> SplitLinkModes(string raw)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tok in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (tok.Length < 2) continue;
            var m = tok[0] switch { 'T' => "TX/RX", 'R' => "RX only", 'C' => "connecting", 'M' => "RX only", _ => "" };
            if (m.Length > 0) d[tok.Substring(1)] = m;
        }
        return d;
    }
    /// <summary>
    /// Linked nodes that aren't direct links. Clamped at zero when the two lists disagree; a note
    /// in parentheses, such as "(none)", is no links.
    /// </summary>
    public int BehindCount => LinkedRaw.StartsWith('(') ? 0 : Math.Max(0, SplitLinks(LinkedRaw).Count - DirectLinks.Count);
    public async Task AmiLinkAsync(string target, bool monitorOnly)
    {
        var a = ami; var p = Profile;
        if (a == null || p == null) { Log("AMI: not connected."); return; }
        // Whitespace is removed, so " 2 000" is sent as "2000".
        target = new string(target.Where(c => !char.IsWhiteSpace(c)).ToArray());
        Log($"AMI: {(monitorOnly ? "monitor" : "connect")} {target} from node {p.Node} (IAX profile {p.Name}; rpt cmd {p.Node} ilink {(monitorOnly ? 2 : 3)} {target})");
        var err = await a.IlinkAsync(p.Node.Trim(), monitorOnly ? 2 : 3, target);
        if (err != null) Log("AMI: " + err);
        // The pause before refreshing gives the node time to change its link list.
        await Task.Delay(1500);
        await RefreshLinksAsync();
    }
    public async Task AmiUnlinkAsync(string target)
    {
        var a = ami; var p = Profile;
        if (a == null || p == null) { Log("AMI: not connected."); return; }
        target = new string(target.Where(c => !char.IsWhiteSpace(c)).ToArray());
        Log($"AMI: disconnect {target} (rpt cmd {p.Node} ilink 1 {target})");
        var err = await a.IlinkAsync(p.Node.Trim(), 1, target);
        if (err != null) Log("AMI: " + err);
        await Task.Delay(1000);
        await RefreshLinksAsync();
    }
    public async Task AmiUnlinkAllAsync()
    {
        // Iterates over a copy because each unlink refreshes DirectLinks.
        foreach (var l in DirectLinks.ToList()) await AmiUnlinkAsync(l.Node);
    }

    /// <summary>
    /// Uses its own AMI client, disposed on return, and never touches the session's connection.
    /// </summary>
    public static async Task<string> TestAmiAsync(string host, int port, string user, string secret, string node)
    {
        using var a = new AmiClient();
        var err = await a.ConnectAsync(host.Trim(), port, user.Trim(), secret);
        if (err != null) return "✗ " + err;
        var rows = await a.LinkStatsAsync(node.Trim());
        if (rows == null) return "Logged in, but 'rpt lstats " + node + "' failed. Check the node number.";
        return $"✓ Logged in · node {node} found · {rows.Count} direct link(s)";
    }

    public void StartCyd(string port)
    {
        StopCyd();
        if (port.Trim().Length == 0) { Log("CYD: pick a COM port in Setup > Spectrum & CYD."); return; }
        // The sender calls CurrentSpectrum each time, so it follows source changes and the new
        // analyzers made on each connect.
        cyd = new CydSender(port.Trim(), () => CurrentSpectrum, Log);
        cyd.Start();
    }

    public void StopCyd() { cyd?.Dispose(); cyd = null; }
    public string CydStatus => cyd?.Status ?? "off";

    /// <summary>
    /// These setters do nothing when not connected. The saved settings are applied at the next
    /// connect.
    /// </summary>
    public void SetMicGainDb(double db) { if (tx != null) tx.GainDb = db; }
    public void SetVolumeDb(double db) { if (rx != null) rx.VolumeDb = db; }
    public void SetLowCut(int hz) { if (tx != null) tx.LowCutHz = hz; }
    public double? LastTxRmsDb => tx?.LastTxRmsDb;
    public string LastTxVerdict => tx?.LastTxVerdict ?? "";
    public double LastTxPeakDb => tx?.LastTxPeakDb ?? -90;
    public double LastTxLimitedPct => tx?.LastTxLimitedPct ?? 0;

    public bool LevelChecking => tx?.LevelChecking ?? false;
    /// <summary>
    /// Returns false when there is no TX controller, meaning not connected.
    /// </summary>
    public bool StartLevelCheck()
    {
        if (tx == null) return false;
        tx.StartLevelCheck();
        Log("Level check: listening for 10 s (nothing is transmitted).");
        return true;
    }
    public double? FinishLevelCheck() => tx?.FinishLevelCheck();
    public double CurrentGainDb => tx?.GainDb ?? 0;

    /// <summary>
    /// Waits up to 3 s for the disconnect. Errors and timeouts are ignored so Dispose always
    /// finishes.
    /// </summary>
    public void Dispose()
    {
        Diag.Error -= OnDiagError;
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        catch { }
        try { DisconnectAsync().Wait(3000); } catch { }
        StopCyd();
    }

    private AppSettings? lastSettings;
    /// <summary>
    /// One source per ConnectAsync run, covering its retries and reconnects. DisconnectAsync
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? stopCts;
    // AppAuth plan, held for the whole session so a reconnect signs in again.
    private AppAuthPlan? appPlan;
    /// <summary>
    /// When set, it forces that sign-in method for the single fallback try.
    /// </summary>
    private WtMethod? appOnly;
    private bool appFallbackTried;
    public sealed class SetupProblem : Exception { public SetupProblem(string message) : base(message) { } }
    private bool lastRefusedSignIn;
    private bool lastQuickDrop;
    // The node the Link box was set to when this session connected, for remembering
    // that we unlinked there.
    private string nodeTarget = "";
    /// <summary>
    /// Keyed by node target and holding UTC times. It lasts as long as the Session.
    /// </summary>
    private readonly Dictionary<string, DateTime> unlinkedAt = [];
    private IaxCall? deadCall;                 // the lost call, kept to say goodbye
    /// <summary>
    /// Passed to NodePlan.Prepare on the first connect only, never on reconnects.
    /// </summary>
    public Func<string, bool>? ConfirmOtherDevice;   // "the site is online from elsewhere"; UI sets it
    public static Func<int, string?>? TestProbe;     // test hook
    // Test hooks for the App Authentication path: a fake portal, a date, a DNS lookup
    public static Func<IWtHttp>? TestHttp;
    public static Func<string, NodeLookup.Result?>? TestLookup;
    public static Func<DateOnly>? TestToday;
    private bool firstLogOpened;

    private NodePlan? nodePlan;
    private IWtHttp? nodeHttp;
    private StatsPoster? stats;
    /// <summary>
    /// Replaced on every network-up event. RunContinuationsAsynchronously keeps waiting code from
    /// running inline in the network event handler.
    /// </summary>
    private TaskCompletionSource networkBack = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool monitorOnly;
}
