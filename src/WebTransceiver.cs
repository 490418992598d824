/*
 * Names the sign-in methods for the web service and converts each one to and from a stored key and
 * a display label. It also carries that service's sign-in errors and tokens, and the days on which
 * the methods change over.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IaxTest;

public static class WtMethods
{
    /// <summary>
    /// Auto and any value outside the enum show as "Automatic".
    /// </summary>
    public static string Label(WtMethod m) => m switch
    {
        WtMethod.AppAuth => "App Authentication",
        WtMethod.Legacy => "Legacy WT login",
        _ => "Automatic",
    };

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Legacy " gives Legacy, while null, empty
    /// or unknown keys all give Auto.
    /// </summary>
    public static WtMethod Parse(string? key) => key?.Trim().ToLowerInvariant() switch
    {
        "appauth" => WtMethod.AppAuth,
        "legacy" => WtMethod.Legacy,
        _ => WtMethod.Auto,
    };

    /// <summary>
    /// The inverse of Parse: Parse(Key(m)) returns m for every named value.
    /// </summary>
    public static string Key(WtMethod m) => m switch
    {
        WtMethod.AppAuth => "appauth",
        WtMethod.Legacy => "legacy",
        _ => "auto",
    };
}

/// Thrown when the node cannot be reached or has refused the login. Carries
/// the reason in plain terms.
public sealed class WtAuthException(string message, bool definitive = false)
    : Exception(message)
{
    /// True for failures that retrying won't fix.
    public bool Stop { get; } = definitive;
}

/// A calling name, the method it was issued under, and its secret.
public sealed record WtToken(string CallingName, WtMethod Method, string Secret)
{
    /// <see cref="CallingName"/> with <see cref="Secret"/> masked for display.
    public string LogName => CallingName.Replace(Secret, "<token>", StringComparison.Ordinal);
}

/// The dates on which the authentication methods change over.
public static class WtDates
{
    /// <summary>
    /// Held as DateOnly, so comparisons are made by whole day with no time of day or time zone
    /// involved.
    /// </summary>
    public static readonly DateOnly AppAuthStart = new(2026, 12, 5);
    public static readonly DateOnly LegacyEnd = new(2027, 6, 3);
}
