/*
 * STAND-IN for the node network: the nodes' IAX2 side (RFC 5456), one UDP socket for every node
 * NodeNet serves, each node told apart by the number it is called at. A receive thread hands each
 * full frame to its call (NodeCall) by the caller's address and call number, starts a call on a
 * NEW (after the call-token exchange when the NEW asks for it), and answers a frame for a call it
 * doesn't know with INVAL, as a node that has restarted does. A timer thread drives the calls'
 * retransmits, link lists, sign-in checks and timeouts every 100 ms. Everything runs under Gate.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using IaxTest;

namespace NodeNet;

public sealed class IaxNode
{
    public readonly object Gate = new();
    public readonly World World;
    private readonly UdpClient udp;
    private readonly Dictionary<(IPEndPoint, ushort), NodeCall> calls = new();
    private readonly byte[] tokenKey = RandomNumberGenerator.GetBytes(32);

    public IaxNode(IPEndPoint at, World world)
    {
        udp = new UdpClient(at);
        World = world;
        world.Changed += SendLinkLists;
    }

    public void Start()
    {
        new Thread(ReceiveLoop) { IsBackground = true, Name = "iax-receive" }.Start();
        new Thread(TimerLoop) { IsBackground = true, Name = "iax-timer" }.Start();
    }

    public void Send(byte[] pkt, IPEndPoint to)
    {
        try { udp.Send(pkt, pkt.Length, to); } catch (SocketException) { }
    }

    /// <summary>A full frame: source call with the full-frame bit, destination call, timestamp,
    /// OSeqno, ISeqno, type, subclass, then the payload.</summary>
    public static byte[] Frame(ushort src, ushort dst, uint ts, byte oseq, byte iseq, byte type, byte sub, ReadOnlySpan<byte> payload)
    {
        var f = new byte[12 + payload.Length];
        f[0] = (byte)(0x80 | src >> 8); f[1] = (byte)src; f[2] = (byte)(dst >> 8); f[3] = (byte)dst;
        f[4] = (byte)(ts >> 24); f[5] = (byte)(ts >> 16); f[6] = (byte)(ts >> 8); f[7] = (byte)ts;
        f[8] = oseq; f[9] = iseq; f[10] = type; f[11] = sub;
        payload.CopyTo(f.AsSpan(12));
        return f;
    }

    /// <summary>The live users (IAX user or app calls) on a node: caller ID, address, answered at.</summary>
    public List<(string Caller, IPAddress Ip, DateTime Since)> UsersOn(string node)
    {
        lock (Gate)
            return calls.Values.Where(c => c.Up && !c.Ended && c.Node == node && c.Type != NodeCall.Kind.Link)
                .Select(c => (c.Caller, c.Peer.Address, c.UpSince)).ToList();
    }

    private void SendLinkLists()
    {
        lock (Gate) foreach (var c in calls.Values.Where(c => c.Up && !c.Ended)) c.SendLinkList();
    }

    private void ReceiveLoop()
    {
        var any = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] d;
            try { d = udp.Receive(ref any); }
            catch (SocketException) { continue; }
            var from = new IPEndPoint(any.Address, any.Port);
            try { lock (Gate) Handle(d, from); }
            catch (Exception e) { NetLog.Line("IAX", $"bad packet from {from} ({d.Length} bytes): {e.Message}"); }
        }
    }

    private void Handle(byte[] d, IPEndPoint from)
    {
        if (d.Length < 4) return;
        var first = (ushort)(d[0] << 8 | d[1]);
        if ((first & 0x8000) == 0)
        {
            if (d.Length > 4 && calls.TryGetValue((from, first), out var mc)) mc.OnMiniVoice(d.AsSpan(4));
            return;
        }
        if (d.Length < 12) return;
        var src = (ushort)(first & 0x7FFF);
        var dst = (ushort)((d[2] << 8 | d[3]) & 0x7FFF);
        var ts = (uint)(d[4] << 24 | d[5] << 16 | d[6] << 8 | d[7]);
        byte o = d[8], i = d[9], type = d[10], sub = d[11];
        bool iax = type == (byte)Ft.IAX;
        if (calls.TryGetValue((from, src), out var c) && (dst == c.MyCall || dst == 0))
            c.OnFull(ts, o, i, type, sub, d.AsSpan(12));
        else if (iax && sub == Iax.NEW && dst == 0)
            New(from, src, ts, o, i, d.AsSpan(12));
        else if (!(iax && sub is Iax.ACK or Iax.INVAL or Iax.HANGUP))
        {
            NetLog.Line("IAX", $"{Iax.Name(type, sub)} from {from} for call {dst}, which no node here has: INVAL");
            Send(Frame(dst, src, ts, i, (byte)(o + 1), (byte)Ft.IAX, Iax.INVAL, []), from);
        }
    }

    private void New(IPEndPoint from, ushort src, uint ts, byte o, byte i, ReadOnlySpan<byte> payload)
    {
        var ies = IeReader.Parse(payload);
        if (ies.TryGetValue(Ie.CALLTOKEN, out var token))
        {
            if (token.Length == 0)
            {
                NetLog.Line("IAX", $"NEW from {from} asks for a call token: CALLTOKEN sent");
                Send(Frame(0, src, ts, 0, 1, (byte)Ft.IAX, Iax.CALLTOKEN, new IeWriter().Raw(Ie.CALLTOKEN, MakeToken(from)).ToArray()), from);
                return;
            }
            if (!TokenGood(token, from)) { NetLog.Line("IAX", $"NEW from {from} with a stale or forged call token: dropped"); return; }
        }
        ushort mine;
        do mine = (ushort)Random.Shared.Next(1, 32767); while (calls.Values.Any(c => c.MyCall == mine));
        var call = new NodeCall(this, from, src, mine);
        calls[(from, src)] = call;
        call.OnFull(ts, o, i, (byte)Ft.IAX, Iax.NEW, payload);
    }

    /// <summary>"time?mac": the caller's address and the time, signed; good for 10 s.</summary>
    private byte[] MakeToken(IPEndPoint from, long? at = null)
    {
        var t = at ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var mac = Convert.ToHexString(HMACSHA256.HashData(tokenKey, Encoding.ASCII.GetBytes($"{from}|{t}")))[..20];
        return Encoding.ASCII.GetBytes($"{t}?{mac}");
    }

    private bool TokenGood(byte[] token, IPEndPoint from)
    {
        var s = Encoding.ASCII.GetString(token);
        return long.TryParse(s.Split('?')[0], out var t)
               && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t <= 10
               && Encoding.ASCII.GetString(MakeToken(from, t)) == s;
    }

    private void TimerLoop()
    {
        while (true)
        {
            Thread.Sleep(100);
            lock (Gate)
                foreach (var (key, c) in calls.ToList())
                    if (c.Tick()) calls.Remove(key);
        }
    }
}
