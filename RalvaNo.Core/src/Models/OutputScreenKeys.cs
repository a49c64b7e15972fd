namespace RalvaNo.Core.Models;

using System.Globalization;

/// <summary>
/// O que a tela de saída desenha e como se apresenta no NDI: as fatias, o tamanho do mapeamento
/// e o nome. Vive igual na saída principal (<see cref="OutputSettings"/>) e nas auxiliares
/// (<see cref="AuxOutputSettings"/>).
/// </summary>
public sealed class OutputScreenKeys
{
    /// <summary>NDI em 1920 × 1080 sem mapeamento definido.</summary>
    public const int DefaultNdiWidth = 1920;

    /// <summary>Altura padrão do NDI, em pixels.</summary>
    public const int DefaultNdiHeight = 1080;

    /// <summary>Pixels por quadro a partir dos quais o NDI sinaliza custo de CPU.</summary>
    public const long NdiHeavyPixels = 3840L * 2160L;

    /// <summary>Quadros por segundo a partir dos quais o NDI sinaliza custo de CPU.</summary>
    public const double NdiHeavyFps = 30.5;

    /// <summary>
    /// As fatias da janela, na ordem em que foram cortadas. Vazia ou ausente: a janela inteira vai
    /// de uma ponta à outra.
    /// </summary>
    public List<OutputSlice>? Slices { get; set; }

    /// <summary>
    /// O mapeamento ao qual as fatias se referem. Vai junto com elas, porque sem ele as posições de
    /// saída não sabem sobre o que dizem.
    /// </summary>
    public int? ScreenWidth { get; set; }

    /// <summary>Altura do mapeamento ao qual os retângulos das fatias se referem.</summary>
    public int? ScreenHeight { get; set; }

    /// <summary>Se a janela é levada pela rede via NDI.</summary>
    public bool? Ndi { get; set; }

    /// <summary>
    /// Como o telão se anuncia na rede, para quem o consome escolher pelo nome. <c>null</c> sai o
    /// nome padrão.
    /// </summary>
    public string? NdiName { get; set; }

    /// <summary>Se a tela de saída é a ligada para a rede, ou seja, se os quadros vão mesmo.</summary>
    public bool IsNdi => Ndi == true;

    /// <summary>Se há alguma fatia.</summary>
    public bool HasSlices => Slices is { Count: > 0 };

    /// <summary>Se alguma fatia está ligada.</summary>
    public bool AnySliceEnabled => Slices is { } l && l.Any(static s => s is not null && s.Enabled);

    /// <summary>
    /// O tamanho do mapeamento. <c>null</c> quando falta alguma das duas medidas.
    /// </summary>
    public (int Width, int Height)? DesignSize =>
        ScreenWidth is > 0 && ScreenHeight is > 0 ? (ScreenWidth.Value, ScreenHeight.Value) : null;

    /// <summary>O mapeamento montado das fatias. Sem fatias, desenha a janela inteira na origem.</summary>
    public ScreenLayout Layout() => ScreenLayout.From(Slices, ScreenWidth, ScreenHeight);

    /// <summary>As chaves da saída principal.</summary>
    public static OutputScreenKeys Of(OutputSettings s) => new()
    {
        Slices = CloneSlices(s.Slices),
        ScreenWidth = s.ScreenWidth,
        ScreenHeight = s.ScreenHeight,
        Ndi = s.Ndi,
        NdiName = s.NdiName,
    };

    /// <summary>As chaves de uma saída auxiliar.</summary>
    public static OutputScreenKeys Of(AuxOutputSettings s) => new()
    {
        Slices = CloneSlices(s.Slices),
        ScreenWidth = s.ScreenWidth,
        ScreenHeight = s.ScreenHeight,
        Ndi = s.Ndi,
        NdiName = s.NdiName,
    };

    /// <summary>Grava numa saída principal: o esquema, o NDI e o nome.</summary>
    public void WriteTo(OutputSettings s)
    {
        // Slices are copied on the way out so later edits to these keys never reach the stored
        // settings.
        s.Slices = CloneSlices(Slices);
        s.ScreenWidth = ScreenWidth;
        s.ScreenHeight = ScreenHeight;
        // False and null both mean off, and only true is written, so a settings file never stores
        // an explicit false.
        s.Ndi = Ndi is true ? true : null;
        // A blank name is stored as null so the default NDI name applies.
        s.NdiName = string.IsNullOrWhiteSpace(NdiName) ? null : NdiName.Trim();
    }

    /// <summary>Grava numa saída auxiliar: o esquema, o NDI e o nome.</summary>
    public void WriteTo(AuxOutputSettings s)
    {
        s.Slices = CloneSlices(Slices);
        s.ScreenWidth = ScreenWidth;
        s.ScreenHeight = ScreenHeight;
        s.Ndi = Ndi is true ? true : null;
        s.NdiName = string.IsNullOrWhiteSpace(NdiName) ? null : NdiName.Trim();
    }

    /// <summary>
    /// Deep copy: slices are cloned, so toggling slices on the clone leaves this instance
    /// untouched.
    /// </summary>
    public OutputScreenKeys Clone() => new()
    {
        Slices = CloneSlices(Slices),
        ScreenWidth = ScreenWidth,
        ScreenHeight = ScreenHeight,
        Ndi = Ndi,
        NdiName = NdiName,
    };

    /// <summary>Se as duas chaves descrevem o mesmo quadro que o telão desenha.</summary>
    public bool SameAs(OutputScreenKeys other)
    {
        if (other is null) return false;
        // Sizes compare as nullables, so null and zero count as different even though neither
        // gives a design size.
        if (ScreenWidth != other.ScreenWidth || ScreenHeight != other.ScreenHeight) return false;
        if (IsNdi != other.IsNdi) return false;
        // Names are compared after trimming, so "LED " and "LED" are equal, and blank equals null.
        if (!string.Equals(Normal(NdiName), Normal(other.NdiName), StringComparison.Ordinal)) return false;

        // A null list and an empty list count as the same thing.
        var a = Slices ?? [];
        var b = other.Slices ?? [];
        if (a.Count != b.Count) return false;

        // Order matters: the same slices in another order are not equal, since they were cut in
        // that order.
        for (var i = 0; i < a.Count; i++)
        {
            if (!SameSlice(a[i], b[i])) return false;
        }

        return true;
    }

    /// <summary>
    /// O nome sem os espaços das pontas; <c>null</c> quando não sobra nada.
    /// </summary>
    private static string? Normal(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    /// <summary>Se as duas fatias montam a mesma área do mapeamento.</summary>
    public static bool SameSlice(OutputSlice a, OutputSlice b)
    {
        // Two nulls are equal; a null and a slice are not.
        if (a is null || b is null) return a is null && b is null;
        return a.Id == b.Id && a.Name == b.Name && a.Enabled == b.Enabled
            && a.InX == b.InX && a.InY == b.InY && a.InW == b.InW && a.InH == b.InH
            && a.OutX == b.OutX && a.OutY == b.OutY && a.OutW == b.OutW && a.OutH == b.OutH
            && a.Rotation == b.Rotation && a.FlipH == b.FlipH && a.FlipV == b.FlipV;
    }

    /// <summary>Cópia independente das fatias. <c>null</c> se não há nenhuma.</summary>
    public static List<OutputSlice>? CloneSlices(IReadOnlyList<OutputSlice>? slices)
    {
        // An empty list returns null, matching the stored form where no slices means the whole
        // window.
        if (slices is null || slices.Count == 0)
            return null;

        var list = new List<OutputSlice>(slices.Count);
        foreach (var s in slices)
        {
            // Null entries are dropped, so a list made only of nulls also becomes null.
            if (s is not null)
                list.Add(CloneSlice(s));
        }

        return list.Count > 0 ? list : null;
    }

    /// <summary>Cópia de uma fatia.</summary>
    public static OutputSlice CloneSlice(OutputSlice s) => new()
    {
        Id = s.Id,
        Name = s.Name,
        Enabled = s.Enabled,
        InX = s.InX,
        InY = s.InY,
        InW = s.InW,
        InH = s.InH,
        OutX = s.OutX,
        OutY = s.OutY,
        OutW = s.OutW,
        OutH = s.OutH,
        Rotation = s.Rotation,
        FlipH = s.FlipH,
        FlipV = s.FlipV,
    };

    /// <summary>
    /// Mostra na saída todas as fatias ou nenhuma: se alguma estava ligada, apaga todas, e se não
    /// havia uma ligada, acende todas. Devolve <c>true</c> quando as fatias ficaram acesas e
    /// <c>false</c> quando ficaram apagadas ou quando a saída não tem fatia nenhuma.
    /// </summary>
    public bool ToggleAllSlices()
    {
        var l = Slices;
        if (l is not { Count: > 0 })
            return false;

        // Se alguma está acesa, o comando é apagar todas; se todas estão apagadas, acender todas.
        var on = !AnySliceEnabled;
        foreach (var s in l)
        {
            // Null entries are skipped and are not counted when deciding the new state.
            if (s is not null)
                s.Enabled = on;
        }

        return on;
    }

    /// <summary>O texto que a tela mostra, diferente de <see cref="ToggleAllSlices"/>, que muda o estado.</summary>
    public static string ToggleSlicesText(bool anyEnabled)
        => anyEnabled ? "Desligar todas as fatias" : "Ligar todas as fatias";

    /// <summary>O rótulo do monitor: a tela que ele é ou, sem nome, o número da saída.</summary>
    public static string MonitorLabel(string? name, int number)
        => !string.IsNullOrWhiteSpace(name)
            ? "Monitor de " + name.Trim()
            : $"Monitor da Saída {number}";

    /// <summary>Nome padrão do telão na rede.</summary>
    public static string DefaultNdiName(int? outputNumber)
        => outputNumber is null ? "Peldetec Studio - LED" : $"Peldetec Studio - Saída {outputNumber}";

    /// <summary>O nome do NDI desta saída, com o padrão quando não foi fixado um.</summary>
    public string NdiNameOrDefault(int? outputNumber)
        => Normal(NdiName) ?? DefaultNdiName(outputNumber);

    /// <summary>
    /// O tamanho do NDI numa saída. Com o mapeamento ligado sai o mapeamento, que é do tamanho
    /// da tela real; sem ele, o tamanho da saída na janela. Program captura a janela
    /// inteira, então cabe nela.
    /// </summary>
    public static (int Width, int Height) NdiSize(
        int? screenWidth, int? screenHeight,
        int canvasWidth, int canvasHeight, bool program)
    {
        int w, h;
        // Priority: the design size first, then the window canvas only for Program, then 1920 ×
        // 1080.
        if (screenWidth is > 0 && screenHeight is > 0)
        {
            (w, h) = (screenWidth.Value, screenHeight.Value);
        }
        else if (program && canvasWidth > 0 && canvasHeight > 0)
        {
            (w, h) = (canvasWidth, canvasHeight);
        }
        else
        {
            (w, h) = (DefaultNdiWidth, DefaultNdiHeight);
        }

        // Width is forced even after clamping: 1921 becomes 1920 and 16384 stays. Height is only
        // clamped, so 1081 stays 1081.
        return (Math.Clamp(w, 2, 16384) & ~1, Math.Clamp(h, 2, 16384));
    }

    /// <inheritdoc cref="NdiSize(int?,int?,int,int,bool)"/>
    public (int Width, int Height) NdiSize(int canvasWidth, int canvasHeight, bool program)
        => NdiSize(ScreenWidth, ScreenHeight, canvasWidth, canvasHeight, program);

    /// <summary>O texto da conexão, no plural que o número pede.</summary>
    public static string Connections(int count)
        => count == 1 ? "1 conexão" : $"{Math.Max(0, count)} conexões";

    /// <summary>O texto inteiro da linha de envio: prefixo, nome e conexões.</summary>
    public static string NdiStatus(string prefix, string name, int connections)
        => $"{prefix} · NDI '{name}' · {Connections(connections)}";

    /// <summary>O fps com a casa decimal que ele pede, no padrão brasileiro.</summary>
    public static string FpsLabel(double fps)
    {
        // Rounding first lets 29.999 show as "30" instead of "30,00"; 29.97 shows as "29,97" with
        // a comma.
        var r = Math.Round(fps, 2);
        return r.ToString(r % 1 == 0 ? "0" : "0.##", CultureInfo.GetCultureInfo("pt-BR"));
    }

    /// <summary>O aviso de resolução ou fps pesado, ou <c>null</c> quando o NDI está leve.</summary>
    public static string? NdiWarning(int width, int height, double fps)
    {
        // The product is taken as long, so 16384 × 16384 does not overflow int. Either limit being
        // crossed triggers the warning.
        if ((long)width * height <= NdiHeavyPixels && fps <= NdiHeavyFps)
            return null;

        // The limits in the text are fixed; changing NdiHeavyPixels or NdiHeavyFps does not update
        // this message.
        return $"NDI em {width} × {height} a {FpsLabel(fps)} fps: acima de 3840 × 2160 ou de 30 fps a compressão do NDI pesa na CPU.";
    }
}
