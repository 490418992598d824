/*
 * Plain settings classes that System.Text.Json stores as public get/set properties: a node
 * connection profile, a favourite node and a DTMF macro button. Secrets are stored only in their
 * protected form. The JsonIgnore wrappers convert on every get and set, and the Kind flags are
 * derived from Kind each time rather than saved.
 */
using System.Text.Json.Serialization;

namespace IaxTest;

/// <summary>
/// A saved AllStarLink node/connection. The password and the manager password are
/// protected with DPAPI; everything else is plain JSON.
/// </summary>
public sealed class NodeProfile
{
    public string Name { get; set; } = "New node";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 4569;       // IAX2 default port
    public string Node { get; set; } = "";
    public string User { get; set; } = "iaxrpt";
    public string CallerId { get; set; } = "";

    // DPAPI-wrapped secrets.
    public string SecretProtected { get; set; } = "";
    /// <summary>
    /// Each read unprotects and each write replaces SecretProtected, so only the protected form is
    /// serialized.
    /// </summary>
    [JsonIgnore] public string Secret { get => Dpapi.Unprotect(SecretProtected); set => SecretProtected = Dpapi.Protect(value); }

    public int AmiPort { get; set; } = 5038;
    public string AmiUser { get; set; } = "";
    public string AmiSecretProtected { get; set; } = "";
    [JsonIgnore] public string AmiSecret { get => Dpapi.Unprotect(AmiSecretProtected); set => AmiSecretProtected = Dpapi.Protect(value); }

    public bool AutoReconnect { get; set; } = true;
    public string Kind { get; set; } = "iax";
    /// <summary>
    /// Comparisons ignore case, so "Node" and "node" both enable node mode. Any other value,
    /// including the default iax, leaves both flags and CallsAnyNode false.
    /// </summary>
    [JsonIgnore] public bool IsAppAuth => Kind.Equals("appauth", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsNodeMode => Kind.Equals("node", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool CallsAnyNode => IsAppAuth || IsNodeMode;
    public string SignInMethod { get; set; } = "auto";
    public string LocalAddress { get; set; } = "";
    public string DefaultTarget { get; set; } = "";

    public override string ToString() => Name;
}

public sealed class FavoriteNode
{
    public string Node { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// With an empty label only the node number shows. Node 2000 with label Hub gives "2000 Hub".
    /// </summary>
    public override string ToString() => Label.Length > 0 ? Node + " " + Label : Node;
}

/// <summary>
/// A saved DTMF-macro button.
/// </summary>
public sealed class DtmfMacro
{
    public string Label { get; set; } = "";
    public string Digits { get; set; } = "";
}
