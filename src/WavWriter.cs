/*
 * Streams PCM samples straight to a file after a 44-byte placeholder, counting the bytes written,
 * and writes the RIFF/WAVE header over the placeholder with that count on Dispose. Every Write
 * must come before Dispose, which also closes the file.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

/// <summary>Writes 16-bit mono 8 kHz PCM to a WAV file; the header is filled in on Dispose.</summary>
public sealed class WavWriter : IDisposable
{
    private readonly FileStream fs;
    private long dataBytes;

    public WavWriter(string path)
    {
        fs = File.Create(path);
        fs.Write(new byte[44]);   // room for the header
    }

    public void Write(short[] pcm)
    {
        // Samples are written in the machine's byte order, which matches the little-endian WAV
        // layout on little-endian hosts.
        var bytes = MemoryMarshal.AsBytes(pcm.AsSpan());
        fs.Write(bytes);
        dataBytes += bytes.Length;
    }

    public void Dispose()
    {
        // Disposing the writer also closes the file stream.
        using var w = new BinaryWriter(fs);
        fs.Position = 0;
        w.Write("RIFF"u8);
        // The RIFF size is the file length minus 8, that is 36 header bytes plus the data, e.g.
        // 320 data bytes give 356.
        w.Write((int)(36 + dataBytes));
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);      // PCM
        w.Write((short)1);      // mono
        w.Write(8000);          // sample rate
        w.Write(16000);         // byte rate
        w.Write((short)2);      // block align
        w.Write((short)16);     // bits per sample
        w.Write("data"u8);
        w.Write((int)dataBytes);
    }
}
