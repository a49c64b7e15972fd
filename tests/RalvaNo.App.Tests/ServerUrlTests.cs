/*
 * Checks ServerConnection.Resolve. Null, blank, scheme-less and bare-root settings give
 * ServerInfo.PrimaryUrl. Other URLs keep scheme, host, port and path, but drop the trailing slash,
 * query and fragment.
 */
using RalvaNo.App.Services;
using RalvaNo.Core;

namespace RalvaNo.App.Tests;

public class ServerUrlTests
{
    [Theory]
    [InlineData(null, ServerInfo.PrimaryUrl)]
    [InlineData("   ", ServerInfo.PrimaryUrl)]
    [InlineData("servidor sem esquema", ServerInfo.PrimaryUrl)]
    [InlineData(" https://ralvano.server.example/ ", ServerInfo.PrimaryUrl)]
    [InlineData("https://ralvano.server.example/v2/", "https://ralvano.server.example/v2")]
    [InlineData("http://10.0.0.2:8080/licencas/?x=1#a", "http://10.0.0.2:8080/licencas")]
    public void TheServerSettingResolvesToABaseUrl(string? setting, string expected)
        => Assert.Equal(expected, ServerConnection.Resolve(setting));
}
