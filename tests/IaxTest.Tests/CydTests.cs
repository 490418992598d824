/*
 * Checks that Session.StartCyd writes whole, checksummed spectrum frames to a serial port. socat
 * joins two pseudo-terminals, so the session writes at one end and the test reads at the other.
 * The test reads four frame lengths of bytes, finds the first 0xAA 0x55 start and checks two
 * frames in a row.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace IaxTest.Tests;

public class CydTests
{
    [Fact]
    public void StartCydSendsWholeCheckedFramesToThePort()
    {
        string a = Path.Combine(TestHome.Root, "cyd-a"), b = Path.Combine(TestHome.Root, "cyd-b");
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}") { RedirectStandardError = true })!;
        try
        {
            var wait = Stopwatch.StartNew();
            while (!(File.Exists(a) && File.Exists(b)) && wait.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            using var display = new SerialPort(b, CydSender.BaudRate) { ReadTimeout = 3000 };
            display.Open();
            using var s = new Session();
            s.StartCyd(a);

            // A frame is 12 bytes plus one per bin plus a trailing checksum byte, so 64 bins make
            // 77 bytes.
            int bins = s.CurrentSpectrum.Bins, len = 12 + bins + 1;
            var got = new List<byte>();
            while (got.Count < 4 * len) got.Add((byte)display.ReadByte());
            int at = got.FindIndex(x => x == 0xAA);
            while (got[at + 1] != 0x55) at = got.FindIndex(at + 1, x => x == 0xAA);
            for (int n = 0; n < 2; n++, at += len)   // two frames back to back, each one whole
            {
                var f = got.GetRange(at, len);
                Assert.Equal([0xAA, 0x55, 1, (byte)bins], f.Take(4));
                // The last byte is the low byte of the sum of every byte from just after the 0xAA
                // 0x55 marker up to, but not including, itself.
                Assert.Equal((byte)f.Skip(2).Take(len - 3).Sum(x => x), f[^1]);
            }
            Assert.Contains(a, s.CydStatus);
        }
        finally { socat.Kill(); }
    }
}
