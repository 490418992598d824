/*
 * Registers a node number with the AllStarLink register server through an injected HTTP client,
 * and compares the server's view of this PC with the address its IAX packets arrive from. Register
 * can run Check first. Check calls the probe delegate (ProbeUdp by default) and stores the parsed
 * address and port in LastIaxIp and lastIaxPort. DoRegister then posts BuildBody's JSON, using the
 * probed port when one is known, and turns ParseReply's fields into a Result. lastRegisteredIp
 * carries over between calls so that quiet refreshes log only when the registered address changes,
 * and callers passing withCheck false reuse whatever the previous Check stored.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace IaxTest;

/// <summary>
/// Registers a node with AllStarLink's register server, so this PC is reachable as that node.
///
/// The request is a JSON POST authenticated with the node number and the node's password.
/// A reply looks like
/// `{"result":"Node 12345 successfully registered from IP Address 203.0.113.10","ipaddr":"203.0.113.10","port":"50642","refresh":"120",...}`.
/// Re-register every `refresh` seconds or the listing goes stale.
///
/// Before registering, the registrar can ask AllStarLink which address and port its IAX
/// packets arrive from. It does this with a ping to conntest-west1/2.allstarlink.org:4569.
/// </summary>
public sealed class NodeRegistrar
{
    private readonly string node;
    private readonly string password;
    private readonly IWtHttp http;
    private readonly Action<string> log;

    /// <summary>The register server's URL.</summary>
    private readonly string url;

    /// <summary>How we ask AllStarLink our IAX host and port. Swappable so tests can run
    /// offline.</summary>
    private readonly Func<int, string> probe;

    /// <summary>Null until Check has run, or when the check got no answer.</summary>
    public string LastIaxIp { get; private set; }

    /// <summary>
    /// Set only after a successful registration; DoRegister compares against it to decide whether a
    /// quiet registration still logs its line.
    /// </summary>
    private string lastRegisteredIp;
    /// <summary>
    /// Paired with LastIaxIp: Check sets both together from one reply and clears both when the
    /// probe gets no answer.
    /// </summary>
    private int? lastIaxPort;

    public NodeRegistrar(string node, string password, IWtHttp http, Action<string> log,
        Func<int, string> udpProbe = null, string url = "https://register.allstarlink.org/")
    {
        this.node = node;
        this.password = password;
        this.http = http;
        this.log = log;
        this.url = url;
        // The default runs ProbeUdp with its 3000 ms timeout, while a substitute delegate replaces
        // the whole network exchange.
        probe = udpProbe ?? (p => ProbeUdp(p));
    }

    /// <summary>Optionally runs the address check, then registers.</summary>
    public Result Register(int localPort, bool withCheck = true)
    {
        // With the check skipped, the values from the last Check are reused, so a refresh keeps
        // advertising the probed external port instead of the local one. quiet is the inverse of
        // withCheck, so only unchecked registrations can suppress the log line.
        if (withCheck) Check(localPort);
        var r = DoRegister(localPort, LastIaxIp, lastIaxPort, quiet: !withCheck);
        // A failed attempt leaves the previous address in place, so the next quiet success still
        // compares against the last good one.
        if (r.Registered) lastRegisteredIp = r.RegisteredIp;
        return r;
    }

    /// <summary>The AllStarLink hosts asked, in order, for the address and port our IAX2
    /// packets arrive from.</summary>
    public static readonly string[] ProbeHosts =
        ["conntest-west1.allstarlink.org", "conntest-west2.allstarlink.org"];

    /// <summary>
    /// Anchored at both ends: the trimmed reply must be exactly four dot-separated groups of one to
    /// three digits, a colon and one to five digits, with nothing else.
    /// </summary>
    private static readonly Regex ProbeReply = new(@"^\d{1,3}(\.\d{1,3}){3}:\d{1,5}$");

    /// <summary>Sends "ping" from <paramref name="localPort"/> and returns the "ip:port"
    /// reply, or null if nothing answers (offline, 4569 blocked, port busy).
    /// The hosts are tried in order until one answers.</summary>
    public static string ProbeUdp(int localPort, int timeoutMs = 3000)
    {
        foreach (var host in ProbeHosts)
        {
            try
            {
                // Only an IPv4 address is used, and a host without one is skipped. Any exception
                // in this block, whether from DNS or from binding, is swallowed by the outer catch
                // and the next host is tried.
                var ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip == null) continue;
                // The probe binds the same localPort that IAX will use, so the reply reports the
                // mapping the network gives that port. If the port is already bound, the
                // constructor throws and this host is abandoned.
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, localPort));
                var ping = Encoding.ASCII.GetBytes("ping");
                udp.Send(ping, ping.Length, new IPEndPoint(ip, 4569));
                // There is one deadline per host, and each receive gets only the time that is
                // left. Ignored stray packets therefore cannot stretch the wait past timeoutMs.
                var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    udp.Client.ReceiveTimeout = left;
                    IPEndPoint from = null;
                    byte[] b;
                    // A receive timeout surfaces as SocketException; it ends the wait for this
                    // host only, not the whole method.
                    try { b = udp.Receive(ref from); }
                    catch (SocketException) { break; }
                    // Packets from any other sender are dropped and the loop keeps waiting for the
                    // probed host.
                    if (!from.Address.Equals(ip)) continue;
                    var s = Encoding.UTF8.GetString(b).Trim();
                    if (!ProbeReply.IsMatch(s)) continue;
                    return s;
                }
            }
            catch { }
        }
        // Reached only when every host failed, timed out or sent nothing that matched ProbeReply.
        return null;
    }

    /// <summary>Asks AllStarLink which address and port it sees for <paramref name="localPort"/>,
    /// logs the answer and returns the address, or null when nothing answered.</summary>
    public string Check(int localPort)
    {
        var reply = probe(localPort);
        // ParseIpPort splits at the last colon, so a reply of ADDR:50642 stores ADDR and 50642.
        if (reply != null)
        {
            (LastIaxIp, lastIaxPort) = ParseIpPort(reply);
        }
        else
        {
            LastIaxIp = null;
            lastIaxPort = null;
        }
        log(reply == null
            ? $"Node {node}: the IAX address check got no answer (conntest-west1/2.allstarlink.org:4569)."
            : $"Node {node}: IAX address check: AllStarLink sees link port {localPort} as {LastIaxIp}:{lastIaxPort}.");
        return LastIaxIp;
    }

    /// <summary>POSTs the registration, and says plainly when AllStarLink won't have it.
    /// <paramref name="quiet"/> drops the "Registered as .." line when the registered address
    /// is unchanged since the last registration.</summary>
    private Result DoRegister(int localPort, string iaxIp, int? iaxPort, bool quiet)
    {
        // Advertises the externally seen port when the check found one, and the bound local port
        // otherwise. For example, local 4570 seen as 50642 registers port 50642.
        var port = iaxPort ?? localPort;
        IWtHttp.Response resp;
        // Any exception from the HTTP client becomes a non-registered Result instead of
        // propagating.
        try { resp = http.Post(url, "application/json", BuildBody(node, password, port)); }
        catch (Exception e)
        {
            var m = $"Can't reach register.allstarlink.org ({e.Message})";
            log($"Node {node}: {m}");
            return new Result(false, null, null, iaxIp, iaxPort, null, m);
        }
        var rep = ParseReply(resp.Body);
        // A 2xx status is not enough on its own: a body that doesn't start with '{' after trimming
        // also counts as refused.
        if (resp.Code is < 200 or > 299 || rep is null)
        {
            var m = $"Registration refused (HTTP {resp.Code}{(rep is null ? ", unexpected reply" : "")})";
            log($"Node {node}: {m}");
            return new Result(false, null, null, iaxIp, iaxPort, null, m);
        }
        var (ok, rip, rport, refresh) = rep;
        // A well-formed reply without the success phrase sets Refused. The transport and HTTP
        // failures above leave Refused false, which keeps the two kinds of failure
        // distinguishable.
        if (!ok)
        {
            log($"Node {node}: registration not accepted (the reply had no \"successfully registered\").");
            return new Result(false, rip, rport, iaxIp, iaxPort, refresh,
                $"AllStarLink didn't accept the registration for {node}. Check the node number and its node password (allstarlink.org > Portal > Node Settings; it isn't your portal login).", Refused: true);
        }
        string msg;
        // Picks one of three messages: the probe had no result, the probe agrees with the register
        // server, or web traffic and IAX traffic are seen from different addresses.
        if (iaxIp == null)
            msg = $"Registered as {rip}:{rport ?? port} (the IAX address check couldn't run).";
        else if (iaxIp == rip)
            msg = $"Registered as {rip}:{rport ?? port}; links from this PC will come from that address.";
        else
            msg = $"Registered. AllStarLink sees this network as {rip} for the web and {iaxIp} for links. Nodes may refuse " +
                  $"links for a minute or two until they catch up.";
        // Non-quiet registrations always log. Quiet ones log only when the registered address
        // differs from the last successful one.
        if (!quiet || rip != lastRegisteredIp)
            log($"Node {node}: {msg}{(refresh is { } r ? $" (refresh {r} s)" : "")}");
        return new Result(true, rip, rport, iaxIp, iaxPort, refresh, msg);
    }

    public static string BuildBody(string node, string password, int port)
    {
        var n = WtAuth.JsonEscape(node);
        var p = WtAuth.JsonEscape(password);
        // Assembled by hand, not serialized: node and password go through JsonEscape and the port
        // is written as a bare number. The node number serves as both the key under nodes and its
        // node value, and remote is fixed at 0.
        return "{\"port\":" + port + ",\"data\":{\"nodes\":{\"" + n + "\":{\"node\":\"" + n + "\",\"passwd\":\"" + p + "\",\"remote\":0}}}}";
    }

    /// <summary>{"result":"Node 12345 successfully registered from IP Address 203.0.113.10",
    /// "ipaddr":"203.0.113.10","port":"50642","refresh":"120",...}</summary>
    public static Reply ParseReply(string body)
    {
        var s = body.Trim();
        // Anything not starting with '{' after trimming returns null, which DoRegister reports as
        // an unexpected reply.
        if (!s.StartsWith('{')) return null;
        string ip = Regex.Match(s, "\"ipaddr\"\\s*:\\s*\"([^\"]+)\"") is { Success: true } im ? im.Groups[1].Value : null;
        // The optional quote lets both "50642" and a bare 50642 match, and the first "port" key
        // found in the text wins. refresh is read the same way.
        int? port = Regex.Match(s, "\"port\"\\s*:\\s*\"?(\\d+)") is { Success: true } pm ? int.Parse(pm.Groups[1].Value) : null;
        int? refresh = Regex.Match(s, "\"refresh\"\\s*:\\s*\"?(\\d+)") is { Success: true } fm ? int.Parse(fm.Groups[1].Value) : null;
        // Ok comes from a case-insensitive search of the whole body for the success phrase, not
        // from any parsed field.
        return new Reply(s.Contains("successfully registered", StringComparison.OrdinalIgnoreCase), ip, port, refresh);
    }

    /// <summary>Outcome of one registration attempt.</summary>
    public sealed record Result(
        bool Registered,
        string RegisteredIp,
        int? RegisteredPort,
        string IaxIp,
        int? IaxPort,
        int? RefreshS,
        string Message,
        bool Refused = false)
    {
        /// <summary>Registered AND the IAX address check agrees with the register server's
        /// view of us, so a link from this PC's IAX port comes from the registered address.</summary>
        public bool LinksShouldWork
            => Registered && (IaxIp is null || IaxIp == RegisteredIp);
    }

    /// <summary>
    /// A Reply can be Ok with null Ip, Port or Refresh when the phrase is present but those keys
    /// are missing.
    /// </summary>
    public sealed record Reply(bool Ok, string Ip, int? Port, int? Refresh);

    public static (string Ip, int? Port) ParseIpPort(string s)
    {
        var t = s.Trim();
        var k = t.LastIndexOf(':');
        // With no colon, or a colon only at the start, the trimmed text is returned as the address
        // (null if it is empty) and the port is null. A non-numeric port also gives null, so
        // ADDR:x yields (ADDR, null).
        if (k <= 0) return (t.Length > 0 ? t : null, null);
        return (t[..k], int.TryParse(t[(k + 1)..], out var v) ? v : null);
    }
}
