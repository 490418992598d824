/*
 * IAX2 frame subclasses (RFC 5456 section 8.4) as constants, and Name, which turns a frame's type
 * and subclass into the short text the call log shows.
 */
namespace IaxTest;

public static class Iax
{
    public const byte NEW = 0x01;
    public const byte PING = 0x02;
    public const byte PONG = 0x03;
    public const byte ACK = 0x04;
    public const byte HANGUP = 0x05;
    public const byte REJECT = 0x06;
    public const byte ACCEPT = 0x07;
    public const byte AUTHREQ = 0x08;
    public const byte AUTHREP = 0x09;
    public const byte INVAL = 0x0A;
    public const byte LAGRQ = 0x0B;
    public const byte LAGRP = 0x0C;
    public const byte VNAK = 0x12;
    public const byte CALLTOKEN = 0x28;

    private static readonly Dictionary<byte, string> Names = new()
    {
        [NEW] = "NEW", [PING] = "PING", [PONG] = "PONG", [ACK] = "ACK", [HANGUP] = "HANGUP",
        [REJECT] = "REJECT", [ACCEPT] = "ACCEPT", [AUTHREQ] = "AUTHREQ", [AUTHREP] = "AUTHREP",
        [INVAL] = "INVAL", [LAGRQ] = "LAGRQ", [LAGRP] = "LAGRP", [VNAK] = "VNAK", [CALLTOKEN] = "CALLTOKEN",
    };

    /// <summary>"NEW", "CONTROL KEY", "DTMF", "VOICE"; unknown values show as numbers.</summary>
    public static string Name(byte type, byte sub) => (Ft)type switch
    {
        Ft.IAX => Names.TryGetValue(sub, out var n) ? n : $"IAX {sub}",
        Ft.CONTROL => "CONTROL " + (Enum.IsDefined((CtlCode)sub) ? ((CtlCode)sub).ToString() : sub.ToString()),
        _ => Enum.IsDefined((Ft)type) ? ((Ft)type).ToString() : $"frame {type}/{sub}",
    };
}
