/*
 * Runs one IAX2 call to a node over a single UDP socket. The constructor resolves the host and
 * binds the socket. RunAsync starts a receive loop and a 100 ms timer loop, sends NEW, and waits
 * until Ended completes or the token is cancelled. Each reliable frame takes the next outbound
 * sequence number under the gate lock and is queued in pending. The timer retransmits it until the
 * node's inbound sequence number shows it arrived, and Handle then drops it from the queue. Handle
 * also parses full and mini frames, tracks inbound order and acknowledges, then hands off to
 * HandleIax or HandleControl, which drive sign-in, call tokens, answer, pings and hangups. Fail,
 * the remote hangup cases and HangupAsync all end by completing Ended.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace IaxTest;

/// <summary>
/// The public status fields are written from the receive and timer loops and read by the caller;
/// Ended completing is the signal that the call is over and they are final.
/// </summary>
public sealed class IaxCall : IDisposable
{
    private readonly Options opt;
    private readonly UdpClient udp;
    private readonly IPEndPoint peer;
    private readonly Action<string> log;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Kept within 1..32766 so it fits the 15 bits of a call number, leaving the top bit free for
    /// the full-frame flag that Build ORs in.
    /// </summary>
    private readonly ushort scall = (ushort)Random.Shared.Next(1, 32767);
    /// <summary>
    /// Guards pending, oseq, iseq, dcall, pingSentAt and the voice timestamps, which the caller,
    /// the receive loop and the timer loop all touch.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// An entry leaves the list only when a full frame from the node carries an ISeqno past its
    /// OSeq.
    /// </summary>
    private readonly List<Pending> pending = new();    // packets awaiting ACK

    /// <summary>
    /// Stays 0 until the first full frame from the node with a nonzero source call; StartCall
    /// resets it for a retried NEW.
    /// </summary>
    private ushort dcall;          // assigned by the node
    /// <summary>
    /// Both counters are bytes and wrap from 255 to 0, so every comparison on them works on byte
    /// differences.
    /// </summary>
    private byte oseq;             // next outbound seqno
    private byte iseq;             // next inbound seqno expected
    /// <summary>
    /// When set, NEW carries a CALLTOKEN IE; a null callToken sends it empty.
    /// </summary>
    private bool useCallToken;
    private byte[]? callToken;
    public bool Authenticated;
    public bool Accepted;
    public bool Answered;
    public bool NewKeySent;
    public bool HangupAcked;
    public bool Failed;
    public bool HeardText;
    public bool AnsweredAfterRinging;
    private bool newKeyResent;
    public string? Error;
    public EndKind Kind;
    public int VoiceFramesIn;
    public RxAudio? Rx;
    public string RejectCause = "";
    public string HangupCause = "";
    public string LinkedNodes = "(none reported yet)";
    public long LastPongRttMs = -1;

    // Timeouts
    private bool hangingUp;
    /// <summary>
    /// Written by the receive loop and read by the timer and SilentMs, hence Interlocked access on
    /// the 64-bit value.
    /// </summary>
    private long lastHeardMs;                       // any packet from the node
    private string? sendError;
    /// <summary>
    /// Keyed by the timestamp put in each PING; the node's PONG echoes that timestamp, so the
    /// lookup returns the send time for the round trip.
    /// </summary>
    private readonly Dictionary<uint, long> pingSentAt = new();   // PONG stamps are derived from our clock
    private long lastPing;
    public readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 means no outage; otherwise roughly when the first unanswered try went out, used only for
    /// the recovery log.
    /// </summary>
    private long outageSinceMs;                     // first give-up while the node has gone quiet
    /// <summary>
    /// lastVoiceTs keeps new bursts after the previous frame; lastFullVoiceTs holds the upper
    /// timestamp half that mini frames depend on; fullVoiceSent forces a full frame at each burst
    /// start.
    /// </summary>
    private uint lastVoiceTs, lastFullVoiceTs; private bool fullVoiceSent;
    private long lastLinkListMs;

    /// <summary>
    /// Throws if DNS fails or the host has no usable address; the socket is bound before anything
    /// is sent.
    /// </summary>
    public IaxCall(Options o, Action<string> logger)
    {
        opt = o; log = logger; useCallToken = o.ForceCallToken;
        // A literal address skips DNS entirely.
        var addrs = IPAddress.TryParse(o.Host, out var lit) ? new[] { lit } : Dns.GetHostAddresses(o.Host);
        // IPv4 is preferred over IPv6 when the host has both.
        var ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                 ?? addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                 ?? throw new InvalidOperationException(o.Host + " has no IPv4 or IPv6 address.");
        // A mapped address is turned back into plain IPv4 so the socket family and the source
        // check in ReceiveLoop match the peer.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        peer = new IPEndPoint(ip, o.Port);
        // The socket's address family follows the chosen peer address.
        udp = Bind(ip.AddressFamily, o.LocalPort, logger);

        // Windows: don't surface ICMP port-unreachable back as exceptions on the socket
        if (OperatingSystem.IsWindows())
        {
            try { udp.Client.IOControl(-1744830452, new byte[4], null); } catch { }
        }
        log($"Local UDP port {((IPEndPoint)udp.Client.LocalEndPoint!).Port}, node at {peer}");
    }

    /// <summary>
    /// A positive port is tried first; if it is taken, the busy error is logged and an ephemeral
    /// port is used. Zero or a negative port goes straight to an ephemeral one.
    /// </summary>
    private static UdpClient Bind(AddressFamily family, int port, Action<string> log)
    {
        var any = family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
        if (port > 0)
            try { return new UdpClient(new IPEndPoint(any, port)); }
            catch (SocketException e) { log($"Local UDP port {port} is busy ({e.Message}); using any port. Links may be refused."); }
        return new UdpClient(new IPEndPoint(any, 0));
    }

    /// <summary>
    /// IAX timestamp in milliseconds since this call object was created, truncated to 32 bits.
    /// </summary>
    private uint Now => (uint)clock.ElapsedMilliseconds;
    public long SilentMs => clock.ElapsedMilliseconds - Interlocked.Read(ref lastHeardMs);   // how long since the node was heard from

    /// <summary>
    /// Logs only on transitions between failing and working, so a dead network yields one message
    /// per outage rather than one per packet.
    /// </summary>
    private void Send(byte[] pkt)
    {
        try { udp.Send(pkt, pkt.Length, peer); if (sendError != null) { sendError = null; log("Network: sending works again."); } }
        catch (SocketException e)
        { if (sendError == null) { sendError = e.SocketErrorCode.ToString(); log("Network: can't send to the node (" + e.Message + "). Cable, Wi-Fi or VPN down?"); } }
        catch (ObjectDisposedException) { }   // torn down while a send was pending: not an error
    }

    /// <summary>
    /// Lays out the 12-byte full-frame header: source call with the top bit set, destination call
    /// with the top bit set only for retransmits, 32-bit big-endian timestamp, OSeqno, ISeqno,
    /// frame type and subclass. Example: scall 0x1234 gives header bytes 0x92 0x34.
    /// </summary>
    private byte[] Build(byte type, byte sub, byte[] payload, uint ts, byte seq, bool retrans)
    {
        var pkt = new byte[12 + payload.Length];
        var src = (ushort)(0x8000 | scall);
        var dst = (ushort)((retrans ? 0x8000 : 0) | dcall);
        pkt[0] = (byte)(src >> 8); pkt[1] = (byte)src;
        pkt[2] = (byte)(dst >> 8); pkt[3] = (byte)dst;
        pkt[4] = (byte)(ts >> 24); pkt[5] = (byte)(ts >> 16); pkt[6] = (byte)(ts >> 8); pkt[7] = (byte)ts;
        pkt[8] = seq;          // OSeqno
        pkt[9] = iseq;         // ISeqno: tells the node how far we've received
        pkt[10] = type; pkt[11] = sub;
        payload.CopyTo(pkt, 12);
        return pkt;
    }

    /// <summary>
    /// Numbering, queueing and sending happen under one lock, so frames go out in sequence order
    /// and each queued Pending matches byte 8 of its packet. The timestamp defaults to Now.
    /// </summary>
    private void SendReliable(byte type, byte sub, byte[] payload, uint? ts = null, string? note = null, bool quiet = false)
    {
        lock (gate)
        {
            var t = ts ?? Now;
            var pkt = Build(type, sub, payload, t, oseq, false);
            var desc = Iax.Name(type, sub) + (note == null ? "" : " " + note);
            pending.Add(new Pending { OSeq = oseq, Packet = pkt, Desc = desc, LastSentMs = clock.ElapsedMilliseconds });
            // Incremented after the entry is queued, so the logged value below is oseq minus one.
            oseq++;
            Send(pkt);
            if (!quiet) log($"-> {desc}  (ts={t} oseq={(byte)(oseq - 1)} iseq={iseq})");
        }
    }

    /// <summary>
    /// An ACK echoes the timestamp of the frame it acknowledges and carries the current iseq, which
    /// is what actually tells the node what arrived.
    /// </summary>
    private void SendAck(uint theirTs)
    {
        lock (gate)    // ACKs don't advance oseq, but Build copies it: don't race another send
        {
            var pkt = Build((byte)Ft.IAX, Iax.ACK, Array.Empty<byte>(), theirTs, oseq, false);
            Send(pkt);
        }
    }

    /// <summary>
    /// With CalledNumber set, CALLED_NUMBER carries it and no context is sent; otherwise the node
    /// number goes in both CALLED_NUMBER and CALLED_CONTEXT. A blank CallingNumber is sent as "0".
    /// </summary>
    private byte[] NewPayload()
    {
        // The node is a registered peer and doesn't challenge.
        // We identify ourselves and request username-based authentication.
        bool direct = opt.CalledNumber.Length > 0;
        var ies = new IeWriter()
            .U16(Ie.VERSION, 2)
            .Str(Ie.CALLING_NUMBER, opt.CallingNumber.Length > 0 ? opt.CallingNumber : "0")
            .Str(Ie.CALLERID, opt.CallerId, opt.NodeLink)   // app_rpt parses "NODE<node>"
            .U32(Ie.FORMAT, (uint)Format.ULAW)
            .U32(Ie.CAPABILITY, (uint)Format.ULAW)          // app_rpt rejects a NEW without this IE
            .Str(Ie.USERNAME, opt.User)
            .Str(Ie.CALLED_NUMBER, direct ? opt.CalledNumber : opt.Node);
        if (!direct)
            ies.Str(Ie.CALLED_CONTEXT, opt.Node);            // app_rpt wants exten=node, context=node
        if (opt.DeviceType.Length > 0)
            ies.Str(Ie.DEVICETYPE, opt.DeviceType);              // app_rpt logs IAX2/<DEVICETYPE>-<CALLERID>
        // If a token is required but none has arrived yet, the IE goes out empty.
        if (useCallToken)
            ies.Raw(Ie.CALLTOKEN, callToken ?? Array.Empty<byte>());
        return ies.ToArray();
    }

    /// <summary>
    /// Clears the queue and resets both sequence counters and dcall, so a retried NEW starts at
    /// oseq 0 and the earlier NEW is never retransmitted.
    /// </summary>
    private void StartCall() { lock (gate) { pending.Clear(); oseq = 0; iseq = 0; dcall = 0; } SendReliable((byte)Ft.IAX, Iax.NEW, NewPayload(), null, $"node={opt.Node}{(opt.CalledNumber.Length>0 ? " called=" + opt.CalledNumber : "")} user={opt.User} {(opt.NodeLink?"from="+opt.CallingNumber:"callerid=" + (opt.CallerIdForLog.Length>0?opt.CallerIdForLog:opt.CallerId))}" + (useCallToken ? (callToken == null ? " +calltoken(empty)" : " +calltoken") : "")); }

    /// <summary>
    /// Task.WhenAny does not throw when the delay is cancelled, so cancellation simply returns; the
    /// two loops keep running until they see the token or Ended.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        _ = Task.Run(() => ReceiveLoop(ct), ct);
        _ = Task.Run(() => TimerLoop(ct), ct);
        StartCall();
        await Task.WhenAny(Ended.Task, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs once: a second call, or a call after the call has ended, returns at once. Kind becomes
    /// Local only if nothing else has set it.
    /// </summary>
    public async Task HangupAsync()
    {
        if (hangingUp || Ended.Task.IsCompleted) return;
        hangingUp = true; if (Kind == EndKind.Unknown) Kind = EndKind.Local;
        // Before ACCEPT or answer there is no call on the node to tear down, so the call just
        // ends.
        if (!Accepted && !Answered) { Ended.TrySetResult(); return; }
        // Linked node: the only part app_rpt treats as a request is the "!!DISCONNECT!!" text; there's no
        // HANGUP/LAGRQ in the node-link conversation, and if it can't relay the unlink it sends its own.
        if (opt.NodeLink && Answered)
        {
            SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!!DISCONNECT!!\0"), null, "\"!!DISCONNECT!!\"");
            // Polls every 50 ms for up to 3 s for the node's own hangup to complete Ended.
            var dl = Stopwatch.StartNew();
            while (dl.ElapsedMilliseconds < 3000 && !Ended.Task.IsCompleted) await Task.Delay(50);
            if (Ended.Task.IsCompleted) { log("Node hung up after the unlink."); return; }
            log("The node didn't hang up within 3 s of the unlink; hanging up.");
        }
        // HANGUP is queued like any reliable frame, so an empty pending list below means it, and
        // everything before it, was acknowledged.
        SendReliable((byte)Ft.IAX, Iax.HANGUP, new IeWriter().Str(Ie.CAUSE, "Dumped Call").ToArray(), null, null);
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 3000)
        {
            lock (gate) { if (pending.Count == 0) { HangupAcked = true; break; } }
            await Task.Delay(50);
        }
        log(HangupAcked ? "Node acknowledged the hangup." : "No ACK for HANGUP within 3 s.");
        // Ended completes whether or not the ACK came.
        Ended.TrySetResult();
    }

    /// <summary>
    /// The delay ignores the token so cancellation is only seen at the loop check; an exception in
    /// one tick is reported and the loop carries on.
    /// </summary>
    private async Task TimerLoop(CancellationToken ct)
    {
        // The first PING goes out 10 s after the loop starts.
        lastPing = clock.ElapsedMilliseconds;
        while (!ct.IsCancellationRequested && !Ended.Task.IsCompleted)
        {
            await Task.Delay(100, CancellationToken.None);
            try { TimerTick(); }
            catch (Exception e) { Diag.Report("IAX timers (retransmit / ping)", e); }
        }
    }

    /// <summary>
    /// Resends each pending frame once a second for up to 5 resends, then decides whether that
    /// means the call is lost. Afterwards it runs the silence watchdog, the periodic link list and
    /// the 10 s PING.
    /// </summary>
    private void TimerTick()
    {
        var now = clock.ElapsedMilliseconds;
        lock (gate)
        {
            foreach (var p in pending.ToList())
            {
                if (now - p.LastSentMs < 1000) continue;
                // After 5 resends: before answer it fails as NoAnswer; once answered it fails as
                // LinkLost if the silence timeout is off or a hangup is underway; otherwise it
                // keeps resending every 2 s and leaves the verdict to the watchdog.
                if (p.Tries >= 5)
                {
                    if (!Answered) { Fail("No answer from node for " + p.Desc + " after 5 tries. Check host, port and firewall.", EndKind.NoAnswer); return; }
                    // A blip shorter than SilenceTimeoutMs must not tear the call down early.
                    if (opt.SilenceTimeoutMs <= 0 || hangingUp) { Fail("The node stopped answering (" + p.Desc + " unacknowledged after 5 tries).", EndKind.LinkLost); return; }
                    if (now - p.LastSentMs >= 2000)
                    {
                        // Five resends one second apart put the first unanswered try about 5 s
                        // back.
                        if (outageSinceMs == 0) { outageSinceMs = now - 5000; log($"Node not acknowledging ({p.Desc}). Holding the call for up to {opt.SilenceTimeoutMs / 1000} s in case it's a short outage."); }
                        // The stored packet is patched in place with the current dcall and iseq,
                        // so a late resend still reports up-to-date receive progress.
                        p.Packet[2] = (byte)(0x80 | (dcall >> 8)); p.Packet[3] = (byte)dcall; p.Packet[9] = iseq;   // fix stale ISeq + set RETRANS bit
                        Send(p.Packet); p.Tries++; p.LastSentMs = now;
                    }
                }
                else
                {
                    p.Packet[2] |= 0x80;   // set RETRANS bit in retransmits
                    // Keeps the top bit and replaces the call number, which matters for frames
                    // built while dcall was still 0.
                    p.Packet[2] = (byte)((p.Packet[2] & 0x80) | (dcall >> 8)); p.Packet[3] = (byte)dcall;
                    p.Packet[9] = iseq;
                    Send(p.Packet); p.Tries++; p.LastSentMs = now;
                    log($"-> {p.Desc} (retransmit #{p.Tries - 1})");
                }
            }
        }
        // Silence watchdog: the link keeps echoing (ACKs at least), so anything longer means it's gone
        if (Answered && !hangingUp && opt.SilenceTimeoutMs > 0 && now - Interlocked.Read(ref lastHeardMs) >= opt.SilenceTimeoutMs)
        { Fail($"Nothing heard from the node for {opt.SilenceTimeoutMs / 1000} s: the link is down.", EndKind.LinkLost); return; }
        // app_rpt rebuilds its L list when it gets ANY text; resend ours periodically so late links count too
        if (opt.NodeLink && Answered && !hangingUp && now - lastLinkListMs >= 10000) SendLinkList(true);
        // Example: with lastPing at 30000 ms, the next PING goes at the first tick at or after
        // 40000 ms.
        if (Answered && !hangingUp && now - lastPing >= 10000)
        {
            lastPing = now;
            var stamp = Now;
            // The stamp is stored before sending, so a fast PONG always finds it.
            lock (gate) pingSentAt[stamp] = now;
            SendReliable((byte)Ft.IAX, Iax.PING, Array.Empty<byte>(), stamp);
        }
    }

    /// <summary>
    /// Only the first terminal condition counts; Kind is kept if already set, so a local hangup
    /// stays Local.
    /// </summary>
    private void Fail(string msg, EndKind kind) { if (Ended.Task.IsCompleted) return; Failed = true; Error = msg; if (Kind == EndKind.Unknown) Kind = kind; log("ERROR: " + msg); Ended.TrySetResult(); }

    /// <summary>
    /// The 500 ms receive timeout lets the loop recheck cancellation and Ended; a connection reset
    /// is ignored, and a disposed socket ends the loop.
    /// </summary>
    private void ReceiveLoop(CancellationToken ct)
    {
        var any = new IPEndPoint(peer.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        Interlocked.Exchange(ref lastHeardMs, clock.ElapsedMilliseconds);     // the watchdog starts at the call, not 15 s late
        while (!ct.IsCancellationRequested && !Ended.Task.IsCompleted)
        {
            byte[] data;
            try { udp.Client.ReceiveTimeout = 500; data = udp.Receive(ref any); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.TimedOut or SocketError.ConnectionReset) { continue; }
            catch (ObjectDisposedException) { break; }
            // Only the source address is compared, not the port.
            if (!any.Address.Equals(peer.Address)) continue;
            // Stamped before parsing, so even a frame that fails to parse keeps the watchdog
            // quiet.
            Interlocked.Exchange(ref lastHeardMs, clock.ElapsedMilliseconds);
            try { Handle(data); } catch (Exception e) { log($"Bad packet ({data.Length} bytes): {e.Message}"); }
        }
    }

    /// <summary>
    /// Frames under 4 bytes are ignored. A clear top bit marks a mini voice frame: source call in
    /// the first two bytes, low 16 timestamp bits in the next two.
    /// </summary>
    private void Handle(byte[] d)
    {
        if (d.Length < 4) return;
        var first = (ushort)((d[0] << 8) | d[1]);
        if ((first & 0x8000) == 0)   // mini frame (voice)
        {
            // Kept only when it comes from the node's call number and carries audio; mini frames
            // have no sequence numbers and are never acknowledged.
            if (first != 0 && d.Length > 4 && (first & 0x7FFF) == dcall)
            {
                VoiceFramesIn++;
                Rx?.OnMiniVoice((ushort)((d[2] << 8) | d[3]), d.AsSpan(4));    // good voice from this port
            }
            return;
        }
        // Full frames need the whole 12-byte header.
        if (d.Length < 12) return;
        var srcCall = (ushort)(first & 0x7FFF);
        var dstCall = (ushort)(((d[2] << 8) | d[3]) & 0x7FFF);
        var theirTs = (uint)(d[4] << 24 | d[5] << 16 | d[6] << 8 | d[7]);
        var theirO = d[8]; var theirI = d[9]; var type = d[10]; var sub = d[11];
        var payload = d.AsSpan(12);

        // Frames for another call are dropped; a CALLTOKEN reply is taken as it is.
        if (dstCall != scall && !(type == (byte)Ft.IAX && sub == Iax.CALLTOKEN)) return;

        lock (gate)
        {
            // The first full frame with a nonzero source call fixes the node's call number for the
            // rest of the call.
            if (dcall == 0 && srcCall != 0) dcall = srcCall;
            // Their ISeqno is one past the last frame they received, so entries 1 to 128 behind it
            // are done. Example: theirI=5 removes OSeq 4 but keeps 5; across the wrap, theirI=2
            // removes OSeq 250 because (byte)(2-250) is 8.
            pending.RemoveAll(p => { var gap = (byte)(theirI - p.OSeq); return gap >= 1 && gap <= 128; });   // their iseq = one past seq they got
            // The outage ends once no queued frame has used up its 5 resends.
            if (outageSinceMs != 0 && !pending.Any(p => p.Tries >= 5)) { log($"Node answering again (about {(clock.ElapsedMilliseconds - outageSinceMs) / 1000.0:0} s without acknowledgements); the call carried on."); outageSinceMs = 0; }
        }

        // ACKs are never numbered into the inbound sequence and need no reply.
        if (type == (byte)Ft.IAX && sub == Iax.ACK) return;
        lock (gate)
        {
            // An in-order frame advances iseq. A frame 1 to 128 behind it is a repeat: it is
            // re-acknowledged and not processed again. Example: iseq 10, theirO 8 gives lag 2. A
            // frame ahead of iseq is processed without moving iseq.
            if (theirO == iseq) { iseq++; } else { var lag = (byte)(iseq - theirO); if (lag is >= 1 and <= 128) { SendAck(theirTs); return; } }
        }

        var name = Iax.Name(type, sub);
        // PONG, LAGRQ and voice are left out of the per-frame log because they arrive steadily.
        if (type != (byte)Ft.VOICE && !(type == (byte)Ft.IAX && (sub == Iax.PONG || sub == Iax.LAGRQ))) log($"<- {name}  (ts={theirTs} oseq={theirO} iseq={theirI}{((d[2] & 0x80) != 0 ? " R" : "")})");

        switch (type)
        {
            case (byte)Ft.IAX: HandleIax(sub, theirTs, payload); break;
            case (byte)Ft.CONTROL: HandleControl(sub, theirTs); break;
            case (byte)Ft.TEXT:
                // Text is acknowledged before its content is looked at.
                SendAck(theirTs);
                    var txt = Encoding.ASCII.GetString(payload).TrimEnd('\0');
                    if (Answered) HeardText = true;
                    if (txt == "L" || txt.StartsWith("L "))
                    {
                        // app_rpt's first trigger: it rebuilds our L protocol entry and sends the list
                        ResendNewKey("first link list");
                        // Everything after the "L " prefix is kept; an empty remainder is shown as
                        // "(none)".
                        LinkedNodes = txt.Length > 2 ? txt.Substring(2).Trim('\0', ' ') : "(none)";
                        if (LinkedNodes.Length == 0) LinkedNodes = "(none)";
                        log("   Linked nodes: " + LinkedNodes);
                    }
                    // The unlink comes back as text, not an IAX HANGUP
                    else if (opt.NodeLink && txt == "!!DISCONNECT!!")
                    {
                        log("   Node " + opt.CalledNumber + " unlinked us (!!DISCONNECT!!).");
                        // This HANGUP is built and sent once without queueing, so it is never
                        // retransmitted.
                        lock (gate) { Send(Build((byte)Ft.IAX, Iax.HANGUP, new IeWriter().Str(Ie.CAUSE, "Disconnected").ToArray(), Now, oseq++, false)); }
                        if (!hangingUp) { Error = "Node " + opt.CalledNumber + " unlinked this node."; if (Kind == EndKind.Unknown) Kind = EndKind.RemoteHangup; }
                        Ended.TrySetResult();
                    }
                else if (txt.StartsWith("!NEWKEY") || txt.StartsWith("!IAXKEY!"))
                {
                    // ignore node greeting
                }
                    else log("   Text: \"" + txt + "\"");
                break;
            case (byte)Ft.VOICE:
                // Full voice frames count too, alongside mini frames.
                VoiceFramesIn++;
                SendAck(theirTs);     // app_rpt will not turn its TX on for a stream that is not acknowledged
                // Only u-law reaches the receiver; other codecs are acknowledged but dropped.
                if (sub == (byte)Format.ULAW) Rx?.OnFullVoice(theirTs, payload);
                else log($"   Voice in unexpected codec 0x{sub:X}, ignored");
                break;
            default:
                // Unhandled frame types are acknowledged so the node doesn't keep resending them.
                SendAck(theirTs);
                break;
        }
    }

    private void HandleIax(byte sub, uint ts, ReadOnlySpan<byte> payload)
    {
        // Information elements are parsed once and shared by every case below.
        var ies = IeReader.Parse(payload);
        switch (sub)
        {
            case Iax.AUTHREQ:
                var methods = IeReader.Num(ies, Ie.AUTHMETHODS);
                // AUTHMETHODS is a bit mask; any set of methods lacking the MD5 bit ends the call.
                if ((methods & (uint)AuthMethod.MD5) == 0) { Fail($"Node asked for auth method {methods}, but only MD5 is supported.", EndKind.Rejected); return; }
                var challenge = IeReader.Str(ies, Ie.CHALLENGE);
                // The response is the MD5 of the challenge followed by the secret, as 32 lowercase
                // hex characters.
                var hash = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(challenge + opt.Secret))).ToLowerInvariant();
                SendReliable((byte)Ft.IAX, Iax.AUTHREP, new IeWriter().Str(Ie.MD5_RESULT, hash).ToArray(), null, "(MD5)");
                // Set once the reply is sent; the node's ACCEPT or REJECT gives the verdict.
                Authenticated = true;
                break;
            case Iax.ACCEPT:
                SendAck(ts);
                Accepted = true;
                var fmt = IeReader.Num(ies, Ie.FORMAT);
                log("   Codec: " + (fmt == (uint)Format.ULAW ? "u-law" : $"0x{fmt:X}"));
                break;
            case Iax.CALLTOKEN:
                // A reply without the IE leaves an empty token.
                callToken = ies.TryGetValue(Ie.CALLTOKEN, out var ct) ? ct : Array.Empty<byte>();
                useCallToken = true;
                log("   Node requires a call token; sending NEW again with it.");
                // Restarting through StartCall resets the sequence numbers, so the new NEW begins
                // again at zero.
                StartCall();                                   // full retry is correct per RFC 5456
                break;
            case Iax.REJECT:
                SendAck(ts);
                var cause = IeReader.Str(ies, Ie.CAUSE);
                RejectCause = cause;
                // Retried once: useCallToken is now true, so a second token-related reject goes to
                // Fail.
                if (!useCallToken && cause.Contains("token", StringComparison.OrdinalIgnoreCase))
                { log($"   Rejected: \"{cause}\". Retrying with call-token support."); useCallToken = true; callToken = null; StartCall(); }
                else Fail(opt.RingingIsUp ? "Node rejected the call before the sign-in" + (cause.Length>0 ? " (\"" + cause + "\")" : "") + "."
                    : "Node rejected the call: \"" + cause + "\". Usually a wrong username, password or node number.", EndKind.Rejected);
                break;
            case Iax.HANGUP:
                SendAck(ts);
                HangupCause = IeReader.Str(ies, Ie.CAUSE);
                log("   Node hung up: \"" + HangupCause + "\"");
                // A hangup before answer is counted as a rejection.
                if (!hangingUp) { Error = "Node ended the call."; if (Kind == EndKind.Unknown) Kind = Answered ? EndKind.RemoteHangup : EndKind.Rejected; }
                Ended.TrySetResult();
                break;
            case Iax.PING:
                // Answer with PONG: app_rpt sends PING when it has heard nothing lately (and that keeps
                // our silence watchdog refreshed).
                SendReliable((byte)Ft.IAX, Iax.PONG, Array.Empty<byte>(), ts);
                break;
            case Iax.PONG:
                SendAck(ts);
                // Round trip is the gap between now and the stored send time of the PING whose
                // timestamp came back.
                lock (gate) if (pingSentAt.Remove(ts, out var sent)) LastPongRttMs = clock.ElapsedMilliseconds - sent;
                log($"<- PONG  round trip {LastPongRttMs} ms");
                break;
            case Iax.LAGRQ:
                SendAck(ts);
                // The reply echoes the request's timestamp.
                SendReliable((byte)Ft.IAX, Iax.LAGRP, Array.Empty<byte>(), ts);   // echo ts
                break;
            case Iax.INVAL:
                // Not acknowledged; INVAL ends the call at once.
                Fail("Node replied INVAL (it doesn't recognize this call).", Answered ? EndKind.LinkLost : EndKind.Rejected);
                break;
            case Iax.VNAK:
                // Only logged; the pending frames go again through the 1 s retransmit timer.
                log("   Node asked for retransmission (VNAK).");
                break;
            default:
                SendAck(ts);
                break;
        }
    }

    /// <summary>
    /// Every control frame is acknowledged first, including the ones no case handles.
    /// </summary>
    private void HandleControl(byte sub, uint ts)
    {
        SendAck(ts);
        switch (sub)
        {
            case (byte)CtlCode.RINGING:
                // Happens only once, since Answered is set here.
                if (opt.RingingIsUp && !Answered)
                {
                    // No REJECT came and it's ringing, so the node is checking the sign-in:
                    // counted as connected. Updated nodes answer with ANSWER after a successful
                    // sign-in; on a node that doesn't, the way to tell is that HEARD TEXT goes on ticking.
                    Answered = true;
                    log($"   Ringing: the node is checking the sign-in with AllStarLink. Counted as connected; updated nodes answer once it passes, older ones never do.");
                    SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!NEWKEY1!\0"), null, "\"!NEWKEY1!\"");
                    SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!IAXKEY! 1 1 0 0\0"), null, "\"!IAXKEY! 1 1 0 0\"");
                    NewKeySent = true;
                }
                break;
            case (byte)CtlCode.ANSWER:
                // Here ANSWER changes nothing but the flag.
                if (Answered)
                {
                    // Already counted by RINGING (that's how this node behaves): note it, don't re-arm app_rpt.
                    AnsweredAfterRinging = true;
                }
                else if (opt.NodeLink)
                {
                    // Node links: app_rpt sends "!NEWKEY1!" then rebuilds L<node> and sends it, but does NOT
                    // send "!IAXKEY!": its C login_simple() only runs on an incoming connection.
                    Answered = true;
                    log("   Linked. Sending !NEWKEY1! and our link list, like app_rpt.");
                    SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!NEWKEY1!\0"), null, "\"!NEWKEY1!\"");
                    SendLinkList(false);
                    NewKeySent = true;
                }
                else
                {
                    Answered = true;
                    log("   Connected. Sending !NEWKEY1! and !IAXKEY! like IAXRPT.");
                    SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!NEWKEY1!\0"), null, "\"!NEWKEY1!\"");
                    SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!IAXKEY! 1 1 0 0\0"), null, "\"!IAXKEY! 1 1 0 0\"");
                    NewKeySent = true;
                }
                break;
            case (byte)CtlCode.KEY:
                log("   Node signals: RX keyed");
                break;
            case (byte)CtlCode.UNKEY:
                log("   Node signals: RX unkeyed");
                break;
            case (byte)CtlCode.HANGUP:
                // A control-frame hangup ends the call like the IAX one, but with no cause and no
                // check for a local hangup.
                Error = "Node ended the call.";
                if (Kind == EndKind.Unknown) Kind = Answered ? EndKind.RemoteHangup : EndKind.Rejected;
                Ended.TrySetResult();
                break;
        }
    }

    /// <summary>
    /// Any repeated greeting goes out before the KEY frame; the KEY payload is a single zero byte.
    /// </summary>
    public void SendKey() { ResendNewKey("first transmission"); SendReliable((byte)Ft.CONTROL, (byte)CtlCode.KEY, new byte[1]); }

    private void ResendNewKey(string why)
    {
        // Runs at most once per call and only while answered and not hanging up.
        if (!opt.NewKeyAgainOnFirstLinks || newKeyResent || !Answered || hangingUp) return;
        newKeyResent = true;
        SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!NEWKEY1!\0"), null, "\"!NEWKEY1!\" (again, app_rpt is now running: " + why + ")");
        SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("!IAXKEY! 1 1 0 0\0"), null, "\"!IAXKEY! 1 1 0 0\"");
    }

    /// <summary>Silent end, for when the link is already gone and there is nobody to answer.</summary>
    public void SendGoodbye()
    {
        // Nothing is sent if the call was never answered. Both frames are sent once without
        // queueing, so nothing is retransmitted into a dead link.
        if (!Answered) return;
        lock (gate)
        {
            Send(Build((byte)Ft.CONTROL, (byte)CtlCode.UNKEY, Array.Empty<byte>(), Now, oseq++, false));   // not acked; radio state is moot
            Send(Build((byte)Ft.IAX, Iax.HANGUP, new IeWriter().Str(Ie.CAUSE, "Link lost").ToArray(), Now, oseq++, false));
        }
    }

    /// <summary>
    /// Lowercase letters are uppercased; anything outside the 16 touch-tone characters is dropped
    /// silently. The character code becomes the subclass.
    /// </summary>
    public void SendDtmf(char c)
    {
        c = char.ToUpperInvariant(c);
        if ("0123456789*#ABCD".IndexOf(c) < 0) return;
        SendReliable((byte)Ft.DTMF, (byte)c, Array.Empty<byte>(), null, $"'{c}'");
    }

    /// <summary>Start a DTMF tone.</summary>
    public void SendDtmfBegin(char c)
    {
        c = char.ToUpperInvariant(c);
        if ("0123456789*#ABCD".IndexOf(c) < 0) return;
        SendReliable((byte)Ft.DTMF_BEGIN, (byte)c, Array.Empty<byte>(), null, $"'{c}'");
    }

    /// <summary>
    /// Sent NUL-terminated; Encoding.ASCII turns non-ASCII characters into '?'.
    /// </summary>
    public void SendText(string text)
    {
        SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes(text + "\0"), null, "\"" + text + "\"");
    }

    /// <summary>
    /// Unkey. On a node link, an empty comfort-noise frame follows.
    /// </summary>
    public void SendUnkey()
    {
        // The comfort-noise frame is reliable like the UNKEY.
        SendReliable((byte)Ft.CONTROL, (byte)CtlCode.UNKEY, Array.Empty<byte>());
        if (opt.NodeLink) SendReliable((byte)Ft.CNG, 0, Array.Empty<byte>(), null, null, quiet: true);    // match app_rpt when it keys back
    }

    /// <summary>
    /// The timer's 10 s resend interval is measured from this stamp, so an immediate send also
    /// delays the next periodic one.
    /// </summary>
    private void SendLinkList(bool quiet)
    {
        lastLinkListMs = clock.ElapsedMilliseconds;
        SendReliable((byte)Ft.TEXT, 0, Encoding.ASCII.GetBytes("L \0"), null, quiet ? null : "\"L \" (our link list: none)", quiet);
    }

    /// <summary>
    /// Timestamp for the start of a voice burst: the current time rounded up to 20 ms, always after the last
    /// voice frame sent. The next SendVoice then sends a full frame again.
    /// </summary>
    public uint VoiceStartTs()
    { lock (gate) { fullVoiceSent = false; var ts = (Now + 19) / 20 * 20; if (ts <= lastVoiceTs) ts = lastVoiceTs + 20; return ts; } }

    /// <summary>
    /// One u-law frame: a full voice frame at the start of a burst and whenever the upper 16 bits of the
    /// timestamp change (mini frames only carry the lower 16), mini frames otherwise.
    /// </summary>
    public void SendVoice(uint ts, byte[] ulaw)
    {
        // Example: mid-burst, ts 65520 then 65540 crosses 65536, so the second frame is sent full
        // even though a burst is running. VoiceStartTs rounds up to 20 ms: Now=1005 gives 1020, or
        // 1040 if 1020 was already used.
        if (!fullVoiceSent || ts >> 16 != lastFullVoiceTs >> 16)
        { SendReliable((byte)Ft.VOICE, (byte)Format.ULAW, ulaw, ts, quiet: true); lock (gate) { fullVoiceSent = true; lastFullVoiceTs = ts; lastVoiceTs = ts; } return; }
        var f = new byte[4 + ulaw.Length];
        // The call number goes in with its top bit cleared to mark a mini frame, then the low 16
        // timestamp bits; it takes no sequence number.
        f[0] = (byte)((scall >> 8) & 0x7F); f[1] = (byte)scall;
        f[2] = (byte)(ts >> 8); f[3] = (byte)ts;
        ulaw.CopyTo(f, 4);
        lock (gate) { Send(f); lastVoiceTs = ts; }
    }

    /// <summary>
    /// Closing the socket ends the receive loop through ObjectDisposedException, and later sends
    /// ignore it.
    /// </summary>
    public void Dispose() { udp.Dispose(); }
}
