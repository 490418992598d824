/*
 * One place for errors that happen on background threads: Report turns an exception into one
 * readable line and raises Error with it, Guard runs an action and reports what it throws.
 */
namespace IaxTest;

public static class Diag
{
    /// <summary>Session logs these lines.</summary>
    public static event Action<string>? Error;

    public static void Report(string where, Exception e)
        => Error?.Invoke($"Internal error in {where}: {e.GetType().Name}: {e.Message}");

    public static void Guard(string where, Action action)
    {
        try { action(); }
        catch (Exception e) { Report(where, e); }
    }
}
