using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>Frames estáticos (slates, padrão de teste, imagens, cores) renderizados em WPF.</summary>
public static class StaticFrames
{
    /// <summary>Renderiza um visual WPF num FrameSlot, reutilizando bitmap e buffer entre chamadas.</summary>
    public sealed class VisualRaster
    {
        private RenderTargetBitmap? _bitmap;
        private byte[]? _pixels;

        /// <summary>
        /// Layout must be run before Render, or the visual renders with no size.
        /// </summary>
        public void Render(FrameworkElement visual, int width, int height, FrameSlot into)
        {
            visual.Measure(new Size(width, height));
            visual.Arrange(new Rect(0, 0, width, height));
            visual.UpdateLayout();

            // The bitmap is recreated only when the size changes. Otherwise it is cleared, because
            // Render draws over what is already there.
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            else
                _bitmap.Clear();

            _bitmap.Render(visual);

            // The stride is 4 bytes per pixel because the bitmap is Pbgra32. The buffer is reused
            // while the size stays the same.
            int stride = width * 4;
            if (_pixels is null || _pixels.Length != stride * height)
                _pixels = new byte[stride * height];
            _bitmap.CopyPixels(_pixels, stride, 0);
            // Alpha is always reported here, since rendered visuals can have transparent areas.
            into.Write(_pixels, width, height, stride, hasAlpha: true);
        }
    }

    public static FrameSlot FromBitmap(BitmapSource bmp, FrameSlot? into = null)
    {
        // Alfa só em formatos de 4 canais ou indexados (a paleta pode ter transparência);
        // tudo que não é Pbgra32 é convertido antes da cópia.
        bool hasAlpha = bmp.Format.Masks.Count == 4 ||
                        bmp.Format == PixelFormats.Indexed8 ||
                        bmp.Format == PixelFormats.Indexed4 ||
                        bmp.Format == PixelFormats.Indexed2 ||
                        bmp.Format == PixelFormats.Indexed1;
        var src = bmp.Format == PixelFormats.Pbgra32
            ? bmp
            : new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
        // Width and height are read from the converted source. The stride assumes 4 bytes per
        // pixel, because src is always Pbgra32.
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var pixels = new byte[stride * h];
        src.CopyPixels(pixels, stride, 0);
        // If the caller supplies a slot, it is written into and returned. Otherwise a new slot is
        // created.
        var slot = into ?? new FrameSlot();
        slot.Write(pixels, w, h, stride, hasAlpha: hasAlpha);
        return slot;
    }

    /// <summary>Lê um arquivo de imagem como frame estático.</summary>
    public static FrameSlot FromFile(string path)
    {
        var decoder = new BitmapImage();
        decoder.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the file is not held open afterwards.
        // Freeze lets the image be used from other threads.
        decoder.CacheOption = BitmapCacheOption.OnLoad;
        decoder.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // new Uri(path) needs an absolute path. A relative path throws here.
        decoder.UriSource = new Uri(path);
        decoder.EndInit();
        decoder.Freeze();
        return FromBitmap(decoder);
    }

    /// <summary>Cor sólida como frame estático (2×2).</summary>
    public static FrameSlot SolidColor(Color c)
    {
        // Pbgra32 é pré-multiplicado: cada canal de cor é multiplicado pelo alfa.
        double a = c.A / 255.0;
        // For example, B = 50 with A = 128 is stored as 25.
        var bgra = new byte[] { (byte)(c.B * a), (byte)(c.G * a), (byte)(c.R * a), c.A };
        var pixels = new byte[16];
        for (int i = 0; i < 4; i++)
            Buffer.BlockCopy(bgra, 0, pixels, i * 4, 4);
        var slot = new FrameSlot();
        // A 2×2 frame uses 16 bytes with a stride of 8. Alpha is reported only when the color is
        // not fully opaque.
        slot.Write(pixels, 2, 2, 8, hasAlpha: c.A < 255);
        return slot;
    }

    /// <summary>Cache de slates por estado, versão do canvas e nome.</summary>
    private static readonly Dictionary<string, FrameSlot> s_slates = new();

    /// <summary>Slate de input ausente: moldura âmbar + estado + nome, no tamanho do canvas atual (em cache).</summary>
    public static FrameSlot Slate(string value, string name)
    {
        bool copying = SyncSlate.IsCopying(value);
        // A chave inclui a versão do canvas: o slate acompanha o tamanho atual.
        var canvas = CompositeCanvas.Current;
        // The key uses the copying state, not the raw value, so every value that means "copying"
        // shares one entry.
        string key = $"{copying}|{canvas.Version}|{name}";
        if (s_slates.TryGetValue(key, out var hit))
            return hit;
        // Once there are more than 64 entries, the whole cache is dropped at once. This bounds
        // memory when names or canvas versions change.
        if (s_slates.Count > 64) s_slates.Clear();
        // Escala relativa a 1920×1080.
        double width = canvas.Width, height = canvas.Height;
        // The smaller ratio keeps the text size matched to the tighter axis. For example,
        // 3840×1080 gives scale 1.
        double scale = Math.Min(width / 1920, height / 1080);
        var amber = new SolidColorBrush(Color.FromRgb(245, 166, 35));
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Children =
        {
            new TextBlock { Text = copying ? "COPIANDO MÍDIA…" : "SEM INPUT DEFINIDO",
                Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                FontSize = Math.Max(18, 110 * scale),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")},
            new TextBlock { Text = name,
                Foreground = new SolidColorBrush(Color.FromRgb(184, 194, 224)),
                FontSize = Math.Max(12, 52 * scale), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30 * scale, 0, 0),
                FontFamily = new FontFamily("Segoe UI")}}};
        var card = new System.Windows.Controls.Border
        {
            Width = width, Height = height,
            Background = new SolidColorBrush(Color.FromRgb(16, 19, 24)),
            BorderBrush = amber, BorderThickness = new Thickness(Math.Max(4, 14 * scale)),
            Child = content
        };
        // The width and height are truncated to int for the pixel size.
        var slot = RenderVisual(card, (int)width, (int)height);
        s_slates[key] = slot;
        return slot;
    }
    /// <summary>FrameSlot a partir de um visual WPF renderizado.</summary>
    public static FrameSlot RenderVisual(FrameworkElement visual, int width, int height, FrameSlot? into = null)
    {
        visual.Measure(new Size(width, height));
        visual.Arrange(new Rect(0, 0, width, height));
        visual.UpdateLayout();
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        return FromBitmap(bmp, into);
    }

    /// <summary>
    /// Starting at -1 means the pattern is always rendered on the first call.
    /// </summary>
    private static int s_patternCanvas = -1;

    /// <summary>Padrão de teste no tamanho do canvas atual (em cache por versão do canvas).</summary>
    public static FrameSlot Pattern()
    {
        var canvas = CompositeCanvas.Current;
        if (s_pattern is not null && s_patternCanvas == canvas.Version)
            return s_pattern;
        s_pattern = RenderVisual(RalvaNo.App.Views.TestPattern.Create(canvas.Width, canvas.Height),
                       canvas.Width, canvas.Height);
        s_patternCanvas = canvas.Version;
        return s_pattern;
    }

    private static FrameSlot? s_pattern;
}
