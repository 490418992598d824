/*
 * STAND-IN for the node network: one IAX2 call as a node takes it. Per-call sequence numbers, an
 * ACK for every frame, reliable frames resent each second until the caller's ISeqno passes them.
 * A NEW from a node's IAX user gets the MD5 challenge, then ACCEPT and ANSWER or REJECT; one from
 * the public app user gets the same challenge, ACCEPT and RINGING, then its caller ID (the sign-in
 * word) is checked against the words the sign-in services issued, and a node that knows only
 * one service's words hangs up on the other's: ANSWER or HANGUP. A node link
 * (user radio) must come from the address its calling node is registered from. Once up, the node
 * sends its link list as "L ..." text and every 10 s; it logs KEY/UNKEY with the voice frames
 * between, digits, texts and hangups; the parrot sends each transmission back at 20 ms pace.
 * Every member runs under the IaxNode's Gate.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IaxTest;

namespace NodeNet;

public sealed class NodeCall
{
    public enum Kind { User, App, Link }

    private readonly IaxNode net;
    public readonly IPEndPoint Peer;
    public readonly ushort TheirCall, MyCall;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private byte oseq, iseq;
    private readonly List<Pending> pending = new();

    public Kind Type;
    /// <summary>The node called; the caller's ID (IAX user, app sign-in word) or node number (link).</summary>
    public string Node = "", Caller = "";
    public bool Up, Ended;
    public DateTime UpSince;
    private World.Node? node;
    private string user = "", challenge = "", secret = "", lastListHeard = "";
    private string? lastListSent;
    private long lastHeardMs, lastListMs, endedMs, checkAtMs = -1;
    private int fullIn, miniIn;
    private readonly List<byte[]> heard = new();
    private bool playing;
    private uint lastVoiceTs, lastFullVoiceTs;

    public NodeCall(IaxNode net, IPEndPoint peer, ushort theirCall, ushort myCall)
    {
        this.net = net; Peer = peer; TheirCall = theirCall; MyCall = myCall;
    }

    private uint Now => (uint)clock.ElapsedMilliseconds;

    private void Log(string text) => NetLog.Line("IAX", $"node {(Node.Length > 0 ? Node : "?")} call {MyCall} from {Peer}: {text}");

    private void SendReliable(byte type, byte sub, byte[] payload, uint? ts = null)
    {
        var pkt = IaxNode.Frame(MyCall, TheirCall, ts ?? Now, oseq, iseq, type, sub, payload);
        pending.Add(new Pending { OSeq = oseq, Packet = pkt, Desc = Iax.Name(type, sub), LastSentMs = clock.ElapsedMilliseconds });
        oseq++;
        net.Send(pkt, Peer);
    }

    private void SendAck(uint ts) => net.Send(IaxNode.Frame(MyCall, TheirCall, ts, oseq, iseq, (byte)Ft.IAX, Iax.ACK, []), Peer);

    private void SendText(string text) => SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes(text + "\0"));

    public void OnFull(uint ts, byte theirO, byte theirI, byte type, byte sub, ReadOnlySpan<byte> payload)
    {
        lastHeardMs = clock.ElapsedMilliseconds;
        pending.RemoveAll(p => (byte)(theirI - p.OSeq) is >= 1 and <= 128);
        if (type == (byte)Ft.IAX && sub == Iax.ACK) return;
        if (theirO == iseq) iseq++;
        else if ((byte)(iseq - theirO) is >= 1 and <= 128) { SendAck(ts); return; }
        SendAck(ts);
        if (Ended) return;
        switch ((Ft)type)
        {
            case Ft.IAX: OnIax(sub, ts, IeReader.Parse(payload)); break;
            case Ft.CONTROL: OnControl(sub); break;
            case Ft.VOICE: OnVoice(payload, full: true); break;
            case Ft.TEXT: OnText(Encoding.ASCII.GetString(payload).TrimEnd('\0')); break;
            case Ft.DTMF_BEGIN: Log($"DTMF begin '{(char)sub}'"); break;
            case Ft.DTMF: Log($"DTMF digit '{(char)sub}'"); break;
        }
    }

    public void OnMiniVoice(ReadOnlySpan<byte> payload)
    {
        lastHeardMs = clock.ElapsedMilliseconds;
        if (!Ended) OnVoice(payload, full: false);
    }

    private void OnIax(byte sub, uint ts, Dictionary<Ie, byte[]> ies)
    {
        switch (sub)
        {
            case Iax.NEW: OnNew(ies); break;
            case Iax.AUTHREP: OnAuthRep(IeReader.Str(ies, Ie.MD5_RESULT)); break;
            case Iax.PING: SendReliable((byte)Ft.IAX, Iax.PONG, [], ts); break;
            case Iax.LAGRQ: SendReliable((byte)Ft.IAX, Iax.LAGRP, [], ts); break;
            case Iax.HANGUP: Log($"caller hung up (\"{IeReader.Str(ies, Ie.CAUSE)}\")"); End(); break;
        }
    }

    private void OnNew(Dictionary<Ie, byte[]> ies)
    {
        user = IeReader.Str(ies, Ie.USERNAME);
        var called = IeReader.Str(ies, Ie.CALLED_NUMBER);
        var calling = IeReader.Str(ies, Ie.CALLING_NUMBER);
        // A node is called by number; the app path calls "s" and names the node as the calling number.
        Node = called.Length > 0 && called.All(char.IsDigit) ? called : calling;
        Type = user == "radio" ? Kind.Link : user == CodeHosts.PublicApp.User ? Kind.App : Kind.User;
        Caller = Type == Kind.Link ? calling : IeReader.Str(ies, Ie.CALLERID);
        Log($"NEW ({Type}): user \"{user}\", called \"{called}\", calling \"{calling}\", caller ID \"{IeReader.Str(ies, Ie.CALLERID)}\", device \"{IeReader.Str(ies, Ie.DEVICETYPE)}\"");
        node = net.World.Served(Node);
        if (node == null) { Reject($"No such node {Node} here"); return; }
        switch (Type)
        {
            case Kind.Link:
                if (!node.NodeLinks) { Reject($"Node {Node} takes no links"); return; }
                var reg = net.World.Registration(calling);
                if (reg == null) { Reject($"Node {calling} is not in the directory"); return; }
                if (!reg.Ip.Equals(Peer.Address)) { Reject($"Node {calling} is registered from {reg.Ip}, not {Peer.Address}"); return; }
                Accept();
                var age = (DateTime.UtcNow - reg.Since).TotalSeconds;
                if (age < node.LinksFromRegisteredS)
                {
                    Log($"node {calling} registered only {age:0} s ago (this node wants {node.LinksFromRegisteredS} s): accepted and hung up at once");
                    SendReliable((byte)Ft.IAX, Iax.HANGUP, new IeWriter().Str(Ie.CAUSE, "Normal Clearing").ToArray());
                    End();
                    return;
                }
                net.World.AddLink(calling, Node, 'T');
                Answer();
                break;
            case Kind.App:
                if (!node.AppCalls) { Reject($"Node {Node} takes no app calls"); return; }
                AuthReq(CodeHosts.PublicApp.Secret);
                break;
            default:
                if (!node.IaxUsers.TryGetValue(user, out var s)) { Reject("No authority found"); return; }
                AuthReq(s);
                break;
        }
    }

    private void AuthReq(string secret)
    {
        this.secret = secret;
        challenge = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
        SendReliable((byte)Ft.IAX, Iax.AUTHREQ, new IeWriter().U16(Ie.AUTHMETHODS, (ushort)AuthMethod.MD5)
            .Str(Ie.CHALLENGE, challenge).Str(Ie.USERNAME, user).ToArray());
    }

    private void OnAuthRep(string md5)
    {
        if (challenge.Length == 0) return;
        var want = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(challenge + secret)));
        challenge = "";
        if (!want.Equals(md5, StringComparison.OrdinalIgnoreCase)) { Log("MD5 sign-in failed"); Reject("Authentication failed"); return; }
        Log("MD5 sign-in checked");
        Accept();
        if (Type != Kind.App) { Answer(); return; }
        SendReliable((byte)Ft.CONTROL, (byte)CtlCode.RINGING, []);
        Log("RINGING; checking the sign-in word");
        checkAtMs = clock.ElapsedMilliseconds + 300;
    }

    private void CheckWord()
    {
        var by = net.World.Issuer(Caller);
        if (by != null && (node!.SignInWords.Length == 0 || node.SignInWords == by))
        { Log("sign-in word is one the sign-in services issued: ANSWER"); Answer(); return; }
        Log(by == null ? "sign-in word was never issued: HANGUP"
            : $"sign-in word is from {by} sign-in, and this node knows only {node!.SignInWords} words: HANGUP");
        SendReliable((byte)Ft.IAX, Iax.HANGUP, new IeWriter().Str(Ie.CAUSE, "Sign-in refused").ToArray());
        End();
    }

    /// <summary>
    /// This stub always names μ-law as the call's format in ACCEPT and ignores any formats the
    /// caller offered in its NEW, unlike an IAX2 peer following the protocol, which picks the
    /// format for ACCEPT from what the caller offered.
    /// </summary>
    private void Accept() => SendReliable((byte)Ft.IAX, Iax.ACCEPT, new IeWriter().U32(Ie.FORMAT, (uint)Format.ULAW).ToArray());

    private void Answer()
    {
        SendReliable((byte)Ft.CONTROL, (byte)CtlCode.ANSWER, []);
        Up = true; UpSince = DateTime.UtcNow;
        Log("ANSWER");
        SendLinkList();
    }

    private void Reject(string cause)
    {
        Log($"REJECT (\"{cause}\")");
        SendReliable((byte)Ft.IAX, Iax.REJECT, new IeWriter().Str(Ie.CAUSE, cause).ToArray());
        End();
    }

    public void SendLinkList()
    {
        lastListMs = clock.ElapsedMilliseconds;
        var list = net.World.LinkList(Node, Type == Kind.Link ? Caller : null);
        SendText("L " + list);
        if (list != lastListSent) Log($"link list sent: {list.Split(',', StringSplitOptions.RemoveEmptyEntries).Length} nodes \"L {(list.Length > 60 ? list[..60] + "..." : list)}\"");
        lastListSent = list;
    }

    private void OnControl(byte sub)
    {
        switch ((CtlCode)sub)
        {
            case CtlCode.KEY:
                fullIn = miniIn = 0; heard.Clear();
                Log("KEY");
                break;
            case CtlCode.UNKEY:
                Log($"UNKEY after {fullIn + miniIn} voice frames ({fullIn} full, {miniIn} mini)");
                if (node?.Parrot == true && heard.Count > 0 && !playing) _ = PlayBackAsync(heard.ToList());
                heard.Clear();
                break;
            case CtlCode.HANGUP:
                Log("caller hung up (control)");
                End();
                break;
            default:
                Log(Iax.Name((byte)Ft.CONTROL, sub));
                break;
        }
    }

    private void OnVoice(ReadOnlySpan<byte> payload, bool full)
    {
        if (full) fullIn++; else miniIn++;
        if (node?.Parrot == true) heard.Add(payload.ToArray());
    }

    private void OnText(string text)
    {
        if (text == "!!DISCONNECT!!") { Log("\"!!DISCONNECT!!\": unlinked, HANGUP"); SendReliable((byte)Ft.IAX, Iax.HANGUP, new IeWriter().Str(Ie.CAUSE, "Normal Clearing").ToArray()); End(); }
        else if (text == "L" || text.StartsWith("L "))
        { if (text != lastListHeard) Log($"link list heard: \"{text}\""); lastListHeard = text; }
        else if (text.StartsWith("D ")) Log($"DTMF digit '{text.Split(' ')[^1]}' (text \"{text}\")");
        else Log($"text \"{text}\"");
    }

    /// <summary>The parrot: KEY, what it heard at 20 ms pace (a full frame first and whenever the
    /// timestamp's upper half changes, mini frames between), UNKEY.</summary>
    private async Task PlayBackAsync(List<byte[]> frames)
    {
        playing = true;
        try
        {
            await Task.Delay(400);
            uint ts0;
            lock (net.Gate)
            {
                if (Ended) return;
                SendReliable((byte)Ft.CONTROL, (byte)CtlCode.KEY, []);
                ts0 = Math.Max((Now + 19) / 20 * 20, lastVoiceTs + 20);
            }
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < frames.Count; i++)
            {
                var wait = i * 20 - sw.ElapsedMilliseconds;
                if (wait > 0) await Task.Delay((int)wait);
                lock (net.Gate) { if (Ended) return; SendVoice(ts0 + (uint)i * 20, frames[i], i == 0); }
            }
            lock (net.Gate) { if (Ended) return; SendReliable((byte)Ft.CONTROL, (byte)CtlCode.UNKEY, []); }
            Log($"parrot: played back {frames.Count} voice frames");
        }
        finally { playing = false; }
    }

    private void SendVoice(uint ts, byte[] ulaw, bool first)
    {
        lastVoiceTs = ts;
        if (first || ts >> 16 != lastFullVoiceTs >> 16) { lastFullVoiceTs = ts; SendReliable((byte)Ft.VOICE, (byte)Format.ULAW, ulaw, ts); return; }
        var f = new byte[4 + ulaw.Length];
        f[0] = (byte)(MyCall >> 8 & 0x7F); f[1] = (byte)MyCall; f[2] = (byte)(ts >> 8); f[3] = (byte)ts;
        ulaw.CopyTo(f, 4);
        net.Send(f, Peer);
    }

    private void End()
    {
        if (Ended) return;
        Ended = true; endedMs = clock.ElapsedMilliseconds;
        if (Type == Kind.Link && Up) net.World.RemoveLink(Caller, Node);
        Log("call ended");
    }

    /// <summary>One 100 ms tick; true when the call is over and can be forgotten.</summary>
    public bool Tick()
    {
        var now = clock.ElapsedMilliseconds;
        foreach (var p in pending.ToList())
        {
            if (now - p.LastSentMs < 1000) continue;
            if (p.Tries >= 8)
            {
                pending.Clear();
                if (!Ended) { Log($"no ACK for {p.Desc} after 8 tries: the caller is gone"); End(); }
                break;
            }
            p.Packet[2] |= 0x80; p.Packet[9] = iseq;
            net.Send(p.Packet, Peer); p.Tries++; p.LastSentMs = now;
        }
        if (Ended) return now - endedMs > 5000;
        if (checkAtMs >= 0 && now >= checkAtMs) { checkAtMs = -1; CheckWord(); }
        if (Up && now - lastListMs >= 10000) SendLinkList();
        if (now - lastHeardMs > 30000) { Log("nothing heard for 30 s: call dropped"); End(); }
        return false;
    }
}
