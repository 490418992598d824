/*
 * Feeds the serial spectrum display (the CYD). A background thread opens the serial port and
 * writes one BuildCydFrame frame of the current analyzer at a steady rate. When the port can't be
 * opened or a write fails, the error goes to the log and into Status, and the port is tried again
 * every couple of seconds until Dispose.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace IaxTest;

public sealed class CydSender : IDisposable
{
    public const int BaudRate = 115200;
    /// <summary>20 frames a second; a 160-band frame is 173 bytes, about a third of the line.</summary>
    public const int FrameMs = 50;
    private const int RetryMs = 2000;

    private readonly string port;
    private readonly Func<SpectrumAnalyzer> spectrum;
    private readonly Action<string> log;
    private readonly CancellationTokenSource stop = new();
    private Thread? thread;
    private string lastError = "";

    /// <summary>The analyzer is asked for on every frame, so the display follows source changes.</summary>
    public CydSender(string port, Func<SpectrumAnalyzer> spectrum, Action<string> log)
    {
        this.port = port; this.spectrum = spectrum; this.log = log;
        Status = "opening " + port + "...";
    }

    public string Status { get; private set; }

    public void Start()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "cyd" };
        thread.Start();
    }

    private void Run()
    {
        var ct = stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var sp = new SerialPort(port, BaudRate) { WriteTimeout = 1000 };
                sp.Open();
                Status = "sending to " + port;
                log($"CYD: sending the spectrum to {port} ({1000 / FrameMs} frames a second).");
                lastError = "";
                var clock = Stopwatch.StartNew();
                long next = 0;
                while (!ct.IsCancellationRequested)
                {
                    var f = spectrum().BuildCydFrame();
                    sp.Write(f, 0, f.Length);
                    // Paced on the clock, not on the writes; after a stall it starts afresh
                    // rather than sending a burst.
                    next += FrameMs;
                    long wait = next - clock.ElapsedMilliseconds;
                    if (wait < -FrameMs) next = clock.ElapsedMilliseconds;
                    else if (wait > 0) ct.WaitHandle.WaitOne((int)wait);
                }
            }
            catch (Exception e)
            {
                if (ct.IsCancellationRequested) break;
                Status = $"{port}: {e.Message} Trying again...";
                // The same failure is logged once, not on every retry.
                if (e.Message != lastError) log($"CYD: {port}: {e.Message} Trying again every {RetryMs / 1000} s.");
                lastError = e.Message;
            }
            ct.WaitHandle.WaitOne(RetryMs);
        }
    }

    /// <summary>Stops the thread, which closes the port.</summary>
    public void Dispose()
    {
        stop.Cancel();
        thread?.Join(3000);
        Status = "off";
    }
}
