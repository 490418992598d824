/*
 * The directory lookup's rules: replies built by hand for the query BuildQuery makes, the SRV and
 * TXT record data, the TXT fields, and Lookup's port and "registered" answer against a small DNS
 * server on a loopback address of its own (port 53, so the tests run as root).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IaxTest.Tests;

public class DirectoryTests
{
    /// <summary>
    /// Copies the query so the ID and the question match, then makes it a reply. 0x81 sets the
    /// response and recursion-desired bits, and 0x80 ORed with rcode sets recursion available plus
    /// the response code. Byte 7 is the low byte of the answer count. Each answer names the
    /// question through the compression pointer 0xC0 12, followed by its type, class 1, a TTL of 60
    /// and a two-byte data length.
    /// </summary>
    static byte[] Reply(byte[] query, int rcode, params (int Type, byte[] Rdata)[] answers)
    {
        var r = new List<byte>(query);
        r[2] = 0x81; r[3] = (byte)(0x80 | rcode); r[7] = (byte)answers.Length;
        foreach (var (type, data) in answers)
            r.AddRange([0xC0, 12, 0, (byte)type, 0, 1, 0, 0, 0, 60, (byte)(data.Length >> 8), (byte)data.Length, .. data]);
        return r.ToArray();
    }

    /// <summary>
    /// SRV data holds priority 10, weight 5, the port big-endian and a root target (a single zero
    /// byte).
    /// </summary>
    static byte[] Srv(int port) => [0, 10, 0, 5, (byte)(port >> 8), (byte)port, 0];
    /// <summary>
    /// One TXT character-string is a length byte followed by the ASCII text, so it holds at most
    /// 255 characters.
    /// </summary>
    static byte[] Txt(string s) => [(byte)s.Length, .. Encoding.ASCII.GetBytes(s)];

    /// <summary>
    /// With rcode 0 both answers are read. With rcode 3 (NXDOMAIN) none are, even though the reply
    /// carries answer records.
    /// </summary>
    [Theory]
    [InlineData(0, 2)]
    [InlineData(3, 0)]
    public void AnswersOfAReply(int rcode, int count)
    {
        var q = NodeLookup.BuildQuery(0x1234, "_iax._udp.2000.nodes.example.", NodeLookup.TYPE_SRV);
        var a = NodeLookup.ParseAnswers(Reply(q, rcode, (33, Srv(4570)), (16, Txt("PT=4571"))), 0x1234);
        Assert.Equal(count, a.Count);
        if (count == 0) return;
        // ParseSrvPort gives null for the TXT answer, so a port comes only from SRV data.
        Assert.Equal([4570, null], a.Select(NodeLookup.ParseSrvPort));
        Assert.Equal(["PT=4571"], NodeLookup.TxtStrings(a[1]));
    }

    /// <summary>
    /// Each case breaks one thing: rcode 2 (server failure), a reply ID that isn't the 0x1234 asked
    /// for, or a reply cut one byte short.
    /// </summary>
    [Theory]
    [InlineData(2, 0x1234, 0)]
    [InlineData(0, 0x4321, 0)]
    [InlineData(0, 0x1234, 1)]
    public void BadRepliesThrow(int rcode, int id, int cut)
    {
        var r = Reply(NodeLookup.BuildQuery(id, "2000.nodes.example", 16), rcode, (16, Txt("NN=2000")));
        Assert.Throws<InvalidDataException>(() => NodeLookup.ParseAnswers(r[..^cut], 0x1234));
    }

    [Fact]
    public void RecordDataRules()
    {
        Assert.Throws<ArgumentException>(() => NodeLookup.BuildQuery(1, "2000..example", 16));
        // An SRV port of 0 counts as no port.
        Assert.Null(NodeLookup.ParseSrvPort(new(33, Srv(0))));
        // The second string claims 5 bytes, but only 1 follows, so it is dropped and only "abc" is
        // kept.
        Assert.Equal(["abc"], NodeLookup.TxtStrings(new(16, [3, 97, 98, 99, 5, 120])));
        // Keys are upper-cased, and a field with an empty key is skipped. The later pt=4571 wins
        // over PT=4570, and the RT value keeps its inner space.
        var t = NodeLookup.ParseTxt(["NN=2000 ip=1.2.3.4 RT=2026-01-02 03:04:05", "=x PT=4570", "pt=4571"]);
        Assert.Equal(["IP=1.2.3.4", "NN=2000", "PT=4571", "RT=2026-01-02 03:04:05"], t.Select(kv => $"{kv.Key}={kv.Value}").Order());
    }

    /// <summary>srv: the SRV port, 0 for none, -1 for a refused SRV query. txt: the TXT string,
    /// "" for NXDOMAIN, "fail" for a refused TXT query.</summary>
    [Theory]
    [InlineData(4570, "PT=4600", 4570, true)]
    [InlineData(0, "PT=4600", 4600, true)]
    [InlineData(0, "NN=2000 PT=0", 4569, true)]
    [InlineData(0, "", 4569, false)]
    [InlineData(0, "fail", 4569, null)]
    [InlineData(-1, "", 4569, null)]
    public void LookupPortAndWhetherTheNodeExists(int srv, string txt, int port, bool? exists)
    {
        // A random 127.53.x.y address lets this fake server bind port 53 on an address of its own.
        var ip = IPAddress.Parse($"127.53.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}");
        using var udp = new UdpClient(new IPEndPoint(ip, 53));
        _ = Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var q = udp.Receive(ref from);
                    // q[^3] is the low byte of the question type, because the last four bytes are
                    // type and class. SRV queries get the srv answer, and every other query gets
                    // the txt answer.
                    var r = q[^3] == NodeLookup.TYPE_SRV
                        ? srv < 0 ? Reply(q, 2) : srv == 0 ? Reply(q, 0) : Reply(q, 0, (33, Srv(srv)))
                        : txt == "fail" ? Reply(q, 2) : txt == "" ? Reply(q, 3) : Reply(q, 0, (16, Txt(txt)));
                    udp.Send(r, r.Length, from);
                }
            }
            catch (Exception) { }
        });
        // The padded node number shows that Lookup trims it. The cases show the order of choice:
        // an SRV port first, then a TXT PT, then 4569, with PT=0 also giving 4569. NXDOMAIN means
        // not registered, and a refused query makes it unknown (null).
        var res = NodeLookup.Lookup(" 2000 ", [ip], 1000);
        Assert.Equal((NodeLookup.HostFor("2000"), port, exists), (res.Host, res.Port, res.Exists));
    }
}
