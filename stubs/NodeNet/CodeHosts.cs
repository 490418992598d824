/*
 * STAND-IN for the node network: the names NodeNet answers at, read from the program's own code so
 * they are written once - the web services' URLs (the default arguments of WtAuth, NodeRegistrar
 * and StatsPoster), the directory's node names (NodeLookup.HostFor), the address-check hosts
 * (NodeRegistrar.ProbeHosts), and the public app user with its secret (what AppAuthPlan.Prepare
 * puts in a call's options).
 */
using IaxTest;

namespace NodeNet;

public static class CodeHosts
{
    public static readonly Uri AppAuth = new(DefaultArg(typeof(WtAuth), "appAuthUrl"));
    public static readonly Uri Portal = new(DefaultArg(typeof(WtAuth), "portalBase"));
    public static readonly Uri Register = new(DefaultArg(typeof(NodeRegistrar), "url"));
    public static readonly Uri Stats = new(DefaultArg(typeof(StatsPoster), "url"));

    /// <summary>The web services' host names, for the certificate and the directory's A records.</summary>
    public static readonly string[] WebHosts = new[] { AppAuth, Portal, Register, Stats }.Select(u => u.Host).Distinct().ToArray();

    public static readonly string[] ProbeHosts = NodeRegistrar.ProbeHosts;

    /// <summary>The domain under which every node has its name: "2000." + NodeDomain.</summary>
    public static readonly string NodeDomain = NodeLookup.HostFor("0")[2..];

    public static readonly (string User, string Secret) PublicApp = ReadPublicApp();

    private static string DefaultArg(Type t, string name)
        => (string)t.GetConstructors().SelectMany(c => c.GetParameters()).First(p => p.Name == name).DefaultValue!;

    /// <summary>Runs the app sign-in plan against a reply that signs anyone in, and keeps the
    /// user and secret the plan would call with.</summary>
    private static (string, string) ReadPublicApp()
    {
        var plan = new AppAuthPlan("000", "X", "x", WtMethod.AppAuth, new WtAuth(new SignsAnyoneIn(), "", _ => { }),
            _ => { }, _ => { }, _ => new NodeLookup.Result("", 0, new Dictionary<string, string>(), "", true));
        var o = plan.Prepare("");
        return (o.User, o.Secret);
    }

    private sealed class SignsAnyoneIn : IWtHttp
    {
        public IWtHttp.Response Post(string url, string contentType, string body, string? cookies = null)
            => new(200, "{\"status\":true,\"auth-token\":\"x\"}", []);
        public IWtHttp.Response Get(string url, string? cookies = null) => throw new NotSupportedException();
    }
}
