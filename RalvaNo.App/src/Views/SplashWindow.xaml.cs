using System.Windows;
using System.Windows.Threading;
using RalvaNo.App.Services;

namespace RalvaNo.App.Views;

public partial class SplashWindow : Window
{
	public SplashWindow()
	{
		InitializeComponent();
		VersionText.Text = "Versão " + AppPaths.AppVersion;
	}

	/// <summary>
	/// Texto do andamento; descarrega a fila de pintura para que ele apareça
	/// antes do próximo passo longo.
	/// </summary>
	public void Report(string text)
	{
		Status.Text = text;
		// An empty Invoke at Render priority lets queued layout and render work run first. A
		// failure here only costs the repaint, so it is swallowed.
		try { Dispatcher.Invoke(() => { }, DispatcherPriority.Render); } catch { }
	}
}
