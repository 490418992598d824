/*
 * STAND-IN for the node network the program talks to: every node (IAX2) and its node manager
 * (AMI), the node directory (DNS), the web services (HTTPS) and the address check, in one process
 * with its world read from world.json. The defaults are where the code expects them; arguments
 * move each one, so tests can run it on free loopback ports:
 *   --iax 127.0.0.1:4569  --ami 127.0.0.1:5038  --dns 127.0.0.1:53  --https 127.0.0.1:443
 *   --check 127.0.0.2:4569  --log FILE  --cert FILE (the certificate, PEM)  --world FILE
 * Once everything listens it logs a line starting "ready", then runs until it is stopped (SIGTERM).
 */
using System.Net;

namespace NodeNet;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var opt = new Dictionary<string, string>
        {
            ["iax"] = "127.0.0.1:4569", ["ami"] = "127.0.0.1:5038", ["dns"] = "127.0.0.1:53",
            ["https"] = "127.0.0.1:443", ["check"] = "127.0.0.2:4569",
            ["log"] = Path.Combine(Path.GetTempPath(), "nodenet.log"),
            ["cert"] = Path.Combine(Path.GetTempPath(), "nodenet-cert.pem"),
            ["world"] = Path.Combine(AppContext.BaseDirectory, "world.json"),
        };
        for (int i = 0; i < args.Length; i++)
        {
            var key = args[i].TrimStart('-');
            if (!opt.ContainsKey(key) || i + 1 >= args.Length)
            {
                Console.Error.WriteLine($"NodeNet: unknown or incomplete argument \"{args[i]}\". Arguments: " + string.Join(" ", opt.Keys.Select(k => $"--{k} {opt[k]}")));
                return 2;
            }
            opt[key] = args[++i];
        }
        IPEndPoint iaxAt = IPEndPoint.Parse(opt["iax"]), amiAt = IPEndPoint.Parse(opt["ami"]), dnsAt = IPEndPoint.Parse(opt["dns"]),
            httpsAt = IPEndPoint.Parse(opt["https"]), checkAt = IPEndPoint.Parse(opt["check"]);

        NetLog.Open(opt["log"]);
        var world = new World(opt["world"], iaxAt);
        var iax = new IaxNode(iaxAt, world);
        var dns = new DirectoryDns(dnsAt, world, iaxAt.Address, httpsAt.Address, checkAt.Address);
        var check = new AddressCheck(checkAt);
        var ami = new AmiServer(amiAt, world, iax);
        var cert = WebServices.MakeCertificate(opt["cert"]);
        var stopped = await new WebServices(world).StartAsync(httpsAt, cert);
        iax.Start(); dns.Start(); check.Start(); ami.Start();
        NetLog.Line("NET", $"ready: IAX2 udp {iaxAt}, AMI tcp {amiAt}, DNS udp {dnsAt}, HTTPS tcp {httpsAt}, address check udp {checkAt}; "
            + $"certificate {opt["cert"]}; world {opt["world"]}");
        await stopped;
        NetLog.Line("NET", "stopped");
        return 0;
    }
}
