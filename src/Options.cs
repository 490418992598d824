/*
 * The settings of one IAX2 call: where the node is, who we are to it and how the call behaves.
 * AppAuthPlan, NodePlan and Session fill it in; IaxCall reads it.
 */
namespace IaxTest;

/// <summary>One call's settings. Empty strings mean "not given".</summary>
public sealed class Options
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 4569;
    /// <summary>Local UDP port to bind; 0 or less lets the system pick one.</summary>
    public int LocalPort { get; set; }
    public string Node { get; set; } = "";
    /// <summary>When set, sent as CALLED_NUMBER with no context; otherwise Node goes in both.</summary>
    public string CalledNumber { get; set; } = "";
    public string CallingNumber { get; set; } = "";
    public string CallerId { get; set; } = "";
    /// <summary>What the log shows instead of CallerId when that carries a secret.</summary>
    public string CallerIdForLog { get; set; } = "";
    public string User { get; set; } = "";
    public string Secret { get; set; } = "";
    public string DeviceType { get; set; } = "";
    /// <summary>A node-to-node link (user radio) rather than a user call.</summary>
    public bool NodeLink { get; set; }
    /// <summary>Send a CALLTOKEN IE in the first NEW instead of waiting to be asked.</summary>
    public bool ForceCallToken { get; set; }
    /// <summary>RINGING counts as the call being up (the app sign-in path).</summary>
    public bool RingingIsUp { get; set; }
    /// <summary>Send the greeting texts again before the first key-up or link list.</summary>
    public bool NewKeyAgainOnFirstLinks { get; set; }
    /// <summary>The silence watchdog: nothing heard for this long ends the call; 0 turns it off.</summary>
    public int SilenceTimeoutMs { get; set; } = 15000;
}
