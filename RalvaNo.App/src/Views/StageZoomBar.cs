/*
 * Builds the zoom toolbar: a right-docked strip with zoom out, a percent readout, zoom in, fit and
 * actual pixels, plus a hint text filling the rest. Each button acts on Stage only if it
 * implements IZoomStage. Setting Stage rebinds the readout to ZoomPercent and the fit button's
 * enabled state to IsZoomed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RalvaNo.App.Views;

/// <summary>
/// Os comandos visíveis do zoom: menos, a porcentagem, mais, <c>Encaixar</c> e
/// <c>Pixel a pixel</c> (100%), com a dica dos gestos (roda no ponteiro,
/// espaço arrasta). <see cref="Stage"/> é o palco alvo, que tem de implementar
/// <see cref="IZoomStage"/>.
/// </summary>
public sealed class StageZoomBar : DockPanel
{
	public static readonly DependencyProperty StageProperty =
		DependencyProperty.Register(nameof(Stage), typeof(FrameworkElement), typeof(StageZoomBar),
			new PropertyMetadata(null, (d, e) => ((StageZoomBar)d).OnStageChanged(e.NewValue as FrameworkElement)));

	private const string Hint = "Roda do mouse: zoom onde está o ponteiro · Espaço + arrastar (ou botão do meio): mover a vista";
	private readonly Button _fit;
	private readonly TextBlock _percent = new() { MinWidth = 52, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

	public StageZoomBar()
	{
		LastChildFill = true;

		var buttons = new StackPanel { Orientation = Orientation.Horizontal };
		// The strip is docked right and added before the hint, so with LastChildFill the hint
		// takes the leftover width and trims with an ellipsis.
		SetDock(buttons, Dock.Right);
		// 1 / 1.25 = 0.8, so one minus exactly undoes one plus: 1.25 × 0.8 = 1.
		buttons.Children.Add(MakeButton("−", "Menos zoom", s => s.ZoomBy(1 / 1.25)));
		buttons.Children.Add(_percent);
		buttons.Children.Add(MakeButton("+", "Mais zoom", s => s.ZoomBy(1.25)));
		_fit = MakeButton("Encaixar", "O espaço inteiro no palco", s => s.ZoomToFit());
		buttons.Children.Add(_fit);
		buttons.Children.Add(MakeButton("Pixel a pixel", "100%: um pixel do espaço por pixel da tela", s => s.ZoomActualPixels()));
		Children.Add(buttons);

		var dica = new TextBlock { Text = Hint, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
		dica.SetResourceReference(StyleProperty, "Muted");
		Children.Add(dica);

		ToolTip = Hint;
	}

	public FrameworkElement? Stage
	{
		get => (FrameworkElement?)GetValue(StageProperty);
		set => SetValue(StageProperty, value);
	}

	/// <summary>O texto da porcentagem (o mesmo que <c>StringFormat="{0}%"</c> exporia).</summary>
	internal string PercentText => _percent.Text;

	private Button MakeButton(string text, string tip, Action<IZoomStage> act)
	{
		var b = new Button { Content = text, ToolTip = tip, Padding = new Thickness(8, 1, 8, 1), MinHeight = 24, Margin = new Thickness(4, 0, 0, 0) };
		// Stage is read at click time, so changing Stage later redirects the existing buttons.
		b.Click += (_, _) => { if (Stage is IZoomStage z) act(z); };
		return b;
	}

	private void OnStageChanged(FrameworkElement? stage)
	{
		// Clearing first stops a previous stage from driving the controls. A non-zoom stage leaves
		// both properties at their defaults.
		BindingOperations.ClearBinding(_percent, TextBlock.TextProperty);
		BindingOperations.ClearBinding(_fit, IsEnabledProperty);
		if (stage is not IZoomStage)
			return;
		// With StringFormat, a ZoomPercent of 150 shows as "150%".
		_percent.SetBinding(TextBlock.TextProperty,
			new Binding(nameof(IZoomStage.ZoomPercent)) { Source = stage, StringFormat = "{0}%" });
		_fit.SetBinding(IsEnabledProperty,
			new Binding(nameof(IZoomStage.IsZoomed)) { Source = stage });
	}
}
