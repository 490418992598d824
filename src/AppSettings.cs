/*
 * The per-user settings, kept as settings.json in the program's own folder under the user's
 * application data. The first time that folder is asked for and doesn't exist, an earlier
 * program's folder is copied into it once. Load gives defaults for a missing or unreadable file.
 */
using System.Text.Json;

namespace IaxTest;

public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The program's per-user folder; carries an earlier folder over the first time.</summary>
    public static string Dir
    {
        get
        {
            var dir = Path.Combine(AppIdentity.AppData, AppIdentity.Folder);
            if (Directory.Exists(dir)) return dir;
            foreach (var old in new[] { AppIdentity.IaxDeskFolder, AppIdentity.IaxTestFolder })
            {
                var from = Path.Combine(AppIdentity.AppData, old);
                if (!Directory.Exists(from)) continue;
                foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    var to = Path.Combine(dir, Path.GetRelativePath(from, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(f, to);
                }
                Directory.CreateDirectory(dir);
                break;
            }
            return dir;
        }
    }

    private static string FilePath => Path.Combine(Dir, "settings.json");

    public List<NodeProfile> Profiles { get; set; } = [];
    public List<FavoriteNode> Favorites { get; set; } = [];
    public List<DtmfMacro> Macros { get; set; } = [];
    public string PlaybackDevice { get; set; } = "";
    public string MicDevice { get; set; } = "";
    public string ClientId { get; set; } = "";
    public bool PostStats { get; set; } = true;
    public double VolumeDb { get; set; }
    public bool HotkeyF12 { get; set; } = true;
    /// <summary>Hold the Windows recording level at MicLevelPercent while connected.</summary>
    public bool LockMicLevel { get; set; }
    public int MicLevelPercent { get; set; } = 75;
    public bool BlockWhenLinked { get; set; }
    /// <summary>TX timeout in seconds; 0 = none.</summary>
    public int TxTimeout { get; set; } = 180;
    public double MicGainDb { get; set; }
    /// <summary>High-pass corner in Hz; 0 = off.</summary>
    public int LowCutHz { get; set; }
    public bool MicTestDone { get; set; }
    public bool FullDuplex { get; set; }
    public bool BigHubNever { get; set; }
    public List<string> BigHubsSeen { get; set; } = [];

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>This installation's id for app sign-in, made and saved the first time.</summary>
    public string EnsureClientId()
    {
        if (ClientId.Length == 0) { ClientId = Guid.NewGuid().ToString(); Save(); }
        return ClientId;
    }
}
