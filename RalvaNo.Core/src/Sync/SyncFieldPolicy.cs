using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Quais configurações do projeto são compartilhadas e quais são de cada computador: os monitores e
/// o tamanho das janelas de saída, o dispositivo de áudio, as saídas de som dos buses, a pasta de
/// gravação, a placa de rede dos streams, a sessão e o layout da janela. Os caminhos da tela de espera
/// e os dispositivos das entradas de áudio são compartilhados, traduzidos pelo <see cref="IOutboundMap"/>.
/// </summary>
public static class SyncFieldPolicy
{
    /// <summary>As seções de <see cref="ProjectSettings"/> que o documento carrega e o slave adota por inteiro.</summary>
    public static IReadOnlyList<string> Sections { get; } =
    [
        nameof(ProjectSettings.Output), nameof(ProjectSettings.Aux), nameof(ProjectSettings.ExtraAux),
        nameof(ProjectSettings.Encoding), nameof(ProjectSettings.Audio), nameof(ProjectSettings.Transition),
        nameof(ProjectSettings.Mixer), nameof(ProjectSettings.Composition), nameof(ProjectSettings.Led3D),
    ];

    /// <summary>O texto de uma seção: duas seções são iguais quando o texto é igual.</summary>
    public static string SectionJson(ProjectSettings settings, string section)
        => SyncJson.SerializeString(typeof(ProjectSettings).GetProperty(section)?.GetValue(settings));

    /// <summary>
    /// Uma cópia só com o que é do projeto: o que é deste computador fica vazio, e com
    /// <paramref name="map"/> os caminhos e dispositivos vão como o parceiro os conhece.
    /// </summary>
    public static ProjectSettings? Shared(ProjectSettings? settings, IOutboundMap? map = null)
    {
        if (settings is null) return null;
        var s = SyncJson.Clone(settings);
        CopyLocal(null, s);
        if (map is null) return s;
        if (!string.IsNullOrEmpty(s.Output.WaitScreenImagePath))
            s.Output.WaitScreenImagePath = map.WaitScreen(s.Output.WaitScreenImagePath);
        foreach (var input in s.Mixer.Inputs)
            if (!input.IsProgram && !string.IsNullOrEmpty(input.DeviceName))
                input.DeviceName = map.AudioInput(input.Id, input.DeviceName);
        return s;
    }

    /// <summary>
    /// As configurações que chegaram com o que é deste computador tirado de <paramref name="local"/>.
    /// Com <paramref name="mirrorOn"/>, espelha tudo o que chegou, inclusive isso.
    /// </summary>
    public static ProjectSettings? Merge(ProjectSettings? local, ProjectSettings? incoming, bool mirrorOn)
    {
        if (incoming is null) return null;
        var s = SyncJson.Clone(incoming);
        if (!mirrorOn) CopyLocal(local is null ? null : SyncJson.Clone(local), s);
        return s;
    }

    // Os campos de cada computador, de 'from' para 'to'; sem 'from' (ou sem o par de mesmo id), vazios.
    static void CopyLocal(ProjectSettings? from, ProjectSettings to)
    {
        to.Session = from?.Session!;
        to.Layout = from?.Layout!;
        to.Audio.DeviceName = from?.Audio.DeviceName!;
        to.Encoding.RecordFolder = from?.Encoding.RecordFolder ?? "";
        to.Output.MonitorDeviceName = from?.Output.MonitorDeviceName!;
        to.Output.ScreenWidth = from?.Output.ScreenWidth;
        to.Output.ScreenHeight = from?.Output.ScreenHeight;
        CopyAux(from?.Aux, to.Aux);
        foreach (var aux in to.ExtraAux ?? [])
            CopyAux(from?.ExtraAux?.FirstOrDefault(a => a.Id == aux.Id), aux);
        foreach (var bus in to.Mixer.Buses)
            bus.OutputDevice = from?.Mixer.Buses.FirstOrDefault(b => b.Id == bus.Id)?.OutputDevice;
        for (var i = 0; i < to.Encoding.Streams.Count; i++)
        {
            var mine = from?.Encoding.Streams.ElementAtOrDefault(i);
            to.Encoding.Streams[i].NetworkAdapter = mine?.NetworkAdapter;
            to.Encoding.Streams[i].NetworkAdapterName = mine?.NetworkAdapterName;
        }
    }

    static void CopyAux(AuxOutputSettings? from, AuxOutputSettings to)
    {
        to.MonitorDeviceName = from?.MonitorDeviceName;
        to.ScreenWidth = from?.ScreenWidth;
        to.ScreenHeight = from?.ScreenHeight;
    }
}
