namespace RalvaNo.Core.Models;

/// <summary>
///     Um painel do catálogo: os pixels e o tamanho físico de uma placa, em mm.
/// </summary>
public sealed record Led3DPanel(string Name, int PixelsW, int PixelsH, int WidthMm, int HeightMm, int DepthMm)
{
    /// <summary>
    /// Millimetres per pixel. For example, 500 mm over 168 px gives about 2.98. PixelsW is floored
    /// at 1 to avoid dividing by zero.
    /// </summary>
    public double Pitch => (double)WidthMm / Math.Max(1, PixelsW);
}
