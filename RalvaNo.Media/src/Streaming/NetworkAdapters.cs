using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalvaNo.Media.Streaming;

/// <summary>Uma placa de rede ligada, como a tela de streaming a lista.</summary>
public sealed record NetworkAdapterInfo(string Id, string Name, string Label);

/// <summary>
/// As placas de rede por onde um stream pode sair, e o endereço IPv4 de cada uma (o ffmpeg
/// amarra a conexão nele).
/// </summary>
public static class NetworkAdapters
{
    public static IReadOnlyList<NetworkAdapterInfo> List()
    {
        var list = new List<NetworkAdapterInfo>();
        foreach (var nic in Usable())
        {
            var address = IPv4(nic);
            if (address is null) continue;
            var label = string.Equals(nic.Name, nic.Description, StringComparison.OrdinalIgnoreCase)
                ? $"{nic.Name} · {address}"
                : $"{nic.Name} ({nic.Description}) · {address}";
            list.Add(new NetworkAdapterInfo(nic.Id, nic.Name, label));
        }
        return list;
    }

    /// <summary>O IPv4 da placa, ou null se ela não existe, está desligada ou não tem endereço.</summary>
    public static string? AddressOf(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var nic = Usable().FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
        return nic is null ? null : IPv4(nic);
    }

    private static IEnumerable<NetworkInterface> Usable() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    private static string? IPv4(NetworkInterface nic) => nic.GetIPProperties().UnicastAddresses
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
}
