/*
 * IWtHttp as HttpWtHttp makes it (no cookie store, no redirects followed), with every connection
 * going to NodeNet's HTTPS port on loopback whatever the host name, and NodeNet's own certificate
 * the one trusted.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IaxTest.Tests;

public sealed class NodeNetHttp(int port, X509Certificate2 trusted) : IWtHttp
{
    /// <summary>
    /// Cookies and redirects are left to the caller, so Set-Cookie headers come back as they are. A
    /// server certificate with chain errors is accepted only when its raw bytes equal NodeNet's own
    /// certificate; any other error refuses it.
    /// </summary>
    private readonly HttpClient client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectCallback = async (_, ct) =>
        {
            // Every connection goes to NodeNet's loopback port whatever host the URL names, so
            // URLs can keep their real host names.
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await s.ConnectAsync(IPAddress.Loopback, port, ct);
            return new NetworkStream(s, ownsSocket: true);
        },
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, cert, _, errors)
                => (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 && cert?.GetRawCertData().SequenceEqual(trusted.RawData) == true,
        },
    });

    public IWtHttp.Response Post(string url, string contentType, string body, string? cookies = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8) };
        req.Content.Headers.ContentType = new(contentType);
        return Send(req, cookies);
    }

    public IWtHttp.Response Get(string url, string? cookies = null) => Send(new(HttpMethod.Get, url), cookies);

    private IWtHttp.Response Send(HttpRequestMessage req, string? cookies)
    {
        // With UseCookies off, cookies go out as a raw Cookie header.
        if (cookies is not null) req.Headers.TryAddWithoutValidation("Cookie", cookies);
        using var resp = client.Send(req);
        var body = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd();
        // Every Set-Cookie value is returned in order, and a response without any gives an empty
        // list.
        return new((int)resp.StatusCode, body, resp.Headers.TryGetValues("Set-Cookie", out var v) ? v.ToList() : []);
    }
}
