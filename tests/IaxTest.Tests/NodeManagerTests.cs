/*
 * The node manager's rules: which `rpt lstats` lines are links, a usage text that means a command
 * was refused, events, glued end markers and late replies (against a scripted manager on a free
 * loopback port), and the link list and device name rules beside them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IaxTest.Tests;

public class NodeManagerTests
{
    [Fact]
    public void LstatsKeepsOnlyLinkRows()
    {
        // Header, dash and prose lines are dropped, and so is the four-column row. The connect
        // time keeps its first three fields, and a missing mode becomes "".
        var links = AmiClient.ParseLstats([
            "NODE  PEER  RECV  DIRECTION  CONNECTTIME  MODE",
            "----  ----  ----  ---------  -----------  ----",
            "2001  1.2.3.4  5  OUT  000:01:02:03  TRANSCEIVE",
            "2002 5.6.7.8 0 IN 000:00:09",
            "rpt lstats shows the link status",
            "2003 9.9.9.9 0 OUT",
        ]);
        Assert.Equal([new AmiLink("2001", "1.2.3.4", "OUT", "000:01:02", "TRANSCEIVE"), new AmiLink("2002", "5.6.7.8", "IN", "000:00:09", "")], links);
    }

    [Fact]
    public async Task UsageTextIsARefusalAndEventsAreSkipped()
    {
        // Port 0 lets the OS pick a free loopback port for the scripted manager.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var server = Task.Run(async () =>
        {
            using var c = await l.AcceptTcpClientAsync();
            var s = c.GetStream();
            var r = new StreamReader(s);
            // Reads one action up to its blank line before writing the scripted reply, so each
            // reply goes out only after its action.
            async Task Answer(string t)
            {
                while ((await r.ReadLineAsync())?.Length > 0) { }
                await s.WriteAsync(Encoding.ASCII.GetBytes(t));
            }
            // The manager's banner line comes before anything else.
            await s.WriteAsync("Asterisk Call Manager/5.0\r\n"u8.ToArray());
            await Answer("Response: Success\r\nMessage: Authentication accepted\r\n\r\n");
            // The event block ahead of the response must be skipped. The Success response's Usage
            // output is what the client reports as a refusal.
            await Answer("Event: FullyBooted\r\nStatus: up\r\n\r\nResponse: Success\r\nOutput: Usage: rpt cmd <node> <cmd>\r\n\r\n");
            // The end marker is glued to the last output line with no line break between them.
            await Answer("Response: Follows\r\nPrivilege: Command\r\n2001 1.2.3.4 5 OUT 000:01:02 TRANSCEIVE--END COMMAND--\r\n\r\n");
            // An Error response makes LinkStatsAsync give null.
            await Answer("Response: Error\r\nMessage: Permission denied\r\n\r\n");
            await Answer("Response: Follows\r\nPrivilege: Command\r\nUsage: rpt cmd <node> <cmd>\r\n--END COMMAND--\r\n\r\n");
            // Reads the third ilink action and holds its reply back, so the client's deadline
            // passes.
            while ((await r.ReadLineAsync())?.Length > 0) { }
            // The late reply, tagged with the earlier ActionID, arrives ahead of the reply to the
            // link-stats action, and the client has to skip it.
            await Answer("Response: Success\r\nActionID: allstardesktop6\r\nMessage: Command output follows\r\n\r\n"
                         + "Response: Follows\r\nActionID: allstardesktop7\r\n2002 5.6.7.8 0 IN 000:00:09\r\n--END COMMAND--\r\n\r\n");
        });
        using var a = new AmiClient();
        // Null means the login was accepted.
        Assert.Null(await a.ConnectAsync("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port, "u", "s"));
        Assert.Equal("Node refused the command: Usage: rpt cmd <node> <cmd>", await a.IlinkAsync("2000", 3, "2001"));
        Assert.Equal([new AmiLink("2001", "1.2.3.4", "OUT", "000:01:02", "TRANSCEIVE")], await a.LinkStatsAsync("2000"));
        Assert.Null(await a.LinkStatsAsync("2000"));
        // Rejected before anything is sent, which is why the script has no reply for this call.
        Assert.Equal("Node numbers must be digits only.", await a.IlinkAsync("2000", 1, "20 01"));
        Assert.Equal("Node refused the command: Usage: rpt cmd <node> <cmd>", await a.IlinkAsync("2000", 3, "2001"));
        // A slow command's reply arrives after its deadline, and the next action skips it.
        Assert.NotNull(await a.IlinkAsync("2000", 3, "2001"));
        Assert.Equal([new AmiLink("2002", "5.6.7.8", "IN", "000:00:09", "")], await a.LinkStatsAsync("2000"));
        await server;
        l.Stop();
    }

    [Fact]
    public void LinkListAndDeviceNames()
    {
        // Shows the rules by example: a leading T, R, C or M is dropped before digits, entries are
        // trimmed, empty entries and "snip" go, and "X6" and a lone "T" stay as they are.
        Assert.Equal(["2000", "3000", "4000", "5", "X6", "T"], Session.SplitLinks("T2000, R3000,snip,, C4000 ,M5,X6,T"));
        // Matching ignores case, and a name not in the list gives -1.
        Assert.Equal((1, -1), (Session.DeviceIndex(["Mic", "USB Audio"], "usb audio"), Session.DeviceIndex(["Mic"], "")));
    }
}
