/*
 * Captures 16-bit 8 kHz mono audio from a waveIn device into six unmanaged buffers and hands each
 * filled buffer to a callback as a 160-sample array. The constructor opens the device and prepares
 * the buffers. Start queues all six, starts recording and launches a polling thread. Dispose stops
 * that thread before resetting the device and freeing memory. Buffers are consumed in the
 * round-robin order they were queued, and each is requeued as soon as its samples are copied.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

/// <summary>
/// Windows microphone capture via winmm waveIn — 160-sample (20 ms) 16-bit@8 kHz
/// mono frames, six round-robin buffers.
/// </summary>
public sealed class WinMmIn : IMicIn {
    private const uint WAVE_MAPPER = 0xFFFFFFFF, WHDR_DONE = 1;
    private const int Buffers = 6, Samples = 160;

    /// <summary>Available capture devices, as Windows names them.</summary>
    public static List<string> ListDevices() {
        var l = new List<string>();
        uint n = waveInGetNumDevs();
        // A device whose capabilities cannot be read still gets an entry named by index, so list
        // positions stay equal to waveIn device ids.
        for (uint i = 0; i < n; i++) { WAVEINCAPS c = default; l.Add(waveInGetDevCapsW(i, ref c, (uint)Marshal.SizeOf<WAVEINCAPS>()) == 0 ? c.szPname : $"Device {i}"); }
        return l;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPS { public ushort wMid, wPid; public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels, wReserved1; }

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveInGetDevCapsW(nuint id, ref WAVEINCAPS caps, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInOpen(out nint h, uint id, ref WAVEFORMATEX fmt, nint cb, nint inst, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(nint h, nint hdr, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(nint h, nint hdr, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(nint h, nint hdr, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInStart(nint h);
    [DllImport("winmm.dll")] private static extern uint waveInReset(nint h);
    [DllImport("winmm.dll")] private static extern uint waveInClose(nint h);

    private readonly nint handle;
    private readonly nint[] hdrs = new nint[Buffers], data = new nint[Buffers];
    private readonly int hdrSize = Marshal.SizeOf<WAVEHDR>();
    /// <summary>
    /// Byte offset of dwFlags in the unmanaged header, used to read and clear the done bit without
    /// marshalling the whole struct.
    /// </summary>
    private readonly int flagsOff = (int)Marshal.OffsetOf<WAVEHDR>("dwFlags");
    private volatile bool stop;
    private Thread? thread;
    public string DeviceName { get; }
    public Action<string>? OnError;            // mid-stream audio-driver errors surface here

    public WinMmIn(int deviceIndex) {
        var fmt = new WAVEFORMATEX { wFormatTag = 1 /*PCM*/, nChannels = 1, nSamplesPerSec = 8000, nAvgBytesPerSec = 16000, nBlockAlign = 2, wBitsPerSample = 16 };
        // A negative index selects the wave mapper. On failure, the exception is thrown before any
        // unmanaged memory is allocated.
        uint err = waveInOpen(out handle, deviceIndex < 0 ? WAVE_MAPPER : (uint)deviceIndex, ref fmt, 0, 0, 0);
        if (err != 0) throw new InvalidOperationException($"Could not open the microphone (waveInOpen error {err}).");
        DeviceName = deviceIndex < 0 ? "Windows default recording device" : ListDevices()[deviceIndex];
        for (int i = 0; i < Buffers; i++) {
            data[i] = Marshal.AllocHGlobal(Samples * 2);
            hdrs[i] = Marshal.AllocHGlobal(hdrSize);
            // Each header points at its own 320-byte data block, and its flags start at zero.
            Marshal.StructureToPtr(new WAVEHDR { lpData = data[i], dwBufferLength = (uint)(Samples * 2) }, hdrs[i], false);
            waveInPrepareHeader(handle, hdrs[i], (uint)hdrSize);
        }
    }

    private void Add(int i) {
        // The done bit must be cleared before requeueing. Otherwise the poll loop would treat the
        // stale buffer as freshly filled on its next pass.
        Marshal.WriteInt32(hdrs[i], flagsOff, Marshal.ReadInt32(hdrs[i], flagsOff) & ~(int)WHDR_DONE);
        uint e = waveInAddBuffer(handle, hdrs[i], (uint)hdrSize);
        if (e != 0) OnError?.Invoke($"Windows audio error {e} while recording (waveInAddBuffer).");
    }

    public void Start(Action<short[]> onFrame) {
        // Queuing all six buffers before waveInStart gives the driver 120 ms of slack while the
        // handler runs.
        for (int i = 0; i < Buffers; i++) Add(i);
        uint e = waveInStart(handle);
        if (e != 0) OnError?.Invoke($"Could not start the microphone (waveInStart error {e}).");
        thread = new Thread(() => {
            int i = 0;
            while (!stop) {
                // Only buffer i is checked, because the buffers are consumed in queue order. If it
                // is not done, the thread sleeps 2 ms and polls again.
                if ((Marshal.ReadInt32(hdrs[i], flagsOff) & (int)WHDR_DONE) != 0) {
                    var f = new short[Samples];
                    // Samples are copied out before Add hands the buffer back, because once
                    // requeued the driver may overwrite it. onFrame then runs on this thread while
                    // the other buffers keep recording.
                    Marshal.Copy(data[i], f, 0, Samples);
                    Add(i);
                    i = (i + 1) % Buffers;
                    Diag.Guard("microphone processing", () => onFrame(f));
                } else Thread.Sleep(2);
            }
        }) { IsBackground = true, Name = "wavein", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    public void Dispose() {
        stop = true;
        if (thread != null && !thread.Join(2000)) {   // capture loop still running — freeing now is a use-after-free
            Diag.Report("microphone shutdown", new TimeoutException("capture thread didn't stop; its buffers were left allocated"));
            return;
        }
        // Reset stops recording and returns the queued buffers, which has to happen before the
        // headers are unprepared and freed.
        waveInReset(handle);
        for (int i = 0; i < Buffers; i++) {
            waveInUnprepareHeader(handle, hdrs[i], (uint)hdrSize);
            Marshal.FreeHGlobal(hdrs[i]); Marshal.FreeHGlobal(data[i]);
        }
        waveInClose(handle);
    }
}
