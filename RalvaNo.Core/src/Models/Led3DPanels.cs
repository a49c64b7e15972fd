/*
 * Keeps the fixed panel catalog and builds the Portuguese texts of the 3D screen window. Find and
 * Of match a screen's stored model name and cabinet dimensions against the catalog. The text
 * builders read a Led3DScreen's clamped counts and derived sizes, and they format numbers in pt-BR
 * through Meters and Degrees. The only state is the readonly catalog and the culture.
 */
using System.Globalization;
using System.Linq;

namespace RalvaNo.Core.Models;

/// <summary>Painéis do catálogo e os textos da janela 3D.</summary>
public static class Led3DPanels
{
    /// <summary>
    /// Led3DScreen.ColumnCount and FillCanvas clamp the column count to this value.
    /// </summary>
    public const int MaxColumns = 400;

    /// <summary>
    /// Led3DScreen.RowCount and FillCanvas clamp the row count to this value.
    /// </summary>
    public const int MaxRows = 200;

    /// <summary>
    /// No catalog entry has this name, so Find returns null for it and Of falls back to matching by
    /// dimensions.
    /// </summary>
    public const string Custom = "Personalizado";

    /// <summary>
    ///     Catálogo de painéis: pixels e tamanho da placa.
    /// </summary>
    public static readonly IReadOnlyList<Led3DPanel> All =
    [
        new("Absen NT V2 P1.9", 256, 256, 500, 500, 75),
        new("Absen NT V2 P1.9 · Quina", 256, 256, 500, 500, 75),
        new("Absen Polaris Pro P2.5", 200, 200, 500, 500, 88),
        new("Absen NT P2.9", 168, 168, 500, 500, 80),
        new("Absen NT P2.9 · Flexível", 168, 168, 500, 500, 80),
        new("Absen NT P2.9 · Quina", 168, 168, 500, 500, 80),
        new("Absen NT P2.9 · 0,5×1 m", 168, 336, 500, 1000, 80),
        new("Absen Polaris V10 P2.9", 168, 168, 500, 500, 88),
        new("Absen Polaris V10 P2.9 · Quina", 168, 168, 500, 500, 88),
        new("LiteVision P2.9", 168, 168, 500, 500, 90),
        new("Absen D3V P3.9", 128, 128, 500, 500, 100)
    ];

    /// <summary>
    /// This is the eighth entry, "Absen Polaris V10 P2.9". Led3DScreen's cabinet defaults and
    /// AutoSummary both read it, so reordering All changes them.
    /// </summary>
    public static Led3DPanel Default => All[7];

    /// <summary>
    /// The name must match exactly. A null or unknown name gives null, and with duplicate names the
    /// first entry wins.
    /// </summary>
    public static Led3DPanel? Find(string? name)
    {
        return name is null ? null : All.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>O painel de uma tela: o do Model, se ainda bate em pixels e tamanho; senão o primeiro do catálogo que bate; null se nenhum bate.</summary>
    public static Led3DPanel? Of(Led3DScreen s)
    {
        // All five size fields must be equal and the name is ignored. Several entries share the
        // same dimensions, for example "Absen NT P2.9" and its Flexível and Quina variants.
        bool Matches(Led3DPanel p)
        {
            return p.PixelsW == s.CabinetPixelsW && p.PixelsH == s.CabinetPixelsH
                                                 && p.WidthMm == s.CabinetWidthMm &&
                                                 p.HeightMm == s.CabinetHeightMm &&
                                                 p.DepthMm == s.CabinetDepthMm;
        }

        var named = Find(s.Model);
        // The stored name decides between entries with equal sizes. For example, Model "Absen NT
        // P2.9 · Quina" with unchanged sizes keeps that entry, while Model "Personalizado" with
        // 168, 168, 500, 500, 80 returns "Absen NT P2.9", the first match.
        return named != null && Matches(named) ? named : All.FirstOrDefault(Matches);
    }

    public const string WindowTitle = "Telas de LED em 3D";
    public const string ToggleTip = "Ver as telas de LED em 3D, no tamanho real (⚙ diz o tamanho, a curva e o lugar de cada uma)";

    public const string Hint =
        "Arraste: girar · botão direito ou ⇧: mover · roda: zoom · 2 cliques: volta";

    public const string LookHint =
        "Arraste: virar a câmera · botão direito ou ⇧: mover · roda: lente · 2 cliques: volta";

    public const string SlaveTip = "No slave as telas vêm do master";

    public const string ImportButton = "Importar da calculadora…";

    public const string ImportTip =
        "Traz as telas do 3D da Peldetec Calculator: o arquivo .telas3d do botão “Exportar as telas pro Peldetec Studio”, embaixo da pré-visualização";

    public const string ImportFileType = "Telas 3D da Peldetec Calculator";

    public const string ImportNotFile =
        "Este arquivo não é das Telas 3D da Peldetec Calculator (o .telas3d do botão “Exportar as telas pro Peldetec Studio”).";

    public const string ImportNewer =
        "Este arquivo foi feito por uma versão mais nova da Peldetec Calculator: atualize o Peldetec Studio para importá-lo.";

    public const string ImportEmpty = "O arquivo não tem nenhuma tela.";

    /// <summary>
    /// With this culture, Meters and Degrees write a decimal comma.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Each count picks the singular or plural form. For example, now 3 and file 1 give "Trocar as
    /// 3 telas deste projeto pela do arquivo?".
    /// </summary>
    public static string ImportReplace(int now, int file)
    {
        return
            $"Trocar {(now == 1 ? "a tela" : $"as {now} telas")} deste projeto {(file == 1 ? "pela" : $"pelas {file}")} do arquivo? O Desfazer traz as de agora de volta.";
    }

    public static string? ImportCanvasNote(int fileWidth, int fileHeight, int canvasWidth, int canvasHeight)
    {
        // && binds tighter than ||, so this returns null when the file size is non-positive or
        // when it equals the canvas size exactly.
        if (fileWidth <= 0 || fileHeight <= 0 ||
            fileWidth == canvasWidth && fileHeight == canvasHeight)
            return null;
        return
            $"O pixel map da calculadora tem {fileWidth} × {fileHeight} px, e o canvas deste projeto, {canvasWidth} × {canvasHeight} px: " +
            "cada tela mostra a parte dela no canvas do projeto, e o que passar dele aparece preto. Para a imagem bater com a da calculadora, use a mesma resolução no projeto.";
    }

    public static string? ShapeNote(Led3DScreen s)
    {
        var notes = new List<string>();
        // The seams are reported only when their count equals ColumnCount − 1, the same rule
        // SeamAngles uses. Min and Max read the raw list, without SeamAngles' clamping.
        if (s.Seams is { Count: > 0 } angles && angles.Count == s.ColumnCount - 1)
            notes.Add(
                "ângulo por emenda, de " + Degrees(angles.Min()) + " a " + Degrees(angles.Max()));
        var bends = s.BendAngles();
        if (bends != null)
            notes.Add(bends.All(b => Math.Abs(b - bends[0]) < 1e-9)
                ? "placa flexível, " + Degrees(bends[0]) + " em cada placa"
                : "placa flexível");
        // Front holds the first column and the one after the last, so first + 1 to last gives
        // inclusive 1-based numbers. For example, [2, 5] shows "colunas 3 a 5".
        if (s.FrontColumns() is (var first, var last))
            notes.Add($"colunas {first + 1} a {last} de frente");
        if (notes.Count == 0) return null;
        return "Formato da Peldetec Calculator: " + string.Join("; ", notes) +
               ". Digitar a curva ou mudar as colunas volta a uma curva só.";
    }

    private static string Degrees(double d)
    {
        // Keeps at most one decimal: 12.34 gives "12,3°" and 15 gives "15°".
        return d.ToString("0.#", PtBr) + "°";
    }

    /// <summary>Nome da tela na lista; sem nome, "Tela n".</summary>
    public static string ScreenName(Led3DScreen s, int index)
    {
        // The index is zero-based, so index 0 gives "Tela 1".
        return string.IsNullOrWhiteSpace(s.Name) ? $"Tela {index + 1}" : s.Name.Trim();
    }

    /// <summary>Resumo de uma tela na lista: placas, metros e pixels do canvas.</summary>
    public static string Summary(Led3DScreen s)
    {
        // The counts are the clamped ones, so Columns 0 is shown as 1.
        return
            $"{s.ColumnCount} × {s.RowCount} placas · {Meters(s.Width)} × {Meters(s.Height)} m · {s.CanvasWidth} × {s.CanvasHeight} px";
    }

    /// <summary>As dimensões da tela automática: o canvas inteiro em placas do Default, e os metros desse tamanho.</summary>
    public static string AutoSummary(int canvasWidth, int canvasHeight)
    {
        var panel = Default;
        // For example, a width of 1920 px gives 1920 × 500 / 168 / 1000 ≈ 5.714, shown as "5,71".
        var w = canvasWidth * panel.WidthMm / (double)panel.PixelsW / 1000;
        var h = canvasHeight * panel.HeightMm / (double)panel.PixelsH / 1000;
        return
            $"Automática: o canvas inteiro ({canvasWidth} × {canvasHeight} px) em placas de {panel.WidthMm} mm com {panel.PixelsW} px, {Meters(w)} × {Meters(h)} m. Adicione uma tela para dizer o tamanho real.";
    }

    /// <summary>Aviso quando a tela passa do canvas; null quando cabe.</summary>
    public static string? CanvasWarning(Led3DScreen s, int canvasWidth, int canvasHeight)
    {
        // The screen fits only if its whole pixel rectangle lies inside the canvas. For example,
        // CanvasX 1800 plus width 168 gives 1968, which is past 1920, so the warning appears.
        if (s.CanvasX >= 0 && s.CanvasY >= 0 &&
            s.CanvasX + s.CanvasWidth <= canvasWidth &&
            s.CanvasY + s.CanvasHeight <= canvasHeight) return null;

        return $"Passa do canvas ({canvasWidth} × {canvasHeight} px): o que fica fora aparece preto.";
    }

    public static string Meters(double m)
    {
        // Always writes two decimals: 2.5 gives "2,50".
        return m.ToString("0.00", PtBr);
    }
}
