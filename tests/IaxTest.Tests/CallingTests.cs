/*
 * The calling jobs through Session, as the start joins it, against NodeNet (the node-network
 * stand-in) run on free loopback ports: the test devices ToneMicIn and NullAudioOut, the test
 * script or the on-screen button as the only PTT, and NodeNet's log showing the node's side.
 */
using System.Text.RegularExpressions;

namespace IaxTest.Tests;

/// <summary>
/// Runs whole connections through Session against a fresh NodeNet process for each test, then
/// checks both sides. On the session side it checks the session's state and log lines; on the node
/// side it checks NodeNet's log, usually after waiting for a line with Logged or Until. The helpers
/// build a session whose PTT comes only from a script of (start, end) second pairs or the on-screen
/// button, plus profiles for three ways in. An IAX user on node 2000 uses the process's ports, app
/// authentication uses the portal password, and node mode acts as node 1999. The tests cover
/// keying, the parrot, a sign-in fallback, log redaction, node-mode linking, reconnects, DTMF and
/// node-manager link control.
/// </summary>
public class CallingTests
{
    internal static (Session, AppSettings) NewSession(params (double s, double e)[] script)
    {
        var s = new Session(_ => new NullAudioOut(), _ => new ToneMicIn());
        s.Ptt.AnyJoystick = false;
        s.Ptt.Script.AddRange(script);
        return (s, new AppSettings { HotkeyF12 = false, MicTestDone = true });
    }

    internal static NodeProfile OwnNode(NodeNetProcess nn) => new()
    {
        Name = "own", Host = "127.0.0.1", Port = nn.Iax, Node = "2000", User = "iaxrpt", CallerId = "n0call",
        Secret = "iax-pass", AmiUser = "admin", AmiSecret = "ami-pass", AmiPort = nn.Ami,
    };

    internal static async Task Until(Func<bool> done, int ms, Func<string> why)
    {
        for (var t = 0; !done(); t += 50)
        {
            if (t > ms) Assert.Fail(why());
            await Task.Delay(50);
        }
    }

    internal static NodeProfile PcNode => new() { Name = "pc", Kind = "node", Node = "1999", Secret = "node-pass" };

    private static NodeProfile AppProfile => new() { Name = "app", Kind = "appauth", CallerId = "n0call", Secret = "portal-pass" };

    private static int Count(string text, string pattern) => int.Parse(Regex.Match(text, pattern).Groups[1].Value);

    [Fact]
    public async Task IaxUserConnectsKeysABurstAndDisconnects()
    {
        using var nn = NodeNetProcess.Start();
        // One scripted press from 0.3 s to 1.3 s, a one-second burst.
        var (s, settings) = NewSession((0.3, 1.3));
        using (s)
        {
            await s.ConnectAsync(OwnNode(nn), settings, 0, 0);
            Assert.True(s.Connected, s.StatusText);
            await nn.Logged("UNKEY after");
            Assert.Equal("high", s.LastTxVerdict);                        // the 10000 sine: -13.3 dBFS
            Assert.Contains(s.LogLines, l => l.Contains("  TX 1.") && l.Contains("(high)"));
            await s.DisconnectAsync();
            await nn.Logged("caller hung up");
        }
        var log = nn.Log;
        Assert.Contains("MD5 sign-in checked", log);
        // KEY must be logged, and logged before UNKEY. A missing KEY gives -1, which falls outside
        // the range.
        Assert.InRange(log.IndexOf(": KEY"), 0, log.IndexOf("UNKEY after"));
        Assert.InRange(Count(log, @"UNKEY after (\d+) voice frames"), 45, 60);   // 1 s and the tail, 20 ms a frame
    }

    [Fact]
    public async Task AppSignInToTheParrotHearsTheBurstBack()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = NewSession((0.3, 1.3));
        using (s)
        {
            await s.ConnectAsync(AppProfile, settings, 0, 0, "55553");
            Assert.True(s.Connected, s.StatusText);
            await nn.Logged("parrot: played back");
            // 45 received frames is 0.9 s at 20 ms a frame, most of the one-second burst played
            // back.
            await Until(() => Count(s.RxCounters, @"recv=(\d+)") >= 45, 3000, () => s.RxCounters);
        }
        Assert.Contains("app sign-in for N0CALL", nn.Log);
        Assert.Contains("sign-in word is one the sign-in services issued", nn.Log);
    }

    [Fact]
    public async Task AppSignInHungUpDuringTheCheckRetriesOnceWithTheLegacyLogin()
    {
        using var nn = NodeNetProcess.Start();
        Session.TestToday = () => WtDates.AppAuthStart;                  // Automatic: App Authentication, then the legacy login
        var (s, settings) = NewSession();
        using (s)
        {
            await s.ConnectAsync(AppProfile, settings, 0, 0, "2003");
            Assert.True(s.Connected, s.StatusText);
            // The node hung up during the App Authentication attempt, and the session retried once
            // with the legacy login and signed in.
            Assert.Contains(s.LogLines, l => l.Contains("ended the call during sign-in (App Authentication); trying Legacy WT login once."));
            Assert.Contains(s.LogLines, l => l.Contains("Signed in: node 2003"));
        }
        var log = nn.Log;
        // NodeNet saw the app sign-in word before it accepted a word from the second attempt.
        Assert.InRange(log.IndexOf("sign-in word is from app sign-in"), 0, log.IndexOf("sign-in word is one the sign-in services issued"));
    }

    [Fact]
    public async Task EachConnectionLogsToAFileOfItsOwnWithSecretsRedacted()
    {
        using var nn = NodeNetProcess.Start();
        var logs = Path.Combine(AppSettings.Dir, "logs");
        var before = Directory.Exists(logs) ? Directory.GetFiles(logs) : [];
        var (s, settings) = NewSession();
        using (s)
        {
            await s.ConnectAsync(OwnNode(nn), settings, 0, 0);
            await s.DisconnectAsync();
            await Task.Delay(1000);                                      // the file is named to the second
            await s.ConnectAsync(AppProfile, settings, 0, 0, "55553");
            Assert.True(s.Connected, s.StatusText);
            await s.DisconnectAsync();
        }
        // Only files added during this test count, one for each of the two connections.
        var files = Directory.GetFiles(logs).Except(before).Select(File.ReadAllText).ToList();
        Assert.Equal(2, files.Count);
        // The token is read from NodeNet's log, where the caller ID is token/N0CALL. None of the
        // three secrets may appear in either session log.
        var token = Regex.Match(nn.Log, @"caller ID ""(\w+)/N0CALL""").Groups[1].Value;
        foreach (var secret in new[] { "iax-pass", "portal-pass", token }) Assert.All(files, f => Assert.DoesNotContain(secret, f));
        // Exactly one file, the app connection's, shows the caller ID with the token masked.
        Assert.Single(files, f => f.Contains("caller ID '<token>/N0CALL'"));
    }

    [Fact]
    public async Task NodeModeRegistersLinksPostsStatsAndUnlinks()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = NewSession();
        var asked = new List<string>();
        using (s)
        {
            // Answers yes to the other-device question and records it. Exactly one question comes,
            // and it mentions 127.0.0.9.
            s.ConfirmOtherDevice = q => { asked.Add(q); return true; };
            await s.ConnectAsync(PcNode, settings, 0, 0, "2001");
            Assert.True(s.Connected, s.StatusText);
            Assert.Contains("127.0.0.9", Assert.Single(asked));
            // Waits until LinkedRaw no longer starts with '(' and holds a link list.
            await Until(() => !s.LinkedRaw.StartsWith('('), 2000, () => s.LinkedRaw);
            Assert.Equal(61, Session.SplitLinks(s.LinkedRaw).Count);
            // BigHubCheck reports node 2001, the same 61 entries, and false.
            Assert.Equal(("2001", 61, false), s.BigHubCheck(settings));
            await nn.Logged("nodes=T2001");
            await s.DisconnectAsync();
            await nn.Logged("\"!!DISCONNECT!!\": unlinked");
        }
        var log = nn.Log;
        Assert.Contains("ping from 127.0.0.1", log);
        Assert.Contains("register: node 1999 registered from 127.0.0.1", log);
        Assert.Contains("NEW (Link): user \"radio\", called \"2001\", calling \"1999\"", log);
        // After unlinking, a stats post with an empty node list follows.
        await nn.Logged("nodes=&");
    }

    [Fact]
    public async Task LostLinkReconnectsAndHoldsOffAKeyStillHeld()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = NewSession();
        using (s)
        {
            await s.ConnectAsync(OwnNode(nn), settings, 0, 0);
            Assert.True(s.Connected, s.StatusText);
            nn.Restart();                                    // the node forgets the call; the key-up finds it gone
            s.Ptt.GuiDown = true;
            // The button is held while the call is lost. After the reconnect the session must not
            // key until the button is released and pressed again.
            await Until(() => s.LogLines.Any(l => l.Contains("Reconnected after")), 10000, () => string.Join("\n", s.LogLines));
            Assert.True(s.Connected, s.StatusText);
            await Task.Delay(300);
            Assert.False(s.Keyed);                           // held through the drop: no key-up until it is released
            s.Ptt.GuiDown = false;
            await Task.Delay(100);
            s.Ptt.GuiDown = true;
            await Until(() => s.Keyed, 1000, () => "a fresh press didn't key");
        }
        Assert.Contains("CONTROL KEY from 127.0.0.1", nn.Log);
        // The key-up after the restart reached a node that no longer had the call, and the node
        // answered INVAL.
        Assert.Contains("which no node here has: INVAL", nn.Log);
        Assert.Contains("ANSWER", nn.Log);
    }

    [Fact]
    public async Task DtmfDigitsReachTheNodeEachWay()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = NewSession();
        using (s)
        {
            await s.ConnectAsync(OwnNode(nn), settings, 0, 0);
            Assert.True(s.Connected, s.StatusText);
            await s.SendDtmfAsync("1*", "beginend");
            await s.SendDtmfAsync("#", "end");
            await s.SendDtmfAsync("7", "text");
            await nn.Logged("DTMF digit '7' (text \"D 0 N0CALL");
        }
        var digits = Regex.Matches(nn.Log, @"DTMF (begin|digit) '(.)'").Select(m => m.Groups[1].Value[0] + m.Groups[2].Value);
        // "beginend" sends a begin and a digit for each character, while "end" and "text" send
        // only the digit.
        Assert.Equal(["b1", "d1", "b*", "d*", "d#", "d7"], digits);
    }

    [Fact]
    public async Task NodeManagerListsLinksLinksAndUnlinks()
    {
        using var nn = NodeNetProcess.Start();
        var (s, settings) = NewSession();
        using (s)
        {
            await s.ConnectAsync(OwnNode(nn), settings, 0, 0);
            Assert.True(s.Connected, s.StatusText);
            await Until(() => s.DirectLinks.Count > 0, 5000, () => s.AmiStatus);
            Assert.Equal("2001", Assert.Single(s.DirectLinks).Node);
            // 60 nodes lie behind the single direct link, 2001.
            Assert.Equal(60, s.BehindCount);
            await s.AmiLinkAsync("55553", monitorOnly: false);
            Assert.Equal(["2001", "55553"], s.DirectLinks.Select(l => l.Node));
            Assert.Equal("TX/RX", s.DirectLinks[1].Mode);
            await s.AmiUnlinkAsync("55553");
            Assert.Equal("2001", Assert.Single(s.DirectLinks).Node);
            await s.AmiUnlinkAllAsync();
            Assert.Empty(s.DirectLinks);
            Assert.Equal(0, s.BehindCount);
        }
        Assert.Contains("Login as \"admin\": accepted", nn.Log);
        // NodeNet logs the link as ilink 3 and the unlink as ilink 1 for node 2000.
        Assert.Contains("node 2000 ilink 3 55553: linked", nn.Log);
        Assert.Contains("node 2000 ilink 1 55553: unlinked", nn.Log);
    }
}
