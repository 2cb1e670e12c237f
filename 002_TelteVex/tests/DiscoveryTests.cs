using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TelteVex;
using Xunit;

namespace TelteVex.Tests;

public class DiscoveryTests
{
    [Fact]
    public void Ask_GetsTheTillsJson_AndOtherTextGetsNoAnswer()
    {
        Discovery.Start();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 3000;
        var from = new IPEndPoint(IPAddress.Any, 0);
        udp.Send(Encoding.ASCII.GetBytes(" PRIRODEX-KASA?\r\n"), new IPEndPoint(IPAddress.Loopback, Discovery.Port));
        var answer = JsonDocument.Parse(udp.Receive(ref from)).RootElement;
        Assert.Equal("prirodex-kasa", answer.GetProperty("app").GetString());
        Assert.Equal(Environment.MachineName, answer.GetProperty("name").GetString());
        Assert.Equal("127.0.0.1", answer.GetProperty("ip").GetString());
        Assert.Equal(8095, answer.GetProperty("port").GetInt32());
        Assert.Equal(TelteVex.Program.Version, answer.GetProperty("version").GetString());

        udp.Client.ReceiveTimeout = 700;
        udp.Send(Encoding.ASCII.GetBytes("prirodex-kasa?"), new IPEndPoint(IPAddress.Loopback, Discovery.Port));
        Assert.Throws<SocketException>(() => udp.Receive(ref from));
    }
}
