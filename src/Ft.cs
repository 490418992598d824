/*
 * IAX2 full-frame types (RFC 5456 section 8.2, with Asterisk's DTMF_BEGIN).
 */
namespace IaxTest;

public enum Ft : byte
{
    DTMF = 0x01,        // DTMF end
    VOICE = 0x02,
    CONTROL = 0x04,
    IAX = 0x06,
    TEXT = 0x07,
    CNG = 0x0A,
    DTMF_BEGIN = 0x0C,
}
