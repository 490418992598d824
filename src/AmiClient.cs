/*
 * Opens one TCP session to a telephony server's manager interface, checks its greeting and logs
 * in, then sends text actions and reads back their replies. ConnectAsync has to succeed before any
 * other call. Every action goes through SendAsync, which holds a one-slot semaphore so only one
 * request and its reply use the socket at a time. CommandAsync wraps a console command, and
 * IlinkAsync and LinkStatsAsync build node commands on top of it. ParseLstats turns the
 * link-status lines into AmiLink records, and failures come back as null or a short reason string
 * rather than as exceptions.
 */
using System.Net.Sockets;
using System.Text;

namespace IaxTest;

/// Asterisk Manager Interface client (TCP port 5038).
public sealed class AmiClient : IDisposable
{
    private TcpClient? tcp;
    private NetworkStream? stream;
    private StreamReader? reader;
    /// <summary>
    /// Incremented atomically for each action so every request carries a distinct ActionID. It
    /// starts at zero, so the login goes out as number 1.
    /// </summary>
    private int actionId;
    // Every response comes back on the one socket, so only one exchange may
    // be in flight at a time.
    private readonly SemaphoreSlim one = new SemaphoreSlim(1, 1);

    /// <summary>
    /// True only after ConnectAsync has created the stream and while the socket still reports
    /// itself connected. Dispose makes it false.
    /// </summary>
    public bool IsConnected => tcp?.Connected == true && stream != null;
    /// What the remote end said on connect - "Asterisk Call Manager/x.y" if it
    /// really is AMI on that port.
    public string Banner { get; private set; } = "";

    /// Connects and logs in. Null on success; otherwise a short reason.
    public async Task<string?> ConnectAsync(string host, int port,
        string user, string secret, int timeoutMs = 5000)
    {
        try
        {
            tcp = new TcpClient();
            // This token bounds only the connect itself. The greeting and all later reads get
            // their own deadline from ReadLineAsync.
            using (var cts = new CancellationTokenSource(timeoutMs))
                await tcp.ConnectAsync(host, port, cts.Token);
            stream = tcp.GetStream();
            stream.ReadTimeout = timeoutMs;
            reader = new StreamReader(stream, Encoding.ASCII);

            // Asterisk says hello before anything else. If that line isn't
            // there the other end isn't AMI - and would just sit silent.
            string? hello = await ReadLineAsync(timeoutMs);
            Banner = hello ?? "";
            if (!Banner.Contains("Asterisk Call Manager", StringComparison.OrdinalIgnoreCase))
                return $"Port {port} answered, but not as Asterisk Manager (\"{Banner}\").";

            // Events: off asks the server not to push events on this session, though SendAsync
            // still skips any that do arrive.
            var (ok, _, msg) = await SendAsync(
                $"Action: Login\r\nUsername: {OneLine(user)}\r\nSecret: {OneLine(secret)}\r\nEvents: off\r\n",
                timeoutMs);
            // On a refusal, msg is the reply's Message header, and an empty one falls back to a
            // hint. SendAsync catches its own exceptions, so a login timeout also ends up here
            // rather than in the catch blocks below.
            return ok ? null
                      : "AMI login refused: " + (msg.Length > 0 ? msg
                                                 : "check the AMI user and secret") + ".";
        }
        catch (OperationCanceledException)
        {
            // Reached when the connect or the greeting read runs past timeoutMs.
            return $"No answer from {host}:{port}. Check that AMI accepts connections "
                 + "from this PC (manager.conf bindaddr/permit).";
        }
        catch (SocketException ex)
        {
            return $"Can't reach {host}:{port} ({ex.SocketErrorCode}). "
                 + "Check manager.conf bindaddr/permit and the firewall.";
        }
        catch (Exception ex)
        {
            return "AMI error: " + ex.Message;
        }
    }

    // A value may not carry line breaks into the headers: they would start new ones.
    private static string OneLine(string? s) => (s ?? "").Replace("\r", "").Replace("\n", "");

    // Every read gets its own deadline. Without this, one stuck ReadLineAsync
    // holds the semaphore below forever, and every later query queues up
    // behind it.
    private async Task<string?> ReadLineAsync(int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        return await reader!.ReadLineAsync(cts.Token);
    }

    private async Task<(bool, List<string>, string)> SendAsync(string headers, int timeoutMs = 5000)
    {
        // Checked before the semaphore is taken, so a client that is not connected never waits.
        if (stream == null || reader == null) return (false, new(), "not connected");
        await one.WaitAsync();
        try
        {
            string mine = $"allstardesktop{Interlocked.Increment(ref actionId)}";
            // A reply that names another action's ID answers an earlier one whose deadline ran out.
            bool Other(string l) => l.StartsWith("ActionID:", StringComparison.OrdinalIgnoreCase) && l[9..].Trim() != mine;
            // The header block ends with a blank line, two CRLFs in a row, which is what marks the
            // end of an action.
            byte[] data = Encoding.ASCII.GetBytes(headers + $"ActionID: {mine}\r\n\r\n");
            await stream.WriteAsync(data);

            // Read to the end of this action's response, skipping any events
            // that arrive on this socket in between, and any late reply to an earlier action.
            var lines = new List<string>();
            string message = "";
            while (true)
            {
                string? line = await ReadLineAsync(timeoutMs);
                if (line == null) return (false, new(), "connection closed");
                // Blank lines between messages are skipped until a response header turns up.
                if (line.Length == 0) continue;

                // Not ours: an event this socket is catching.
                if (line.StartsWith("Event:", StringComparison.OrdinalIgnoreCase))
                {
                    do { line = await ReadLineAsync(timeoutMs); }
                    while (!string.IsNullOrEmpty(line)); // an event runs to its blank line
                    continue;
                }

                lines.Clear();
                message = "";
                bool other = false;
                // The first line decides the shape of the reply: Follows brings a free-form body
                // closed by --END COMMAND--, and anything else is key: value headers.
                bool follows = line.StartsWith("Response: Follows", StringComparison.OrdinalIgnoreCase);
                bool ok = follows ||
                          line.StartsWith("Response: Success", StringComparison.OrdinalIgnoreCase);
                // No "Response: Follows" means no body - "Response: Error" and
                // anything else comes back with "Message:" alone, up to a blank line.
                if (!follows)
                {
                    while (true)
                    {
                        line = await ReadLineAsync(timeoutMs);
                        if (line == null) break;
                        other |= Other(line);
                        // line[7..] drops the seven characters of "Output:", so "Output:  Usage:
                        // x" becomes "Usage: x" once TrimStart has run.
                        if (line.StartsWith("Output:", StringComparison.OrdinalIgnoreCase))
                            lines.Add(line[7..].TrimStart());
                        else if (line.StartsWith("Message:", StringComparison.OrdinalIgnoreCase))
                            message = line[8..].Trim();
                        else if (line.Length == 0) break;
                    }
                    if (other) continue;
                    // A usage text in the output means the command wasn't
                    // accepted, even if the response claimed success.
                    if (ok && Usage(lines))
                        ok = false;
                    // For example, "Response: Success" followed by "Output: Usage: rpt ..." comes
                    // back as (false, ["Usage: rpt ..."], "").
                    return (ok, lines, message);
                }

                while (true)
                {
                    line = await ReadLineAsync(timeoutMs);
                    if (line == null) break;
                    other |= Other(line);
                    if (line.Contains("--END COMMAND--"))
                    {
                        // The body can arrive glued to its delimiters' lines
                        // rather than on clean ones of its own.
                        string head = line[..line.IndexOf("--END COMMAND--", StringComparison.Ordinal)];
                        if (head.Trim().Length > 0) lines.Add(head);
                        // The reply is drained up to its blank line so the next action starts
                        // reading at a fresh response.
                        do { line = await ReadLineAsync(timeoutMs); }
                        while (!string.IsNullOrEmpty(line)); // AMI terminator
                        break;
                    }
                    // The header lines of a Follows reply are dropped so that only the command
                    // output is returned.
                    if (line.StartsWith("ActionID:", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("Privilege:", StringComparison.OrdinalIgnoreCase))
                        continue;
                    lines.Add(line);
                }
                if (other) continue;
                // A usage text is a refusal here too, as an old server's rejected command gives.
                return (!Usage(lines), lines, message);
            }
        }
        catch (Exception ex) { return (false, new(), ex.Message); }
        finally { one.Release(); }
    }

    // A usage text in a command's output means the server didn't accept the command.
    private static bool Usage(List<string> lines) =>
        lines.Any(o => o.StartsWith("Usage:", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Line breaks are stripped from the command so it can't start extra headers. The call uses
    /// SendAsync's default 5000 ms deadline.
    /// </summary>
    public Task<(bool, List<string>, string)> CommandAsync(string command) =>
        SendAsync($"Action: Command\r\nCommand: {OneLine(command)}\r\n");

    /// Node numbers: one to eight digits.
    private static bool ValidNode(string s) =>
        s.Length is > 0 and <= 8 && s.All(char.IsDigit);

    public async Task<string?> IlinkAsync(string myNode, int mode, string target)
    {
        // Both node numbers are checked before they are put into the console command, so "2000 1"
        // or "" is refused. The mode is an int and needs no check.
        if (!ValidNode(myNode) || !ValidNode(target)) return "Node numbers must be digits only.";
        var (ok, body, message) = await CommandAsync($"rpt cmd {myNode} ilink {mode} {target}");
        // The first output line is preferred over the Message header as the reason.
        return ok ? null : "Node refused the command: " + (body.FirstOrDefault() ?? message);
    }

    /// The link membership of a node: one AmiLink per link. Null if the node
    /// can't be asked - a bad node number, not connected to AMI, or the call
    /// failed - which a caller must read as "can't say".
    public async Task<List<AmiLink>?> LinkStatsAsync(string myNode)
    {
        if (!ValidNode(myNode)) return null;
        var (ok, body, _) = await CommandAsync("rpt lstats " + myNode);
        // ok is false when the server said Error, when the output held a usage text, or when the
        // exchange failed, and all of these give null.
        return ok ? ParseLstats(body) : null;
    }

    /// `rpt lstats` body lines: NODE PEER RECV DIRECTION CONNECTTIME [MODE].
    public static List<AmiLink> ParseLstats(IEnumerable<string> lines)
    {
        var links = new List<AmiLink>();
        foreach (var line in lines)
        {
            // Splitting on runs of spaces lets column padding of any width work.
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Header, rule, and any prompt/help lines lack the shape itself:
            // NODE PEER RECV DIRECTION CONNECTTIME [MODE].
            if (f.Length < 5 || f[0] == "NODE" || f[0].StartsWith("----")) continue;
            // The direction must be IN or OUT, which rejects stray lines that merely happen to
            // have five or more words.
            if (f[3] != "IN" && f[3] != "OUT") continue;
            // HHH:MM:SS, with any fourth field dropped.
            string elapsed = f[4];
            // For example, "000:01:02:03" becomes "000:01:02", while "000:01:02" is kept as it is.
            var parts = elapsed.Split(':');
            if (parts.Length == 4)
                elapsed = $"{parts[0]}:{parts[1]}:{parts[2]}";
            // RECV (f[2]) is not kept, and MODE is empty when the line has only five fields.
            links.Add(new AmiLink(f[0], f[1], f[3], elapsed, f.Length > 5 ? f[5] : ""));
        }
        return links;
    }

    public void Dispose()
    {
        // Logoff is best effort: an error from a socket that is closed or was never opened is
        // swallowed, so these steps don't throw.
        try { stream?.Write(Encoding.ASCII.GetBytes("Action: Logoff\r\n\r\n")); }
        catch { }
        try { tcp?.Dispose(); }
        catch { }
        // Once the fields are nulled, IsConnected is false and SendAsync answers "not connected".
        tcp = null; stream = null; reader = null;
    }
}
