/*
 * Holds the application's display name, the folder and single-instance mutex names it owns, and
 * the names used before, so code that looks for per-user data or a running copy shares one set of
 * strings.
 */
namespace IaxTest;

/// <summary>The application's identity - the names it shows and the names of
/// everything the program owns on this PC, kept in one place.</summary>
public static class AppIdentity
{
    /// <summary>The name in dialogs and the title bar.</summary>
    public const string Name = "AllStar Desktop";

    /// Every folder under %APPDATA% the program owns bears this name.
    public const string Folder = "AllStarDesktop";

    /// The keep-one-running mutex.
    public const string MutexName = @"Local\AllStarDesktop-NORLAVEL-one-copy";

    /// Earlier names: IaxDesk (the program before the rename) and IaxTest (the
    /// testing copy) named the same things.
    public const string IaxDeskFolder = "IaxDesk";
    public const string IaxDeskMutexName = @"Local\IaxDesk-NORLAVEL-one-copy";
    public const string IaxTestFolder = "IaxTest";

    /// this user's roaming application data folder on this PC - the directory
    /// per-user program state lives under, not the install folder.
    public static string AppData
        => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}
