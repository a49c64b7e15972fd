namespace RalvaNo.Core.Models;

/// <summary>Se o canvas chega a um monitor como foi pensado: inteiro, ou pelas fatias do layout.</summary>
public static class OutputFit
{
    /// <summary>
    /// Mismatch: sem layout, o canvas difere do monitor (a imagem é encaixada); com layout, as
    /// fatias foram desenhadas para outro tamanho de tela (a imagem é reescalada). Cut: alguma
    /// fatia cai além da borda do monitor e essa parte não aparece.
    /// </summary>
    public static (bool Mismatch, bool Cut, string Text) Describe(int canvasW, int canvasH, ScreenLayout? layout,
        int monW, int monH, string label)
    {
        var plan = SliceMath.Plan(layout, canvasW, canvasH, monW, monH);
        bool cut = plan.Draws.Any(d => d.X0 < 0 || d.Y0 < 0 || d.X1 > monW || d.Y1 > monH);
        const string CutNote = " · parte das fatias passa da borda e não aparece";
        if (layout is null)
            return plan.Scaled
                ? (true, false, $"{label} {monW} × {monH} e projeto {canvasW} × {canvasH}: imagem encaixada (faixas pretas)")
                : (false, false, $"{label} na resolução do projeto ({canvasW} × {canvasH})");
        int dw = layout.DesignWidth ?? monW, dh = layout.DesignHeight ?? monH;
        var text = plan.Scaled
            ? $"{label} {monW} × {monH} e fatias desenhadas para {dw} × {dh}: a imagem é reescalada (×{plan.Scale:0.##})"
            : $"{label} {monW} × {monH}, o tamanho para o qual as fatias foram desenhadas";
        return (plan.Scaled, cut, cut ? text + CutNote : text);
    }
}
