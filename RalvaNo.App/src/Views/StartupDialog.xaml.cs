using System.IO;
using System.Windows;
using System.Windows.Input;
using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Views;

public partial class StartupDialog : Window
{
	private readonly string? _last;

	public StartupDialog(string? lastProject, IEnumerable<string> recentProjects)
	{
		InitializeComponent();

		// A last project whose file is gone is treated as absent, which hides its panel and
		// disables Enter-to-open.
		_last = lastProject is not null && File.Exists(lastProject) ? lastProject : null;
		if (_last is null)
		{
			LastPanel.Visibility = Visibility.Collapsed;
		}
		else
		{
			LastName.Text = Path.GetFileNameWithoutExtension(_last);
			LastDetail.Text = Describe(_last);
		}

		var recents = recentProjects
			.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p) && !string.Equals(p, _last, StringComparison.OrdinalIgnoreCase))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Select(p => new Entry(p, Path.GetFileNameWithoutExtension(p), Describe(p)))
			.ToList();
		RecentBox.ItemsSource = recents;

		if (recents.Count == 0)
		{
			RecentTitle.Text = _last is null ? "NENHUM PROJETO RECENTE" : "SEM OUTROS RECENTES";
			RecentBox.Visibility = Visibility.Collapsed;
			OpenSelected.Visibility = Visibility.Collapsed;
		}

		// Open selected is enabled only while an item is selected; with no recent items the button
		// is hidden entirely.
		RecentBox.SelectionChanged += (_, _) => OpenSelected.IsEnabled = RecentBox.SelectedItem is not null;

		NewCards.Chosen += mode =>
		{
			NewMode = mode;
			Finish(null);
		};

		// Esc cria um RalvaNo; Enter abre o último quando nenhum recente está
		// selecionado, que é o gesto de quem já sabe o que quer.
		PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape)
			{
				// Esc confirms the dialog and returns a new RalvaNo project instead of cancelling it;
				// DialogResult stays true.
				NewMode = "RalvaNo";
				Finish(null);
				e.Handled = true;
			}
			else if (e.Key == Key.Enter && _last is not null && RecentBox.SelectedItem is null)
			{
				OnOpenLast(this, new RoutedEventArgs());
				e.Handled = true;
			}
		};
	}

	public string? SelectedPath { get; private set; }

	/// <summary>
	/// Modo do projeto quando o pedido é um novo (<c>null</c> = abriu um arquivo, que
	/// traz o próprio modo). Default <c>RalvaNo</c>, para o atalho de teclado que não
	/// olha para os cartões.
	/// </summary>
	public string? NewMode { get; private set; }

	private static string Describe(string path)
	{
		try
		{
			// The file can vanish or become unreadable after the existence check, so any failure
			// falls back to the bare path.
			return $"{File.GetLastWriteTime(path):dd/MM/yyyy HH:mm} · {path}";
		}
		catch
		{
			return path;
		}
	}

	private void Finish(string? path)
	{
		SelectedPath = path;
		// Setting DialogResult already closes a modal dialog; Close also covers the case where the
		// window was shown modeless.
		DialogResult = true;
		Close();
	}

	private void OnOpenLast(object sender, RoutedEventArgs e) => Finish(_last);

	private void OnOpenSelected(object sender, RoutedEventArgs e)
	{
		if (RecentBox.SelectedItem is Entry entry)
			Finish(entry.Path);
	}

	private void OnRecentDoubleClick(object sender, MouseButtonEventArgs e) => OnOpenSelected(sender, e);

	private void OnBrowse(object sender, RoutedEventArgs e)
	{
		var dialog = new Microsoft.Win32.OpenFileDialog
		{
			Filter = "Projeto Peldetec Studio (*.ralvano)|*.ralvano",
			Title = "Abrir projeto"
		};
		if (dialog.ShowDialog(this) == true)
			Finish(dialog.FileName);
	}

	private sealed record Entry(string Path, string Name, string Detail);
}
