/*
 * The mic pushes 16-bit sample frames to a callback, and the output pulls each frame from one.
 */
namespace IaxTest;

public interface IMicIn : IDisposable
{
    string DeviceName { get; }
    void Start(Action<short[]> onFrame);
}

public interface IAudioOut : IDisposable
{
    string DeviceName { get; }
    void Start(Func<short[]> nextFrame);
}
