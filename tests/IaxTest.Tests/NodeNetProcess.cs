/*
 * Runs the node-network stand-in (stubs/NodeNet) as a process on free loopback ports and points
 * Session's hooks at it: TestHttp at its web services, TestLookup at its directory (the SRV and
 * TXT records read as NodeLookup reads them; the node is then called at NodeNet's IAX2 address),
 * TestProbe at its address check. Log is what NodeNet has logged; Restart kills it and starts it
 * again on the same ports, as a node that crashed and came back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IaxTest.Tests;

public sealed class NodeNetProcess : IDisposable
{
    private static readonly IPAddress CheckAt = IPAddress.Parse("127.0.0.2");
    /// <summary>
    /// Ports are picked once per instance, so Restart brings NodeNet back on the same ones.
    /// </summary>
    public readonly int Iax = FreeUdp(IPAddress.Loopback), Ami = FreeTcp(), Dns = FreeUdp(IPAddress.Loopback), Https = FreeTcp(), Check = FreeUdp(CheckAt);
    private readonly string dir = Directory.CreateTempSubdirectory("nodenet-").FullName;
    private Process? process;

    /// <summary>
    /// NodeNet has to run before the HTTP client is built, because the trusted certificate is the
    /// cert.pem NodeNet writes when it starts. Start then points Session's hooks at this instance
    /// and clears TestToday.
    /// </summary>
    public static NodeNetProcess Start()
    {
        var n = new NodeNetProcess();
        n.Run();
        var http = new NodeNetHttp(n.Https, X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(n.dir, "cert.pem"))));
        Session.TestHttp = () => http;
        Session.TestLookup = n.Lookup;
        Session.TestProbe = n.Probe;
        Session.TestToday = null;
        return n;
    }

    public string Log
    {
        get
        {
            // FileShare.ReadWrite lets the log be read while NodeNet still holds it open for
            // writing.
            using var f = new FileStream(Path.Combine(dir, "nodenet.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(f).ReadToEnd();
        }
    }

    /// <summary>Waits for a log line holding <paramref name="text"/>, failing after <paramref name="ms"/>.</summary>
    public async Task Logged(string text, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!Log.Contains(text))
        {
            if (sw.ElapsedMilliseconds > ms) Assert.Fail($"NodeNet didn't log \"{text}\" in {ms} ms. Its log:\n{Log}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Keeps the folder and the ports, so only the process is new.
    /// </summary>
    public void Restart() { Stop(); Run(); }

    private void Run()
    {
        // Walks up from the test binaries' folder until it finds the stub project.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/NodeNet/NodeNet.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var project = Path.Combine(root, "stubs/NodeNet");
        var bin = Path.Combine(project, "bin");
        // Takes the most recently written NodeNet.dll anywhere under bin, whatever configuration
        // built it.
        var dll = (Directory.Exists(bin) ? Directory.GetFiles(bin, "NodeNet.dll", SearchOption.AllDirectories) : []).MaxBy(File.GetLastWriteTimeUtc)
            ?? throw new InvalidOperationException("NodeNet isn't built: dotnet build stubs/NodeNet");
        // Deleting the old log makes the wait below see this run's " ready: " line rather than an
        // earlier one.
        File.Delete(Path.Combine(dir, "nodenet.log"));
        process = Process.Start(new ProcessStartInfo("dotnet",
        [
            dll, "--iax", $"127.0.0.1:{Iax}", "--ami", $"127.0.0.1:{Ami}", "--dns", $"127.0.0.1:{Dns}",
            "--https", $"127.0.0.1:{Https}", "--check", $"{CheckAt}:{Check}", "--world", Path.Combine(project, "world.json"),
            "--log", Path.Combine(dir, "nodenet.log"), "--cert", Path.Combine(dir, "cert.pem"),
        ]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var sw = Stopwatch.StartNew();
        // Waits up to 20 s. If the process exits first or the time runs out, it throws with
        // NodeNet's stderr.
        while (!File.Exists(Path.Combine(dir, "nodenet.log")) || !Log.Contains(" ready: "))
        {
            if (process.HasExited || sw.ElapsedMilliseconds > 20000)
                throw new InvalidOperationException("NodeNet didn't start: " + process.StandardError.ReadToEnd());
            Thread.Sleep(50);
        }
    }

    private void Stop()
    {
        if (process is { HasExited: false }) { process.Kill(); process.WaitForExit(); }
    }

    public void Dispose()
    {
        // The hooks are cleared first, so later tests don't reach a stopped process.
        Session.TestHttp = null; Session.TestLookup = null; Session.TestProbe = null;
        Stop();
    }

    /// <summary>
    /// Reads the directory the way NodeLookup does, but at NodeNet's DNS port. The first SRV answer
    /// with a port sets the port, otherwise 4569. The TXT strings become fields. The node exists if
    /// either query returned anything, and the host is always 127.0.0.1.
    /// </summary>
    private NodeLookup.Result Lookup(string node)
    {
        var host = NodeLookup.HostFor(node);
        var srv = Query("_iax._udp." + host, NodeLookup.TYPE_SRV).Select(NodeLookup.ParseSrvPort).FirstOrDefault(p => p.HasValue);
        var txt = Query(host, NodeLookup.TYPE_TXT).SelectMany(NodeLookup.TxtStrings).ToList();
        return new("127.0.0.1", srv ?? 4569, NodeLookup.ParseTxt(txt), "NodeNet's directory", srv != null || txt.Count > 0);
    }

    private List<NodeLookup.Answer> Query(string name, int type)
    {
        // A fresh random ID lets ParseAnswers match the reply to this query.
        int id = Random.Shared.Next(65536);
        var q = NodeLookup.BuildQuery(id, name, type);
        using var udp = new UdpClient();
        // If no reply comes within 2 s, Receive throws.
        udp.Client.ReceiveTimeout = 2000;
        udp.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, Dns));
        var from = new IPEndPoint(IPAddress.Any, 0);
        return NodeLookup.ParseAnswers(udp.Receive(ref from), id);
    }

    private string? Probe(int localPort)
    {
        // Binds the given local port so the check sees that port as the source. NodeNet's reply
        // text is returned unparsed.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, localPort));
        udp.Client.ReceiveTimeout = 2000;
        udp.Send("ping"u8.ToArray(), 4, new IPEndPoint(CheckAt, Check));
        var from = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.ASCII.GetString(udp.Receive(ref from));
    }

    /// <summary>
    /// Binding port 0 makes the OS choose a free port, which is released again at once.
    /// </summary>
    private static int FreeTcp()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    private static int FreeUdp(IPAddress at)
    {
        using var u = new UdpClient(new IPEndPoint(at, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }
}
