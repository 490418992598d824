// SKELETON (to be replaced)
namespace IaxTest;
public sealed class RxAudio : IDisposable
{
    public RxAudio(IAudioOut output, int minBufferMs) { Jb = new JitterBuffer(minBufferMs); this.output = output; }
    private readonly IAudioOut output;
    public JitterBuffer Jb { get; }
    public volatile bool Mute;
    public double VolumeDb { get; set; }
    public string DeviceName => output.DeviceName;
    public Action<short[]>? OnFrame;
    public void Start() => throw new NotImplementedException();
    public void Beep(int ms) => throw new NotImplementedException();
    public void Tones(params (int freq, int ms)[] steps) => throw new NotImplementedException();
    public void OnFullVoice(uint ts, ReadOnlySpan<byte> payload) => throw new NotImplementedException();
    public void OnMiniVoice(ushort ts16, ReadOnlySpan<byte> payload) => throw new NotImplementedException();
    public void Dispose() => output.Dispose();
}
