/*
 * Declares blocking GET and POST calls that each return a Response record.
 */
namespace IaxTest;

public interface IWtHttp
{
    /// <summary>
    /// <paramref name="cookies"/> is the `Cookie:` header value, in the form "name=value; name2=value2".
    /// Null sends no cookie.
    /// </summary>
    Response Post(string url, string contentType, string body, string? cookies = null);
    Response Get(string url, string? cookies = null);

    /// <summary>
    /// No cookie state is kept here, so the caller must pass SetCookies back in later calls.
    /// </summary>
    public sealed record Response(int Code, string Body, IReadOnlyList<string> SetCookies);
}
