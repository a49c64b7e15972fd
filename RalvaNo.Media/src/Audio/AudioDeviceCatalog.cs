using NAudio.CoreAudioApi;

namespace RalvaNo.Media.Audio;

/// <summary>Um dispositivo de áudio do sistema, como o seletor de entradas o mostra.</summary>
public sealed record AudioEndpointInfo(string Name, bool IsCapture, int Channels)
{
    public override string ToString() => Name;
}

/// <summary>Os dispositivos de áudio ativos do Windows (WASAPI), pelo nome amigável.</summary>
public static class AudioDeviceCatalog
{
    /// <summary>O dispositivo ativo com esse nome (sem diferenciar maiúsculas), ou null.</summary>
    public static MMDevice? Find(string name, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice? found = null;
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (found == null && string.Equals(device.FriendlyName, name, StringComparison.OrdinalIgnoreCase)) found = device;
            else device.Dispose();
        }
        return found;
    }

    /// <summary>Saídas (para os barramentos e a captura por loopback).</summary>
    public static IReadOnlyList<AudioEndpointInfo> Render() => List(DataFlow.Render);

    /// <summary>Entradas (microfones, placas de captura).</summary>
    public static IReadOnlyList<AudioEndpointInfo> Capture() => List(DataFlow.Capture);

    private static List<AudioEndpointInfo> List(DataFlow flow)
    {
        var list = new List<AudioEndpointInfo>();
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            using (device)
            {
                // The shared-mode mix format gives the channel count; a device that refuses it
                // is listed as stereo.
                int channels;
                try { using var client = device.AudioClient; channels = client.MixFormat.Channels; }
                catch { channels = 2; }
                list.Add(new AudioEndpointInfo(device.FriendlyName, flow == DataFlow.Capture, channels));
            }
        return list;
    }
}
