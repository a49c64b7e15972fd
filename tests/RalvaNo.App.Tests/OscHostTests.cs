/*
 * Checks OscHost.IsOwnEcho. A datagram counts as an echo only when it comes from the listening
 * port (7000) and from a local address, and an IPv4-mapped address matches its IPv4 form.
 */
using System.Net;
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
        // The set holds only IPv4 loopback, yet the ::1 case is still expected to count as local.
        var local = new HashSet<IPAddress> { IPAddress.Loopback, IPAddress.Parse("192.168.1.5") };
        Assert.Equal(echo, OscHost.IsOwnEcho(new IPEndPoint(IPAddress.Parse(source), sourcePort), 7000, local));
    }
}
