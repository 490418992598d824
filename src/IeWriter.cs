/*
 * Builds the information elements of an IAX2 frame: each is a type byte, a length byte and the
 * value, numbers big-endian. Every method returns the writer so calls chain.
 */
using System.Text;

namespace IaxTest;

public sealed class IeWriter
{
    private readonly MemoryStream m = new();

    public IeWriter Raw(Ie type, byte[] value)
    {
        m.WriteByte((byte)type); m.WriteByte((byte)value.Length); m.Write(value);
        return this;
    }

    public IeWriter U16(Ie type, ushort v) => Raw(type, [(byte)(v >> 8), (byte)v]);

    public IeWriter U32(Ie type, uint v) => Raw(type, [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);

    /// <summary>An ASCII string; with <paramref name="omitEmpty"/> an empty one is left out.</summary>
    public IeWriter Str(Ie type, string s, bool omitEmpty = false)
        => omitEmpty && s.Length == 0 ? this : Raw(type, Encoding.ASCII.GetBytes(s));

    public byte[] ToArray() => m.ToArray();
}
