/*
 * IAX2 control-frame subclasses (RFC 5456 section 8.3), with the radio KEY and UNKEY controls
 * that radio nodes use for push-to-talk.
 */
namespace IaxTest;

public enum CtlCode : byte
{
    HANGUP = 0x01,
    RINGING = 0x03,
    ANSWER = 0x04,
    KEY = 0x0C,         // radio key-up
    UNKEY = 0x0D,       // radio unkey
}
