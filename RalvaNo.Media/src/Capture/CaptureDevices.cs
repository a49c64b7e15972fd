using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RalvaNo.Media.Capture;

public sealed record CaptureFormat(string Url, int Width, int Height, int FrameRate, string SubType)
{
    /// <summary>Tamanho, taxa e subtipo, dizendo se o modo é sem compressão ou comprimido.</summary>
    public override string ToString()
        => $"{Width}x{Height} @ {FrameRate} fps ({SubType}{(Cost == 0 ? ", sem compressão" : Cost == 2 ? ", comprimido: usa mais CPU" : string.Empty)})";

    /// <summary>Sem compressão custa uma cópia; comprimido, decodificar em software.</summary>
    public int Cost => (SubType ?? string.Empty).ToUpperInvariant() switch
    {
        "NV12" or "YUY2" or "I420" or "IYUV" or "UYVY" => 0,
        "MJPG" or "H264" or "H265" or "HEVC" or "MJPEG" => 2,
        _ => 1
    };
}

public sealed record CaptureDevice(string FriendlyName, string DefaultUrl, IReadOnlyList<CaptureFormat> Formats, CaptureFormat? Current = null);

/// <summary>Uma entrada do seletor: o formato, mais o sinal que o dispositivo realmente está mandando (quando casa).</summary>
public sealed record CaptureChoice(CaptureFormat Format, CaptureFormat? Signal)
{
    /// <summary>
    /// A signal rate of 0 or less is treated as unknown, so it is shown without a rate.
    /// </summary>
    public override string ToString()
        => Signal is null ? Format.ToString()
            : Signal.FrameRate <= 0 || Signal.FrameRate == Format.FrameRate
                ? $"{Format} · sinal atual"
                : $"{Format} · sinal atual a {Signal.FrameRate} fps";
}

/// <summary>
/// Enumeração dos dispositivos de captura de vídeo pelo Media Foundation (via FlyleafLib) e pelo
/// DirectShow. O resultado é uma lista fixa (snapshot): nenhum hotplug é observado.
/// </summary>
public static class CaptureDevices
{
    /// <summary>Arquivo de diagnóstico (null = não grava).</summary>
    public static string? LogFile { get; set; }

    /// <summary>Resumo da última enumeração: quantos dispositivos cada backend achou, ou o erro.</summary>
    public static string LastReport { get; private set; } = string.Empty;
    /// <summary>Quanto maior o quadro, antes. Taxas altas primeiro. Descomprimidos antes dos comprimidos.</summary>
    public static List<CaptureFormat> Sorted(IEnumerable<CaptureFormat> formats) =>
        formats.OrderByDescending(f => f.Width * f.Height).ThenByDescending(f => f.FrameRate).ThenBy(f => f.Cost).ToList();

    /// <summary>
    /// Modos que o dispositivo oferece, sem repetição. Entre repetidos ganha o que bate com a taxa do programa,
    /// depois com o modo atual, a taxa maior, o menor custo e um subtipo conhecido.
    /// Com <paramref name="everyRate"/> falso isso aparece uma vez por tamanho. O modo do sinal atual vem primeiro.
    /// </summary>
    public static List<CaptureChoice> Choices(IEnumerable<CaptureFormat> formats, CaptureFormat? current, double programFps, bool everyRate)
    {
        // The program rate is rounded to a whole number, so 29.97 fps matches 30 fps modes.
        var rate = (int)Math.Round(programFps);
        // escolhe a melhor representante dentro de cada grupo de mesmo quadro (e mesma taxa):
        // primeiro a taxa do programa, depois o modo atual.
        var list = Sorted((formats ?? Enumerable.Empty<CaptureFormat>())
            .GroupBy(f => (f.Width, f.Height, everyRate ? f.FrameRate : 0))
            .Select(g => g.OrderByDescending(f => rate > 0 && f.FrameRate == rate)
                .ThenByDescending(f => current != null && f.Width == current.Width && f.Height == current.Height && f.FrameRate == current.FrameRate)
                .ThenByDescending(f => f.FrameRate).ThenBy(f => f.Cost)
                .ThenBy(f => NamedInUrl.Contains(f.SubType ?? string.Empty) ? 0 : 1).First()))
            .Select(f => new CaptureChoice(f, current != null && f.Width == current.Width && f.Height == current.Height
                && (!everyRate || f.FrameRate == current.FrameRate) ? current : null))
            .OrderByDescending(c => c.Signal != null).ToList(); // o sinal atual no topo
        // If the current mode is not among the offered ones, it is inserted first with itself as
        // its own signal, so the choice stays visible.
        if (current != null && !list.Any(c => c.Signal != null)) // não está na lista: pôr no topo, com a brecha dita à parte
            list.Insert(0, new CaptureChoice(current, current));
        return list;
    }

    /// <summary>O subtipo que o dispositivo declarou como código FOURCC, em texto de 4 caracteres.</summary>
    public static string ReadableSubType(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "?";
        // FlyleafLib pode devolver o subtipo como o código FOURCC em hexadecimal, não como texto:
        // aqui ele vira o texto legível, limpo de espaços.
        if (name.Length == 8 && uint.TryParse(name, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var fourcc))
        {
            // The low byte becomes the first character, which is the byte order of a FOURCC code.
            var chars = new[] { (char)(fourcc & 0xFF), (char)((fourcc >> 8) & 0xFF), (char)((fourcc >> 16) & 0xFF), (char)(fourcc >> 24) };
            // Only printable ASCII is converted to text. Otherwise the hex string is returned
            // unchanged.
            if (chars.All(c => c >= 32 && c <= 126))
                return new string(chars).Trim();
        }
        return name;
    }

    /// <summary>
    /// O modo sem compressão que casa exatamente com o tamanho e a taxa do programa; sem casamento, nulo.
    /// </summary>
    public static CaptureFormat? Suggested(IEnumerable<CaptureFormat>? formats, int width, int height, double fps)
    {
        // The rate is rounded the same way as in Choices. Null formats give null.
        var rate = (int)Math.Round(fps);
        return formats?.FirstOrDefault(f => f.Cost == 0 && f.Width == width && f.Height == height && f.FrameRate == rate);
    }

    /// <summary>Subtipos conhecidos, preferidos no desempate entre modos iguais.</summary>
    private static readonly HashSet<string> NamedInUrl = new(StringComparer.OrdinalIgnoreCase)
        { "YUY2", "UYVY", "NV12", "I420", "IYUV", "RGB24", "MJPG", "H264" };

    public static IReadOnlyList<CaptureDevice> List()
    {
        var devices = new List<CaptureDevice>();
        var log = new StringBuilder();
        try
        {
            // dispositivos que o FlyleafLib enxerga pelo Media Foundation:
            if (FlyleafLib.Engine.IsLoaded)
            {
                // The list is refreshed before it is read, so each call reflects the devices
                // present now.
                FlyleafLib.Engine.Video.RefreshCapDevices();
                foreach (var device in FlyleafLib.Engine.Video.CapDevices)
                {
                    var formats = Sorted(device.Streams.OfType<FlyleafLib.MediaFramework.MediaDevice.VideoDeviceStream>()
                        .Select(s => new CaptureFormat(s.Url, s.FrameSizeWidth, s.FrameSizeHeight, s.FrameRate, ReadableSubType(s.SubType))));
                    devices.Add(new CaptureDevice(device.FriendlyName, device.Url, formats));
                }
                log.Append("Media Foundation: ").Append(devices.Count)
                    .Append(devices.Count > 0 ? " (" + string.Join(", ", devices.Select(d => d.FriendlyName)) + ")" : string.Empty);
            }
            else log.Append("Media Foundation: motor de vídeo não iniciado");
        }
        catch (Exception ex) { log.Append("Media Foundation: erro ").Append(ex.Message); }
        // DirectShow has its own try block, so a failure there keeps the Media Foundation devices
        // already found.
        try
        {
            // Placas de captura enxergadas pelo DirectShow.
            var ds = DirectShowDevices.List();
            log.Append(" · DirectShow: ").Append(ds.Count)
                .Append(ds.Count > 0 ? " (" + string.Join(", ", ds.Select(d => d.FriendlyName + (d.Error == null ? "" : " [" + d.Error + "]"))) + ")" : string.Empty);

            // O modo atual lido pelo DirectShow vai, na ordem, para os dispositivos do Media Foundation
            // de mesmo nome.
            var currents = ds.GroupBy(d => d.FriendlyName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => new Queue<CaptureFormat>(g.Select(d => d.Current)), StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < devices.Count; i++)
                if (currents.TryGetValue(devices[i].FriendlyName, out var q) && q.TryDequeue(out var c) && c != null)
                    devices[i] = devices[i] with { Current = c };

            // seen starts with the Media Foundation names, so a DirectShow device whose name is
            // already listed is skipped the first time.
            var seen = new HashSet<string>(devices.Select(d => d.FriendlyName), StringComparer.OrdinalIgnoreCase);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in ds)
            {
                // The second and later DirectShow devices with the same name count as duplicates.
                // They are always added, and BuildUrl is told they are duplicates.
                var duplicate = !taken.Add(d.FriendlyName);
                if (seen.Add(d.FriendlyName) || duplicate)
                {
                    // entram os que o Media Foundation não listou e os de nome repetido
                    var url = DirectShowDevices.BuildUrl(d.FriendlyName, d.DevicePath, duplicate, 0, 0, 0, null);
                    devices.Add(new CaptureDevice(d.FriendlyName, url, d.Formats, d.Current));
                }
            }
        }
        catch (Exception ex)
        {
            log.Append(" · DirectShow: erro ").Append(ex.Message);
        }
        LastReport = log.ToString();
        // A failure writing the log is ignored, and the device list is still returned.
        try { if (!string.IsNullOrEmpty(LogFile)) File.AppendAllText(LogFile, $"{DateTime.Now:O} {LastReport}\n" + string.Join(string.Empty, devices.Select(d => $"  {d.FriendlyName}: {d.Formats.Count} formato(s)" + (d.Current is { } c ? $" · atual {c.Width}x{c.Height}@{c.FrameRate} {c.SubType}" : string.Empty) + " · " + d.DefaultUrl + "\n"))); } catch { }
        return devices;
    }
}
