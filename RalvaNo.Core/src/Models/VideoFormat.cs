using System.Globalization;

namespace RalvaNo.Core.Models;

/// <summary>Dimensões de pixel e taxa de quadros de uma imagem ou da programação.</summary>
public readonly record struct VideoFormat(int Width, int Height, double Fps)
{
    /// <summary>
    /// Zero or negative fields mean the format could not be determined.
    /// </summary>
    public bool IsKnown => Width > 0 && Height > 0 && Fps > 0;

    /// <summary>Formato da programação: largura e altura fixas, taxa escolhida pelo usuário.</summary>
    public static VideoFormat Program(double fps) => new((int)CompositeCanvas.Width, (int)CompositeCanvas.Height, fps);

    public bool SameSize(VideoFormat other) => Width == other.Width && Height == other.Height;

    /// <summary>
    /// Rates within 0.01 count as equal, so 29.97 and 30000/1001 match while 29.97 and 30 do not.
    /// </summary>
    public bool SameRate(VideoFormat other) => Math.Abs(Fps - other.Fps) < 0.01;

    public bool Matches(VideoFormat other) => SameSize(other) && SameRate(other);

    /// <summary>Taxa tal como o cinema e a TV nomeiam: 23,976 aparece como 23,98.</summary>
    public static string RateLabel(double fps)
    {
        var whole = Math.Round(fps, MidpointRounding.AwayFromZero);
        return Math.Abs(fps - whole) < 0.01
            ? whole.ToString("0", CultureInfo.InvariantCulture)
            : fps.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>Formatos de TV mostram o número de linhas; demais, largura × altura.</summary>
    public string Label
    {
        get
        {
            var rate = RateLabel(Fps);
            // Width a 16:9 picture would have at this height; within 2 px the short "1080p25" form
            // is used.
            var flat16x9 = (int)Math.Round(Height * 16d / 9d, MidpointRounding.AwayFromZero);
            return Math.Abs(Width - flat16x9) > 2
                ? string.Create(CultureInfo.InvariantCulture, $"{Width}x{Height} {rate}")
                : string.Create(CultureInfo.InvariantCulture, $"{Height}p{rate}");
        }
    }

    /// <summary>Diagnóstico do módulo Inputs: este formato é igual ao da programação?</summary>
    public static string Describe(VideoFormat input, VideoFormat program)
    {
        var target = string.Create(CultureInfo.InvariantCulture,
            $"{program.Width}x{program.Height} a {RateLabel(program.Fps)} fps");
        if (input.Matches(program))
        {
            return $"Mesmo formato do programa ({target}): sem conversão.";
        }

        var changes = new List<string>(2);
        if (!input.SameSize(program))
        {
            changes.Add(string.Create(CultureInfo.InvariantCulture,
                $"escala de {input.Width}x{input.Height} para {program.Width}x{program.Height}"));
        }

        if (!input.SameRate(program))
        {
            changes.Add($"{RateLabel(input.Fps)} → {RateLabel(program.Fps)} fps " +
                        $"({(input.Fps < program.Fps ? "repete quadros" : "descarta quadros")})");
        }

        return $"Convertido para o programa ({target}): {string.Join("; ", changes)}. " +
               "Para economizar processamento, use o mesmo formato na fonte ou ajuste a taxa do programa na aba Saídas.";
    }

    /// <summary>Resumo das taxas das camadas de vídeo carregadas, "2 em 59,94 fps".</summary>
    public static string RateSummary(IEnumerable<double> rates)
    {
        var groups = Groups(rates);
        return groups.Count == 0
            ? string.Empty
            : "Inputs de vídeo: " + string.Join(" · ", groups.Select(g =>
                string.Create(CultureInfo.InvariantCulture, $"{g.Count} em {g.Label} fps")));
    }

    /// <summary>Taxa do Output igual à mais frequente entre as camadas de vídeo, para o diálogo oferecer o conserto.</summary>
    public static FrameRateChoice? SuggestedChoice(IEnumerable<double> rates)
    {
        var groups = Groups(rates);
        if (groups.Count == 0)
        {
            return null;
        }

        // Groups is sorted most frequent first, so index 0 is the dominant rate; width and height
        // are placeholders needed only to call SameRate.
        var reference = new VideoFormat(0, 0, groups[0].Fps);
        foreach (var choice in OutputSettings.FrameRateChoices)
        {
            if (reference.SameRate(new VideoFormat(0, 0, choice.Fps)))
            {
                return choice;
            }
        }

        // The dominant rate may match no offered choice, for example 24 if it is not in the list.
        return null;
    }

    /// <summary>Agrupa por taxa, a mais frequente primeiro.</summary>
    private static List<(string Label, double Fps, int Count)> Groups(IEnumerable<double> rates) =>
        [..rates
            .Where(r => r > 0 && double.IsFinite(r))
            .GroupBy(RateLabel)
            .Select(g => (Label: g.Key, Fps: g.First(), Count: g.Count()))
            .OrderByDescending(g => g.Count)
            .ThenByDescending(g => g.Fps)];
}
