/*
 * Keeps transmit counters (key-ups, kerchunks, timeouts and total keyed time), updated by OnKey
 * and OnTimeout under a lock, and turns them into query pairs. FullUrl prefixes those pairs with
 * the digits-only node, the Unix time in seconds and a sequence number, and Post sends the GET
 * through the injected client. Post returns success as a bool. It logs only when the outcome flips
 * between failure and success, plus once when the first post succeeds.
 */
namespace IaxTest;

/// <summary>
/// Background HTTP GET that reports this node's counters to AllStarLink's stats server.
/// Strictly optional: every failure is swallowed (logged once per failure streak).
/// </summary>
public sealed class StatsPoster {
    public const int KerchunkMs = 500;       // a key this short is a kerchunk, not a transmission
    private readonly string node;
    private readonly string appVersion;
    private readonly string url;
    private readonly IWtHttp http;
    private readonly Action<string> log;
    private readonly Func<long> clockMs;
    private readonly long startMs;
    private int seq;
    private bool failedLast;
    private bool keyed;
    private long lastKeyChangeMs;
    private long keyedAtMs;
    private long txMs;
    private readonly object gate = new();
    public int Keyups { get; private set; }
    public int Kerchunks { get; private set; }   // key-ups < 0.5s, short enough to be a kerchunk
    public int Timeouts { get; private set; }

    public bool Keyed { get { lock (gate) return keyed; } }

    /// <summary>The key state query pairs on their own.</summary>
    public string KeyQuery() {
        lock (gate)
            return $"&keyed={(keyed ? 1 : 0)}&keytime={KeyTime(clockMs())}";
    }

    /// <summary>
    /// The clock defaults to Unix milliseconds, and startMs is the zero point for the reported
    /// uptime.
    /// </summary>
    public StatsPoster(string node, string appVersion, IWtHttp http, Action<string> log, Func<long>? clockMs = null,
                       string url = "https://stats.allstarlink.org/uhandler") {
        this.node = new string(node.Where(char.IsDigit).ToArray());   // digits only
        this.appVersion = appVersion;
        this.http = http;
        this.log = log;
        this.url = url;
        this.clockMs = clockMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        startMs = this.clockMs();
    }

    /// <summary>
    /// Repeated calls with the same state are ignored, so only real edges count. On release the
    /// held time is added to txMs: a key held 300 ms counts as a kerchunk, while one held 500 ms
    /// does not.
    /// </summary>
    public void OnKey(bool down) {
        lock (gate) {
            if (down == keyed) return;
            long now = clockMs();
            keyed = down; lastKeyChangeMs = now;
            if (down) { Keyups++; keyedAtMs = now; }
            else { long held = now - keyedAtMs; txMs += held; if (held < KerchunkMs) Kerchunks++; }
        }
    }

    public void OnTimeout() { lock (gate) Timeouts++; }

    /// <summary>The link, version, uptime and transmit counter query pairs.</summary>
    public string LinkQuery(char? linkMode, string? linkedTo) {
        lock (gate) {
            long now = clockMs();
            // The mode character is followed by the linked node. The field stays empty unless both
            // are present.
            string nodesStr = linkMode is { } mode && !string.IsNullOrWhiteSpace(linkedTo) ? $"{mode}{linkedTo}" : "";
            // Includes a transmission still in progress: keyed at 10,000 ms and queried at 13,500
            // ms adds 3,500 ms, which integer division reports as 3 s.
            long curTxMs = txMs + (keyed ? now - keyedAtMs : 0);
            return $"&nodes={nodesStr}&apprptvers={Uri.EscapeDataString(appVersion)}&apprptuptime={(now - startMs) / 1000}" +
                   $"&totalkerchunks={Kerchunks}&totalkeyups={Keyups}&totaltxtime={curTxMs / 1000}" +
                   $"&timeouts={Timeouts}&totalexecdcommands=0" +
                   $"&keyed={(keyed ? 1 : 0)}&keytime={KeyTime(now)}";
        }
    }
    /// <summary>
    /// Whole seconds since the last key edge, or 0 before any edge has happened.
    /// </summary>
    private long KeyTime(long now) => lastKeyChangeMs == 0 ? 0 : (now - lastKeyChangeMs) / 1000;

    public string FullUrl(string pairs) {
        int n;
        // seq is bumped under the lock so two posts never share a number. The first URL built
        // carries seqno=1.
        lock (gate) n = ++seq;
        return $"{url}?node={node}&time={clockMs() / 1000}&seqno={n}{pairs}";
    }

    /// <summary>Posts the link and counter pairs.</summary>
    public bool PostLinks(char? linkMode, string? linkedTo) => Post(LinkQuery(linkMode, linkedTo));

    /// <summary>Posts the key state pairs only.</summary>
    public bool PostKey() => Post(KeyQuery());

    private bool Post(string pairs) {
        var url = FullUrl(pairs);
        bool ok;
        try {
            var resp = http.Get(url);
            int c = resp.Code;
            ok = c is >= 200 and < 300;
            if (!ok && !failedLast) {
                // Log the response body's opening once (the failure transition), so an
                // unexpected HTTP status is self-explanatory without reproducing it.
                string body = resp.Body.Trim();
                log($"Stats post to stats.allstarlink.org refused (HTTP {resp.Code}{(body.Length > 0 ? ": " + body[..Math.Min(60, body.Length)] : "")}).");
            }
        } catch (Exception ex) {
            ok = false;
            if (!failedLast) log($"Stats post to stats.allstarlink.org failed: {ex.Message}");    // only the first failure in a streak
        }
        // The start-up message appears only if post number 1, the one whose own URL carries
        // seqno=1, succeeds. If that one fails, the message is never logged.
        bool first = ok && url.Contains("&seqno=1&");
        if (ok && failedLast) log($"Stats posts to stats.allstarlink.org working again.");
        if (first) log($"Stats posted to stats.allstarlink.org (every 60 s while linked, and at each key-up and unkey; version {appVersion}).");
        // failedLast drives the edge logging above: a run of failures logs once, and the next
        // success logs the recovery.
        failedLast = !ok;
        return ok;
    }
}
