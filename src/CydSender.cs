// SKELETON (to be replaced)
namespace IaxTest;
public sealed class CydSender : IDisposable
{
    public CydSender(string port, Func<SpectrumAnalyzer> spectrum, Action<string> log) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public string Status => "";
    public void Dispose() { }
}
