// SKELETON (to be replaced)
namespace IaxTest;
public sealed class WinMmOut : IAudioOut
{
    public static List<string> ListDevices() => throw new NotImplementedException();
    public WinMmOut(int deviceIndex) => throw new NotImplementedException();
    public Action<string>? OnError;
    public string DeviceName { get; } = "";
    public void Start(Func<short[]> nextFrame) => throw new NotImplementedException();
    public void Dispose() { }
}
