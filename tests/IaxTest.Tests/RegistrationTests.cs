/*
 * Node mode's rules: the register server's reply and the address check's answer, what a
 * registration says and which port it advertises, the quiet refresh, the warning about another
 * device holding the node, Prepare's checks of the target, and the stats counters and logging.
 */
using System.Globalization;

namespace IaxTest.Tests;

public class RegistrationTests
{
    /// <summary>
    /// A successful register reply. Its address, port and refresh strings are what the parse and
    /// probe cases below expect.
    /// </summary>
    const string Ok = "{\"result\":\"Node 2000 successfully registered from IP Address 203.0.113.10\",\"ipaddr\":\"203.0.113.10\",\"port\":\"50642\",\"refresh\":\"120\"}";
    static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a directory result from KEY=value strings, always with port 4569.
    /// </summary>
    static NodeLookup.Result Dir(string host, bool? exists, params string[] txt)
        => new(host, 4569, txt.Select(f => f.Split('=', 2)).ToDictionary(p => p[0], p => p[1]), "test", exists);
    /// <summary>
    /// Gives an RT time ageS seconds before Now, in the layout the directory's RT field uses.
    /// </summary>
    static string Rt(int ageS) => Now.AddSeconds(-ageS).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// A refusal parses with Ok false and empty fields, and a body that isn't JSON gives null.
    /// </summary>
    [Theory]
    [InlineData(Ok, "True 203.0.113.10 50642 120")]
    [InlineData("{\"result\":\"Invalid password\"}", "False   ")]
    [InlineData("<html>", "none")]
    public void RegisterReply(string body, string want)
    {
        var r = NodeRegistrar.ParseReply(body);
        Assert.Equal(want, r is null ? "none" : $"{r.Ok} {r.Ip} {r.Port} {r.Refresh}");
    }

    /// <summary>
    /// The answer is trimmed, and the port is optional: a missing or non-numeric port gives null.
    /// </summary>
    [Theory]
    [InlineData(" 203.0.113.10:50642 ", "203.0.113.10", 50642)]
    [InlineData("203.0.113.10:x", "203.0.113.10", null)]
    [InlineData("203.0.113.10", "203.0.113.10", null)]
    public void AddressCheckAnswer(string s, string ip, int? port) => Assert.Equal((ip, port), NodeRegistrar.ParseIpPort(s));

    /// <summary>
    /// probe is the address check's answer, with null meaning the check couldn't run. Code 0 makes
    /// the fake throw as a transport failure. Links should work when the probed address matches the
    /// registered one or when there is no probe. They shouldn't when the addresses differ or
    /// registration fails.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.10:50642", 200, Ok, 50642, "links from this PC will come from that address", true)]
    [InlineData("198.51.100.7:50642", 200, Ok, 50642, "for the web and 198.51.100.7 for links", false)]
    [InlineData(null, 200, Ok, 4570, "the IAX address check couldn't run", true)]
    [InlineData(null, 200, "{\"result\":\"no\"}", 4570, "didn't accept the registration", false)]
    [InlineData(null, 500, Ok, 4570, "refused (HTTP 500)", false)]
    [InlineData(null, 0, "", 4570, "Can't reach", false)]
    public void RegisterSaysWhetherLinksShouldWork(string? probe, int code, string body, int port, string msg, bool links)
    {
        var h = new FakeHttp(_ => code == 0 ? throw new HttpRequestException("down") : FakeHttp.R(code, body));
        var r = new NodeRegistrar("2000", "pw", h, _ => { }, _ => probe!).Register(4570);
        Assert.Contains(msg, r.Message);
        Assert.Equal((code == 200 && body == Ok, code == 200 && body != Ok, links), (r.Registered, r.Refused, r.LinksShouldWork));
        // Exactly one POST is sent. It advertises the probed port when the check ran and the local
        // 4570 when it didn't.
        Assert.Contains("{\"port\":" + port + ",", Assert.Single(h.Seen));
    }

    [Fact]
    public void QuietRefreshLogsOnlyWhenTheAddressChangesAndKeepsTheProbedPort()
    {
        var ip = "203.0.113.10";
        var log = new List<string>();
        var h = new FakeHttp(_ => FakeHttp.R(200, Ok.Replace("203.0.113.10", ip)));
        // The first Register runs the check and logs. The quiet refresh at the same address logs
        // nothing, and the one after the address changes logs again, which gives two lines.
        var reg = new NodeRegistrar("2000", "pw", h, log.Add, _ => "203.0.113.10:50642");
        reg.Register(4570);
        reg.Register(4570, withCheck: false);
        ip = "203.0.113.11";
        reg.Register(4570, withCheck: false);
        Assert.Equal(2, log.Count(l => l.Contains("Registered")));
        // The quiet refreshes keep advertising the port the first check found, not 4570.
        Assert.All(h.Seen, s => Assert.Contains("{\"port\":50642,", s));
    }

    /// <summary>
    /// Warns only when the directory shows a different address registered recently. An RT 240 s in
    /// the future reads as "0 s ago", and 301 s old is too old. There is no warning for the same
    /// address, an unknown own address, or an RT in another layout.
    /// </summary>
    [Theory]
    [InlineData("198.51.100.7", -240, "203.0.113.10", "(198.51.100.7) 0 s ago")]
    [InlineData("198.51.100.7", 301, "203.0.113.10", null)]
    [InlineData("203.0.113.10", 90, "203.0.113.10", null)]
    [InlineData("198.51.100.7", 90, null, null)]
    [InlineData("198.51.100.7", null, "203.0.113.10", null)]
    public void OtherDeviceWarning(string ip, int? ageS, string? ourIp, string? want)
    {
        var rt = ageS is int a ? Rt(a) : Now.ToString("s", CultureInfo.InvariantCulture);
        // The register reply and the probe play no part in the warning, so they are left failing.
        var plan = new NodePlan("2000", "pw", new FakeHttp(_ => FakeHttp.R(500)), "t", _ => { }, 4570, _ => null!,
            _ => Dir("h", true, "IP=" + ip, "RT=" + rt), () => Now);
        var w = plan.OtherDeviceWarning(ourIp!);
        if (want is null) Assert.Null(w);
        else Assert.Contains(want, w);
    }

    [Fact]
    public void OtherDeviceIsAskedOnceAndADeclineRegistersNothing()
    {
        int asked = 0;
        var h = new FakeHttp(_ => FakeHttp.R(200, Ok));
        var plan = new NodePlan("2000", "pw", h, "t", _ => { }, 4570, _ => "203.0.113.10:50642",
            n => n == "2000" ? Dir("h", true, "IP=198.51.100.7", "RT=" + Rt(60)) : Dir("3000.h", true), () => Now);
        // The confirm callback declines, because ++asked < 0 is false. Prepare stops before any
        // request goes out.
        Assert.True(Assert.Throws<WtAuthException>(() => plan.Prepare("3000", _ => ++asked < 0)).Stop);
        Assert.Empty(h.Seen);
        // The same plan doesn't ask a second time and goes on to register and return the call
        // details.
        var o = plan.Prepare("3000", _ => ++asked < 0);
        Assert.Equal(1, asked);
        Assert.Equal(("3000.h", "3000", "2000", 4570), (o.Host, o.CalledNumber, o.CallingNumber, o.LocalPort));
    }

    /// <summary>
    /// In every case Prepare registers before it judges the target, so Last.Registered follows the
    /// reply even for a blank target.
    /// </summary>
    [Theory]
    [InlineData(" ", Ok, "Type the node")]
    [InlineData("2000", Ok, "own node number")]
    [InlineData("3000", Ok, "3000 isn't in the")]
    [InlineData("3000", "{\"result\":\"no\"}", "didn't accept")]
    public void PrepareRefusesABadTargetAfterRegistering(string target, string body, string why)
    {
        // The directory reports only 2000 as existing.
        var plan = new NodePlan("2000", "pw", new FakeHttp(_ => FakeHttp.R(200, body)), "t", _ => { }, 4570, _ => null!,
            n => Dir(n, n == "2000"));
        var e = Assert.Throws<WtAuthException>(() => plan.Prepare(target));
        Assert.True(e.Stop);
        Assert.Contains(why, e.Message);
        Assert.Equal(body == Ok, plan.Last.Registered);
    }

    [Fact]
    public void StatsCountKerchunksAndTxTime()
    {
        // Trace: key-up 1000 to 1300 ms is a 300 ms kerchunk. 2000 to 2500 ms is a 500 ms key-up,
        // and the repeated down at 2200 isn't counted. The key-up from 10000 is still held at
        // 13500. That gives 3 key-ups, 1 kerchunk and a tx time of 0.3 + 0.5 + 3.5, which
        // truncates to 4. Uptime is 13 s and keytime 3 s.
        long now = 1_000_000;
        var s = new StatsPoster("20-00", "1.2", new FakeHttp(_ => FakeHttp.R(200)), _ => { }, () => now);
        void At(long ms, bool down) { now = 1_000_000 + ms; s.OnKey(down); }
        At(1000, true); At(1300, false);
        At(2000, true); At(2200, true); At(2500, false);
        At(10000, true);
        now = 1_013_500;
        Assert.Equal("&nodes=T2000&apprptvers=1.2&apprptuptime=13&totalkerchunks=1&totalkeyups=3&totaltxtime=4" +
                     "&timeouts=0&totalexecdcommands=0&keyed=1&keytime=3", s.LinkQuery('T', "2000"));
        // With no link, the nodes field is empty.
        Assert.StartsWith("&nodes=&", s.LinkQuery(null, "2000"));
    }

    [Fact]
    public void StatsLogOncePerFailureStreakAndOnRecovery()
    {
        // Six posts: a success, two 500s, a throw, then two successes. Only the first success, the
        // first failure of the streak and the recovery are logged.
        var codes = new Queue<int>([200, 500, 500, 0, 200, 200]);
        var log = new List<string>();
        var h = new FakeHttp(_ => codes.Dequeue() is var c && c == 0 ? throw new IOException("down") : FakeHttp.R(c, " nope "));
        var s = new StatsPoster("20-00", "1.2", h, log.Add, () => 5_000_000, "http://127.0.0.1/u");
        Assert.Equal([true, false, false, false, true, true], Enumerable.Range(0, 6).Select(_ => s.PostKey()));
        Assert.Equal(3, log.Count);
        Assert.StartsWith("Stats posted", log[0]);
        Assert.EndsWith("refused (HTTP 500: nope).", log[1]);
        Assert.EndsWith("working again.", log[2]);
        // The dashes are dropped from "20-00", the time is the millisecond clock in seconds, and
        // seqno counts the posts.
        Assert.Equal("GET http://127.0.0.1/u?node=2000&time=5000&seqno=6&keyed=0&keytime=0 ", h.Seen[5]);
    }
}
