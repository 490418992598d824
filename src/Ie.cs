/*
 * IAX2 information element types (RFC 5456 section 8.6, with the call token IE).
 */
namespace IaxTest;

public enum Ie : byte
{
    CALLED_NUMBER = 0x01,
    CALLING_NUMBER = 0x02,
    CALLERID = 0x04,            // CALLING NAME
    CALLED_CONTEXT = 0x05,
    USERNAME = 0x06,
    CAPABILITY = 0x08,
    FORMAT = 0x09,
    VERSION = 0x0B,
    AUTHMETHODS = 0x0E,
    CHALLENGE = 0x0F,
    MD5_RESULT = 0x10,
    CAUSE = 0x16,
    DEVICETYPE = 0x20,
    CALLTOKEN = 0x36,
}
