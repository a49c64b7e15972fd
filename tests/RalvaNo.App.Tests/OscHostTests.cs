using System.Net;
using System.Net.Sockets;
using RalvaNo.App.Services.Osc;

namespace RalvaNo.App.Tests;

public class OscHostTests
{
    [Theory]
    [InlineData("127.0.0.1", 7000, true)]
    [InlineData("::ffff:192.168.1.5", 7000, true)]
    [InlineData("::1", 7000, true)]
    [InlineData("127.0.0.1", 7001, false)]
    [InlineData("192.168.1.9", 7000, false)]
    public void OnlyDatagramsFromOurOwnPortOnThisMachineAreEchoes(string source, int sourcePort, bool echo)
    {
        var local = new HashSet<IPAddress> { IPAddress.Loopback, IPAddress.Parse("192.168.1.5") };
        Assert.Equal(echo, OscHost.IsOwnEcho(new IPEndPoint(IPAddress.Parse(source), sourcePort), 7000, local));
    }

    // The host is started without a dispatcher: nothing here reaches the app or the UI thread.
    [Theory]
    [InlineData("127.0.0.1", null, 1)]
    [InlineData("::ffff:127.0.0.1", null, 1)]
    [InlineData("::1", "retorno para ::1: use um endereço IPv4", 0)]
    public async Task FeedbackGoesOnlyToAnIpv4Address(string host, string? error, int destinations)
    {
        int port;
        using (var probe = new UdpClient(0, AddressFamily.InterNetwork)) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var osc = new OscHost(null!, null!, _ => { });
        osc.Start(port, host, 70000);
        Assert.True(osc.IsRunning, osc.Error);
        var status = osc.Status();
        for (var i = 0; i < 100 && status.Destinations == 0 && status.FeedbackError is null; i++)
        {
            await Task.Delay(20);
            status = osc.Status();
        }
        Assert.Equal((error, destinations), (status.FeedbackError, status.Destinations));
    }
}
