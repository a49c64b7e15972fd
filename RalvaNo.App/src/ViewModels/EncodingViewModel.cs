/*
 * Drives recording and streaming from the program output: one ffmpeg recording session plus three
 * stream slots, whose state becomes the REC/STREAM button texts, the status line and the record
 * error that the view binds. Starting a recording goes through Preflight, which finds ffmpeg and
 * snapshots the mixer, program compositor and encoding settings into a Prepared record; its Make
 * builds the EncodeJob given to FfmpegSession. The command methods ask for confirmation only
 * before stopping, then fall through to the Now variants. Session events arrive on other threads
 * and are marshalled to the dispatcher, where a reference check against _record drops events from
 * sessions that are no longer current.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Services;
using RalvaNo.App.Views;
using RalvaNo.Core.Models;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Streaming;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// Botões <b>Gravar</b> e <b>Stream</b> do programa: uma gravação em arquivo e
/// três slots de stream, cada um com o seu próprio alvo.
/// </summary>
public sealed partial class EncodingViewModel : ObservableObject
{
    /// <summary>
    /// Source of the project settings, the mixer engine and the switcher's compositor; Settings
    /// reads through it on every access, so a newly opened project takes effect without rebuilding
    /// this object.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>Instantâneo do que a gravação/stream precisa no momento de iniciar.</summary>
    internal sealed record Prepared(string Ffmpeg, AudioMixer Mixer,
        ProgramCompositor Compositor, EncodingSettings Settings)
    {
        /// <summary>
        /// Monta o job com tamanho e fps do motor.
        /// </summary>
        public EncodeJob Make(string target, int bitrate, AudioBusId bus,
            string? localAddress = null)
        {
            // The canvas size is the program frame size; it is used both as the fallback for the
            // output size and to detect that no scaling is needed.
            var program = (int)CompositeCanvas.Width;
            var canvasH = (int)CompositeCanvas.Height;
            var (frameW, frameH) = EncodingSettings.ResolveFrameSize(Settings.Width, Settings.Height,
                program, canvasH);
            // The compositor supplies the size of the frames it hands to the encoder for this
            // output size; that becomes FrameWidth/FrameHeight, while frameW/frameH become
            // OutWidth/OutHeight.
            var (mw, mh) = Compositor.RequestEncoderSize(frameW, frameH);
            // Example: settings 0x0 on a 1920x1080 canvas resolve to 1920x1080, so the job gets
            // OutWidth = OutHeight = 0; a configured 1280x720 keeps its out size even when it
            // matches the canvas.
            if ((Settings.Width <= 0 || Settings.Height <= 0) && frameW == program && frameH == canvasH)
            {
                // No frame do programa: nada a reduzir.
                frameW = frameH = 0;
            }
            return Make(target, bitrate, bus, mw, mh, frameW, frameH, localAddress);
        }

        /// <summary>
        /// Both feeders are factories: the session supplies the pipe and the step or lag, the video
        /// feeder reads the compositor and the audio feeder reads only the requested mixer bus.
        /// </summary>
        private EncodeJob Make(string target, int bitrate, AudioBusId bus,
            int width, int height, int outWidth, int outHeight, string? localAddress)
            => new()
            {
                FrameWidth = width,
                FrameHeight = height,
                FrameRate = Compositor.Fps,
                ColorMatrix = Compositor.EncoderMatrix,
                Encoder = Settings.Encoder,
                Fps = Settings.Fps,
                OutWidth = outWidth,
                OutHeight = outHeight,
                VideoBitrateKbps = bitrate,
                AudioBitrateKbps = Settings.AudioBitrateKbps,
                CaptureAudio = Settings.CaptureAudio,
                VideoSource = (pipe, step) => new RawVideoFeeder(Compositor, pipe, step),
                AudioSource = (pipe, lag) => new BusFeeder(Mixer, bus, pipe, lag),
                Target = target,
                LocalAddress = localAddress,
            };
    }

    /// <summary>
    /// Current recording session, null when not recording; Progress and Failed handlers compare
    /// against it to ignore stale sessions.
    /// </summary>
    private FfmpegSession? _record;
    /// <summary>
    /// Set while a start or stop is awaiting ffmpeg; ToggleRecordNow and StartRecordAsync return
    /// early while it is true, so repeated clicks cannot start a second session.
    /// </summary>
    private bool _recordBusy;
    /// <summary>
    /// Last elapsed time from Progress, reset to zero on start; read by the stop confirmation
    /// dialog.
    /// </summary>
    private TimeSpan _recordElapsed;

    /// <summary>
    /// IsIdle is derived from both flags, so each flag also raises its change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isRecording;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isStreaming;

    /// <summary>
    /// Os streams da emissão (três slots).
    /// </summary>
    public ObservableCollection<StreamSlotViewModel> Streams { get; } = new();

    /// <summary>
    /// These defaults are written back whenever a session stops or fails.
    /// </summary>
    [ObservableProperty] private string _recordText = "● REC";
    [ObservableProperty] private string _streamText = "⬆ STREAM";
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// Path of the last started recording; kept after stopping so the "saved" status message can
    /// still show it.
    /// </summary>
    [ObservableProperty] private string? _recordFile;

    /// <summary>Última falha do <b>REC</b>. Some ao iniciar uma nova gravação.</summary>
    [ObservableProperty] private string? _recordError;

    /// <summary>
    /// Normalizes the current project's settings, then creates slots indexed 0 to 2, each holding a
    /// reference back to this view model.
    /// </summary>
    public EncodingViewModel(MainViewModel main)
    {
        _main = main;
        Settings.Normalize();

        for (var i = 0; i < 3; i++)
            Streams.Add(new StreamSlotViewModel(this, i));
    }

    /// <summary>Pede ao anfitrião que abra as configurações de gravação e streaming.</summary>
    public event Action? SettingsRequested;

    /// <summary>
    /// A pasta da gravação quando o <see cref="Settings"/> não escolheu uma: a
    /// pasta <b>Vídeos</b> do Windows.
    /// </summary>
    public static string DefaultRecordFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "Peldetec Studio");

    /// <summary>
    /// A pasta que a próxima gravação usa: a escolhida, ou a padrão.
    /// </summary>
    public string RecordFolder
    {
        get
        {
            // A folder that is only whitespace counts as not chosen.
            if (!string.IsNullOrWhiteSpace(Settings.RecordFolder)) return Settings.RecordFolder;
            return DefaultRecordFolder;
        }
    }

    /// <summary>O que a caixa do operador avisa sobre o frame do programa (vazio quando não tem
    /// diferença para acusar).</summary>
    internal string FrameSizeNote
    {
        get
        {
            // A null note means the configured size needs no warning; otherwise it is prefixed
            // with " · " so it can be appended straight to the status text.
            var note = EncodingSettings.ProgramSizeNote(Settings.Width, Settings.Height,
                (int)CompositeCanvas.Width, (int)CompositeCanvas.Height);
            return note == null ? string.Empty : " · " + note;
        }
    }

    /// <summary>
    /// As configurações de gravação e streaming do projeto.
    /// </summary>
    public EncodingSettings Settings => _main.Project.Settings.Encoding;

    /// <summary>
    /// Depois de o projeto abrir: normaliza as configurações e renova os rótulos
    /// dos streams.
    /// </summary>
    public void OnProjectChanged()
    {
        // Settings already points at the new project's object; raising its change makes bindings
        // re-read it.
        Settings.Normalize();
        foreach (var s in Streams) s.RefreshLabels();
        OnPropertyChanged(nameof(Settings));
    }

    public bool IsIdle => !IsRecording && !IsStreaming;
    public bool IsRecordBusy => _recordBusy;

    // -------------------------------------------------------------------- REC

    [RelayCommand]
    public async Task ToggleRecord()
    {
        // Only stopping asks; starting goes straight to the toggle.
        if (IsRecording)
        {
            var file = RecordFile;
            // Example: after 65 seconds the detail reads "Gravando há 01:05 · " followed by the
            // file name without folder.
            var accepted = ConfirmStopWindow.Ask(
                title: "PARAR A GRAVAÇÃO?",
                detail: $"Gravando há {Fmt(_recordElapsed)}" + (file != null ? $" · {Path.GetFileName(file)}" : ""),
                note: "O arquivo é fechado e salvo. Se gravar de novo, começa um arquivo novo.",
                stopLabel: "PARAR GRAVAÇÃO",
                keepLabel: "Continuar gravando");
            if (!accepted) return;
        }
        await ToggleRecordNow();
    }

    // --------------------------------------------------------------- REC/STREAM

    /// <summary>
    /// Liga/desliga a gravação sem perguntar: o botão <b>Gravar</b> (depois de
    /// confirmar) e a API local caem aqui.
    /// </summary>
    public async Task ToggleRecordNow()
    {
        if (_recordBusy) return;
        if (IsRecording) { await StopRecordAsync(); return; }
        await StartRecordAsync(interactive: true);
    }

    /// <param name="suffix">Vai para o nome do arquivo.</param>
    /// <returns><c>true</c> se começou a gravar.</returns>
    public async Task<bool> StartRecordAsync(bool interactive, string? folder = null, string suffix = "")
    {
        // Asking to start while already recording reports true; while a start is still pending
        // IsRecording is false, so the call returns false.
        if (_recordBusy || IsRecording) return IsRecording;

        // Cleared before each attempt so an earlier failure does not linger on a successful start.
        RecordError = null;
        // Preflight fails only when ffmpeg is not found, hence the fixed error text.
        if (!Preflight(out var prepared, interactive))
        {
            RecordError = "ffmpeg não encontrado";
            return false;
        }

        // An explicit folder is trimmed; null or blank falls back to RecordFolder.
        folder = string.IsNullOrWhiteSpace(folder) ? RecordFolder : folder.Trim();
        string file;
        try
        {
            Directory.CreateDirectory(folder);
            // Local time to the second plus the suffix gives the name, so callers add a suffix to
            // tell apart files started together.
            file = Path.Combine(folder,
                $"PeldetecStudio_{DateTime.Now:yyyyMMdd_HHmmss}{suffix}.mp4");
        }
        catch (Exception ex)
        {
            // CreateDirectory can throw for a bad path or denied access; interactive callers get a
            // dialog, others only the status line.
            RecordError = "não foi possível criar a pasta de gravação (" + ex.Message + ")";
            if (interactive)
                System.Windows.MessageBox.Show("Não foi possível criar a pasta de gravação:\n" + ex.Message,
                    "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            else StatusText = "Gravação: " + RecordError;
            return false;
        }

        // Recording uses its own bitrate and audio bus and no local address.
        var job = prepared.Make(file, Settings.RecordBitrateKbps, Settings.RecordAudioBus);

        var session = new FfmpegSession(prepared.Ffmpeg, job);
        // Progress events received before StartAsync returns are dropped, because _record is
        // assigned only afterwards.
        session.Progress += p => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(_record, session)) return;
            _recordElapsed = p.Elapsed;
            RecordText = "⏺ GRAVANDO " + Fmt(p.Elapsed);
        });
        session.Failed += (code, err) => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Failure undoes the same state as StopRecordAsync, then disposes the session, logs
            // its command line and stderr tail, and shows a dialog only if the start itself was
            // interactive.
            if (!ReferenceEquals(_record, session)) return;
            _record = null;
            IsRecording = false;
            RecordText = "● REC";
            session.Dispose();
            StatusText = $"A gravação parou (ffmpeg saiu com código {code}).";
            RecordError = $"a gravação parou (código {code})";
            Log("gravação", session);
            if (interactive)
                System.Windows.MessageBox.Show("A gravação parou.\n\n" + Tail(err),
                    "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
        });

        // Set before awaiting so reentrant toggles bail out; the finally clears it on every path.
        _recordBusy = true;
        _recordElapsed = TimeSpan.Zero;
        RecordText = "⏺ iniciando…";
        try
        {
            await session.StartAsync();
            _record = session;
            RecordFile = file;
            IsRecording = true;
            StatusText = $"Gravando em {file} ({Describe(session)})" + FrameSizeNote;
            // The session fell back to x264: the attempt log goes to the log file and the status
            // line points there.
            if (session.EncoderFellBack)
            {
                Log("gravação: " + EncoderName(Settings.Encoder) + " indisponível, usando x264. Tentativas:\n"
                    + session.AttemptLog, session);
                StatusText += " · " + EncoderName(Settings.Encoder) + " indisponível, usando x264 (veja o log)";
            }
            return true;
        }
        catch (Exception ex)
        {
            // _record was never assigned, so IsRecording stays false and only the button text
            // needs restoring.
            session.Dispose();
            RecordText = "● REC";
            RecordError = "não foi possível iniciar a gravação";
            if (interactive)
                System.Windows.MessageBox.Show("Não foi possível iniciar a gravação.\n\n" + Tail(ex.Message),
                    "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            else StatusText = "Gravação: " + Tail(ex.Message);
            return false;
        }
        finally { _recordBusy = false; }
    }

    public async Task StopRecordAsync()
    {
        // State is cleared before awaiting the stop, so the buttons turn idle at once and late
        // events from this session fail the ReferenceEquals check.
        var s = _record;
        _record = null;
        IsRecording = false;
        RecordText = "● REC";
        if (s == null) return;
        _recordBusy = true;
        // Disposed even if StopAsync throws; in that case the exception propagates and the saved
        // message is not shown.
        try { await s.StopAsync(); }
        finally { s.Dispose(); _recordBusy = false; }
        StatusText = "Gravação salva: " + RecordFile;
    }

    // ------------------------------------------------------------ STREAM

    [RelayCommand]
    public async Task ToggleStream()
    {
        // Reconnecting slots count as on air, so stopping them also asks first.
        var live = Streams.Where(s => s.IsLive || s.IsReconnecting).ToList();
        if (live.Count > 0)
        {
            var accepted = ConfirmStopWindow.Ask(
                title: "PARAR A TRANSMISSÃO?",
                detail: "No ar: " + string.Join(" · ", live.Select(s => s.LiveSummary)),
                note: "Quem está assistindo deixa de receber o vídeo.",
                stopLabel: "PARAR TRANSMISSÃO",
                keepLabel: "Continuar transmitindo");
            if (!accepted) return;
        }
        await ToggleStreamNow();
    }

    /// <summary>A mesma frente do comando, para quem não pode perguntar. Ver <see cref="ToggleRecordNow"/>.</summary>
    public async Task ToggleStreamNow()
    {
        // Any live or reconnecting slot makes this a stop of all slots; only when none is active
        // does it start.
        if (Streams.Any(s => s.IsLive || s.IsReconnecting))
        {
            await StopAllStreamsAsync();
            return;
        }

        var toStart = Streams.Where(s => s.Config.Enabled && s.Config.IsConfigured).ToList();
        if (toStart.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Configure pelo menos um stream (servidor RTMP + chave) em ⚙ Gravação e streaming.",
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            // With nothing to start, the host is asked to open the settings.
            SettingsRequested?.Invoke();
            return;
        }

        // Dois slots com o mesmo alvo: segunda conexão com a mesma chave derruba a primeira
        // e os dois ficam reconectando.
        var clash = toStart
            .GroupBy(s => s.Config.Target, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (clash != null)
        {
            var labels = clash.Select(s => s.Name).ToList();
            StatusText = JoinNames(labels) + " usam a mesma chave: cada stream precisa da sua.";
            System.Windows.MessageBox.Show(
                JoinNames(labels) + " usam o mesmo servidor e a mesma chave. Cada stream precisa "
                + "da sua chave: com a mesma, a plataforma derruba um quando o outro conecta e "
                + "eles ficam reconectando.\n\n"
                + "Confira as chaves em ⚙ Gravação e streaming.",
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            SettingsRequested?.Invoke();
            return;
        }

        // Slots start one after another, each awaited before the next.
        foreach (var s in toStart) await s.StartAsync(interactive: true);
    }

    /// <summary>"A", "A e B", "A, B e C" — para a mensagem do clash de chaves.</summary>
    internal static string JoinNames(IReadOnlyList<string> names) => names.Count > 1
        ? string.Join(", ", names.Take(names.Count - 1)) + " e " + names[^1]
        : string.Concat(names);

    /// <summary>Para todos os streams em emissão.</summary>
    public async Task StopAllStreamsAsync()
    {
        // Each slot is stopped in turn, awaited one by one.
        foreach (var s in Streams) await s.StopAsync();
    }

    /// <summary>Encerramento do aplicativo: solta gravação e todos os streams.</summary>
    public async Task ShutdownAsync()
    {
        // The recording is stopped before the streams.
        await StopRecordAsync();
        await StopAllStreamsAsync();
    }

    /// <summary>Um stream mudou de estado: reflete o agregado nos botões.</summary>
    internal void RefreshStreamState()
    {
        // Button text example: two slots live for 00:30 and 05:10 plus one reconnecting give "⬆ NO
        // AR ×2 05:10 (+1 reconectando)"; only reconnecting slots give "⬆ RECONECTANDO…".
        var onAir = Streams.Where(s => s.IsLive).ToList();
        var reconnecting = Streams.Count(s => s.IsReconnecting);
        IsStreaming = onAir.Count > 0 || reconnecting > 0;

        if (!IsStreaming)
        {
            StreamText = "⬆ STREAM";
            return;
        }
        // The longest running live slot's elapsed time is the one shown.
        var worst = onAir.Count > 0 ? onAir.Max(s => s.Elapsed) : TimeSpan.Zero;
        var one = onAir.Count switch
        {
            0 => "⬆ RECONECTANDO…",
            1 => "⬆ NO AR " + Fmt(worst),
            _ => $"⬆ NO AR ×{onAir.Count} {Fmt(worst)}",
        };
        StreamText = reconnecting > 0 && onAir.Count > 0
            ? $"{one} (+{reconnecting} reconectando)"
            : one;
    }

    // --------------------------------------------------------- compartilhado

    internal bool Preflight(out Prepared prepared, bool interactive)
    {
        // The out value must be assigned on failure too; callers use prepared only when this
        // returns true.
        prepared = null!;
        var ffmpeg = FfmpegLocator.Find(AppPaths.FFmpegDir);
        if (ffmpeg == null)
        {
            // Sem ffmpeg não há gravação nem stream; com interactive=false não há diálogo.
            if (interactive)
                System.Windows.MessageBox.Show(
                    "ffmpeg.exe não foi encontrado.\n\n" +
                    "A gravação e o streaming usam o ffmpeg.exe da pasta ffmpeg do "
                    + "Peldetec Studio (o instalador já o inclui; em builds manuais rode "
                    + "tools\\get-ffmpeg.ps1).",
                    "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // Captures the settings object by reference, so edits made later to that object still
        // reach Make.
        prepared = new Prepared(ffmpeg, _main.Mixer.Engine, _main.Switcher.ProgramCompositor,
            Settings);
        return true;
    }

    /// <summary>
    /// Appends to one log file per day in the logs folder; any exception is swallowed, so a failed
    /// write never reaches the caller.
    /// </summary>
    internal static void Log(string what, FfmpegSession s)
    {
        try
        {
            AppPaths.EnsureCreated();
            File.AppendAllText(Path.Combine(AppPaths.LogsDir,
                $"stream-{DateTime.Now:yyyyMMdd}.log"),
                $"[{DateTime.Now:HH:mm:ss}] {what}\n{s.CommandLine}\n{s.StderrTail}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// A frase do log do ffmpeg que vale mostrar no rodapé — "I/O error" basta
    /// para quem já conhece o ffmpeg e nada diz a quem não conhece; o resto é raro
    /// demais para tentar enumerar.
    /// </summary>
    internal static string Hint(string err)
    {
        // Checks run in order and the first match wins: stderr holding both "socket" and "timed
        // out" gets the timeout message, and "End of file" is tested before the generic connection
        // group.
        if (err.Contains("placa de rede", StringComparison.OrdinalIgnoreCase)
            || err.Contains("bind local failed", StringComparison.OrdinalIgnoreCase))
            return "a placa de rede deste stream não está conectada";
        if (err.Contains("Failed to resolve hostname", StringComparison.OrdinalIgnoreCase)
            || err.Contains("getaddrinfo", StringComparison.OrdinalIgnoreCase))
            return "sem internet / servidor não encontrado";
        if (err.Contains("BadName", StringComparison.OrdinalIgnoreCase)
            || err.Contains("Publish.Rejected", StringComparison.OrdinalIgnoreCase)
            || err.Contains("403", StringComparison.Ordinal))
            return "chave de transmissão recusada";
        if (err.Contains("certificate verify failed", StringComparison.OrdinalIgnoreCase))
            return "certificado do servidor inválido (confira o endereço)";
        if (err.Contains("Error opening output", StringComparison.OrdinalIgnoreCase))
            return "a plataforma recusou a conexão (chave em uso por outro emissor?)";
        if (err.Contains("Connection timed out", StringComparison.OrdinalIgnoreCase)
            || err.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            return "tempo esgotado ao conectar";
        if (err.Contains("End of file", StringComparison.OrdinalIgnoreCase))
            return "o servidor encerrou a conexão: confira a chave (cada stream precisa da sua)";
        if (err.Contains("socket", StringComparison.OrdinalIgnoreCase)
            || err.Contains("Broken pipe", StringComparison.OrdinalIgnoreCase)
            || err.Contains("Connection reset", StringComparison.OrdinalIgnoreCase)
            || err.Contains("I/O error", StringComparison.OrdinalIgnoreCase))
            return "a plataforma encerrou a conexão";
        return "falha no envio";
    }

    /// <summary>
    /// Names the configured encoder, including Auto; any value not listed reads as x264.
    /// </summary>
    internal static string EncoderName(VideoEncoder e) => e switch
    {
        VideoEncoder.Nvenc => "NVENC",
        VideoEncoder.Amf => "AMF",
        VideoEncoder.Qsv => "QuickSync",
        VideoEncoder.Auto => "hardware (automático)",
        _ => "x264",
    };

    /// <summary>Últimos trechos do log do ffmpeg (para mostrar o erro de verdade).</summary>
    internal static string Tail(string s) => s.Length <= 900 ? s : "…" + s[^900..];

    /// <summary>
    /// Names the encoder the session actually used; this mapping has no Auto case, unlike
    /// EncoderName.
    /// </summary>
    internal static string Describe(FfmpegSession s)
        => s.EncoderUsed switch { VideoEncoder.Nvenc => "NVENC", VideoEncoder.Amf => "AMF", VideoEncoder.Qsv => "QuickSync", _ => "x264" };

    /// <summary>
    /// Under an hour shows minutes and seconds, for example 65 seconds gives "01:05"; from one hour
    /// on the hours appear, for example "1:02:03".
    /// </summary>
    internal static string Fmt(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : t.ToString(@"mm\:ss");
}
