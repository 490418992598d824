/*
 * Polls winmm joysticks and the keyboard for push-to-talk. Joystick reads button bitmasks by
 * device id and can learn a footswitch by waiting for a new press. Hotkey reports whether a key is
 * held right now. PttConfig holds the chosen sources and persists the learned device and button as
 * "id,button" text.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace IaxTest;

/// <summary>Minimal polled joystick reader (winmm joyGetPosEx). No DirectX dependency.</summary>
public static class Joystick {
    private const uint JOY_RETURNBUTTONS = 0x80;
    [StructLayout(LayoutKind.Sequential)] private struct JOYINFOEX { public uint dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos,
        dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2; }
    [DllImport("winmm.dll")] private static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);
    /// <summary>Buttons bitmask (bit N = button N+1) while held, or null if device <paramref name="id"/> is unplugged.</summary>
    public static uint? Buttons(int id) {
        var ji = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNBUTTONS };
        return joyGetPosEx((uint)id, ref ji) == 0 ? ji.dwButtons : null;
    }
    /// <summary>
    /// Probes ids 0 to 15 and keeps those that answer.
    /// </summary>
    public static List<int> Connected() { var l = new List<int>(); for (int i = 0; i < 16; i++) if (Buttons(i) is not null) l.Add(i); return l; }
    /// <summary>Press-to-learn: the first button that goes down, on any attached joystick.</summary>
    public static (int id, int button)? Learn(int timeoutMs, Func<bool> cancel) {
        var ids = Connected();
        // Buttons already held at the start form the baseline, so only a press made while learning
        // counts. For example, prev 0b0010 and now 0b0110 give pressed 0b0100, which is button
        // index 2.
        var prev = ids.ToDictionary(i => i, i => Buttons(i) ?? 0);
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline && !cancel()) {
            // A device that stops answering is skipped for that round. Releases also update prev,
            // so pressing the same button again is detected.
            foreach (int id in ids) if (Buttons(id) is uint b) {
                uint pressed = b & ~prev[id];
                if (pressed != 0) return (id, BitOperations.TrailingZeroCount(pressed));
                prev[id] = b;
            }
            Thread.Sleep(10);
        }
        return null;
    }
}
/// <summary>
/// Global hotkey state — checked live (GetAsyncKeyState) instead of through a message loop.
/// </summary>
public static class Hotkey {
    public const int VK_F12 = 0x7B;
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
    /// </summary>
    public static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}

/// <summary>Push-to-talk sources: footswitch, F12 key, test script and the GUI button.
/// The learned footswitch (device and button index) is saved to footswitch.cfg.</summary>
public sealed class PttConfig {
    public bool AnyJoystick;       // any button on any attached joystick — no learn, no device index
    public int JoyId = -1, JoyButton = -1;   // footswitch = joystick N, button M (0-based); -1 = none
    public bool HotkeyF12 = true;
    public List<(double s, double e)> Script = new();   // scripted TX bursts relative to arm: (start, end) seconds
    public volatile bool GuiDown;   // GUI push-to-talk button, read by the audio loop alongside joystick/hotkey/script

    /// <summary>
    /// Indexes are shown 1-based, so learned button 2 on joystick 0 reads "joystick 1, button 3".
    /// </summary>
    public string Describe() => (AnyJoystick ? "footswitch (any button on any joystick device)"
        : JoyId >= 0 ? $"footswitch (joystick {JoyId + 1}, button {JoyButton + 1})" : "no footswitch")
        + (HotkeyF12 ? " + F12 key" : "") + (Script.Count > 0 ? " + test script" : "");

    public static string Dir => AppSettings.Dir;
    private static string Path => System.IO.Path.Combine(Dir, "footswitch.cfg");
    public static (int id, int button)? LoadSaved() {
        // A missing file, a bad format or a parse error yields null. Fields after the second are
        // ignored.
        try { var f = System.IO.File.ReadAllText(Path).Trim().Split(','); return (int.Parse(f[0]), int.Parse(f[1])); } catch { return null; }
    }
    /// <summary>
    /// Write failures are swallowed, so a footswitch that could not be saved is simply not restored
    /// by LoadSaved.
    /// </summary>
    public static void Save(int id, int button) { try { System.IO.Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(Path, $"{id},{button}"); } catch { } }
}
