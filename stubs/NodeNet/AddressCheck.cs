/*
 * STAND-IN for the node network: the address check at the two address-check host names. A UDP
 * "ping" gets back the address and port it came from, as "ip:port".
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NodeNet;

public sealed class AddressCheck
{
    private readonly UdpClient udp;

    public AddressCheck(IPEndPoint at) { udp = new UdpClient(at); }

    public void Start() => new Thread(Loop) { IsBackground = true, Name = "address-check" }.Start();

    private void Loop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            try
            {
                var text = Encoding.ASCII.GetString(udp.Receive(ref from)).Trim();
                if (text != "ping") { NetLog.Line("CHECK", $"\"{text}\" from {from}: ignored"); continue; }
                var reply = Encoding.ASCII.GetBytes($"{from.Address}:{from.Port}");
                udp.Send(reply, reply.Length, from);
                NetLog.Line("CHECK", $"ping from {from}: told it {from.Address}:{from.Port}");
            }
            catch (SocketException) { }
        }
    }
}
