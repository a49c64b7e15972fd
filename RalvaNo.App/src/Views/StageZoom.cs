using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace RalvaNo.App.Views;

/// <summary>
/// O que é zoom em todo palco do app: a roda aproxima no ponteiro, segurar espaço
/// ou o botão do meio puxa o arrasto, e o estado fica na interface do palco, que o
/// <see cref="StageZoomBar"/> mostra e comanda.
/// </summary>
public static class StageZoom
{
	/// <summary>Encolher até metade do encaixe é o mais que faz sentido.</summary>
	public const double MinZoom = 0.5;

	/// <summary>Teto dos pixels do dispositivo por pixel do espaço.</summary>
	public const double MaxScale = 32;

	/// <summary>Margem mínima do conteúdo que o arrasto deixa dentro do palco.</summary>
	public const double KeepInView = 48;

	/// <summary>
	/// Quando a borda da grade de pixels aparece: a 8 pixels do dispositivo por
	/// pixel do espaço.
	/// </summary>
	public const double PixelGridScale = 8;

	private static readonly Lazy<Cursor> Open = new(() => Load("hand-open.cur", Cursors.Hand));

	private static readonly Lazy<Cursor> Closed = new(() => Load("hand-closed.cur", Cursors.SizeAll));

	/// <summary>
	/// A mão aberta, para avisar "segure aqui"; sem o cursor embutido, o
	/// Cursors.Hand do sistema.
	/// </summary>
	public static Cursor OpenHand => Open.Value;

	/// <summary>A mão fechada enquanto o arrasto segura; sem o embutido, Cursors.SizeAll.</summary>
	public static Cursor ClosedHand => Closed.Value;

	/// <summary>
	/// Zoom limitado ao mínimo e ao teto. Um encaixe nulo não divide por zero.
	/// </summary>
	public static double ClampZoom(double zoom, double fitScale)
	{
		// The upper limit keeps the device-per-canvas scale at or below MaxScale, but never goes
		// under 1× fit. Example: fitScale 4 gives a cap of 8, and a fitScale of 0 is held at 1e-9.
		var cap = Math.Max(1, MaxScale / Math.Max(1e-9, fitScale));
		return Math.Min(Math.Max(zoom, MinZoom), cap);
	}

	/// <summary>Quanto o conteúdo pode deslizar em um eixo além do qual encolhe até não ultrapassar a margem.</summary>
	public static double MaxPan(double view, double space) => Math.Max(0, (view + space) / 2 - Math.Min(KeepInView, space));

	/// <summary>
	/// Espaço segurado sobre o palco com foco livre — o gesto do Figma/Photoshop pede
	/// a mão em qualquer ferramenta, mas num campo de texto o espaço tem que escrever.
	/// </summary>
	public static bool HoldsSpace(KeyEventArgs e, IInputElement? focused, FrameworkElement stage) =>
		e.Key == Key.Space
		&& Keyboard.Modifiers == ModifierKeys.None
		&& focused is not (System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox)
		&& stage.IsVisible
		&& (stage.IsMouseOver || ReferenceEquals(focused, stage));

	/// <summary>
	/// Carrega um cursor embutido; se ele faltar ou não abrir, fica o cursor do
	/// sistema dado.
	/// </summary>
	private static Cursor Load(string name, Cursor fallback)
	{
		try
		{
			using var stream = typeof(StageZoom).Assembly
				.GetManifestResourceStream("RalvaNo.App.Cursors." + name);
			// A missing resource returns null, not an exception, so it is checked separately from
			// the catch below.
			return stream is null ? fallback : new Cursor(stream);
		}
		catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or Win32Exception)
		{
			return fallback;
		}
	}
}
