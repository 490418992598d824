/*
 * Declares blocking GET and POST calls that each return a Response record.
 */
namespace IaxTest;

public interface IWtHttp
{
    /// <summary>
    /// <paramref name="cookies"/> 는 "name=value; name2=value2" 형식의 `Cookie:` 헤더 값.
    /// null 이면 cookie 없이 보냄.
    /// </summary>
    Response Post(string url, string contentType, string body, string? cookies = null);
    Response Get(string url, string? cookies = null);

    /// <summary>
    /// No cookie state is kept here, so the caller must pass SetCookies back in later calls.
    /// </summary>
    public sealed record Response(int Code, string Body, IReadOnlyList<string> SetCookies);
}
