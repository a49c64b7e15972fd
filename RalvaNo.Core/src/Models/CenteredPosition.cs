namespace RalvaNo.Core.Models;

/// <summary>
/// Posição pelo centro do canvas, com Y para cima, em vez do canto de cima à
/// esquerda.
/// </summary>
/// <remarks>
/// O arquivo grava pela quina de cima à esquerda.
/// </remarks>
public static class CenteredPosition
{
    /// <summary>
    /// Y is flipped so that up is positive: with a 1920×1080 canvas, a 100×100 box at (910, 490)
    /// has centre (0, 0).
    /// </summary>
    public static (double CenterX, double CenterY) FromTopLeft(
        double x, double y, double width, double height, double canvasW, double canvasH)
    {
        return (x + (width / 2) - (canvasW / 2), (canvasH / 2) - (y + (height / 2)));
    }

    /// <summary>
    /// Exact inverse of FromTopLeft with the same width, height and canvas.
    /// </summary>
    public static (double X, double Y) ToTopLeft(
        double cx, double cy, double width, double height, double canvasW, double canvasH)
    {
        return (canvasW / 2 + cx - (width / 2), canvasH / 2 - cy - (height / 2));
    }

    /// <summary>
    /// X espelhado na horizontal: a quina esquerda da mídia depois de virar a tela.
    /// </summary>
    public static double MirroredX(double x, double width, double canvasW)
    {
        // Example: on a 1920 canvas, x=100 with width 200 becomes 1620.
        return canvasW - x - width;
    }
}
