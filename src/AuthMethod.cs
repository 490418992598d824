/*
 * IAX2 authentication method bits for the AUTHMETHODS IE (RFC 5456 section 8.6.13).
 */
namespace IaxTest;

[Flags]
public enum AuthMethod : uint
{
    PLAINTEXT = 0x0001,
    MD5 = 0x0002,
}
