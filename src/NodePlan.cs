/*
 * Wraps a NodeRegistrar with the steps a node-to-node link needs and turns the outcome into
 * Options for the call. Prepare runs the address check and passes the probed address to
 * OtherDeviceWarning once per instance. It then registers without a second check, validates the
 * target and looks it up. Refresh re-registers on its own. The local UDP port is fixed at
 * construction, so the probe, every registration and the link all share it. Lookup and clock are
 * delegates so directory answers and time can be substituted.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace IaxTest;

/// <summary>
/// Prepares a link from this PC's node to another node. It checks the address AllStarLink
/// sees for us and, once, warns when another device recently registered the node. It then
/// registers and looks up the target in the AllStarLink directory. The result is the
/// options for a `radio` call to that node.
/// </summary>
public sealed class NodePlan
{
    private readonly NodeRegistrar registrar;
    private readonly string deviceType;
    private readonly Action<string> log;
    private readonly Func<string, NodeLookup.Result> lookup;
    private readonly Func<DateTime> utcNow;

    /// <summary>
    /// Set before the warning is computed, so even a failed lookup or a declined prompt is never
    /// repeated by this instance.
    /// </summary>
    private bool otherDeviceChecked;

    public string Node { get; }
    public int LocalPort { get; }
    public NodeRegistrar.Result Last { get; private set; }   // updated by every registration

    public NodePlan(string node, string password, IWtHttp http, string deviceType,
        Action<string> log, int localPort = 0, Func<int, string> probe = null,
        Func<string, NodeLookup.Result> lookup = null, Func<DateTime> utcNow = null)
    {
        Node = node.Trim();
        this.deviceType = deviceType;
        this.log = log;
        this.lookup = lookup ?? (n => NodeLookup.Lookup(n, null, 2500));
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Zero or a negative value asks PickPort for a free port.
        LocalPort = localPort > 0 ? localPort : PickPort();
        registrar = new NodeRegistrar(Node, password, http, log, probe);
    }

    private static int PickPort()
    {
        // Binding port 0 lets the OS choose a free port. The socket is disposed on return, so the
        // number is only known to be free at that moment.
        using var u = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
        return ((System.Net.IPEndPoint)u.Client.LocalEndPoint).Port;
    }

    /// <summary>Warning text when the node was last registered from another address within
    /// the last 5 minutes. The server keeps one address per node, so the next registration
    /// overwrites theirs and takes the node number away from them. null when no warning
    /// applies.</summary>
    public string OtherDeviceWarning(string ourIp)
    {
        // Without a probed address there is nothing to compare against, so no warning is given.
        if (ourIp == null) return null;
        NodeLookup.Result look;
        try { look = lookup(Node); }
        catch { return null; }   // no answer means no warning
        // The directory entry's IP and RT text fields drive the check. A missing or empty IP, or
        // one equal to ours, means no other device.
        if (!look.Txt.TryGetValue("IP", out var ip) || ip.Length == 0 || ip == ourIp) return null;
        // RT must parse exactly in the given pattern and is read as UTC; any other format
        // suppresses the warning.
        if (!look.Txt.TryGetValue("RT", out var rt)
            || !DateTime.TryParseExact(rt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var rtUtc))
            return null;
        var age = utcNow() - rtUtc;
        // An RT 90 s in the past gives a warning reading "90 s ago", while one 6 minutes old gives
        // none. Up to 5 minutes in the future still warns, with the seconds clamped to 0.
        if (age > TimeSpan.FromMinutes(5) || age < TimeSpan.FromMinutes(-5)) return null;  // too old, or the clocks disagree
        return $"Node {Node} was registered from another address ({ip}) {Math.Max(0, (int)age.TotalSeconds)} s ago. " +
               "Another device (AllStar Mobile, another PC) may be using this node number. Only one can hold it at a time: linking here takes it over. Go ahead?";
    }

    /// <summary>Runs the address check, warns once about another device holding the node,
    /// registers, and looks up the target. Returns the link options. Throws WtAuthException
    /// with a user-viewable message when registration fails, the user declines, or the
    /// target is invalid or not in the directory.</summary>
    public Options Prepare(string target, Func<string, bool> confirm = null)
    {
        var probedIp = registrar.Check(LocalPort);
        if (!otherDeviceChecked)
        {
            otherDeviceChecked = true;
            var warn = OtherDeviceWarning(probedIp);
            if (warn != null)
            {
                log($"Node {Node}: {warn}");
                // With no confirm delegate the warning is only logged and linking goes ahead.
                if (confirm != null && !confirm(warn))
                    throw new WtAuthException("Not linked: node " + Node + " is in use on another device.", true);
            }
        }
        // Reuses the check just run above instead of probing twice.
        var reg = registrar.Register(LocalPort, withCheck: false);
        Last = reg;
        // Registration comes before target validation, so a bad target still leaves the node
        // registered and Last updated.
        if (!reg.Registered) throw new WtAuthException(reg.Message, reg.Refused);

        var t = target.Trim();
        // Requires one to seven ASCII digits after trimming; an empty string is rejected here too.
        if (!Regex.IsMatch(t, "^[0-9]{1,7}$")) throw new WtAuthException("Type the node to link to.", true);
        if (t == Node) throw new WtAuthException("That's this PC's own node number; type another node to link to.", true);
        var look = lookup(t);
        log($"Link target {t}: {look.Host}, {look.Note}");
        // Only an Exists equal to false blocks the link; otherwise the host and port the lookup
        // returned are used.
        if (look.Exists == false) throw new WtAuthException(
            "Node " + t + " isn't in the AllStarLink directory (wrong number, or the node isn't online).", true);

        // The local node is the calling number and the target the called one, under user radio
        // with an empty secret, reusing the registered LocalPort.
        return new Options
        {
            Host = look.Host, Port = look.Port,
            Node = t, CalledNumber = t, CallingNumber = Node,
            CallerId = "", User = "radio", Secret = "",
            NodeLink = true, ForceCallToken = true, LocalPort = LocalPort, DeviceType = deviceType,
        };
    }

    /// <summary>Re-registers from the same port, without a new address check.</summary>
    public void Refresh()
    {
        // Failures are logged instead of thrown, and Last still records them.
        var reg = registrar.Register(LocalPort, withCheck: false);
        Last = reg;
        if (!reg.Registered) log($"Node {Node}: registration refresh failed: {reg.Message}");
    }
}
