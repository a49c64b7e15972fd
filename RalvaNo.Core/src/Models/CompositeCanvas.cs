namespace RalvaNo.Core.Models;

/// <summary>
/// Tamanho do canvas composto, compartilhado por toda a montagem.
/// </summary>
/// <remarks>
/// Emite <see cref="Changed"/> quando o tamanho troca. Cada lado vai de 256 a
/// 16384 pixels, par, e no máximo 33,5 megapixels no total.
/// </remarks>
public static class CompositeCanvas
{
    /// <summary>Tamanho padrão do canvas.</summary>
    public const int DefaultWidth = 1920;
    public const int DefaultHeight = 1080;

    /// <summary>Menor lado aceito.</summary>
    public const int MinSide = 256;

    /// <summary>Maior lado aceito: dezesseis mil e trezentos e oitenta e quatro.</summary>
    public const int MaxSide = 16384;

    /// <summary>
    /// Same value as MaxSide; currently there is no separate hard limit.
    /// </summary>
    public const int HardMaxSide = CompositeCanvas.MaxSide;

    /// <summary>
    /// Acima disso em algum lado a máquina precisa ser conferida — ver
    /// <see cref="NeedsGpuCheck"/>.
    /// </summary>
    public const int LegacyMaxSide = 8192;

    /// <summary>Total de pixels aceito.</summary>
    public const int MaxPixels = 33_554_432; // 8192 × 4096

    /// <summary>
    /// O tamanho atual do canvas.
    /// </summary>
    public static Size Current => Volatile.Read(ref s_current);

    public static double Width => Current.Width;

    public static double Height => Current.Height;

    // Lido e trocado por qualquer thread.
    private static Size s_current = new(DefaultWidth, DefaultHeight, 0);

    /// <summary>Um tamanho, com a <see cref="Version"/> que cresce a cada troca.</summary>
    public sealed record Size(int Width, int Height, int Version)
    {
        public bool IsDefault => Width == DefaultWidth && Height == DefaultHeight;
    }

    /// <summary>
    /// Ajusta o pedido aos limites, com cada lado par.
    /// </summary>
    public static (int Width, int Height) Normalize(int width, int height)
    {
        // Clamps first, then clears bit 0 to round down to even; 256 and 16384 are already even,
        // so the result stays in range.
        static int Side(int value) => Math.Clamp(value, MinSide, CompositeCanvas.MaxSide) & ~1;

        return (Side(width), Side(height));
    }

    /// <summary>Mensagem de por que um tamanho pedido é recusado; null quando cabe.</summary>
    public static string? Validate(int width, int height)
    {
        if (width > CompositeCanvas.MaxSide || height > CompositeCanvas.MaxSide)
        {
            return $"Máximo de {CompositeCanvas.MaxSide} px por lado.";
        }

        // The long product avoids int overflow, e.g. 16384×16384 is beyond int.MaxValue.
        if (width > 0 && height > 0 && (long)width * height > CompositeCanvas.MaxPixels)
        {
            return "Resolução grande demais: no máximo 33,5 megapixels "
                + $"(ex.: {CompositeCanvas.MaxSide} × {2048}).";
        }

        return null;
    }

    /// <summary>
    /// Verdadeiro quando algum lado passa de <see cref="LegacyMaxSide"/>.
    /// </summary>
    public static bool NeedsGpuCheck(int width, int height) =>
        width > CompositeCanvas.LegacyMaxSide || height > CompositeCanvas.LegacyMaxSide;

    /// <summary>
    /// Troca o tamanho do canvas; false quando não mudou.
    /// </summary>
    public static bool Set(int width, int height)
    {
        // Normalizing before comparing means a request that clamps or rounds to the current size
        // counts as no change and does not raise the event.
        var (w, h) = CompositeCanvas.Normalize(width, height);

        var current = CompositeCanvas.Current;
        if (current.Width == w && current.Height == h)
        {
            return false;
        }

        // Each change bumps Version, so holders of an older Size can tell it is out of date even
        // if the size later returns to a value they saw.
        Volatile.Write(ref CompositeCanvas.s_current, new CompositeCanvas.Size(w, h, current.Version + 1));

        // Raised on the thread that called Set, after the new size is already visible.
        Changed?.Invoke();
        return true;
    }

    /// <summary>Disparado quando a resolução do canvas muda com a app aberta.</summary>
    public static event Action? Changed;

    /// <summary>
    /// O maior tamanho par do canvas que cabe na caixa sem deformar.
    /// </summary>
    public static (int Width, int Height) FitInto(int boxW, int boxH, int canvasW, int canvasH)
    {
        // Whichever ratio is smaller decides, so the result fits both sides of the box; e.g. a
        // 1000×1000 box with a 1920×1080 canvas gives 1000×562.
        var scale = Math.Min((double)boxW / canvasW, (double)boxH / canvasH);
        // Rounded, forced even, and at least 2, so a tiny box still gives a usable size.
        var w = Math.Max(2, (int)Math.Round(canvasW * scale) & ~1);
        var h = Math.Max(2, (int)Math.Round(canvasH * scale) & ~1);
        return (w, h);
    }
}
