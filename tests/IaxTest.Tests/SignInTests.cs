/*
 * The app sign-in's rules: the method order across the two cut-over dates, which failures stop
 * the list and which fall through to the next method, the portal login's cookies and token page,
 * the reply parsers, and AppAuthPlan's node check, local address and fallback after a refusal.
 */
namespace IaxTest.Tests;

public class SignInTests
{
    /// <summary>
    /// One day after the app sign-in start, a date at which the fallback test still reaches the
    /// portal login.
    /// </summary>
    static readonly DateOnly Mid = WtDates.AppAuthStart.AddDays(1);
    /// <summary>
    /// fromEnd picks LegacyEnd as the base date instead of AppAuthStart; for example, Day(true, -1)
    /// is the day before LegacyEnd.
    /// </summary>
    static DateOnly Day(bool fromEnd, int offset) => (fromEnd ? WtDates.LegacyEnd : WtDates.AppAuthStart).AddDays(offset);
    /// <summary>
    /// Builds WtAuth with client id "cid", a logger that appends only when a list is given, and a
    /// clock fixed at day, so each cut-over check sees the chosen date.
    /// </summary>
    static WtAuth Auth(FakeHttp h, DateOnly day, List<string>? log = null) => new(h, "cid", l => log?.Add(l), () => day);
    /// <summary>
    /// A directory hit on n + ".nodes" at port 4575 with Exists true; tests vary Exists with a
    /// with-expression.
    /// </summary>
    static NodeLookup.Result Found(string n) => new(n + ".nodes", 4575, new Dictionary<string, string>(), "test", true);

    /// <summary>App sign-in gives "Tok1"; the portal login sets cookies, and its page carries "tok99".</summary>
    static IWtHttp.Response Services(string req) =>
        req.Contains("login.php") ? FakeHttp.R(302, "", "sid=abc; path=/", "x=1; HttpOnly", "sid=def", "=junk")
        : req.Contains("webtransceiver") ? FakeHttp.R(200, "<p>\n<input type=hidden name=\"callingName\" value=\"tok99\">\n")
        : FakeHttp.R(200, "{\"status\":true,\"auth-token\":\"Tok1\"}");

    /// <summary>
    /// Auto tries Legacy first before AppAuthStart, puts AppAuth first from that day on, and offers
    /// AppAuth alone from LegacyEnd on, while an explicit method is returned alone whatever the
    /// date.
    /// </summary>
    [Theory]
    [InlineData(WtMethod.Auto, false, -1, "Legacy,AppAuth")]
    [InlineData(WtMethod.Auto, false, 0, "AppAuth,Legacy")]
    [InlineData(WtMethod.Auto, true, 0, "AppAuth")]
    [InlineData(WtMethod.Legacy, true, 5, "Legacy")]
    [InlineData(WtMethod.AppAuth, false, -1, "AppAuth")]
    public void OrderFollowsTheCutOvers(WtMethod m, bool fromEnd, int offset, string want)
        => Assert.Equal(want, string.Join(",", Auth(new FakeHttp(Services), Day(fromEnd, offset)).Order(m)));

    /// <summary>
    /// A callsign with a slash, or an empty password, is rejected with Stop set before any request,
    /// so neither method in the list is tried.
    /// </summary>
    [Theory]
    [InlineData("AB/12", "pw")]
    [InlineData("W1AW", "")]
    public void BadCallsignOrNoPasswordStopsBeforeAnyRequest(string cs, string pw)
    {
        var h = new FakeHttp(Services);
        var e = Assert.Throws<WtAuthException>(() => Auth(h, Mid).SignIn(cs, pw, "2000", [WtMethod.AppAuth, WtMethod.Legacy]));
        Assert.True(e.Stop);
        Assert.Empty(h.Seen);
    }

    [Fact]
    public void AppAuthSendsTheCleanedCallsignAndEscapedPassword()
    {
        var h = new FakeHttp(Services);
        // The surrounding spaces are trimmed and the callsign upper-cased, and the caller id
        // becomes token/callsign, here "Tok1/W1AW".
        var t = Auth(h, Mid).SignIn(" w1aw ", "p\"w", "2000", [WtMethod.AppAuth, WtMethod.Legacy]);
        Assert.Equal(new WtToken("Tok1/W1AW", WtMethod.AppAuth, "Tok1"), t);
        // The quote in the password is JSON-escaped in the body, and Single shows only one request
        // went out because AppAuth succeeded.
        Assert.Contains("{\"username\":\"W1AW\",\"password\":\"p\\\"w\",\"client-id\":\"cid\",", Assert.Single(h.Seen));
    }

    /// <summary>
    /// Only rate-limiting (429) and an explicit refusal (status false) stop the list. A server
    /// error, a non-JSON reply or an unreachable server each let Legacy be tried, which here fails
    /// at the portal with 401.
    /// </summary>
    [Theory]
    [InlineData(429, "x", true, "rate-limiting")]
    [InlineData(200, "{\"status\":false,\"auth-token\":null}", true, "refused the sign-in for W1AW")]
    [InlineData(500, "{\"status\":true,\"auth-token\":\"T\"}", false, "HTTP 500 from")]
    [InlineData(200, "<html>", false, "unexpected reply")]
    [InlineData(0, "", false, "can't reach")]
    public void AppAuthFailureStopsTheListOnlyWhenDefinitive(int code, string body, bool stop, string why)
    {
        // Every request other than appauth gets 401, and code 0 makes the appauth request throw
        // HttpRequestException.
        var h = new FakeHttp(req => !req.Contains("appauth") ? FakeHttp.R(401)
            : code == 0 ? throw new HttpRequestException("down") : FakeHttp.R(code, body));
        var e = Assert.Throws<WtAuthException>(() => Auth(h, Mid).SignIn("W1AW", "pw", "2000", [WtMethod.AppAuth, WtMethod.Legacy]));
        Assert.Equal(stop, e.Stop);
        Assert.Contains(why, e.Message);
        // A stopping failure sends only the appauth request; otherwise the portal login is the
        // second request.
        Assert.Equal(stop ? 1 : 2, h.Seen.Count);
        // When Legacy is tried too, its own failure is appended to the message after a semicolon.
        if (!stop) Assert.EndsWith("; Legacy WT login: portal login returned HTTP 401", e.Message);
    }

    [Fact]
    public void FallsBackToThePortalLoginWithItsSessionCookies()
    {
        var log = new List<string>();
        // A 503 from appauth is not definitive, so sign-in logs the failure and moves on to the
        // portal login.
        var h = new FakeHttp(req => req.Contains("appauth") ? FakeHttp.R(503, "busy") : Services(req));
        var t = Auth(h, Mid, log).SignIn("W1AW", "a&b=c", "2000", [WtMethod.AppAuth, WtMethod.Legacy]);
        // The token scraped from the page serves both as caller id and as the token.
        Assert.Equal(new WtToken("tok99", WtMethod.Legacy, "tok99"), t);
        Assert.Contains(log, l => l.StartsWith("Sign-in (App Authentication) didn't work"));
        // The password is form-encoded, so & becomes %26 and = becomes %3D.
        Assert.EndsWith("login.php user=W1AW&pass=a%26b%3Dc", h.Seen[1]);
        // The cookie header is rebuilt from the Set-Cookie replies: the later sid=def wins over
        // sid=abc, attributes such as path and HttpOnly are dropped, and the nameless "=junk" is
        // left out.
        Assert.EndsWith("webtransceiver.php?node=2000 sid=def; x=1", h.Seen[2]);
    }

    /// <summary>
    /// On LegacyEnd itself Legacy is refused before any request. Otherwise a missing session
    /// cookie, a page that still asks for a password, or a page without a token each fail without
    /// Stop, so a later method could still run.
    /// </summary>
    [Theory]
    [InlineData(0, false, "", "retired on")]
    [InlineData(-1, false, "", "no session cookie")]
    [InlineData(-1, true, "<form>Password: <input type=password></form>", "wrong callsign or password")]
    [InlineData(-1, true, "<html>welcome</html>", "the portal may have changed")]
    public void LegacyFailuresLeaveRoomForAnotherMethod(int dayFromEnd, bool cookie, string page, string why)
    {
        var h = new FakeHttp(req => req.Contains("login.php")
            ? (cookie ? FakeHttp.R(200, "", "sid=1") : FakeHttp.R(200)) : FakeHttp.R(200, page));
        var e = Assert.Throws<WtAuthException>(() => Auth(h, Day(true, dayFromEnd)).SignIn("W1AW", "pw", "2000", [WtMethod.Legacy]));
        Assert.False(e.Stop);
        Assert.Contains(why, e.Message);
        // No request is sent on LegacyEnd, only the login is sent without a cookie, and the login
        // plus the transceiver page are sent with one.
        Assert.Equal(dayFromEnd == 0 ? 0 : cookie ? 2 : 1, h.Seen.Count);
    }

    /// <summary>
    /// Both the status and auth-token keys are required, or the result is null. Spaces around the
    /// colon are allowed, a null token gives no token, and a token containing a hyphen such as
    /// "a-b" is not taken.
    /// </summary>
    [Theory]
    [InlineData("{\"status\":true,\"auth-token\":\"ab12\"}", "True ab12")]
    [InlineData(" {\"status\" : false, \"auth-token\": null}", "False ")]
    [InlineData("{\"status\":true,\"auth-token\":\"a-b\"}", "True ")]
    [InlineData("{\"auth-token\":\"ab12\"}", "none")]
    [InlineData("\"status\":true", "none")]
    public void AppAuthReply(string body, string want)
    {
        var r = WtAuth.ParseAppAuthReply(body);
        Assert.Equal(want, r is null ? "none" : $"{r.Ok} {r.Token}");
    }

    /// <summary>
    /// The token is found after callingName in an input's value attribute (VALUE in any case,
    /// either quote), in a script assignment, or as the next quoted string in a following cell.
    /// "CallingName" finds nothing, and the later value="zz" is not taken instead.
    /// </summary>
    [Theory]
    [InlineData("<input name=\"callingName\" VALUE='ab12'>", "ab12")]
    [InlineData("x\nvar callingName = \"cd34\";", "cd34")]
    [InlineData("<td class=\"n\">callingName</td><td>\"gh78\"</td>", "gh78")]
    [InlineData("<input name=\"CallingName\" value=\"ab12\">\n<input value=\"zz\">", null)]
    public void LegacyToken(string html, string? want) => Assert.Equal(want, WtAuth.ParseLegacyToken(html));

    /// <summary>
    /// Brackets mark an IPv6 host so its colons aren't read as a port, and a bare IPv6 address
    /// keeps the default port. Outer spaces are trimmed, and a port above 65535 is not split off,
    /// so the whole text stays as the host.
    /// </summary>
    [Theory]
    [InlineData("[fe80::1]:4570", "fe80::1", 4570)]
    [InlineData("[fe80::1]", "fe80::1", 4569)]
    [InlineData("fe80::1", "fe80::1", 4569)]
    [InlineData(" 10.0.0.9:4570 ", "10.0.0.9", 4570)]
    [InlineData("10.0.0.9:70000", "10.0.0.9:70000", 4569)]
    public void HostAndPort(string s, string host, int port) => Assert.Equal((host, port), AppAuthPlan.SplitHostPort(s, 4569));

    /// <summary>
    /// A node like "12" is rejected without a lookup, and a node the directory reports as missing
    /// is rejected after one lookup; both stop before any sign-in request.
    /// </summary>
    [Theory]
    [InlineData("12", null)]
    [InlineData("2000", false)]
    public void PrepareStopsOnABadOrUnlistedNode(string node, bool? exists)
    {
        var h = new FakeHttp(Services);
        int looked = 0;
        var plan = new AppAuthPlan(node, "W1AW", "pw", WtMethod.Auto, Auth(h, Mid), _ => { }, _ => { },
            n => { looked++; return Found(n) with { Exists = exists }; });
        Assert.True(Assert.Throws<WtAuthException>(() => plan.Prepare("t")).Stop);
        Assert.Equal(exists is null ? 0 : 1, looked);
        Assert.Empty(h.Seen);
    }

    [Fact]
    public void PrepareCallsTheLocalAddressWithTheSecretRedacted()
    {
        var secrets = new List<string>();
        // The node and the local address are trimmed, and the local address replaces the directory
        // host while the directory's port 4575 is kept.
        var plan = new AppAuthPlan(" 2000 ", "W1AW", "pw", WtMethod.Auto, Auth(new FakeHttp(Services), Mid), _ => { }, secrets.Add, Found, " 192.168.1.5 ");
        var o = plan.Prepare("t");
        Assert.Equal(("192.168.1.5", 4575), (o.Host, o.Port));       // the directory's port
        Assert.Equal(["Tok1"], secrets);
        // The token goes to the second callback, and the caller id meant for logs shows "<token>"
        // in its place.
        Assert.Equal(("Tok1/W1AW", "<token>/W1AW"), (o.CallerId, o.CallerIdForLog));
    }

    /// <summary>
    /// Before Prepare there is no fallback. After Prepare, Auto between the cut-overs falls back to
    /// Legacy, while Auto from LegacyEnd on, or an explicit AppAuth, has none.
    /// </summary>
    [Theory]
    [InlineData(WtMethod.Auto, false, 0, "Legacy")]
    [InlineData(WtMethod.Auto, true, 0, null)]
    [InlineData(WtMethod.AppAuth, false, 0, null)]
    public void FallbackAfterRefusalIsTheOtherAutomaticMethod(WtMethod m, bool fromEnd, int offset, string? want)
    {
        var plan = new AppAuthPlan("2000", "W1AW", "pw", m, Auth(new FakeHttp(Services), Day(fromEnd, offset)), _ => { }, _ => { }, Found);
        Assert.Null(plan.FallbackAfterRefusal());
        plan.Prepare("t");
        Assert.Equal(want, plan.FallbackAfterRefusal()?.ToString());
    }
}
