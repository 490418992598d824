/*
 * STAND-IN for the node network: the node directory as DNS over UDP. For a node in the directory
 * it answers the SRV record at _iax._udp.<node name> (the port it is registered at), the TXT
 * record at the node name (NN=, IP=, PT= and RT=, the last registration in UTC) and an A record;
 * a node not in the directory is NXDOMAIN. The web services' host names have A records at the
 * web address, the address-check hosts at the check address. AAAA and other types are answered
 * empty; any other name is NXDOMAIN.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IaxTest;

namespace NodeNet;

public sealed class DirectoryDns
{
    private const int TypeA = 1;
    private readonly UdpClient udp;
    private readonly World world;
    private readonly IPAddress nodeAt, webAt, checkAt;

    public DirectoryDns(IPEndPoint at, World world, IPAddress nodeAt, IPAddress webAt, IPAddress checkAt)
    {
        udp = new UdpClient(at);
        this.world = world; this.nodeAt = nodeAt; this.webAt = webAt; this.checkAt = checkAt;
    }

    public void Start() => new Thread(Loop) { IsBackground = true, Name = "dns" }.Start();

    private void Loop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            try
            {
                var q = udp.Receive(ref from);
                if (Reply(q) is { } r) udp.Send(r, r.Length, from);
            }
            catch (Exception e) { NetLog.Line("DNS", $"bad query from {from}: {e.Message}"); }
        }
    }

    private byte[]? Reply(byte[] q)
    {
        if (q.Length < 12 || (q[2] & 0x80) != 0) return null;
        int pos = 12;
        var labels = new List<string>();
        while (q[pos] != 0) { labels.Add(Encoding.ASCII.GetString(q, pos + 1, q[pos])); pos += 1 + q[pos]; }
        pos++;
        int type = q[pos] << 8 | q[pos + 1];
        pos += 4;
        var name = string.Join('.', labels).ToLowerInvariant();
        var (found, answers, note) = Records(name, type);
        NetLog.Line("DNS", $"{TypeName(type)} {name}: {note}");

        var r = new MemoryStream();
        r.Write(q, 0, 2);
        r.WriteByte((byte)(0x84 | q[2] & 0x01));             // response, authoritative, RD copied
        r.WriteByte((byte)(0x80 | (found ? 0 : 3)));          // RA; NOERROR or NXDOMAIN
        r.Write([0, 1, 0, (byte)answers.Count, 0, 0, 0, 0]);
        r.Write(q, 12, pos - 12);
        foreach (var rdata in answers)
        {
            r.Write([0xC0, 12, (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 60, (byte)(rdata.Length >> 8), (byte)rdata.Length]);
            r.Write(rdata);
        }
        return r.ToArray();
    }

    private (bool Found, List<byte[]> Answers, string Note) Records(string name, int type)
    {
        var none = new List<byte[]>();
        var suffix = "." + CodeHosts.NodeDomain;
        if (name.EndsWith(suffix))
        {
            var srv = name.StartsWith("_iax._udp.");
            var node = name[(srv ? 10 : 0)..^suffix.Length];
            if (world.Registration(node) is not { } reg) return (false, none, "NXDOMAIN (not in the directory)");
            if (srv)
                return type == NodeLookup.TYPE_SRV
                    ? (true, [[0, 0, 0, 0, (byte)(reg.Port >> 8), (byte)reg.Port, .. Name(node + suffix)]], $"port {reg.Port}")
                    : (true, none, "none of that type");
            if (type == NodeLookup.TYPE_TXT)
            {
                string[] fields = [$"NN={node}", $"IP={reg.Ip}", $"PT={reg.Port}", $"RT={reg.At:yyyy-MM-dd HH:mm:ss}"];
                return (true, [fields.SelectMany(f => new[] { (byte)f.Length }.Concat(Encoding.ASCII.GetBytes(f))).ToArray()], string.Join(' ', fields));
            }
            return type == TypeA ? (true, [nodeAt.GetAddressBytes()], nodeAt.ToString()) : (true, none, "none of that type");
        }
        var at = CodeHosts.WebHosts.Contains(name) ? webAt : CodeHosts.ProbeHosts.Contains(name) ? checkAt : null;
        if (at == null) return (false, none, "NXDOMAIN");
        return type == TypeA ? (true, [at.GetAddressBytes()], at.ToString()) : (true, none, "none of that type");
    }

    private static byte[] Name(string name)
        => name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))).Append((byte)0).ToArray();

    private static string TypeName(int type) => type switch
    {
        TypeA => "A", 28 => "AAAA", NodeLookup.TYPE_SRV => "SRV", NodeLookup.TYPE_TXT => "TXT", _ => $"type {type}",
    };
}
