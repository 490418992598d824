/*
 * STAND-IN for the node network: the node manager interface (AMI) of the nodes NodeNet serves,
 * over TCP. It greets, checks Login against the node-manager logins in world.json, and runs the
 * console commands the client sends: "rpt lstats N" as an lstats table (a usage text for a node
 * the login doesn't manage) and "rpt cmd N ilink 3|2|1 T", which links, monitors or unlinks T, so
 * the link lists the nodes send change with it. Logoff says goodbye and closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NodeNet;

public sealed class AmiServer
{
    private readonly TcpListener listener;
    private readonly World world;
    private readonly IaxNode iax;

    public AmiServer(IPEndPoint at, World world, IaxNode iax)
    {
        listener = new TcpListener(at);
        this.world = world; this.iax = iax;
    }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true) { var c = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => ServeAsync(c)); }
        });
    }

    private async Task ServeAsync(TcpClient client)
    {
        var who = client.Client.RemoteEndPoint?.ToString() ?? "?";
        NetLog.Line("AMI", $"{who} connected");
        try
        {
            using var _ = client;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            async Task Send(string s) => await stream.WriteAsync(Encoding.ASCII.GetBytes(s));
            // The greeting always names version 5.0.2 in this stub, whereas a real Asterisk server
            // sends the AMI version of its own build.
            await Send("Asterisk Call Manager/5.0.2\r\n");
            List<string>? managed = null;
            while (true)
            {
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    if (line.IndexOf(':') is var k and > 0) h[line[..k].Trim()] = line[(k + 1)..].Trim();
                if (line == null) break;
                if (h.Count == 0) continue;
                var id = h.TryGetValue("ActionID", out var a) ? $"ActionID: {a}\r\n" : "";
                var action = h.GetValueOrDefault("Action", "");
                if (action.Equals("Login", StringComparison.OrdinalIgnoreCase))
                {
                    var m = world.Managed(h.GetValueOrDefault("Username", ""), h.GetValueOrDefault("Secret", ""));
                    managed = m.Count > 0 ? m : null;
                    NetLog.Line("AMI", $"{who} Login as \"{h.GetValueOrDefault("Username")}\": {(managed != null ? "accepted (manages " + string.Join(",", m) + ")" : "refused")}");
                    await Send(managed != null ? $"Response: Success\r\n{id}Message: Authentication accepted\r\n\r\n"
                                               : $"Response: Error\r\n{id}Message: Authentication failed\r\n\r\n");
                }
                else if (action.Equals("Logoff", StringComparison.OrdinalIgnoreCase))
                {
                    NetLog.Line("AMI", $"{who} Logoff");
                    await Send($"Response: Goodbye\r\n{id}Message: Thanks for all the fish.\r\n\r\n");
                    break;
                }
                else if (managed == null)
                    await Send($"Response: Error\r\n{id}Message: Permission denied\r\n\r\n");
                else if (action.Equals("Command", StringComparison.OrdinalIgnoreCase))
                {
                    var command = h.GetValueOrDefault("Command", "");
                    var output = Run(command, managed);
                    NetLog.Line("AMI", $"{who} Command \"{command}\": {output.Count} output lines{(output.Count > 0 && output[0].StartsWith("Usage") ? " (usage)" : "")}");
                    await Send($"Response: Success\r\n{id}Message: Command output follows\r\n"
                               + string.Concat(output.Select(o => $"Output: {o}\r\n")) + "\r\n");
                }
                else await Send($"Response: Error\r\n{id}Message: Invalid/unknown command\r\n\r\n");
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        NetLog.Line("AMI", $"{who} closed");
    }

    private List<string> Run(string command, List<string> managed)
    {
        var w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 3 && w[0] == "rpt" && w[1] == "lstats" && managed.Contains(w[2])) return Lstats(w[2]);
        if (w.Length == 6 && w[0] == "rpt" && w[1] == "cmd" && w[3] == "ilink" && managed.Contains(w[2]) && w[4] is "1" or "2" or "3")
        {
            string node = w[2], target = w[5];
            string what = w[4] == "1" ? (world.RemoveLink(node, target) ? "unlinked" : "was not linked")
                : world.Served(target) is not { NodeLinks: true } || target == node ? "not linked: no such node takes links"
                : world.AddLink(node, target, w[4] == "3" ? 'T' : 'R') ? (w[4] == "3" ? "linked" : "monitoring") : "already linked";
            NetLog.Line("AMI", $"node {node} ilink {w[4]} {target}: {what}");
            return [];
        }
        return w.Length > 1 && w[0] == "rpt" && w[1] is "lstats" or "cmd"
            ? [w[1] == "lstats" ? "Usage: rpt lstats <nodename>" : "Usage: rpt cmd <nodename> <cmd-name> <cmd-index> <cmd-args>"]
            : [$"No such command '{command}' (type 'core show help {command}' for other possible commands)"];
    }

    /// <summary>NODE PEER RECONNECTS DIRECTION CONNECTTIME STATE: the node's links, then its users.</summary>
    private List<string> Lstats(string node)
    {
        static string Row(string n, string peer, string dir, DateTime since, string state)
        {
            var t = DateTime.UtcNow - since;
            // The RECONNECTS column is always 0 in this stub, whereas app_rpt reports how many
            // times each link has actually reconnected.
            return $"{n,-10}{peer,-22}{"0",-12}{dir,-11}{$"{(int)t.TotalHours:000}:{t.Minutes:00}:{t.Seconds:00}",-20}{state}";
        }
        var rows = new List<string>
        {
            $"{"NODE",-10}{"PEER",-22}{"RECONNECTS",-12}{"DIRECTION",-11}{"CONNECT TIME",-20}CONNECT STATE",
            $"{"----",-10}{"----",-22}{"----------",-12}{"---------",-11}{"------------",-20}-------------",
        };
        foreach (var l in world.LinksOf(node))
        {
            var other = l.From == node ? l.To : l.From;
            rows.Add(Row(other, world.Registration(other)?.Ip.ToString() ?? "0.0.0.0", l.From == node ? "OUT" : "IN", l.Since, "ESTABLISHED"));
        }
        foreach (var u in iax.UsersOn(node)) rows.Add(Row(u.Caller, u.Ip.ToString(), "IN", u.Since, "ESTABLISHED"));
        return rows;
    }
}
