/*
 * Holds a fixed, ordered list of short operating reminders as plain display strings; nothing in it
 * is computed.
 */
namespace IaxTest;

/// <summary>
/// Operating-model reminders for hams using AllStarLink Desktop.
/// </summary>
public static class OnAirTips
{
    /// <summary>
    /// Each entry is meant to stand alone. The field is readonly, but like any array its elements
    /// can still be replaced at run time.
    /// </summary>
    public static readonly string[] Points =
    [
        "Pause a second or two before you key up, and after the other station unkeys: hubs need a moment to drop, and someone may be waiting to break in.",
        "Give your callsign at the start, and every 10 minutes on a long net.",
        "Keep overs short. AllStar Desktop unkeys you at the TX timeout (Setup > PTT, DTMF & Safety), with a beep 10 seconds before. To carry on, let go and press again.",
        "Don't kerchunk (key up without talking). On a big hub every tap goes out to every node.",
        "Never leave the node keyed. AllStar Desktop unkeys by itself if the network drops, the footswitch is unplugged, the mic stops or the link ends.",
        "Just listening on someone else's hub? In node mode, use Monitor instead of Link so a bumped pedal can't transmit.",
        "Check your audio before a net: Mic test, or Level check while connected, aiming for \"average\" on 55553.",
    ];
}
