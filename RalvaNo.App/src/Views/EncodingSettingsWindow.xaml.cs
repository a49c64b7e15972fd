/*
 * Runs a modal dialog that edits an EncodingSettings object. The constructor fills the encoder,
 * resolution, frame rate, audio, recording and per-stream controls from it, and OnOk writes the
 * control values back and saves App.Settings. Streams are edited as cloned copies, shown one at a
 * time in a shared set of controls. A tab click runs SaveStream to pull the open tab's controls
 * into its copy, then LoadStream to push the next copy into the same controls. The _loading flag
 * is raised while controls are filled in code, so OnServiceChanged does not overwrite a stream's
 * stored URL.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Media.Streaming;

namespace RalvaNo.App.Views;

public partial class EncodingSettingsWindow : Window
{
    /// <summary>
    /// Settings object edited in place; apart from the Normalize call in the constructor, it is
    /// written only in OnOk.
    /// </summary>
    private readonly EncodingSettings _s;

    // (rótulo, VideoEncoder), na ordem em que aparecem na lista.
    private static readonly (string Label, VideoEncoder Encoder)[] Encoders =
    {
        ("Automático (hardware se houver)", VideoEncoder.Auto),
        ("x264 (CPU)", VideoEncoder.X264),
        ("NVIDIA NVENC", VideoEncoder.Nvenc),
        ("AMD AMF", VideoEncoder.Amf),
        ("Intel QuickSync", VideoEncoder.Qsv),
    };

    // First item also offers "program canvas size" (0,0).
    private static readonly (string Label, int W, int H)[] StandardResolutions =
    {
        ("Igual ao programa", 0, 0),
        ("1920 x 1080", 1920, 1080),
        ("1280 x 720", 1280, 720),
        ("3840 x 2160", 3840, 2160),
    };

    /// <summary>
    /// Per-instance copy of StandardResolutions, so replacing the first label and appending a saved
    /// custom size never alter the static array.
    /// </summary>
    private readonly List<(string, int, int)> Resolutions = new(StandardResolutions);

    // Cada stream é uma aba. As alterações ficam nesta lista e só vão para o _s no OK, para Cancelar descartar.
    private List<StreamSettings> _streams = new();
    /// <summary>
    /// Index of the stream whose values are in the controls; -1 until the first LoadStream, and
    /// both LoadStream and SaveStream ignore out-of-range values.
    /// </summary>
    private int _current = -1;
    private IReadOnlyList<NetworkAdapterInfo> _adapters = Array.Empty<NetworkAdapterInfo>();

    /// <summary>
    /// Starts true so selection events raised while the constructor fills the controls are ignored.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Copies field by field, so any StreamSettings property not listed here comes back at its
    /// default value once OnOk replaces _s.Streams with these clones.
    /// </summary>
    private static StreamSettings Clone(StreamSettings s) => new()
    {
        Name = s.Name,
        Enabled = s.Enabled,
        Service = s.Service,
        Url = s.Url,
        Key = s.Key,
        BitrateKbps = s.BitrateKbps,
        AudioBus = s.AudioBus,
        NetworkAdapter = s.NetworkAdapter,
        NetworkAdapterName = s.NetworkAdapterName,
    };

    // ---- placas de rede ----

    private void LoadAdapters(StreamSettings st)
    {
        // The first entry has a null Id and means automatic, and SaveStream stores that null as
        // the stream's adapter.
        var list = new List<AdapterChoice>
        {
            new AdapterChoice(null, null, "Automática (o Windows escolhe)"),
        };
        list.AddRange(_adapters.Select(a => new AdapterChoice(a.Id, a.Name, a.Label)));

        // Placa escolhida que sumiu (cabo puxado, adaptador removido): mantém listada como desconectada,
        // para transmitir não sair pela placa errada sem o usuário perceber.
        if (!string.IsNullOrEmpty(st.NetworkAdapter) && !_adapters.Any(a => string.Equals(a.Id, st.NetworkAdapter, StringComparison.OrdinalIgnoreCase)))
        {
            // The missing adapter keeps its saved Id, so it is selected below and SaveStream
            // writes the same Id back instead of silently switching to automatic.
            list.Add(new AdapterChoice(st.NetworkAdapter, st.NetworkAdapterName,
                (string.IsNullOrWhiteSpace(st.NetworkAdapterName) ? "Placa escolhida" : st.NetworkAdapterName) + " · desconectada"));
        }

        StreamAdapterBox.ItemsSource = list;
        // Matches the saved Id case-insensitively and skips the null-Id entry; with no saved
        // adapter, or an unknown one, list[0] (automatic) is selected.
        StreamAdapterBox.SelectedItem = list.FirstOrDefault(c => string.Equals(c.Id, st.NetworkAdapter, StringComparison.OrdinalIgnoreCase) && c.Id != null) ?? list[0];
    }

    // ---- abas ----

    private void LoadStream(int i)
    {
        if (i < 0 || i >= _streams.Count) return;
        // Raised while the fields are set, so the ServiceBox change does not trigger
        // OnServiceChanged and replace the stored URL with the service default.
        _loading = true;
        _current = i;
        var st = _streams[i];

        StreamEnabled.IsChecked = st.Enabled;
        StreamName.Text = st.Name;
        // The AudioBusId value is used directly as an index into BusNames, so the order of
        // BusNames must match the enum.
        StreamBusBox.SelectedIndex = (int)st.AudioBus;
        ServiceBox.SelectedItem = EncodingSettings.ServiceOf(st);
        UrlBox.Text = st.Url;
        // Both key boxes get the key, so either can be shown without a copy.
        KeyBoxHidden.Password = st.Key;
        KeyBoxShown.Text = st.Key;
        StreamBitrateBox.Text = st.BitrateKbps.ToString();
        LoadAdapters(st);
        _loading = false;

        RefreshTabHeaders();
    }

    private void SaveStream()
    {
        if (_current < 0 || _current >= _streams.Count) return;
        var st = _streams[_current];

        st.Enabled = StreamEnabled.IsChecked == true;
        // A blank name becomes a positional default; for example, _current 0 gives "Stream 1".
        st.Name = string.IsNullOrWhiteSpace(StreamName.Text) ? $"Stream {_current + 1}" : StreamName.Text.Trim();
        st.AudioBus = (AudioBusId)Math.Max(0, StreamBusBox.SelectedIndex);
        st.Service = ServiceBox.SelectedItem as string ?? "Personalizado";
        st.Url = UrlBox.Text.Trim();
        // Reads whichever key box is visible, because typed text only reaches the other box when
        // the key is toggled.
        st.Key = (ShowKey.IsChecked == true ? KeyBoxShown.Text : KeyBoxHidden.Password).Trim();
        // Typed bitrates are clamped: "80000" becomes 50000 and "300" becomes 500, while
        // unparsable text falls back to 4500.
        st.BitrateKbps = int.TryParse(StreamBitrateBox.Text.Trim(), out int b) ? Math.Clamp(b, 500, 50000) : 4500;
        if (StreamAdapterBox.SelectedItem is AdapterChoice ac)
        {
            st.NetworkAdapter = ac.Id;
            // The name is kept only for a real adapter, so LoadAdapters can label it if the
            // adapter later disappears.
            st.NetworkAdapterName = ac.Id == null ? null : ac.Name;
        }

        RefreshTabHeaders();
    }

    private void RefreshTabHeaders()
    {
        // Stops at the shorter of the tab buttons and the stream list, so extra buttons or streams
        // are skipped.
        for (int i = 0; i < StreamTabs.Children.Count && i < _streams.Count; i++)
        {
            if (StreamTabs.Children[i] is System.Windows.Controls.Primitives.ToggleButton tb)
            {
                tb.Content = _streams[i].Name + (_streams[i].IsConfigured ? " ✓" : "");
                // A click toggles a ToggleButton by itself; resetting IsChecked here leaves only
                // the current tab checked.
                tb.IsChecked = i == _current;
            }
        }
    }

    private void OnStreamTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // The tab's Tag holds the stream index as text; a missing or non-numeric Tag ignores the
        // click before anything is saved.
        if (el.Tag is not string tag || !int.TryParse(tag, out int next)) return;
        SaveStream();
        LoadStream(next);
        RefreshTabHeaders();
    }

    private sealed record AdapterChoice(string Id, string Name, string Label);

    private static readonly string[] BusNames = { "MASTER", "BUS A", "BUS B", "BUS C" };

    public EncodingSettingsWindow(EncodingSettings settings)
    {
        InitializeComponent();
        _s = settings;

        EncoderBox.ItemsSource = Encoders.Select(c => c.Label).ToList();
        // FindIndex returns -1 for a saved encoder missing from the table, and Math.Max turns that
        // into index 0 (Auto).
        EncoderBox.SelectedIndex = Math.Max(0, Array.FindIndex(Encoders, c => c.Encoder == _s.Encoder));

        // The first resolution item shows the program canvas size.
        Resolutions[0] = (EncodingSettings.ProgramSizeLabel((int)CompositeCanvas.Width, (int)CompositeCanvas.Height), 0, 0);
        // A resolução já salva que não estiver na lista padrão entra como item própria.
        if (_s.Width > 0 && _s.Height > 0 && !Resolutions.Any(r => r.Item2 == _s.Width && r.Item3 == _s.Height))
        {
            Resolutions.Add(($"{_s.Width} x {_s.Height}", _s.Width, _s.Height));
        }
        ResolutionBox.ItemsSource = Resolutions.Select(r => r.Item1).ToList();
        var resIdx = Resolutions.FindIndex(r => r.Item2 == _s.Width && r.Item3 == _s.Height);
        // If no entry matches, for example width 0 with a nonzero height, 1920 x 1080 is selected.
        ResolutionBox.SelectedIndex = resIdx < 0 ? 1 : resIdx;

        FpsBox.ItemsSource = new[] { 25, 30, 50, 60 };
        FpsBox.SelectedItem = new[] { 25, 30, 50, 60 }.Contains(_s.Fps) ? _s.Fps : 30;

        AudioBox.IsChecked = _s.CaptureAudio;
        AudioBitrateBox.ItemsSource = new[] { 96, 128, 160, 192, 256, 320 };
        AudioBitrateBox.SelectedItem = _s.AudioBitrateKbps;
        // A saved audio bitrate outside the list leaves SelectedItem null in WPF, so 160 is used
        // instead.
        if (AudioBitrateBox.SelectedItem == null) AudioBitrateBox.SelectedItem = 160;

        // Gravação
        FolderBox.Text = string.IsNullOrWhiteSpace(_s.RecordFolder) ? EncodingViewModel.DefaultRecordFolder : _s.RecordFolder;
        RecordBitrateBox.ItemsSource = new[] { 6000, 8000, 12000, 16000, 25000, 40000 };
        RecordBitrateBox.IsEditable = true;
        RecordBitrateBox.Text = _s.RecordBitrateKbps.ToString();
        RecordBusBox.ItemsSource = BusNames;
        // Same enum-to-index mapping as the stream bus box; OnOk casts the index back.
        RecordBusBox.SelectedIndex = (int)_s.RecordAudioBus;

        // Streams: serviço, barra de áudio, bitrate e placa de rede.
        _s.Normalize();
        _streams = _s.Streams.Select(Clone).ToList();
        ServiceBox.ItemsSource = EncodingSettings.Services.Select(s => s.Service).ToList();
        StreamBusBox.ItemsSource = BusNames;
        StreamBitrateBox.ItemsSource = new[] { 2500, 3500, 4500, 6000, 8000, 9000, 12000 };
        StreamBitrateBox.IsEditable = true;
        // Read before LoadStream(0), which builds the adapter list from it.
        _adapters = NetworkAdapters.List();
        RefreshTabHeaders();
        LoadStream(0);

        var ff = FfmpegLocator.Find(AppPaths.FFmpegDir);
        FfmpegInfo.Text = ff == null ? "ffmpeg.exe não encontrado (rode tools\\get-ffmpeg.ps1)" : $"ffmpeg: {ff}";

        _loading = false;
    }

    private void OnServiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while loading, so only a user's choice of service changes the URL.
        if (_loading || ServiceBox.SelectedItem is not string name) return;
        var svc = EncodingSettings.Services.FirstOrDefault(s => s.Service == name);
        // A service whose URL is empty leaves the typed URL in place.
        if (!string.IsNullOrEmpty(svc.Url)) UrlBox.Text = svc.Url; // escolher o serviço preenche a URL
    }

    private void OnToggleKey(object sender, RoutedEventArgs e)
    {
        // Mostrar/ocultar a chave: PasswordBox e TextBox são espelhos do mesmo campo.
        bool show = ShowKey.IsChecked == true;
        // Copies from the box about to be hidden into the one about to be shown, so edits survive
        // the switch.
        if (show) KeyBoxShown.Text = KeyBoxHidden.Password;
        else KeyBoxHidden.Password = KeyBoxShown.Text;
        KeyBoxShown.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        KeyBoxHidden.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnPickFolder(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Pasta das gravações", InitialDirectory = FolderBox.Text };
        // The folder text changes only when the dialog is confirmed.
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        _s.Encoder = Encoders[Math.Max(0, EncoderBox.SelectedIndex)].Encoder;
        // A missing selection maps to index 0, whose 0,0 size means the program canvas size.
        var (_, w, h) = Resolutions[Math.Max(0, ResolutionBox.SelectedIndex)];
        _s.Width = w;
        _s.Height = h;
        _s.Fps = FpsBox.SelectedItem is int f ? f : 30;
        _s.CaptureAudio = AudioBox.IsChecked == true;
        _s.AudioBitrateKbps = AudioBitrateBox.SelectedItem is int b ? b : 160;

        _s.RecordFolder = FolderBox.Text.Trim();
        // Clamped to 1000–100000 kbps; unparsable text gives 12000.
        _s.RecordBitrateKbps = int.TryParse(RecordBitrateBox.Text.Trim(), out int rb) ? Math.Clamp(rb, 1000, 100000) : 12000;
        _s.RecordAudioBus = (AudioBusId)Math.Max(0, RecordBusBox.SelectedIndex);

        SaveStream(); // a aba aberta ainda não passou por SaveStream
        // The edited clones replace the stream list, so tabs edited and left earlier are saved
        // too.
        _s.Streams = _streams;

        SettingsService.Save(App.Settings);
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Nothing from the controls reaches _s, though the Normalize call made in the constructor
        // remains.
        DialogResult = false;
        Close();
    }
}
