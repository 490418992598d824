/*
 * IAX2 media format bits (RFC 5456 section 8.7); only G.711 μ-law is spoken here.
 */
namespace IaxTest;

[Flags]
public enum Format : uint
{
    ULAW = 0x00000004,
}
