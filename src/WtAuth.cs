/*
 * Signs a callsign in to the web-transceiver service and turns the result into call options for
 * one node. AppAuthPlan.Prepare checks the node number, looks the node up, optionally redirects
 * the call to a local address, then asks WtAuth for the method order and runs SignIn over it.
 * SignIn tries App Authentication (a JSON POST) and the legacy portal login (form POST, session
 * cookie, then the transceiver page) through IWtHttp, whose production form HttpWtHttp leaves
 * cookies and redirects to the caller. The token's secret goes to the redactor before the plan
 * keeps the token, and a later refusal can ask FallbackAfterRefusal for the other method.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IaxTest;

/// <summary>
/// The web transceiver's own authentication. Two methods:
/// <para>
/// 1. AllStar Desktop App Authentication: POST https://api.allstarlink.org/v1/appauth/request
/// with {username,password,client-id,request-id}; a JSON body with "status":true and
/// "auth-token".
/// </para>
/// <para>
/// 2. Legacy portal login: POST portal/login.php (user, pass), then
/// portal/webtransceiver.php?node=, whose line holding "callingName" carries the token
/// as <c>value="…"</c>. It is not tried from <see cref="WtDates.LegacyEnd"/> on.
/// </para>
/// </summary>
public sealed class WtAuth
{
    /// <summary>
    /// All fields are set once in the constructor, and nothing is kept from one sign-in to the
    /// next.
    /// </summary>
    private readonly IWtHttp http;
    private readonly string clientId;
    private readonly string appAuthUrl;
    private readonly string portalBase;
    private readonly Action<string> log;
    /// <summary>
    /// Source of the current date for both Order and Legacy; a caller can pass a fixed date to
    /// drive the cut-overs.
    /// </summary>
    private readonly Func<DateOnly> today;

    public WtAuth(IWtHttp http, string clientId, Action<string> log,
                  Func<DateOnly>? today = null,
                  string appAuthUrl = "https://api.allstarlink.org/v1/appauth/request",
                  string portalBase = "https://www.allstarlink.org/portal")
    {
        this.http = http;
        this.clientId = clientId;
        this.log = log;
        this.appAuthUrl = appAuthUrl;
        this.portalBase = portalBase;
        // The default is the UTC date, so each cut-over happens at UTC midnight, not local
        // midnight.
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.UtcNow));
    }

    /// <summary>
    /// The methods to try, in order, for this profile and today's date. An explicit
    /// choice is honoured without a fallback - it surfaces as Failed when it doesn't
    /// work, which is the point of choosing it. Automatic tries the portal login first
    /// before <see cref="WtDates.AppAuthStart"/> and App Authentication first from then
    /// on, each with the other as the fallback; from <see cref="WtDates.LegacyEnd"/> on
    /// only App Authentication is left.
    /// </summary>
    public IReadOnlyList<WtMethod> Order(WtMethod method)
    {
        var today = this.today();
        // auto is true only while the legacy login still exists; once it is false, Automatic has
        // nothing to fall back to.
        var auto = today < WtDates.LegacyEnd;
        // Worked cases: AppAuth or Legacy always give a one-item list; Automatic gives [Legacy,
        // AppAuth] before AppAuthStart, [AppAuth, Legacy] from then until LegacyEnd, and [AppAuth]
        // afterwards.
        return method switch
        {
            WtMethod.AppAuth => [WtMethod.AppAuth],
            WtMethod.Legacy => [WtMethod.Legacy],
            _ when !auto => [WtMethod.AppAuth],
            _ when today < WtDates.AppAuthStart => [WtMethod.Legacy, WtMethod.AppAuth],
            _ => [WtMethod.AppAuth, WtMethod.Legacy],
        };
    }

    /// <summary>
    /// Sign in to the node's web transceiver and get a token to present in
    /// IAX2 NEW.
    ///
    /// The methods are tried in the given order and the first that works wins, with
    /// the falls noted in the log: they never fail silently. A definitive answer -
    /// the account really isn't allowed - stops the list with that answer.
    /// </summary>
    public WtToken SignIn(string callsign, string password, string node, IReadOnlyList<WtMethod> methods)
    {
        // Without this check an empty list would reach the generic "Sign-in failed." message
        // without anything having been tried.
        if (methods.Count == 0) throw new ArgumentException("no sign-in method");
        // The callsign is trimmed and upper-cased before the check, e.g. " ab12 " becomes "AB12";
        // anything holding a slash, dash or inner space fails here as definitive, before any
        // network call.
        var cs = callsign.Trim().ToUpperInvariant();
        if (!Regex.IsMatch(cs, "^[A-Z0-9]{1,64}$"))
            throw new WtAuthException("The callsign must be letters and digits only.", definitive: true);
        // An empty password is rejected up front, also definitive, so no request ever goes out
        // with a blank password.
        if (password.Length == 0)
            throw new WtAuthException(
                "No AllStarLink portal password saved in this profile (Setup > Nodes).",
                definitive: true);

        var notes = new List<string>();
        foreach (var method in methods)
        {
            try
            {
                // The first method that returns ends SignIn; Automatic is a profile choice, not a
                // method, so Order must already have expanded it.
                return method switch
                {
                    WtMethod.AppAuth => AppAuth(cs, password),
                    WtMethod.Legacy => Legacy(cs, password, node),
                    _ => throw new ArgumentException("Automatic is not a method"),
                };
            }
            catch (WtAuthException e) when (!e.Stop)
            {
                // Only non-stopping failures reach here; an exception with Stop set, or any other
                // exception type, leaves SignIn at once and nothing further is tried.
                log($"Sign-in ({WtMethods.Label(method)}) didn't work: {e.Message}");
                // With one method the bare message is kept; with several, each is labelled, and
                // the final message joins them, e.g. "A: msg1; B: msg2".
                notes.Add(methods.Count > 1 ? $"{WtMethods.Label(method)}: {e.Message}" : e.Message);
            }
        }
        // Reached only when every method failed without a definitive answer, so the combined
        // failure is itself non-definitive.
        throw new WtAuthException(notes.Count > 0 ? string.Join("; ", notes) : "Sign-in failed.",
                                  definitive: false);
    }

    // ---- 1. AllStar Desktop App Authentication ------------------------

    private WtToken AppAuth(string callsign, string password)
    {
        log($"Sign-in: App Authentication for {callsign}");
        // The JSON body is built by hand: every value goes through JsonEscape, and request-id is
        // "asd-" plus the current Unix time in milliseconds, so each request carries a fresh id.
        var body = "{" + string.Join(",", new[]
        {
            ("username", callsign),
            ("password", password),
            ("client-id", clientId),
            ("request-id", $"asd-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"),
        }.Select(kv => $"\"{kv.Item1}\":\"{JsonEscape(kv.Item2)}\"")) + "}";

        IWtHttp.Response resp;
        // Any transport exception, such as a timeout or a name-resolution failure, becomes a
        // non-definitive failure, so the next method can still be tried.
        try { resp = http.Post(appAuthUrl, "application/json", body); }
        catch (Exception e) { throw new WtAuthException($"can't reach {Host(appAuthUrl)} ({e.Message})", definitive: false); }
        // Rate limiting is checked before the body is parsed, so a 429 stops the whole list even
        // when its body is not JSON.
        if (resp.Code == 429)
            throw new WtAuthException("AllStarLink is rate-limiting sign-ins from this app. Wait a minute, then connect again.",
                                      definitive: true);
        // A body that isn't an App Authentication reply fails first, whatever the status code;
        // only a parseable reply with a non-200 code reaches the next check.
        var rep = ParseAppAuthReply(resp.Body)
            ?? throw new WtAuthException($"unexpected reply from {Host(appAuthUrl)} (HTTP {resp.Code})", definitive: false);
        if (resp.Code != 200)
            throw new WtAuthException($"HTTP {resp.Code} from {Host(appAuthUrl)}", definitive: false);
        // A well-formed 200 reply with status false, or with no usable token, means the account
        // itself was refused, so it is definitive and no fallback runs.
        if (!rep.Ok || rep.Token is null)
            throw new WtAuthException(
                $"AllStarLink refused the sign-in for {callsign}. Check the callsign and the portal password.",
                definitive: true);
        log("Sign-in: App Authentication token received.");
        // The name presented is "token/call-sign"; the bare token is the secret.
        return new WtToken($"{rep.Token}/{callsign}", WtMethod.AppAuth, rep.Token);
    }

    // ---- 2. Legacy portal login ---------------------------------------

    private WtToken Legacy(string callsign, string password, string node)
    {
        var today = this.today();
        // Checked here as well as in Order, so an explicit Legacy choice also fails after the
        // cut-over, non-definitively.
        if (today >= WtDates.LegacyEnd)
            throw new WtAuthException($"the legacy WT login was retired on {WtDates.LegacyEnd:yyyy-MM-dd}",
                                      definitive: false);

        log($"Sign-in: legacy portal login for {callsign}");
        // Both fields are percent-encoded for the form body, so an & or = in the password can't
        // split the fields.
        var login = $"user={Uri.EscapeDataString(callsign)}&pass={Uri.EscapeDataString(password)}";
        IWtHttp.Response loginResp;
        try { loginResp = http.Post(portalBase + "/login.php", "application/x-www-form-urlencoded", login); }
        catch (Exception e) { throw new WtAuthException($"can't reach the AllStarLink portal ({e.Message})", definitive: false); }
        // Redirects are not followed, so a 3xx after login counts as success; only codes outside
        // 200-399 fail.
        if (loginResp.Code is < 200 or > 399)
            throw new WtAuthException($"portal login returned HTTP {loginResp.Code}", definitive: false);

        // Only the name=value part of each Set-Cookie is kept, keyed by name so a later cookie of
        // the same name replaces an earlier one; e.g. "sid=abc; path=/" contributes "sid=abc", and
        // an entry with nothing before '=' is skipped.
        var cookies = new Dictionary<string, string>();
        foreach (var sc in loginResp.SetCookies)
        {
            var nv = sc.Split(';')[0].Trim();
            var eq = nv.IndexOf('=');
            if (eq > 0) cookies[nv[..eq]] = nv;
        }
        var cookieHeader = string.Join("; ", cookies.Values);
        // Without a cookie the transceiver page would not see the session, so this fails before
        // asking for it.
        if (cookieHeader.Length == 0) throw new WtAuthException("portal login gave no session cookie", definitive: false);

        IWtHttp.Response wtResp;
        // The session cookies are sent by hand on the GET, because the HTTP layer is given them
        // explicitly rather than keeping them itself.
        try { wtResp = http.Get(portalBase + "/webtransceiver.php?node=" + Uri.EscapeDataString(node), cookieHeader); }
        catch (Exception e) { throw new WtAuthException($"can't reach the AllStarLink portal ({e.Message})", definitive: false); }
        if (wtResp.Code != 200) throw new WtAuthException($"webtransceiver page returned HTTP {wtResp.Code}", definitive: false);

        var token = ParseLegacyToken(wtResp.Body);
        if (token is null)
        {
            // A page with a password form is the login form, not the transceiver page.
            var looksLikeForm = wtResp.Body.Contains("password", StringComparison.OrdinalIgnoreCase)
                                && wtResp.Body.Contains("<form", StringComparison.OrdinalIgnoreCase);
            // The two messages separate a rejected login from a page the parser can no longer
            // read; both are non-definitive, so another method can still run.
            throw new WtAuthException(
                looksLikeForm
                    ? $"the portal gave no WT token for node {node} (wrong callsign or password, or the node doesn't take WT calls)"
                    : $"WT token not found on the portal page for node {node} (the portal may have changed)",
                definitive: false);
        }
        log("Sign-in: legacy token received.");
        // The legacy token serves as both the calling name and the secret.
        return new WtToken(token, WtMethod.Legacy, token);
    }

    /// <summary>
    /// Ok is the reply's status; Token is null when auth-token is absent, null, or not 1-128
    /// letters and digits.
    /// </summary>
    public sealed record AppAuthReply(bool Ok, string? Token);

    /// Parse an App Authentication reply; null when the body isn't one. A literal
    /// null auth-token gives a reply without a token.
    public static AppAuthReply? ParseAppAuthReply(string body)
    {
        // Read with regexes, not a full JSON parse: the body must start with '{' and hold a
        // boolean status, e.g. {"status":true,"auth-token":"ab12"} gives Ok=true and Token="ab12".
        var s = body.Trim();
        if (!s.StartsWith('{')) return null;
        var status = Regex.Match(s, "\"status\"\\s*:\\s*(true|false)");
        if (!status.Success) return null;
        // A token with any character other than letters and digits doesn't match, so it comes back
        // null and AppAuth treats the reply as a refusal.
        var token = Regex.Match(s, "\"auth-token\"\\s*:\\s*(null|\"([0-9A-Za-z]{1,128})\")");
        var t = token.Success && token.Groups[2].Success && token.Groups[2].Value.Length > 0
                ? token.Groups[2].Value : null;
        return new AppAuthReply(status.Groups[1].Value == "true", t);
    }

    /// JSON string escaping for what goes in a double-quoted JSON string.
    public static string JsonEscape(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                default:
                    if (c < 0x20) sb.Append($"\\u{(int)c:x4}");
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// HTML parsing for the portal page. The line with callingName in it carries
    /// the token as value="XXXXXX".
    public static string? ParseLegacyToken(string html)
    {
        // Both patterns are built on every call; the value-attribute pattern ignores case, while
        // the callingName pattern does not.
        var attrRe = new Regex(@"value\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        var hiddenRe = new Regex(@"callingName[""']?\s*[=:]\s*[""']([^""']+)[""']");
        // Only lines that mention callingName (case-sensitive) are examined, and the first that
        // yields a non-blank value wins; e.g. <input name="callingName" value="ab12"> gives "ab12"
        // from the value attribute.
        foreach (var line in html.Split('\n'))
        {
            if (!line.Contains("callingName")) continue;
            var m = attrRe.Match(line);
            // When there is no value attribute, this falls back to callingName="…",
            // callingName='…' or callingName: "…" on the same line.
            if (!m.Success) m = hiddenRe.Match(line);
            if (m.Success && m.Groups[1].Value.Trim().Length > 0)
                return m.Groups[1].Value.Trim();
            // The last resort is the fourth piece after splitting on double quotes, which is the
            // text of the second quoted string: a "b" c "tok" gives tok.
            var parts = line.Split('"');
            if (parts.Length > 3 && parts[3].Trim().Length > 0)
                return parts[3].Trim();
        }
        return null;
    }

    /// <summary>
    /// Gives only the host name, for error messages; a URL that can't be parsed is shown whole.
    /// </summary>
    private static string Host(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}

/// <summary>The production <see cref="IWtHttp"/>, over HttpClient. No cookie container
/// and no redirects: the caller passes the cookies it wants sent.</summary>
public sealed class HttpWtHttp : IWtHttp, IDisposable
{
    /// <summary>
    /// A single client serves the instance for its whole lifetime and is released by Dispose.
    /// </summary>
    private readonly HttpClient client;

    public HttpWtHttp(string userAgent, int timeoutMs = 10000)
    {
        // Automatic redirects and cookie handling are off, so Legacy sees the login's own status
        // code and Set-Cookie headers and chooses which cookies to send.
        client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // The timeout covers the whole request; when it runs out an exception is thrown, which
            // the WtAuth callers turn into a non-definitive failure.
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
        };
        client.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
    }

    public IWtHttp.Response Post(string url, string contentType, string body, string? cookies = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8),
        };
        // Send exactly the content type asked for; JSON goes without a charset.
        req.Content.Headers.ContentType = new(contentType) { CharSet = contentType == "application/json" ? null : "utf-8" };
        return Send(req, cookies);
    }

    public IWtHttp.Response Get(string url, string? cookies = null)
        => Send(new(HttpMethod.Get, url), cookies);

    private IWtHttp.Response Send(HttpRequestMessage req, string? cookies)
    {
        // The cookies go in as one raw, unvalidated header, exactly as the caller built them.
        if (cookies is not null) req.Headers.TryAddWithoutValidation("Cookie", cookies);
        // The send is synchronous. A non-success status comes back as a code rather than an
        // exception, and the response is disposed once its body and cookies have been read.
        using var resp = client.Send(req);
        var body = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd();
        // The Set-Cookie values are copied into a list before the response is disposed; a response
        // without any gives an empty list.
        var setCookies = resp.Headers.TryGetValues("Set-Cookie", out var vals)
                         ? vals.ToList()
                         : [];
        return new((int)resp.StatusCode, body, setCookies);
    }

    public void Dispose() => client.Dispose();
}

/// <summary>
/// connect_first: "web" - fetch a web transceiver token and sign in with it,
/// calling the node on the directory address (or the profile's local address).
/// The methods are tried in the profile's order (Automatic by default).
/// </summary>
public sealed class AppAuthPlan
{
    private readonly string callsign;
    private readonly string password;
    private readonly WtAuth auth;
    private readonly Action<string> log;
    /// <summary>
    /// Receives the token's secret right after sign-in, before the options that carry the token are
    /// returned.
    /// </summary>
    private readonly Action<string> redact;
    private readonly Func<string, NodeLookup.Result> lookup;

    /// <summary>
    /// <paramref name="localAddress"/> is the profile's "connect to this network"
    /// setting: when set, the node is called there (host[:port]) instead of its
    /// directory address - for a node on the member's own network.
    /// </summary>
    public AppAuthPlan(string node, string callsign, string password, WtMethod method,
                       WtAuth auth, Action<string> log, Action<string> redact,
                       Func<string, NodeLookup.Result>? lookup = null,
                       string localAddress = "")
    {
        this.callsign = callsign;
        this.password = password;
        this.auth = auth;
        this.log = log;
        this.redact = redact;
        // Both strings are trimmed once here; an empty LocalAddress means the directory address is
        // used.
        LocalAddress = localAddress.Trim();
        Node = node.Trim();
        Method = method;
        this.lookup = lookup ?? (n => NodeLookup.Lookup(n, null, 2500));
    }

    public string LocalAddress { get; }
    public string Node { get; }
    public WtMethod Method { get; }
    /// <summary>The token the last Prepare signed in with.</summary>
    public WtToken? LastToken { get; private set; }

    /// <summary>
    /// <paramref name="only"/>: when set, that one method and nothing else -
    /// <see cref="FallbackAfterRefusal"/>'s fallback asks for it; otherwise the
    /// profile's order (Automatic unless she chose).
    /// </summary>
    public Options Prepare(string deviceType, WtMethod? only = null)
    {
        // The node must be 3 to 7 digits; anything else is a definitive failure before the
        // directory is asked.
        if (!Regex.IsMatch(Node, "^[0-9]{3,7}$"))
            throw new WtAuthException($"\"{Node}\" isn't a node number.", true);

        var n = lookup(Node);
        log($"Node {Node}: {n.Host}, {n.Note}");
        // Only a definite false stops here; when the lookup can't tell, Prepare carries on with
        // what it returned.
        if (n.Exists == false)
            throw new WtAuthException($"Node {Node} isn't in the AllStarLink directory (wrong number, or the node isn't online). Check the node number.",
                                      true);

        // The profile's local network: the same token, but the call goes to the
        // address on the member's own network. The sign-in is unchanged - only where
        // the datagrams go.
        if (LocalAddress.Length > 0)
        {
            var (h, p) = SplitHostPort(LocalAddress, n.Port);
            log($"Node {Node}: calling it on this network at {h}:{p} (the profile's local address) instead of {n.Host}.");
            n = n with { Host = h, Port = p };
        }

        // only is set by a retry after a refusal and limits this call to that single method;
        // otherwise Order expands the profile's choice.
        IReadOnlyList<WtMethod> methods = only is { } one ? [one] : auth.Order(Method);
        var token = auth.SignIn(callsign, password, Node, methods);
        // The secret is handed over before the options that carry the token leave this method.
        redact(token.Secret);
        // Recorded for FallbackAfterRefusal, which needs to know which method produced this token.
        LastToken = token;

        // Host and port come from the lookup or the local address, and the caller identity comes
        // from the token; the remaining fields are fixed values for this kind of call.
        return new Options
        {
            Host = n.Host, Port = n.Port,
            Node = Node, CalledNumber = "s",
            CallingNumber = Node,
            CallerId = token.CallingName,
            CallerIdForLog = token.LogName,
            User = "allstar-public",
            Secret = "allstar",
            RingingIsUp = true,
            NewKeyAgainOnFirstLinks = true,
            DeviceType = deviceType,
        };
    }

    /// <summary>
    /// Split "host[:port]" / "[ipv6]:port" into the host and the port, falling back
    /// to the directory's port when none (or an unreadable one) is given. A bare
    /// IPv6 with no port stays whole.
    /// </summary>
    public static (string Host, int Port) SplitHostPort(string s, int defaultPort)
    {
        // Worked cases: "[fe80::1]:4570" gives (fe80::1, 4570); "[fe80::1]" gives (fe80::1,
        // default); "fe80::1" has several colons and stays whole with the default port;
        // "host:4570" gives (host, 4570).
        s = s.Trim();
        if (s.StartsWith('['))
        {
            var close = s.IndexOf(']');
            if (close > 0)
            {
                var h = s[1..close];
                // "[ipv6]:port" - a colon right after the closing bracket, then the port.
                if (close + 2 < s.Length && s[close + 1] == ':'
                    && int.TryParse(s[(close + 2)..], out var bp) && bp is > 0 and < 65536)
                    return (h, bp);
                return (h, defaultPort);
            }
        }
        // A '[' with no closing ']' also falls through to this colon rule.
        var colon = s.LastIndexOf(':');
        // More than one colon is a bare IPv6 address, not "host:port".
        if (colon > 0 && s.IndexOf(':') == colon && int.TryParse(s[(colon + 1)..], out var port)
            && port is > 0 and < 65536)
            return (s[..colon], port);
        return (s, defaultPort);
    }

    /// <summary>
    /// The method to retry after this token was refused: with Automatic, the first
    /// method in the automatic order other than the one <see cref="LastToken"/> used;
    /// null when there is none, when nothing was signed in yet, or when the profile
    /// chose a method explicitly - an explicit choice never falls back.
    /// </summary>
    public WtMethod? FallbackAfterRefusal()
    {
        // An explicit method, or no sign-in yet, gives no fallback.
        if (Method != WtMethod.Auto || LastToken is null) return null;
        // Order is asked again here, so a date cut-over since Prepare is taken into account; e.g.
        // [AppAuth, Legacy] after an AppAuth token gives Legacy, while [AppAuth] alone gives null.
        foreach (var m in auth.Order(WtMethod.Auto))
            if (m != LastToken.Method) return m;
        return null;
    }

}
