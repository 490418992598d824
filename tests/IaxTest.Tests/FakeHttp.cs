/*
 * The web services' side of IWtHttp for the tests: each request is noted as "POST url body" or
 * "GET url cookies" and answered by the test's own function, which throws to stand for a transport
 * failure.
 */
namespace IaxTest.Tests;

public sealed class FakeHttp(Func<string, IWtHttp.Response> answer) : IWtHttp
{
    public List<string> Seen { get; } = [];

    public IWtHttp.Response Post(string url, string contentType, string body, string? cookies = null)
    {
        Seen.Add($"POST {url} {body}");
        return answer("POST " + url);
    }

    public IWtHttp.Response Get(string url, string? cookies = null)
    {
        Seen.Add($"GET {url} {cookies}");
        return answer("GET " + url);
    }

    public static IWtHttp.Response R(int code, string body = "", params string[] cookies) => new(code, body, cookies);
}
