/*
 * Reads and holds the Windows recording level of the mic in use, through the Core Audio endpoint
 * volume (NAudio.Wasapi). The mic is known by its waveIn name, which Windows cuts to 31
 * characters, so a cut name matches the endpoint whose name starts with it; an empty name means
 * the default recording device. Windows only.
 */
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace IaxTest;

[SupportedOSPlatform("windows")]
public static class WinMicLevel
{
    /// <summary>The longest name waveIn gives; a name this long may have been cut.</summary>
    private const int WaveInNameMax = 31;

    /// <summary>The endpoint's name, level in percent and mute state; null when none matches.</summary>
    public static (string name, int level, bool muted)? Get(string deviceName)
        => WithDevice(deviceName, d => Read(d));

    /// <summary>Sets the level (0-100) and unmutes. Gives what it found before the change.</summary>
    public static (string name, int level, bool muted)? Set(string deviceName, int percent)
        => WithDevice(deviceName, d =>
        {
            var before = Read(d);
            var v = d.AudioEndpointVolume;
            v.MasterVolumeLevelScalar = Math.Clamp(percent, 0, 100) / 100f;
            v.Mute = false;
            return before;
        });

    private static (string name, int level, bool muted) Read(MMDevice d)
    {
        var v = d.AudioEndpointVolume;
        return (d.FriendlyName, (int)Math.Round(v.MasterVolumeLevelScalar * 100), v.Mute);
    }

    private static (string name, int level, bool muted)? WithDevice(string deviceName, Func<MMDevice, (string, int, bool)> use)
    {
        using var en = new MMDeviceEnumerator();
        if (deviceName.Length == 0)
        {
            if (!en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)) return null;
            using var def = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            return use(def);
        }
        MMDevice? found = null;
        foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            string n = d.FriendlyName;
            bool match = n.Equals(deviceName, StringComparison.OrdinalIgnoreCase)
                || (deviceName.Length >= WaveInNameMax && n.StartsWith(deviceName, StringComparison.OrdinalIgnoreCase));
            if (match && found == null) found = d; else d.Dispose();
        }
        if (found == null) return null;
        using (found) return use(found);
    }
}
