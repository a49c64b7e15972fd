using System.Windows;
using System.Windows.Media;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// Embaralha um espaço de canais a partir de uma imagem, slice a slice. Cada fatia
/// é amostrada e posicionada à parte, então rotação e
/// deslocamento saem exatos em qualquer snap, e os 90°/espelho são feitos pela
/// matriz do retângulo, sem composições nem redimensionamentos intermediários.
/// O plano do espaço vem de <see cref="SliceMath"/>.
/// </summary>
public sealed class SlicedImage : FrameworkElement
{
	public static readonly DependencyProperty SourceProperty =
		DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(SlicedImage),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty ScreenLayoutProperty =
		DependencyProperty.Register(nameof(ScreenLayout), typeof(ScreenLayout), typeof(SlicedImage),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty CanvasWidthProperty =
		DependencyProperty.Register(nameof(CanvasWidth), typeof(int), typeof(SlicedImage),
			new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty CanvasHeightProperty =
		DependencyProperty.Register(nameof(CanvasHeight), typeof(int), typeof(SlicedImage),
			new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

	private ScreenPlan? _plan;
	private (ScreenLayout? layout, int cw, int ch, int w, int h) _planKey;

	public SlicedImage()
	{
		ClipToBounds = true;
		SnapsToDevicePixels = true;
	}

	public ImageSource? Source
	{
		get => (ImageSource?)GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}

	public ScreenLayout? ScreenLayout
	{
		get => (ScreenLayout?)GetValue(ScreenLayoutProperty);
		set => SetValue(ScreenLayoutProperty, value);
	}

	public int CanvasWidth
	{
		get => (int)GetValue(CanvasWidthProperty);
		set => SetValue(CanvasWidthProperty, value);
	}

	public int CanvasHeight
	{
		get => (int)GetValue(CanvasHeightProperty);
		set => SetValue(CanvasHeightProperty, value);
	}

	/// <summary>O plano do último redesenho — o pixel inspector confere o pixel debaixo do cursor nele.</summary>
	internal ScreenPlan? LastPlan => _plan;

	protected override Size MeasureOverride(Size availableSize) => new(0, 0);

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		InvalidateVisual();
	}

	protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
	{
		base.OnDpiChanged(oldDpi, newDpi);
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		var size = RenderSize;
		// A zero-sized element has nothing to draw and would yield a degenerate plan, so rendering
		// stops before the background fill.
		if (size.Width <= 0 || size.Height <= 0)
			return;

		// The black fill comes first so areas no slice covers, and the whole element when there is
		// no source, show black instead of whatever lies behind.
		dc.DrawRectangle(Brushes.Black, null, new Rect(size));

		var source = Source;
		if (source is null || source.Width <= 0 || source.Height <= 0)
			return;

		// A matemática dos spans trabalha em pixels de dispositivo.
		var dpi = VisualTreeHelper.GetDpi(this);
		// Device pixels are rounded and floored at 1, so a sub-pixel element still gets a
		// one-pixel plan. Example: 200.3 DIPs at scale 1.5 gives 300 device pixels.
		var w = Math.Max(1, (int)Math.Round(size.Width * dpi.DpiScaleX));
		var h = Math.Max(1, (int)Math.Round(size.Height * dpi.DpiScaleY));
		var (srcW, srcH) = PixelSize(source);
		// A canvas size of zero or less falls back to the source's pixel size, so an unset canvas
		// maps the image one to one.
		var cw = CanvasWidth > 0 ? CanvasWidth : srcW;
		var ch = CanvasHeight > 0 ? CanvasHeight : srcH;
		if (cw <= 0 || ch <= 0)
			return;

		var plan = PlanFor(ScreenLayout, cw, ch, w, h);
		// Slice source rectangles are in canvas pixels, but the brush viewbox is in source DIPs.
		// Example: a 96-DIP-wide source on a 192-pixel canvas gives kx = 0.5.
		var kx = source.Width / cw;    // pixels do espaço → unidades do DIP da fonte
		var ky = source.Height / ch;
		// O bitmap do espaço é o plano: um e um só, nada a amostrar nem a costurar.
		var exact = srcW == cw && srcH == ch;
		foreach (var d in plan.Draws)
			DrawSlice(dc, source, d, kx, ky, dpi, exact: d.Exact && exact);
	}

	/// <summary>O plano do espaço, feito uma vez por arranjo de tela e tamanho do palco.</summary>
	private ScreenPlan PlanFor(ScreenLayout? layout, int canvasW, int canvasH, int w, int h)
	{
		// The key holds the layout by reference plus all four sizes, so changing the layout in
		// place does not rebuild the plan; only a different instance or size does.
		var key = (layout, canvasW, canvasH, w, h);
		if (_plan is null || _planKey != key)
		{
			_plan = SliceMath.Plan(layout, canvasW, canvasH, w, h);
			_planKey = key;
		}

		return _plan;
	}

	/// <summary>
	/// Coloca uma fatia: a parte da imagem que ela cobre, posta num retângulo de
	/// pixels de dispositivo e na orientação dela. Rotação e espelho são do
	/// retângulo, não dos pixels; os pixels nunca passam por um redimensionamento
	/// intermediário, então também não se repetem nem se perdem na costura.
	/// </summary>
	internal static void DrawSlice(DrawingContext dc, ImageSource source,
		SliceDraw d, double kx, double ky, DpiScale dpi, bool exact)
	{
		// Empty slices are skipped before any push, so every PushGuidelineSet and PushTransform
		// below is always matched by its Pop.
		if (d.Width <= 0 || d.Height <= 0 || d.SrcW <= 0 || d.SrcH <= 0)
			return;

		// A posição é alinhada ao pixel de dispositivo pelas guias. O tamanho não se
		// alinha: é de um dispositivo só, e arredondar por fatia racharia as bordas
		// quando o zoom sai de múltiplo exato do pixel.
		var x0 = d.X0 / dpi.DpiScaleX;
		var y0 = d.Y0 / dpi.DpiScaleY;
		var w = d.Width / dpi.DpiScaleX;
		var h = d.Height / dpi.DpiScaleY;
		// Odd orientations turn the slice a quarter turn, so the brush rectangle swaps width and
		// height before the matrix turns it back into the w × h physical rectangle.
		var rotated = (d.Orient & 1) == 1;
		var bw = rotated ? h : w;
		var bh = rotated ? w : h;

		var brush = new ImageBrush(source)
		{
			ViewboxUnits = BrushMappingMode.Absolute,
			Viewbox = new Rect(d.SrcX * kx, d.SrcY * ky, d.SrcW * kx, d.SrcH * ky),
			ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
			Viewport = new Rect(0, 0, 1, 1),
			Stretch = Stretch.Fill,
			TileMode = TileMode.None
		};

		// Costura e plano exato a vizinho mais-próximo; uma fatia fora do plano
		// (bordas do coordenado) puxa mais que um pixel e fica suave.
		RenderOptions.SetBitmapScalingMode(brush, exact ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
		// The brush and drawing are frozen only when the source is, because a Freezable that
		// references an unfrozen source cannot be frozen.
		var frozen = source.IsFrozen;
		if (frozen)
			brush.Freeze();

		dc.PushGuidelineSet(new GuidelineSet(new[] { x0, x0 + w }, new[] { y0, y0 + h }));
		dc.PushTransform(new MatrixTransform(OrientMatrix(d.Orient, bw, bh, x0, y0, w)));
		if (exact)
		{
			// Plano exato: o grupo também leva vizinho-mais-próximo, para a
			// qualidade do pincel não se perder ao desenhá-lo.
			var artwork = new DrawingGroup();
			RenderOptions.SetBitmapScalingMode(artwork, BitmapScalingMode.NearestNeighbor);
			using (var draw = artwork.Open())
				draw.DrawRectangle(brush, null, new Rect(0, 0, bw, bh));

			// Congelado junto com a fonte.
			if (frozen)
				artwork.Freeze();
			dc.DrawDrawing(artwork);
		}
		else
			dc.DrawRectangle(brush, null, new Rect(0, 0, bw, bh));
		// Pops run in reverse push order: first the transform, then the guideline set.
		dc.Pop();
		dc.Pop();
	}

	/// <summary>
	/// A matriz da orientação com a origem no canto de cima-esquerda do retângulo
	/// físico (w × h em DIPs): aplicada aos pixels da fonte, eles saem no retângulo
	/// já 90°/180° e opcionalmente espelhados. Composta à mão em vez de transforms
	/// aninhados. O retângulo vai até o ponto exclusivo (w, h), bem
	/// alinhado à grade de spans.
	/// </summary>
	internal static Matrix OrientMatrix(int orient, double sw, double sh,
		double x0, double y0, double w)
	{
		// Only the low two bits pick the rotation, and values of 4 or more add a mirror. Example:
		// orient 5 is 90° CW followed by a horizontal flip.
		var toOrigin = (orient & 3) switch
		{
			1 => new Matrix(0, 1, -1, 0, sh, 0),  // 90° CW
			2 => new Matrix(-1, 0, 0, -1, sw, sh), // 180°
			3 => new Matrix(0, -1, 1, 0, 0, sw),   // 90° CCW
			_ => Matrix.Identity
		};
		var m = orient >= 4
			? Matrix.Multiply(toOrigin, new Matrix(-1, 0, 0, 1, w, 0)) // espelho na largura do retângulo físico
			: toOrigin;
		// Translation comes last so the rotation and mirror act about the rectangle's own corner
		// before it moves to (x0, y0).
		m.Translate(x0, y0);
		return m;
	}

	/// <summary>Resolução da imagem da fonte em pixels; a largura do DIP é só aproximação.</summary>
	private static (int w, int h) PixelSize(ImageSource source) =>
		source is System.Windows.Media.Imaging.BitmapSource bmp
			? (bmp.PixelWidth, bmp.PixelHeight)
			: ((int)Math.Round(source.Width), (int)Math.Round(source.Height));
}
