/*
 * Plays 16-bit 8 kHz mono audio on a waveOut device from four unmanaged buffers, each refilled
 * with the next 160-sample frame from a callback. The constructor opens the device and prepares
 * the buffers. Start fills and queues all four and launches a polling thread. Dispose stops that
 * thread before resetting the device and freeing memory. Buffers finish playing in the round-robin
 * order they were written, and each is refilled and rewritten as soon as the device is done with it.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

/// <summary>
/// Windows playback via winmm waveOut — 160-sample (20 ms) 16-bit@8 kHz mono frames, four
/// round-robin buffers.
/// </summary>
public sealed class WinMmOut : IAudioOut {
    private const uint WAVE_MAPPER = 0xFFFFFFFF, WHDR_DONE = 1;
    private const int Buffers = 4, Samples = 160;

    /// <summary>Available playback devices, as Windows names them.</summary>
    public static List<string> ListDevices() {
        var l = new List<string>();
        uint n = waveOutGetNumDevs();
        // A device whose capabilities cannot be read still gets an entry named by index, so list
        // positions stay equal to waveOut device ids.
        for (uint i = 0; i < n; i++) { WAVEOUTCAPS c = default; l.Add(waveOutGetDevCapsW(i, ref c, (uint)Marshal.SizeOf<WAVEOUTCAPS>()) == 0 ? c.szPname : $"Device {i}"); }
        return l;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPS { public ushort wMid, wPid; public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels, wReserved1; public uint dwSupport; }

    [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveOutGetDevCapsW(nuint id, ref WAVEOUTCAPS caps, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutOpen(out nint h, uint id, ref WAVEFORMATEX fmt, nint cb, nint inst, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(nint h, nint hdr, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(nint h, nint hdr, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutWrite(nint h, nint hdr, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutReset(nint h);
    [DllImport("winmm.dll")] private static extern uint waveOutClose(nint h);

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

    public WinMmOut(int deviceIndex) {
        var fmt = new WAVEFORMATEX { wFormatTag = 1 /*PCM*/, nChannels = 1, nSamplesPerSec = 8000, nAvgBytesPerSec = 16000, nBlockAlign = 2, wBitsPerSample = 16 };
        // A negative index selects the wave mapper. On failure, the exception is thrown before any
        // unmanaged memory is allocated.
        uint err = waveOutOpen(out handle, deviceIndex < 0 ? WAVE_MAPPER : (uint)deviceIndex, ref fmt, 0, 0, 0);
        if (err != 0) throw new InvalidOperationException($"Could not open the speaker (waveOutOpen error {err}).");
        DeviceName = deviceIndex < 0 ? "Windows default playback device" : ListDevices()[deviceIndex];
        for (int i = 0; i < Buffers; i++) {
            data[i] = Marshal.AllocHGlobal(Samples * 2);
            hdrs[i] = Marshal.AllocHGlobal(hdrSize);
            // Each header points at its own 320-byte data block, and its flags start at zero.
            Marshal.StructureToPtr(new WAVEHDR { lpData = data[i], dwBufferLength = (uint)(Samples * 2) }, hdrs[i], false);
            waveOutPrepareHeader(handle, hdrs[i], (uint)hdrSize);
        }
    }

    private void Write(int i, Func<short[]> nextFrame) {
        // A frame source that throws is reported and that buffer plays silence; a frame of another
        // length is cut or padded to 160 samples.
        var f = new short[Samples];
        Diag.Guard("audio playback", () => { var n = nextFrame(); Array.Copy(n, f, Math.Min(n.Length, Samples)); });
        Marshal.Copy(f, 0, data[i], Samples);
        // The done bit must be cleared before writing. Otherwise the poll loop would treat the
        // buffer as played again on its next pass.
        Marshal.WriteInt32(hdrs[i], flagsOff, Marshal.ReadInt32(hdrs[i], flagsOff) & ~(int)WHDR_DONE);
        uint e = waveOutWrite(handle, hdrs[i], (uint)hdrSize);
        if (e != 0) OnError?.Invoke($"Windows audio error {e} while playing (waveOutWrite).");
    }

    public void Start(Func<short[]> nextFrame) {
        // Writing all four buffers at once starts playback with 80 ms queued, the slack the
        // device has while the frame source runs.
        for (int i = 0; i < Buffers; i++) Write(i, nextFrame);
        thread = new Thread(() => {
            int i = 0;
            while (!stop) {
                // Only buffer i is checked, because the buffers finish in the order they were
                // written. If it is not done, the thread sleeps 2 ms and polls again.
                if ((Marshal.ReadInt32(hdrs[i], flagsOff) & (int)WHDR_DONE) != 0) {
                    Write(i, nextFrame);
                    i = (i + 1) % Buffers;
                } else Thread.Sleep(2);
            }
        }) { IsBackground = true, Name = "waveout", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    public void Dispose() {
        stop = true;
        if (thread != null && !thread.Join(2000)) {   // playback loop still running — freeing now is a use-after-free
            Diag.Report("speaker shutdown", new TimeoutException("playback thread didn't stop; its buffers were left allocated"));
            return;
        }
        // Reset stops playback and returns the queued buffers, which has to happen before the
        // headers are unprepared and freed.
        waveOutReset(handle);
        for (int i = 0; i < Buffers; i++) {
            waveOutUnprepareHeader(handle, hdrs[i], (uint)hdrSize);
            Marshal.FreeHGlobal(hdrs[i]); Marshal.FreeHGlobal(data[i]);
        }
        waveOutClose(handle);
    }
}
