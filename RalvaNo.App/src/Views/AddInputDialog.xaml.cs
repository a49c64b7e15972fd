/*
 * Modal dialog that builds one MediaItem from one of three input kinds: a network NDI source, a
 * local capture device with an optional format, or a monitor region. On load it fills all three
 * lists, starts NDI discovery and opens on the NDI tab when the runtime is available, otherwise on
 * the capture tab. Two dispatcher timers run on the UI thread: one re-reads the discovered NDI
 * names every 1.5 s, the other polls the single-frame preview until a frame arrives. OnAdd builds
 * Result for the current mode and closes with DialogResult true, and closing the window stops both
 * timers and disposes the preview receiver and the finder.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;
using RalvaNo.Media.Capture;
using RalvaNo.Media.Ndi;

namespace RalvaNo.App.Views;

public partial class AddInputDialog : Window
{
    /// <summary>
    /// Created only in StartNdi and only when the runtime is available; while it is null,
    /// UpdateNdiList does nothing and OnRefreshNdi retries StartNdi.
    /// </summary>
    private NdiFinder? _finder;
    private NdiReceiver? _preview;   // preview dentro da janela
    /// <summary>
    /// Runs only while a preview is waiting for its first frame; UpdatePreviewStatus stops it once
    /// a frame is in, and StopPreview stops it too.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTick;
    private readonly System.Windows.Threading.DispatcherTimer _ndiPoll;

    /// <summary>
    /// Decides which panel is visible and which branch OnAdd takes.
    /// </summary>
    private enum Mode { Ndi, Capture, Screen }

    public AddInputDialog()
    {
        InitializeComponent();
        _ndiPoll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _ndiPoll.Tick += (_, _) => UpdateNdiList();
        ScreenFpsBox.ItemsSource = new[] { 25, 30, 50, 60 };
        // Runs once the named controls exist, so the device, monitor and NDI lists are filled
        // before SetMode picks the starting tab.
        Loaded += (_, _) =>
        {
            RefreshCapture();
            RefreshScreens();
            StartNdi();
            SetMode(NdiRuntime.IsAvailable ? Mode.Ndi : Mode.Capture);
        };
        _previewTick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _previewTick.Tick += (_, _) => UpdatePreviewStatus();
        // Teardown order: timers first so no tick touches a disposed receiver, then the preview,
        // then discovery.
        Closed += (_, _) =>
        {
            _ndiPoll.Stop();
            _previewTick.Stop();
            StopPreview();
            _finder?.Dispose();
        };
    }

    /// <summary>
    /// Holds the enum default (Ndi) until Loaded calls SetMode.
    /// </summary>
    private Mode _mode;

    /// <summary>
    /// Fps de saída do projeto, usado para listar e sugerir os formatos de
    /// captura. 0 quando desconhecido.
    /// </summary>
    public double ProgramFps { get; set; }

    public MediaItem? Result { get; private set; }

    /// <summary>
    /// Keeps the tab toggles, the panel visibility and _mode in step, and clears any error left
    /// from another tab.
    /// </summary>
    private void SetMode(Mode mode)
    {
        _mode = mode;
        NdiTab.IsChecked = mode == Mode.Ndi;
        CaptureTab.IsChecked = mode == Mode.Capture;
        ScreenTab.IsChecked = mode == Mode.Screen;
        NdiPanel.Visibility = mode == Mode.Ndi ? Visibility.Visible : Visibility.Collapsed;
        CapturePanel.Visibility = mode == Mode.Capture ? Visibility.Visible : Visibility.Collapsed;
        ScreenPanel.Visibility = mode == Mode.Screen ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = string.Empty;
    }

    private void OnTabNdi(object sender, RoutedEventArgs e) => SetMode(Mode.Ndi);
    private void OnTabCapture(object sender, RoutedEventArgs e) => SetMode(Mode.Capture);
    private void OnTabScreen(object sender, RoutedEventArgs e) => SetMode(Mode.Screen);

    // --- Tela ---

    private void RefreshScreens()
    {
        var monitors = MonitorService.GetMonitors();
        ScreenBox.ItemsSource = monitors;
        // Selecione o primeiro não-primário (tela estendida) ou o primeiro que há.
        ScreenBox.SelectedItem = monitors.FirstOrDefault(m => !m.IsPrimary) ?? monitors.FirstOrDefault();
    }

    private void OnRefreshScreens(object sender, RoutedEventArgs e) => RefreshScreens();

    /// <summary>
    /// OnAdd branches on _mode, so this adds the monitor because the list is only visible on the
    /// screen tab.
    /// </summary>
    private void OnScreenDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ScreenBox.SelectedItem != null)
        {
            OnAdd(sender, e);
        }
    }

    // --- NDI ---

    private void StartNdi()
    {
        // Without the runtime the list is disabled and the hint shows the last load error and each
        // checked folder once; OnAdd then falls back to the typed source name.
        if (!NdiRuntime.IsAvailable)
        {
            NdiCount.Text = "NDI Runtime não encontrado";
            NdiHint.Text = "Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI. Depois de instalar, reabra o Peldetec Studio."
                + (NdiRuntime.LastError != null ? "\nDetalhe: " + NdiRuntime.LastError : string.Empty)
                + "\nPastas verificadas: " + string.Join("; ", NdiRuntime.CandidateDirectories().Distinct());
            NdiBox.IsEnabled = false;
            return;
        }
        try
        {
            // Reuses an existing finder when this is a retry.
            _finder ??= new NdiFinder();
            // Discovery can report from another thread, so the list update is queued onto the
            // window's dispatcher.
            _finder.SourceDiscovered += _ => Dispatcher.BeginInvoke(new Action(UpdateNdiList));
            _finder.Refresh();
            UpdateNdiList();
            // A lista se atualiza sozinha enquanto a janela está aberta.
            _ndiPoll.Start();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void UpdateNdiList()
    {
        if (_finder == null)
        {
            return;
        }
        var sources = _finder.Sources;
        var selected = NdiBox.SelectedItem as string;
        // Rebinds only when the names differ, so the 1.5 s poll does not reset selection or
        // scroll; example: [A,B] with B selected becoming [A,B,C] rebinds and reselects B, while a
        // list that drops B leaves nothing selected.
        if (NdiBox.ItemsSource is not IReadOnlyList<string> current || !current.SequenceEqual(sources))
        {
            NdiBox.ItemsSource = sources;
            if (selected != null && sources.Contains(selected))
            {
                NdiBox.SelectedItem = selected;
            }
        }
        NdiCount.Text = sources.Count == 0
            ? "Procurando fontes NDI na rede…"
            : $"{sources.Count} fonte(s) NDI encontrada(s)";
    }

    /// <summary>
    /// Clears the error and, if discovery never started, tries to start it again instead of
    /// refreshing.
    /// </summary>
    private void OnRefreshNdi(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        if (_finder == null)
        {
            StartNdi();
            return;
        }
        _finder.Refresh();
        UpdateNdiList();
    }

    /// <summary>
    /// Any new selection opens a preview, and an empty selection (for example after a rebind that
    /// lost it) closes it.
    /// </summary>
    private void OnNdiSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var name = NdiBox.SelectedItem as string;
        if (!string.IsNullOrWhiteSpace(name))
        {
            StartPreview(name);
        }
        else
        {
            StopPreview();
        }
    }

    private void OnRefreshPreview(object sender, RoutedEventArgs e)
    {
        // Reinicia o preview do zero, mesmo para a fonte já aberta.
        var name = NdiBox.SelectedItem as string;
        if (!string.IsNullOrWhiteSpace(name))
        {
            StartPreview(name, force: true);
        }
    }

    /// <summary>
    /// The same source (compared case-insensitively) is left running unless forced; otherwise the
    /// old receiver is disposed first so only one preview exists at a time.
    /// </summary>
    private void StartPreview(string name, bool force = false)
    {
        if (!force && _preview != null && string.Equals(_preview.SourceName, name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        StopPreview();
        try
        {
            // Receiver set up for a small, low-bandwidth bitmap and a single frame per connection.
            _preview = new NdiReceiver(name, Dispatcher)
            {
                PublishBitmap = true,
                LowBandwidth = true,          // proxy: quadro menor
                // Um quadro só por conexão; o botão "pegar outro quadro" repete.
                SingleFrame = true,
            };
            // A null bitmap brings the hint back over the empty image.
            _preview.BitmapChanged += b =>
            {
                NdiPreview.Source = b;
                NdiPreviewHint.Visibility = b == null ? Visibility.Visible : Visibility.Collapsed;
            };
            _preview.StatusChanged += _ => UpdatePreviewStatus();
            _preview.Start();
            NdiPreviewHint.Text = "Conectando…";
            NdiPreviewHint.Visibility = Visibility.Visible;
            UpdatePreviewStatus();
            _previewTick.Start();
        }
        catch (Exception ex)
        {
            // After a failure _preview stays null from StopPreview and the message is shown where
            // the status would be.
            NdiPreviewStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// Returns the preview area to its idle "select a source" state; it also works when no receiver
    /// is open.
    /// </summary>
    private void StopPreview()
    {
        _previewTick.Stop();
        _preview?.Dispose();
        _preview = null;
        NdiPreview.Source = null;
        NdiPreviewHint.Text = "Selecione uma fonte";
        NdiPreviewHint.Visibility = Visibility.Visible;
        NdiPreviewStatus.Text = string.Empty;
    }

    private void UpdatePreviewStatus()
    {
        if (_preview == null)
        {
            return;
        }
        // Example text once a frame is in: time, "1920x1080 @ 59.94 fps"; the fps part is left out
        // when the rate is 0 or less.
        if (_preview.FramesReceived > 0)
        {
            // Quadro único por conexão: o botão de atualizar pega outro.
            NdiPreviewStatus.Text = $"Quadro de {_preview.LastFrameAt:HH:mm:ss} · {_preview.Width}x{_preview.Height}"
                + (_preview.FrameRate > 0 ? $" @ {_preview.FrameRate:0.##} fps" : "") + " · ↻ pega outro";
            NdiPreviewHint.Visibility = Visibility.Collapsed;
            _previewTick.Stop();   // já há quadro: para de consultar
        }
        else
        {
            // Before the first frame, shows the receiver's own status or a generic connecting
            // text.
            NdiPreviewStatus.Text = _preview.Status ?? "Conectando…";
        }
    }

    private void OnNdiDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NdiBox.SelectedItem is string)
        {
            OnAdd(sender, e);
        }
    }

    // --- Captura ---

    private string _captureSummary = string.Empty;

    private void RefreshCapture()
    {
        try
        {
            // The log path is set before List so the enumeration can write its report there.
            CaptureDevices.LogFile = System.IO.Path.Combine(AppPaths.LogsDir, "capture-devices.log");
            var devices = CaptureDevices.List();
            // Kept in a field so ShowFormats can append it after the current-signal line.
            _captureSummary = devices.Count > 0
                ? $"{devices.Count} dispositivo(s). Uma linha por resolução, já no formato de pixel mais leve que o dispositivo tem nela (“Todas as taxas” mostra cada fps). Sem formato selecionado o driver escolhe o padrão; o formato do projeto (sem compressão) já vem selecionado quando o dispositivo tem. “NewTek NDI Video” é a webcam virtual do NDI Tools: para fontes NDI use o painel NDI (rede)."
                : "Nenhum dispositivo de captura encontrado. Conecte a placa, feche outros programas que a estejam usando (vMix, OBS) e clique em Atualizar.\nDiagnóstico: " + CaptureDevices.LastReport;
            CaptureHint.Text = _captureSummary;
            DeviceBox.ItemsSource = devices;
            if (devices.Count > 0)
            {
                // Selecting the first device raises OnDeviceChanged, which fills the format list.
                DeviceBox.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void OnRefreshCapture(object sender, RoutedEventArgs e) => RefreshCapture();

    private void OnDeviceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ShowFormats();
    private void OnEveryRateChanged(object sender, RoutedEventArgs e) => ShowFormats();

    private void ShowFormats()
    {
        if (DeviceBox.SelectedItem is not CaptureDevice device)
        {
            return;
        }
        // Remembering the picked format lets it stay selected when the "every rate" toggle
        // rebuilds the list, if it is still among the choices.
        var picked = (FormatBox.SelectedItem as CaptureChoice)?.Format;   // sobrevive ao trocar "Todas as taxas"
        var choices = CaptureDevices.Choices(device.Formats, device.Current, ProgramFps, EveryRateBox.IsChecked == true);
        FormatBox.ItemsSource = choices;
        // Selection order: the earlier pick, else the format Suggested for the canvas size and
        // ProgramFps, else none so the driver default applies; the suggestion comes from these
        // choices' own formats, so First finds it.
        var selected = choices.FirstOrDefault(c => c.Format == picked)
            ?? (CaptureDevices.Suggested(choices.Select(c => c.Format),
                    (int)CompositeCanvas.Width, (int)CompositeCanvas.Height, ProgramFps) is { } suggested
                ? choices.First(c => c.Format == suggested)
                : null);
        if (selected != null)
        {
            FormatBox.SelectedItem = selected;
            FormatBox.ScrollIntoView(selected);
        }
        // Informa o sinal que o driver declara agora para a entrada.
        CaptureHint.Text = device.Current is { } cur
            ? $"Sinal atual: {cur.Width}x{cur.Height}" + (cur.FrameRate > 0 ? $" @ {cur.FrameRate} fps" : string.Empty)
              + " (como o driver informa: nas placas HDMI/SDI que acompanham a entrada, como a Magewell, é o que está conectado; trocou a fonte, clique em Atualizar). " + _captureSummary
            : _captureSummary;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (_mode == Mode.Screen)
        {
            if (ScreenBox.SelectedItem is not MonitorInfo monitor)
            {
                ErrorText.Text = "Selecione o monitor a capturar.";
                return;
            }
            // Falls back to 30 fps when nothing is selected; the monitor index is passed
            // one-based.
            var fps = ScreenFpsBox.SelectedItem is int f ? f : 30;
            Result = MediaItem.FromScreen(
                monitor.Index + 1, monitor.Left, monitor.Top,
                monitor.Width, monitor.Height, fps,
                showCursor: ScreenCursorBox.IsChecked == true);
        }
        else if (_mode == Mode.Ndi)
        {
            // The list selection counts only while the list is enabled; with no selection, the
            // trimmed typed name is used instead.
            var source = NdiBox.IsEnabled ? NdiBox.SelectedItem as string : null;
            source ??= NdiNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(source))
            {
                ErrorText.Text = "Selecione uma fonte NDI na lista ou digite o nome.";
                return;
            }
            Result = MediaItem.FromNdi(source);
        }
        else
        {
            if (DeviceBox.SelectedItem is not CaptureDevice device)
            {
                ErrorText.Text = "Selecione um dispositivo.";
                return;
            }
            // Without a format the device's default URL and plain name are used; with one the name
            // gets a suffix such as "Cam (1920x1080@30)".
            var format = (FormatBox.SelectedItem as CaptureChoice)?.Format;
            var url = format?.Url ?? device.DefaultUrl;
            var name = format == null ? device.FriendlyName : $"{device.FriendlyName} ({format.Width}x{format.Height}@{format.FrameRate})";
            Result = MediaItem.FromCapture(url, name);
        }
        // Result is set before closing so the caller reads it once the dialog returns true.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Cancelling leaves Result null.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
