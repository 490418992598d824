// SKELETON (to be replaced)
using System.Runtime.Versioning;
namespace IaxTest;
[SupportedOSPlatform("windows")]
public static class WinMicLevel
{
    public static (string name, int level, bool muted)? Get(string deviceName) => throw new NotImplementedException();
    public static (string name, int level, bool muted)? Set(string deviceName, int percent) => throw new NotImplementedException();
}
