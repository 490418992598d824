/*
 * STAND-IN for the node network: NodeNet's log. Every event on its side is one timestamped line,
 * tagged with the part that saw it (IAX, AMI, DNS, WEB, CHECK), written through at once so a test
 * or a person can follow it live.
 */
namespace NodeNet;

public static class NetLog
{
    private static readonly object Gate = new();
    private static StreamWriter? file;

    public static void Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        file = new StreamWriter(path, append: false) { AutoFlush = true };
    }

    public static void Line(string part, string text)
    {
        lock (Gate) file?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {part,-5} {text}");
    }
}
