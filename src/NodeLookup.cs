/*
 * Resolves a node's port by building DNS queries by hand, sending each over UDP to port 53, and
 * parsing the replies without a resolver library. Lookup goes through up to three servers. For
 * each one it sends an SRV query, then a TXT query, through Query, which chains BuildQuery, a send
 * and receive, and ParseAnswers. ParseSrvPort and TxtStrings pull data from the answer records,
 * and ParseTxt splits the TXT strings into fields. The port comes from SRV first, then the TXT PT
 * field, then 4569. The result also says whether the node looks registered.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IaxTest;

/// <summary>The "look up node" recipe the GUI's Host field runs before a connect:
/// <c>&lt;number&gt;.nodes.allstarlink.org</c>, its SRV record at <c>_iax._udp.</c>
/// first, the TXT <c>PT=</c> field as the fallback, 4569 otherwise.</summary>
public static partial class NodeLookup
{
    /// <summary>
    /// These are the standard DNS record type codes, used both in queries and to filter answer
    /// records.
    /// </summary>
    public const int TYPE_TXT = 16;
    public const int TYPE_SRV = 33;

    /// <summary>The node's DNS name. Whitespace around the number is the
    /// operator's typo, tolerated.</summary>
    public static string HostFor(string node) =>
        node.Trim() + ".nodes.allstarlink.org";

    /// <summary>Resolve <paramref name="node"/> through <paramref name="dnsServers"/>
    /// (the system DNS by default, at most three servers tried). SRV
    /// <c>_iax._udp.host</c> first: its port is the answer. Failing that the TXT
    /// <c>PT=</c>; failing both, 4569.</summary>
    public static Result Lookup(string node, IReadOnlyList<IPAddress>? dnsServers = null,
        int timeoutMs = 2500)
    {
        var host = HostFor(node);
        var servers = dnsServers ?? SystemDnsServers();
        string srvFail = "no DNS server";
        // A failed SRV query, such as a timeout, moves on to the next server. srvFail keeps only
        // the most recent failure message.
        foreach (var server in servers.Take(3))
        {
            try
            {
                var srv = Query("_iax._udp." + host, TYPE_SRV, server, timeoutMs)
                    .Select(ParseSrvPort).FirstOrDefault(p => p.HasValue);
                bool txtOk = false;
                List<string> strs;
                // The TXT query fails on its own, so a good SRV answer from this server is not
                // lost. txtOk tells a real empty answer apart from a failure.
                try
                {
                    strs = Query(host, TYPE_TXT, server, timeoutMs)
                        .SelectMany(TxtStrings).ToList();
                    txtOk = true;
                }
                catch { strs = new List<string>(); }
                var txt = ParseTxt(strs);
                int? txtPort = txt.TryGetValue("PT", out var pt) && int.TryParse(pt, out var tp)
                    && tp >= 1 && tp <= 65535 ? tp : null;
                // With no SRV answer and a TXT field of PT=4570, the port is 4570; a PT outside 1
                // to 65535 or not a number is ignored.
                int port = srv ?? txtPort ?? 4569;
                string note = srv.HasValue ? $"SRV from {server}: port {srv}"
                    : txtPort.HasValue ? $"no SRV; TXT from {server}: port {txtPort}"
                    : $"no SRV or TXT port from {server}; using 4569";
                // Registration is false only when there is no SRV port and the TXT query worked
                // but returned no strings. It is null when the TXT query failed as well. It is
                // true whenever SRV or any TXT string was found, even one without PT.
                bool? registered = srv is null && strs.Count == 0
                    ? (txtOk ? false : null)
                    : true;
                if (registered == false)
                    note = $"no SRV or TXT record from {server}: node not registered";
                return new Result(host, port, txt, note, registered);
            }
            catch (Exception ex) { srvFail = $"{server}: {ex.Message}"; }
        }
        // This is reached when there were no servers, or when every server tried threw on its SRV
        // query.
        return new Result(host, 4569, new Dictionary<string, string>(), "DNS lookup failed (" + srvFail + "); using port 4569", null);
    }

    /// <summary>DNS servers of the interfaces that are up, loopback and IPv6
    /// site-local ones left out, IPv4 first.</summary>
    public static IReadOnlyList<IPAddress> SystemDnsServers()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var dns in nic.GetIPProperties().DnsAddresses)
                {
                    // Contains removes duplicates, because several interfaces often report the
                    // same server.
                    if (list.Contains(dns)) continue;
                    if (dns.AddressFamily == AddressFamily.InterNetworkV6 && dns.IsIPv6SiteLocal) continue;
                    list.Add(dns);
                }
            }
        }
        catch { }
        // OrderBy is a stable sort, so IPv4 servers come first and each family keeps its discovery
        // order.
        return list.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToList();
    }

    /// <summary>
    /// The regex splits only at whitespace that comes before a 2 to 4 letter key and "=", so a
    /// value may hold spaces. "AB=1 PT=4570" becomes "AB=1" and "PT=4570".
    /// </summary>
    [GeneratedRegex(@"\s+(?=[A-Za-z]{2,4}=)")]
    private static partial Regex FieldSplit();

    /// <summary>KEY=value fields of the TXT strings, keys upper-cased.</summary>
    public static Dictionary<string, string> ParseTxt(IEnumerable<string> strings)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in strings)
        {
            foreach (var field in FieldSplit().Split(s.Trim()))
            {
                int eq = field.IndexOf('=');
                // Fields with no "=" or with nothing before it are skipped, and a later duplicate
                // key overwrites an earlier one.
                if (eq > 0)
                    fields[field.Substring(0, eq).ToUpperInvariant()] = field.Substring(eq + 1).Trim();
            }
        }
        return fields;
    }

    /// <summary>The port of an SRV record (rdata offset 4), or null for none or 0.</summary>
    public static int? ParseSrvPort(Answer rr)
    {
        if (rr.Type != TYPE_SRV || rr.Rdata.Length < 6) return null;
        // In SRV data, priority and weight take the first four bytes, and the big-endian port is
        // in bytes 4 and 5.
        int port = rr.Rdata[4] << 8 | rr.Rdata[5];
        if (port < 1 || port > 65535) return null;
        return port;
    }

    /// <summary>The length-prefixed character strings of a TXT record.</summary>
    public static List<string> TxtStrings(Answer rr)
    {
        var strings = new List<string>();
        if (rr.Type != TYPE_TXT) return strings;
        int at = 0;
        while (at < rr.Rdata.Length)
        {
            int len = rr.Rdata[at++];
            // A string whose length byte runs past the data stops parsing, and the strings read
            // before it are kept.
            if (at + len > rr.Rdata.Length) break;
            strings.Add(Encoding.ASCII.GetString(rr.Rdata, at, len));
            at += len;
        }
        return strings;
    }

    /// <summary>A recursive (RD) query for one name, class IN.</summary>
    public static byte[] BuildQuery(int id, string name, int type)
    {
        var m = new MemoryStream();
        void U16(int v) { m.WriteByte((byte)(v >> 8)); m.WriteByte((byte)v); }
        U16(id);
        // Flags 0x0100 set only the recursion-desired bit; then come one question and zero answer,
        // authority and additional records.
        U16(0x0100);
        U16(1);
        U16(0);
        U16(0);
        U16(0);
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            // An empty label, as in a name with two dots in a row, or a label over 63 bytes cannot
            // be encoded, so it throws. A single trailing dot is trimmed first.
            if (bytes.Length < 1 || bytes.Length > 63) throw new ArgumentException("bad DNS label");
            m.WriteByte((byte)bytes.Length);
            m.Write(bytes);
        }
        m.WriteByte(0);
        U16(type);
        // Class 1 is IN, following the terminating zero byte and the query type.
        U16(1);
        return m.ToArray();
    }

    /// <summary>One UDP query to <paramref name="server"/> port 53.</summary>
    public static List<Answer> Query(string name, int type, IPAddress server, int timeoutMs)
    {
        // The random id is passed to ParseAnswers, which throws if the reply carries a different
        // id.
        int id = RandomNumberGenerator.GetInt32(0, 65536);
        var query = BuildQuery(id, name, type);
        using var udp = new UdpClient(server.AddressFamily);
        // With ReceiveTimeout set, Receive throws a SocketException when no reply comes in time,
        // and Lookup catches it per server.
        udp.Client.ReceiveTimeout = timeoutMs;
        udp.Send(query, query.Length, new IPEndPoint(server, 53));
        var from = new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        return ParseAnswers(udp.Receive(ref from), id);
    }

    /// <summary>The answer records of a reply. NXDOMAIN is an empty list, any
    /// other error code throws.</summary>
    public static List<Answer> ParseAnswers(byte[] r, int? expectId = null)
    {
        int pos = 0;
        int U16(int at) => r[at] << 8 | r[at + 1];
        void SkipName()
        {
            while (true)
            {
                if (pos >= r.Length) throw new InvalidDataException("bad DNS name");
                int len = r[pos];
                if (len == 0) { pos++; return; }
                // A byte with its top two bits set begins a two-byte compression pointer, which
                // always ends the name.
                if ((len & 0xC0) == 0xC0) { pos += 2; return; }
                pos += 1 + len;
            }
        }
        if (r.Length < 12) throw new InvalidDataException("short DNS reply");
        if (expectId is int id && U16(0) != id) throw new InvalidDataException("DNS reply id mismatch");
        // The response code is the low four bits of the flags word; 3 (NXDOMAIN) becomes an empty
        // list, so Lookup treats the name as having no records.
        int rcode = U16(2) & 0xF;
        if (rcode == 3) return new List<Answer>();
        if (rcode != 0) throw new InvalidDataException($"DNS error {rcode}");
        int questions = U16(4);
        int count = U16(6);
        pos = 12;
        // Each question is a name followed by four bytes of type and class.
        for (int q = 0; q < questions; q++) { SkipName(); pos += 4; }
        var answers = new List<Answer>();
        for (int a = 0; a < count; a++)
        {
            SkipName();
            // An answer's fixed part is 10 bytes: type, class, a 4-byte TTL and the data length at
            // offset 8.
            if (pos + 10 > r.Length) throw new InvalidDataException("short DNS answer");
            int type = U16(pos);
            int len = U16(pos + 8);
            pos += 10;
            if (pos + len > r.Length) throw new InvalidDataException("short DNS rdata");
            answers.Add(new Answer(type, r[pos..(pos + len)]));
            pos += len;
        }
        return answers;
    }

    /// <summary>
    /// Exists holds Lookup's three-way registered value, and Txt holds the parsed TXT fields, empty
    /// when DNS failed.
    /// </summary>
    public sealed record Result(string Host, int Port, IReadOnlyDictionary<string, string> Txt,
        string Note, bool? Exists);

    /// <summary>
    /// Rdata holds the record's data bytes, which ParseSrvPort and TxtStrings decode by Type.
    /// </summary>
    public sealed record Answer(int Type, byte[] Rdata);
}
