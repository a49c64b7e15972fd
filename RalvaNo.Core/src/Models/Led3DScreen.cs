using System.Text.Json.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>
///     Uma tela de LED num pixel map 3D: painéis da mesma classe lado a lado, retangular,
///     curva ou poligonal, à escolha de quem usa.
/// </summary>
public sealed class Led3DScreen
{
    /// <summary>Identificador estável da tela.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string? Name { get; set; }

    /// <summary>Nome do painel do catálogo; "Personalizado", se ele foi digitado.</summary>
    public string? Model { get; set; }

    /// <summary>Pixels por placa.</summary>
    public int CabinetPixelsW { get; set; } = Led3DPanels.Default.PixelsW;

    public int CabinetPixelsH { get; set; } = Led3DPanels.Default.PixelsH;

    /// <summary>Tamanho físico de uma placa, em mm.</summary>
    public int CabinetWidthMm { get; set; } = Led3DPanels.Default.WidthMm;

    public int CabinetHeightMm { get; set; } = Led3DPanels.Default.HeightMm;

    /// <summary>Espessura da placa, em mm, do catálogo ou digitada: dá volume à tela em 3D.</summary>
    public int CabinetDepthMm { get; set; } = Led3DPanels.Default.DepthMm;

    public int Columns { get; set; } = 1;

    public int Rows { get; set; } = 1;

    /// <summary>Canto da parede onde a grade começa, em pixels do canvas.</summary>
    public int CanvasX { get; set; }

    public int CanvasY { get; set; }

    /// <summary>Onde o centro da tela fica, em metros: de lado e em profundidade.</summary>
    public double X { get; set; }

    public double Z { get; set; }

    /// <summary>Altura da base, em metros.</summary>
    public double Base { get; set; }

    /// <summary>Quanto a tela está virada, em graus.</summary>
    public double Rotation { get; set; }

    /// <summary>Tombo da tela, em graus.</summary>
    public double Tilt { get; set; }

    /// <summary>
    ///     Curvatura de cada emenda quando Seams não dá o ângulo de cada uma. Zero na tela lisa.
    /// </summary>
    public double Curve { get; set; }

    /// <summary>
    ///     Formato da Peldetec Calculator: ângulo de cada emenda entre colunas, da esquerda
    ///     pra direita. Null usa o Curve.
    /// </summary>
    public List<double>? Seams { get; set; }

    /// <summary>
    ///     Placa flexível: tombo em graus por placa, um por coluna.
    /// </summary>
    public List<double>? Bends { get; set; }

    /// <summary>
    ///     Colunas viradas pra frente: o índice da primeira e o de depois da última.
    /// </summary>
    public List<int>? Front { get; set; }

    [JsonIgnore] public bool HasShape => Seams != null || Bends != null || Front != null;

    /// <summary>
    ///     Ângulo de cada um dos ColumnCount − 1 encontros, da esquerda pra direita. Sem
    ///     Seams, a mesma curvatura do Curve em todas as emendas.
    /// </summary>
    public double[] SeamAngles()
    {
        var n = ColumnCount - 1;
        // Seams counts only when it has exactly ColumnCount − 1 entries; a list left from an older
        // column count falls back to Curve for every seam.
        if (Seams is { Count: var count } && count == n)
            return Seams.Select(a => Math.Clamp(double.IsFinite(a) ? a : 0, -180, 180)).ToArray();
        // Non-finite angles become 0. Curve is held to ±60°, but per-seam angles from Seams may
        // reach ±180°.
        return Enumerable.Repeat(Math.Clamp(double.IsFinite(Curve) ? Curve : 0, -60, 60), n)
            .ToArray();
    }

    /// <summary>Bends, limpo; null sem a lista ou com o tamanho errado de quando o projeto mudou.</summary>
    public double[]? BendAngles()
    {
        // One bend per column, so the list must match ColumnCount exactly; otherwise no bends
        // apply.
        if (Bends is not { Count: var count } || count != ColumnCount) return null;

        return Bends.Select(a => Math.Clamp(double.IsFinite(a) ? a : 0, -90, 90)).ToArray();
    }

    /// <summary>As colunas viradas pra frente, ou null sem elas: primeira inclusa e depois da última.</summary>
    public (int First, int Last)? FrontColumns()
    {
        // Needs exactly two entries, with 0 ≤ first < last ≤ ColumnCount, because last is
        // exclusive. For example, [2, 5] on 6 columns gives columns 2, 3 and 4.
        if (Front is not [var first, var last] || first < 0 || last <= first || last > ColumnCount)
            return null;

        return (first, last);
    }

    /// <summary>Apaga o formato: as emendas voltam a usar o Curve.</summary>
    public void ClearShape()
    {
        Seams = null;
        Bends = null;
        Front = null;
    }

    /// <summary>
    /// Every size getter clamps, so zero, negative or huge stored values still give at least one
    /// column and row and a usable geometry.
    /// </summary>
    [JsonIgnore] public int ColumnCount => Math.Clamp(Columns, 1, Led3DPanels.MaxColumns);

    [JsonIgnore] public int RowCount => Math.Clamp(Rows, 1, Led3DPanels.MaxRows);

    [JsonIgnore] public int PixelsW => Math.Max(1, CabinetPixelsW);

    [JsonIgnore] public int PixelsH => Math.Max(1, CabinetPixelsH);

    /// <summary>
    /// Sizes are floored at 10 mm before converting to metres, so a zero width never gives a
    /// zero-width screen.
    /// </summary>
    [JsonIgnore] public double CabinetWidth => Math.Max(10, CabinetWidthMm) / 1000.0;

    [JsonIgnore] public double CabinetHeight => Math.Max(10, CabinetHeightMm) / 1000.0;

    /// <summary>Espessura da placa, em metros, entre 20 e 500 mm.</summary>
    [JsonIgnore]
    public double CabinetDepth => Math.Clamp(CabinetDepthMm, 20, 500) / 1000.0;

    /// <summary>Tamanho da tela, em metros.</summary>
    [JsonIgnore] public double Width => ColumnCount * CabinetWidth;

    [JsonIgnore] public double Height => RowCount * CabinetHeight;

    [JsonIgnore] public int CanvasWidth => ColumnCount * PixelsW;

    [JsonIgnore] public int CanvasHeight => RowCount * PixelsH;

    /// <summary>Troca as dimensões de placa pelas do painel do catálogo.</summary>
    public void UsePanel(Led3DPanel p)
    {
        Model = p.Name;
        CabinetPixelsW = p.PixelsW;
        CabinetPixelsH = p.PixelsH;
        CabinetWidthMm = p.WidthMm;
        CabinetHeightMm = p.HeightMm;
        CabinetDepthMm = p.DepthMm;
    }

    /// <summary>
    ///     A grade passa a cobrir o canvas inteiro, do canto (0, 0); mudar as colunas apaga o formato.
    /// </summary>
    public void FillCanvas(int canvasWidth, int canvasHeight)
    {
        // The old column count is kept because Seams, Bends and Front are all sized by columns and
        // go stale once it changes.
        var before = Columns;
        CanvasX = 0;
        CanvasY = 0;
        // Rounds to the nearest whole cabinet, with halves rounding up. For example, 1920 px over
        // 168 px cabinets is 11.43, which gives 11 columns.
        Columns = Math.Clamp(
            (int)Math.Round(canvasWidth / (double)PixelsW, MidpointRounding.AwayFromZero), 1,
            Led3DPanels.MaxColumns);
        Rows = Math.Clamp((int)Math.Round(canvasHeight / (double)PixelsH, MidpointRounding.AwayFromZero), 1,
            Led3DPanels.MaxRows);
        if (Columns != before) ClearShape();
    }

    /// <summary>
    /// The lists are copied so that editing the clone's shape never changes the original. Id is
    /// kept, so the clone stands for the same screen.
    /// </summary>
    public Led3DScreen Clone()
    {
        return new Led3DScreen
        {
            Id = Id,
            Name = Name,
            Model = Model,
            CabinetPixelsW = CabinetPixelsW,
            CabinetPixelsH = CabinetPixelsH,
            CabinetWidthMm = CabinetWidthMm,
            CabinetHeightMm = CabinetHeightMm,
            CabinetDepthMm = CabinetDepthMm,
            Columns = Columns,
            Rows = Rows,
            CanvasX = CanvasX,
            CanvasY = CanvasY,
            X = X,
            Z = Z,
            Base = Base,
            Rotation = Rotation,
            Tilt = Tilt,
            Curve = Curve,
            Seams = Seams?.ToList(),
            Bends = Bends?.ToList(),
            Front = Front?.ToList()
        };
    }
}
