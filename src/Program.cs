/*
 * The start. The main window isn't part of this program, so a console stands in for it: one typed
 * command a line, each one call into Session, AppSettings and the rest. Main holds the single-copy
 * mutex, loads the settings, picks the profile named on the command line (else the first), makes
 * the Session with the real devices and reads commands until quit. Session's log lines are printed
 * as they come; while connected, a big hub gets the on-air reminder once. A connect runs in the
 * background so that disconnect can be typed meanwhile, and a line typed while the session asks
 * about another device answers that question.
 */
namespace IaxTest;

/// <summary>
/// Two threads print through this class: the 200 ms timer calls Tick while RunAsync handles typed
/// lines, so every line goes through Say. The chosen profile and the pending device question are
/// the state they share.
/// </summary>
public sealed class Program
{
    /// <summary>
    /// Printed for any unknown word, and also when a case's when test fails, such as "dtmf" with no
    /// digits or "gain abc". Those lines fall through to default.
    /// </summary>
    private const string Help =
        "Commands: profiles · use NAME · secret TEXT · amisecret TEXT · devices · connect [NODE] · monitor [NODE] · " +
        "disconnect · ptt · dtmf DIGITS [beginend|end|text] · macro LABEL · favorites · links · link NODE · linkmon NODE · " +
        "unlink NODE · unlinkall · amitest · lookup NODE · mictest [SECONDS] · level · gain DB · volume DB · lowcut HZ · " +
        "learn · spectrum mic|rx|auto · cyd PORT|off · status · tips · quit";

    private readonly Session session;
    private readonly AppSettings settings;
    private readonly TextWriter output;
    private NodeProfile? profile;
    /// <summary>
    /// Set by the session's device prompt and taken by RunAsync with Interlocked.Exchange, so
    /// exactly one typed line answers each question.
    /// </summary>
    private TaskCompletionSource<string>? question;

    public Program(Session session, AppSettings settings, NodeProfile? profile, TextWriter output)
    {
        this.session = session; this.settings = settings; this.profile = profile; this.output = output;
        // The callback blocks the thread that asked on q.Task.Result until the next typed line
        // arrives. Only a trimmed "y", in any case, counts as yes; anything else answers no.
        session.ConfirmOtherDevice = warning =>
        {
            var q = question = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Say(warning + " (y/n)");
            return q.Task.Result.Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
        };
    }

    public static async Task<int> Main(string[] args)
    {
        // With initiallyOwned true, first comes back false when another copy already holds this
        // mutex. The second test also refuses to start while the other program's mutex exists.
        using var mutex = new Mutex(true, AppIdentity.MutexName, out bool first);
        if (!first || Mutex.TryOpenExisting(AppIdentity.IaxDeskMutexName, out _))
        {
            Console.WriteLine(AppIdentity.Name + " is already running.");
            return 1;
        }
        var settings = AppSettings.Load();
        // Load gives defaults for a missing file, so saving them here leaves a settings.json for
        // the user to edit.
        if (!File.Exists(SettingsFile)) settings.Save();   // a file to add profiles to
        // A name that matches no profile exactly (case-sensitive) leaves profile null. It does not
        // fall back to the first profile.
        var profile = args.Length > 0 ? settings.Profiles.FirstOrDefault(p => p.Name == args[0]) : settings.Profiles.FirstOrDefault();
        using var session = new Session();
        var start = new Program(session, settings, profile, Console.Out);
        start.Say($"{AppIdentity.Name} {Session.ClientVersion}. Settings: {SettingsFile}. " +
                  (profile is null ? "No profile: add one under Profiles there." : "Profile: " + profile.Name + "."));
        // Fires every 200 ms on a pool thread, starting 200 ms in, alongside whatever command is
        // running.
        using var watch = new Timer(_ => start.Tick(), null, 200, 200);
        // Ends when input ends (ReadLine gives null) or after quit. A command that throws only
        // prints its message, and the loop goes on.
        while (Console.ReadLine() is { } line)
        {
            try { if (!await start.RunAsync(line)) break; }
            catch (Exception e) { start.Say(e.Message); }
        }
        return 0;
    }

    /// <summary>
    /// The same path AppSettings writes to. Reading Dir may copy an earlier program's folder the
    /// first time.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppSettings.Dir, "settings.json");

    /// <summary>
    /// The lock keeps timer lines and command output from mixing inside one line.
    /// </summary>
    private void Say(string text) { lock (output) output.WriteLine(text); }

    /// <summary>Prints the session's new log lines and, while connected, the big-hub reminder once.</summary>
    public void Tick()
    {
        while (session.LogLines.TryDequeue(out var line)) Say(line);
        // After the tips, the hub's target goes into BigHubsSeen and the settings are saved. A "+"
        // follows the count when hub.unreadable is set.
        if (!session.Connected || session.BigHubCheck(settings) is not { } hub) return;
        Say($"Node {hub.target} is a big hub ({hub.links}{(hub.unreadable ? "+" : "")} nodes linked). Before you key up:");
        foreach (var tip in OnAirTips.Points) Say(" - " + tip);
        settings.BigHubsSeen.Add(hub.target);
        settings.Save();
    }

    /// <summary>
    /// Looked up by name in the current device list each time it is read, so a device that shows up
    /// later is found.
    /// </summary>
    private int Playback => Session.DeviceIndex(WinMmOut.ListDevices(), settings.PlaybackDevice);
    private int Mic => Session.DeviceIndex(WinMmIn.ListDevices(), settings.MicDevice);

    /// <summary>Runs one typed line; false after quit.</summary>
    public async Task<bool> RunAsync(string line)
    {
        // A pending question takes the whole raw line before any parsing, so its answer never
        // reaches the command switch.
        if (Interlocked.Exchange(ref question, null) is { } q) { q.SetResult(line); return true; }
        // Splits into at most two parts. For example, "dtmf 123 end" gives the command "dtmf" and
        // the argument "123 end", which the dtmf case splits again.
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return true;
        string arg = words.Length > 1 ? words[1] : "";
        // Only the command is lowered; the argument keeps its case for profile names, macro labels
        // and secrets.
        words[0] = words[0].ToLowerInvariant();
        switch (words[0])
        {
            case "profiles":
                // The star marks the profile that is current, compared by reference.
                foreach (var p in settings.Profiles) Say($"{(p == profile ? "*" : " ")} {p.Name}  {Session.ModeBadge(p)}");
                if (settings.Profiles.Count == 0) Say("No profiles: add one under Profiles in " + SettingsFile + ".");
                break;
            case "use":
                if (settings.Profiles.FirstOrDefault(p => p.Name == arg) is { } chosen) { profile = chosen; Say(Session.ModeDescription(chosen)); }
                else Say($"No profile named \"{arg}\".");
                break;
            // The when test covers both words. Without a profile they reach default, which prints
            // "No profile chosen.".
            case "secret" or "amisecret" when profile is { } p:
                if (words[0] == "secret") p.Secret = arg; else p.AmiSecret = arg;
                settings.Save();
                Say("Saved.");
                break;
            case "devices":
                Say("Playback: " + string.Join(" | ", WinMmOut.ListDevices()) + $"  (chosen: {(settings.PlaybackDevice.Length > 0 ? settings.PlaybackDevice : "default")})");
                Say("Recording: " + string.Join(" | ", WinMmIn.ListDevices()) + $"  (chosen: {(settings.MicDevice.Length > 0 ? settings.MicDevice : "default")})");
                break;
            case "connect" or "monitor":
                if (profile is null) { Say("No profile: add one under Profiles in " + SettingsFile + ", then `use NAME`."); break; }
                // Not awaited, so the loop keeps reading while the call is set up. That lets
                // disconnect or an answer to a device question be typed meanwhile.
                _ = session.ConnectAsync(profile, settings, Playback, Mic, arg, monitorOnly: words[0] == "monitor");
                break;
            case "disconnect": await session.DisconnectAsync(); break;
            case "ptt":
                session.Ptt.GuiDown = !session.Ptt.GuiDown;
                Say(session.Ptt.GuiDown ? "PTT down (type ptt again to release)." : "PTT up.");
                break;
            case "dtmf" when arg.Length > 0:
                // Only the first space splits, so anything after the digits is taken as the mode.
                // The mode is "beginend" when none is given.
                var d = arg.Split(' ', 2);
                await session.SendDtmfAsync(d[0], d.Length > 1 ? d[1] : "beginend");
                break;
            case "macro":
                // A macro's digits go out in SendDtmfAsync's default mode.
                if (settings.Macros.FirstOrDefault(m => m.Label == arg) is { } macro) await session.SendDtmfAsync(macro.Digits);
                else Say($"No macro labelled \"{arg}\".");
                break;
            case "favorites":
                foreach (var f in settings.Favorites) Say(f.ToString());
                break;
            case "links":
                await session.RefreshLinksAsync();
                Say($"{session.AmiStatus}. Linked: {session.LinkedSummary}");
                foreach (var l in session.DirectLinks) Say($"  {l.Node}  {l.Mode}  {l.Time}  {l.Direction}");
                Say($"  {session.BehindCount} more behind them.");
                break;
            case "link" or "linkmon" when arg.Length > 0: await session.AmiLinkAsync(arg, monitorOnly: words[0] == "linkmon"); break;
            case "unlink" when arg.Length > 0: await session.AmiUnlinkAsync(arg); break;
            case "unlinkall": await session.AmiUnlinkAllAsync(); break;
            case "amitest" when profile is { } p:
                Say(await Session.TestAmiAsync(p.Host, p.AmiPort, p.AmiUser, p.AmiSecret, p.Node));
                break;
            case "lookup" when arg.Length > 0:
                var r = NodeLookup.Lookup(arg);
                Say($"{r.Host}: port {r.Port}, {r.Note}{(r.Txt.Count > 0 ? " (" + string.Join(" ", r.Txt.Select(t => t.Key + "=" + t.Value)) + ")" : "")}");
                break;
            case "mictest":
                // The length is 10 seconds unless the argument is a whole number above zero. Both
                // devices are opened afresh for the test.
                var result = await MicTest.RunAsync(new WinMmIn(Mic), new WinMmOut(Playback), settings.MicGainDb, settings.LowCutHz,
                    int.TryParse(arg, out var secs) && secs > 0 ? secs : 10, null, Say, CancellationToken.None);
                Say(result.Heard
                    ? $"Mic test: speech {result.SpeechDb:0.0} dB ({result.Verdict}), peak {result.PeakDb:0.0} dB, limited {result.LimitedPct:0}%."
                    : $"Mic test: {result.Verdict}.");
                // Only a test that heard speech marks the mic test as done.
                if (result.Heard && !settings.MicTestDone) { settings.MicTestDone = true; settings.Save(); }
                break;
            case "level":
                // Returns false when there is no call, and then nothing is measured.
                if (!session.StartLevelCheck()) { Say("Level check: not connected."); break; }
                // The ten seconds are awaited inside RunAsync, which Main awaits, so lines typed
                // meanwhile run only after the check.
                await Task.Delay(10000);
                Say(session.FinishLevelCheck() is { } db
                    ? $"Level check: {db:0.0} dB ({session.LastTxVerdict}), peak {session.LastTxPeakDb:0.0} dB, limited {session.LastTxLimitedPct:0}%."
                    : "Level check: nothing heard.");
                break;
            // A number that doesn't parse in the current culture falls through to default and
            // prints Help.
            case "gain" when double.TryParse(arg, out var gain):
                settings.MicGainDb = gain; settings.Save(); session.SetMicGainDb(gain);
                break;
            case "volume" when double.TryParse(arg, out var volume):
                settings.VolumeDb = volume; settings.Save(); session.SetVolumeDb(volume);
                break;
            case "lowcut" when int.TryParse(arg, out var hz):
                settings.LowCutHz = hz; settings.Save(); session.SetLowCut(hz);
                break;
            case "learn":
                Say("Press the footswitch (10 s)...");
                if (Joystick.Learn(10000, () => false) is { } learned)
                {
                    // The learned device and button are saved, and the session then listens to
                    // that one button only rather than to any joystick.
                    PttConfig.Save(learned.id, learned.button);
                    session.Ptt.AnyJoystick = false; session.Ptt.JoyId = learned.id; session.Ptt.JoyButton = learned.button;
                    Say("Learned: " + session.Ptt.Describe() + ".");
                }
                else Say("No button pressed.");
                break;
            // Any other source word falls through to default and prints Help.
            case "spectrum" when arg is "mic" or "rx" or "auto": session.SpectrumSource = arg; break;
            case "cyd" when arg.Length > 0:
                // "off" stops the sender; anything else is passed on as the serial port to open.
                if (arg == "off") session.StopCyd(); else session.StartCyd(arg);
                Say("CYD: " + session.CydStatus);
                break;
            case "status":
                Say($"{session.StatusText}. Linked: {session.LinkedSummary}. Keyed: {session.Keyed}. Mic {session.MicDb:0} dB, RX {session.RxDb:0} dB. {session.RxCounters}");
                Say($"{session.AmiStatus}. CYD: {session.CydStatus}. PTT: {session.Ptt.Describe()}.");
                break;
            case "tips":
                foreach (var tip in OnAirTips.Points) Say(" - " + tip);
                break;
            case "quit":
                // Tick runs once more after Dispose so the log lines written during shutdown are
                // printed before Main returns.
                session.Dispose();
                Tick();
                return false;
            default:
                // The no-profile message appears only for the three commands whose test needs a
                // profile. Everything else that reaches here gets Help.
                Say(profile is null && words[0] is "secret" or "amisecret" or "amitest" ? "No profile chosen." : Help);
                break;
        }
        return true;
    }
}
