/*
 * STAND-IN for the node network: the web services at the host names the code names, over HTTPS
 * with a certificate made at start for those names (written as PEM, so a client can be told to
 * trust it). The register takes NodeRegistrar's body, checks the node password and answers in the
 * shape NodeRegistrar reads, with the caller's address and the body's port; the node enters the
 * directory at once. App authentication takes WtAuth's JSON and gives a status and a fresh token.
 * The portal login gives a session cookie and a redirect, or the login form; the transceiver page
 * holds a fresh token in its callingName field for a valid session, else the login form. Stats
 * posts are logged. Every request is logged.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Web;
using IaxTest;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NodeNet;

public sealed class WebServices
{
    private const string LoginForm = "<html><body>\n<form method=\"post\" action=\"login.php\">\n"
        + "Callsign <input name=\"user\"> Password <input type=\"password\" name=\"pass\">\n</form>\n</body></html>\n";
    private readonly World world;

    public WebServices(World world) { this.world = world; }

    /// <summary>A self-signed certificate for the web services' host names, also written to
    /// <paramref name="pemPath"/>.</summary>
    public static X509Certificate2 MakeCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=NodeNet stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var h in CodeHosts.WebHosts) san.AddDnsName(h);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
        File.WriteAllText(pemPath, cert.ExportCertificatePem() + "\n");
        return cert;
    }

    /// <summary>Starts listening; the returned task ends when the process is told to stop
    /// (SIGTERM, Ctrl+C).</summary>
    public async Task<Task> StartAsync(IPEndPoint at, X509Certificate2 cert)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(at, l => l.UseHttps(cert)));
        var app = b.Build();
        app.Run(HandleAsync);
        await app.StartAsync();
        return app.WaitForShutdownAsync();
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        var rq = ctx.Request;
        var body = await new StreamReader(rq.Body).ReadToEndAsync();
        var ip = ctx.Connection.RemoteIpAddress!.MapToIPv4();
        var host = rq.Host.Host.ToLowerInvariant();
        var path = rq.Path.Value ?? "";
        bool Is(Uri u, string p) => host == u.Host && path == p;
        var (code, text) =
            rq.Method == "POST" && Is(CodeHosts.Register, CodeHosts.Register.AbsolutePath) ? Register(body, ip)
            : rq.Method == "POST" && Is(CodeHosts.AppAuth, CodeHosts.AppAuth.AbsolutePath) ? AppAuth(body)
            : rq.Method == "POST" && Is(CodeHosts.Portal, CodeHosts.Portal.AbsolutePath + "/login.php") ? Login(body, ctx.Response)
            : rq.Method == "GET" && Is(CodeHosts.Portal, CodeHosts.Portal.AbsolutePath + "/webtransceiver.php") ? Transceiver(rq)
            : rq.Method == "GET" && Is(CodeHosts.Stats, CodeHosts.Stats.AbsolutePath) ? Stats(rq.QueryString.Value ?? "")
            : (404, "not found");
        NetLog.Line("WEB", $"{rq.Method} https://{host}{path} from {ip}: {code}");
        ctx.Response.StatusCode = code;
        await ctx.Response.WriteAsync(text);
    }

    private (int, string) Register(string body, IPAddress ip)
    {
        var j = JsonNode.Parse(body)!;
        var port = (int)j["port"]!;
        var results = new List<string>();
        foreach (var (number, n) in j["data"]!["nodes"]!.AsObject())
        {
            var ok = world.Register(number, (string?)n!["passwd"] ?? "", ip, port);
            NetLog.Line("WEB", ok ? $"register: node {number} registered from {ip}:{port}" : $"register: node {number} refused (unknown node or wrong password)");
            results.Add(ok ? $"Node {number} successfully registered from IP Address {ip}" : $"Node {number} registration failed: bad node number or password");
        }
        return (200, $"{{\"result\":\"{WtAuth.JsonEscape(string.Join("; ", results))}\",\"ipaddr\":\"{ip}\",\"port\":\"{port}\",\"refresh\":\"120\"}}");
    }

    private (int, string) AppAuth(string body)
    {
        var j = JsonNode.Parse(body)!;
        var user = (string?)j["username"] ?? "";
        var account = world.Account(user, (string?)j["password"] ?? "");
        NetLog.Line("WEB", $"app sign-in for {user} (client {(string?)j["client-id"]}): {(account != null ? "accepted, token issued" : "refused")}");
        if (account == null) return (200, "{\"status\":false,\"auth-token\":null}");
        var token = World.Fresh();
        world.Issue($"{token}/{account}", "app");
        return (200, $"{{\"status\":true,\"auth-token\":\"{token}\"}}");
    }

    private (int, string) Login(string body, HttpResponse resp)
    {
        var form = HttpUtility.ParseQueryString(body);
        var account = world.Account(form["user"] ?? "", form["pass"] ?? "");
        NetLog.Line("WEB", $"portal login for {form["user"]}: {(account != null ? "accepted, session cookie set" : "refused, login form")}");
        if (account == null) return (200, LoginForm);
        resp.Headers.SetCookie = $"session={world.NewSession(account)}; path=/; secure; HttpOnly";
        resp.Headers.Location = "index.php";
        return (302, "");
    }

    private (int, string) Transceiver(HttpRequest rq)
    {
        var session = rq.Cookies["session"];
        var account = session == null ? null : world.SessionAccount(session);
        NetLog.Line("WEB", $"transceiver page for node {rq.Query["node"]}: {(account != null ? "token issued to " + account : "no valid session, login form")}");
        if (account == null) return (200, LoginForm);
        var token = World.Fresh();
        world.Issue(token, "portal");
        return (200, $"<html><body>\n<form id=\"wt\">\n<input type=\"hidden\" name=\"callingName\" value=\"{token}\">\n"
            + $"<input type=\"hidden\" name=\"node\" value=\"{HttpUtility.HtmlEncode(rq.Query["node"])}\">\n</form>\n</body></html>\n");
    }

    private (int, string) Stats(string query)
    {
        NetLog.Line("WEB", $"stats post: {query}");
        return (200, "OK");
    }
}
