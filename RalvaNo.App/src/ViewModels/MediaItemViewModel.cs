using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.CompositionMode;
using RalvaNo.Core.Audio;
using RalvaNo.Core.Formatting;
using RalvaNo.Core.Models;
using RalvaNo.Media.Video;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// Media item view model: thumbnail, codec rating, conversion warning, loop,
/// collapse, live preview and audio peak.
/// </summary>
public sealed partial class MediaItemViewModel : ObservableObject
{
    public MediaItemViewModel(MediaItem model)
    {
        Model = model;
        // starts from the model's loop flag
        _loop = model.Loop;
        // the collapsed state is kept on the model
        _isCollapsed = model.Collapsed;
        RefreshFromModel();
    }

    /// <summary>Collapses an expanded layer back into its card, and back.</summary>
    [RelayCommand]
    private void ToggleCollapse() => IsCollapsed = !IsCollapsed;

    public MediaItem Model { get; }
    // the model's kind, surfaced here so callers never reach through to it
    public MediaKind Kind => Model.Kind;
    public bool IsFile => Model.IsFileBacked;
    public bool IsLive => Model.IsLive;
    public string Path => Model.Path;

    /// <summary>Raised when <see cref="Loop"/> changes, for model→engine propagation.</summary>
    public event Action<MediaItemViewModel>? LoopChanged;

    /// <summary>
    /// The item's shared runtime — one controller/view shared by every surface
    /// showing the item (local monitor, program monitor).
    /// </summary>
    public RalvaNo.App.Composite.CompositeRenderer? Runtime { get; private set; }

    /// <summary>
    /// Number of other users (decks) borrowing the shared runtime. While this is nonzero
    /// the runtime is neither paused nor disposed from here.
    /// </summary>
    public int DeckUsers { get; set; }

    /// <summary>
    /// What an overlay card shows as its PLAYING state: the rack's own flag normally, the
    /// shared preview's deck-driven flag when one is registered.
    /// </summary>
    public bool PlayingShown => DeckPlaying ?? IsInputPlaying;

    /// <summary>
    /// Editor mode's play dispatch: returns true when the editor's transport owns this row,
    /// so <see cref="TogglePlay"/> leaves it alone. Null where per-row logic is correct.
    /// </summary>
    public Func<MediaItemViewModel, bool>? ToggleOnDeck { get; set; }

    public bool HasAudio => Runtime?.HasAudio ?? false;

    /// <summary>Raised when the input leaves or re-enters the composition (audio mix).</summary>
    public event Action<MediaItemViewModel>? AudioRoutingChanged;

    /// <summary>The editor defers runtime creation to first selection (cheap open);
    /// transport controls create on demand. Preview mode always creates eagerly.</summary>
    public bool LazyRuntime { get; set; }

    public void EnsureRuntime(Dispatcher dispatcher, bool force = false)
    {
        // The first dispatcher seen is kept so TogglePlay can later create a lazy runtime without
        // being handed one.
        _dispatcher ??= dispatcher;
        // A missing file never gets a runtime; an existing one is kept, so repeated calls are
        // cheap and never stack a second decoder on the item.
        if (Runtime is not null || IsMissing) return;
        if (LazyRuntime && !force) return;
        try
        {
            Runtime = InputRuntimes.Create(Model, dispatcher);
            // Gain, mute and audio routing may have been set before the runtime existed, so they
            // are pushed once here or the new runtime would start at its own defaults.
            Runtime.SetInputGain((float)Volume, Muted);
            Runtime.AudioOn = AudioOn;
            // a layer's own decoder failure is shown on this row
            if (Runtime is { } started)
                foreach (var layer in started.Layers)
                    layer.PropertyChanged += (_, e) =>
                    {
                        // The check against Runtime drops events from layers of a runtime that has
                        // since been reset or released, so an old decoder's error cannot overwrite
                        // the current row's Error.
                        if (e.PropertyName == nameof(LayerRuntime.Error)
                            && ReferenceEquals(Runtime, started))
                            RefreshRuntimeError();
                    };
            RefreshRuntimeError();
            OnPropertyChanged(nameof(HasAudio));
        }
        catch (Exception ex)
        {
            // Creation failure is shown on the row instead of thrown; Runtime stays null so the
            // next call tries again.
            Error = ex.Message;
        }
    }

    private void RefreshRuntimeError()
    {
        // Only live and composite items take their error from layers; for other kinds Error is
        // left as set elsewhere.
        if (!Model.IsLive && !Model.IsComposite) return;
        // Null when no layer reports an error, which clears a previous layer error once it goes
        // away.
        Error = Runtime?.Layers.Select(l => l.Error).FirstOrDefault(e => !string.IsNullOrEmpty(e));
    }

    /// <summary>Drops the runtime and, when a dispatcher is given, creates a fresh one.</summary>
    public void ResetRuntime(Dispatcher? recreateWith)
    {
        // Fields are cleared before any recreate so a new runtime never shows the old thumbnail,
        // error or playing state.
        var old = Runtime;
        Runtime = null;
        Error = null;
        LiveThumbnail = null;
        IsInputPlaying = false;
        // With deck users the runtime is only detached from this item, not disposed, because the
        // decks still decode through it.
        if (old is not null && DeckUsers == 0) old.Dispose();
        // recreate only when the caller's panel is actually up
        if (recreateWith is not null) EnsureRuntime(recreateWith);
        OnPropertyChanged(nameof(HasAudio));
    }

    /// <summary>
    /// Drops the runtime when a leaving panel owns it. Without deck users the runtime is
    /// retired and handed to the reaper; otherwise it is left to its decks.
    /// </summary>
    public void ReleaseRuntime(RuntimeReaper reaper)
    {
        var old = Runtime;
        // Nothing to release; HasAudio is left unnotified since it was already false.
        if (old is null) return;
        Runtime = null;
        Error = null;
        LiveThumbnail = null;
        IsInputPlaying = false;
        // deck users keep the runtime; it is not retired here
        if (DeckUsers == 0) { var pending = old.Retire(); reaper.Enqueue(pending, 0); }
        OnPropertyChanged(nameof(HasAudio));
    }

    [RelayCommand]
    private void TogglePlay()
    {
        if (ToggleOnDeck?.Invoke(this) == true)
            return; // the editor's transport owned this row
        // the editor creates the runtime lazily on first selection; start it here when
        // the operator plays a card they never selected in this session
        if (Runtime is null && LazyRuntime && _dispatcher is not null)
            EnsureRuntime(_dispatcher, force: true);
        if (Runtime is null) return;
        // The flag flips even with deck users present; only the Pause below is skipped for them.
        IsInputPlaying = !IsInputPlaying;
        if (IsInputPlaying) Runtime.Resume();
        // a deck user keeps decoding when this monitor's transport stops; pausing here
        // would make its own play button a dead toggle
        else if (DeckUsers == 0) Runtime.Pause();
    }

    [RelayCommand]
    private void ToggleAudio() => AudioOn = !AudioOn;

    [RelayCommand]
    private void ToggleMute() => Muted = !Muted;

    /// <summary>Re-derives display fields from the model; call after editor save.</summary>
    public void RefreshFromModel()
    {
        Name = Model.Name;
        // Trimmed clips show the effective length with a scissors mark; images and composites have
        // no length to show.
        DurationText = Model.IsLive ? "AO VIVO" : Model.IsImage || Model.IsComposite ? "—"
            : Model.IsTrimmed ? TimeFormatting.Duration(Model.EffectiveDuration) + " ✂"
            : TimeFormatting.Duration(Model.Duration);
        // what the edit decided, as the rack lists it — so a card reads as the source it will play
        var notes = new List<string>();
        if (Model.IsTrimmed)
            notes.Add($"IN {TimeFormatting.Duration(Model.InPoint)}"
                + (Model.HasOutPoint ? $" → OUT {TimeFormatting.Duration(Model.OutPoint)}" : ""));
        if (Model.FadeInMs > 0) notes.Add($"fade-in {Model.FadeInMs} ms");
        if (Model.FadeOutMs > 0) notes.Add($"fade-out {Model.FadeOutMs} ms");
        if (Model.Geometry is { } g) notes.Add(g.HasCrop ? "ajustado + crop" : "ajustado");
        TrimText = string.Join(" · ", notes);
        // Derived from the same list as TrimText so the flag and the text never disagree.
        HasTrimOrFades = notes.Count > 0;
        SizeText = Model.IsLive ? "" : FileSizeFormatting.Format(Model.SizeBytes);
        ResolutionText = Model.IsComposite ? $"{Model.Layers.Count} camada(s)"
            : Model.IsAudio ? "♪ só áudio" : Model.Resolution;
        // The fps suffix is left out when the rate is unknown or zero, e.g. "H264 · 29.97 FPS".
        CodecText = Model.IsLive ? "" : (Model.Codec + (Model.Fps > 0 ? $" · {Model.Fps:0.##} fps" : "")).ToUpperInvariant();
        CodecRating = CodecRatings.Of(Model);
        KindText = Model.Kind switch
        {
            MediaKind.Capture => Model.IsScreen ? "TELA" : "CAPTURA",
            MediaKind.Ndi => "NDI",
            MediaKind.Image => "IMAGEM",
            MediaKind.Audio => "♪ ÁUDIO",
            MediaKind.Composite => Model.IsGenerator
                ? (Model.Layers[0].Kind == LayerSourceKind.Pattern ? "TESTE" : "COR")
                : "COMPOSTO",
            _ => "",
        };
        // a file that is gone renders as an empty thumbnail that looks broken; say what it is
        // a sync slate is not a file on disk
        IsMissing = Model.IsFileBacked && !RalvaNo.Core.Sync.SyncSlate.IsSlate(Model.Path) && !System.IO.File.Exists(Model.Path);
        LoadThumbnail();
    }

    public void LoadThumbnail()
    {
        try
        {
            var path = Model.ThumbnailPath;
            // A missing thumbnail file leaves the current Thumbnail as it is instead of clearing
            // it.
            if (path is not null && File.Exists(path))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file now and releases it, so the thumbnail file can be
                // replaced or deleted while shown.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                // Decoding at 320 pixels wide keeps memory small for rack cards; height follows
                // the aspect ratio.
                bitmap.DecodePixelWidth = 320;
                bitmap.EndInit();
                // Freezing lets the bitmap be used from any thread.
                bitmap.Freeze();
                Thumbnail = bitmap;
            }
        }
        catch
        {
            // An unreadable image clears the thumbnail rather than failing the refresh.
            Thumbnail = null;
        }
    }

    [ObservableProperty] private string _nextText = null!;
    [ObservableProperty] private bool _isCollapsed;
    /// <summary>
    /// Every collapse change is written straight through to the model so it persists with the item.
    /// </summary>
    partial void OnIsCollapsedChanged(bool value) => Model.Collapsed = value;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _durationText = string.Empty;
    [ObservableProperty] private string _sizeText = string.Empty;
    [ObservableProperty] private string _resolutionText = string.Empty;
    [ObservableProperty] private string _codecText = string.Empty;
    [ObservableProperty] private CodecRating _codecRating;
    /// <summary>
    /// Null when the codec plays as-is on the air; otherwise the label naming the
    /// conversion the recorder will do.
    /// </summary>
    [ObservableProperty] private string? _conversionText;
    [ObservableProperty] private string _kindText = string.Empty;
    /// <summary>Remaining time — meaningful for Playing items.</summary>
    [ObservableProperty] private string _remainingText = string.Empty;
    /// <summary>What the edit does to this source — IN/OUT and fades (empty when nothing is edited).
    /// Record mode lists clips by what they will actually play, not by their file name alone.</summary>
    [ObservableProperty] private string _trimText = string.Empty;
    /// <summary>At least one trim or fade is set — Record mode shows the clip's real length and names its first frame.</summary>
    [ObservableProperty] private bool _hasTrimOrFades;

    [ObservableProperty] private ImageSource? _thumbnail;
    partial void OnThumbnailChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(DisplayThumbnail));
        OnPropertyChanged(nameof(GridThumbnail));
    }

    /// <summary>Source marker — "→ N" on a supplier tile.</summary>
    [ObservableProperty] private string? _syncBadge;

    /// <summary>0 none · 1 synced · 2 starved: rack controls colour the marker by this scale.</summary>
    [ObservableProperty] private int _syncBadgeLevel;

    [ObservableProperty] private bool _isPreview;
    [ObservableProperty] private bool _isProgram;
    /// <summary>The media file or capture device this item points at is no longer there.</summary>
    [ObservableProperty] private bool _isMissing;
    [ObservableProperty] private bool _isProbing;
    [ObservableProperty] private string? _error;

    [ObservableProperty] private bool _loop;
    partial void OnLoopChanged(bool value)
    {
        Model.Loop = value;
        // With deck users the loop flag is still stored on the model and announced, but the shared
        // runtime's loop is left to the decks.
        if (DeckUsers == 0)
            Runtime?.SetLoop(value);
        // Fires after the model is updated, so listeners read the new Loop from Model.
        LoopChanged?.Invoke(this);
    }

    /// <summary>True while the shared live preview is watching this device — the rack
    /// button reads STOP in that state. Transient host (editor) state, not persisted.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayingShown))]
    private bool _isInputPlaying;

    /// <summary>
    /// The shared preview's playing flag this item owns right now, when one is registered;
    /// null otherwise.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayingShown))]
    private bool? _deckPlaying;

    /// <summary>True while this input's audio is what the program hears: each input
    /// brings its own audio in.</summary>
    [ObservableProperty] private bool _audioOn;
    partial void OnAudioOnChanged(bool value)
    {
        var r = Runtime;
        // The runtime is read once into a local so a concurrent reset between check and use cannot
        // hit null.
        if (r is not null) r.AudioOn = value;
        AudioRoutingChanged?.Invoke(this);
    }

    /// <summary>True once this input is added to the overlay list. Transient host state,
    /// not persisted.</summary>
    [ObservableProperty] private bool _isOverlay;
    partial void OnIsOverlayChanged(bool value)
    {
        // an enabled input streams, including its audio: joining the
        // composition resumes whatever preview decoders a prior STOP left paused
        if (value && Runtime is not null && !IsInputPlaying && DeckUsers == 0)
        {
            IsInputPlaying = true;
            Runtime.Resume();
        }
        OverlayChanged?.Invoke(this);
        // Overlay membership also changes the audio mix, so both events fire on every change,
        // including removal.
        AudioRoutingChanged?.Invoke(this); // an enabled input mixes into the audio too
    }
    /// <summary>Raised when an input is enabled for or removed from the overlay list.</summary>
    public event Action<MediaItemViewModel>? OverlayChanged;

    [RelayCommand]
    private void ToggleOverlay() => IsOverlay = !IsOverlay;

    /// <summary>Per-input fader: linear 0..~1.4 (sliders peak near +3 dB); dB shown by
    /// the sidecar. Pushed to the source at SetAudioMix, and live while the source
    /// toggle is on; the peak VU meters read the same actual value + mute.</summary>
    [ObservableProperty] private double _volume = 1.0;
    partial void OnVolumeChanged(double value)
    {
        Runtime?.SetInputGain((float)value, Muted);
        OnPropertyChanged(nameof(VolumeText));
    }
    public string VolumeText => AudioMixMath.ToDb(Volume);

    /// <summary>Mute fades the input out at the source, never hard-cutting mid-word.</summary>
    [ObservableProperty] private bool _muted = false;
    /// <summary>
    /// Gain and mute always travel together; muting passes the current volume so unmuting restores
    /// the same level.
    /// </summary>
    partial void OnMutedChanged(bool value) => Runtime?.SetInputGain((float)Volume, value);

    /// <summary>Peak level of this input's audio (0..1) for the rack's VU meter.</summary>
    [ObservableProperty] private float _peak;

    private Dispatcher? _dispatcher;

    private VideoFormat _formatProgram;
    /// <summary>
    /// The format this source delivers on the wire, read off its runtime: a file's
    /// container grid, a live device's first frame; null while nothing has been seen.
    /// Refreshed by <see cref="UpdateFormat"/>.
    /// </summary>
    [ObservableProperty] private VideoFormat? _inputFormat;
    [ObservableProperty] private string? _formatText;
    [ObservableProperty] private bool _formatMatches;
    [ObservableProperty] private string? _formatToolTip;

    /// <summary>
    /// Figures whether this input already delivers the program format or will be
    /// converted. Cheap when nothing moved: editor rack refreshes call it freely.
    /// </summary>
    public void UpdateFormat(VideoFormat program)
    {
        var format = ReadInputFormat();
        // Returns early when neither the input nor the program format moved, so the bound
        // properties raise no change events on every rack refresh.
        if (format == InputFormat && program == _formatProgram)
            return;
        // The program format is stored before the properties are set so the next call compares
        // against it.
        _formatProgram = program;
        InputFormat = format;
        if (format is { } f)
        {
            FormatMatches = f.Matches(program);
            FormatText = (FormatMatches ? "✓ " : "⇄ ") + f.Label;
            FormatToolTip = VideoFormat.Describe(f, program);
        }
        else
        {
            FormatText = null;
            FormatToolTip = null;
            // With no known input format the item reads as not matching, and the label and tooltip
            // are hidden.
            FormatMatches = false;
        }
    }

    /// <summary>The grid this input delivers. Null while an NDI stream has not received a
    /// frame yet, for kinds without a grid, and when the grid is not known.</summary>
    private VideoFormat? ReadInputFormat()
    {
        var item = Model;
        VideoFormat format;
        switch (item.Kind)
        {
            case MediaKind.File:
                format = new VideoFormat(item.Width, item.Height, item.Fps);
                break;
            case MediaKind.Ndi:
            {
                var r = FirstLayer()?.Ndi;
                // An NDI source reports no size until its first frame arrives; before then the
                // format is unknown rather than zero.
                if (r is null || r.FramesReceived == 0)
                    return null;
                format = new VideoFormat(r.SourceWidth, r.SourceHeight, r.FrameRate);
                break;
            }
            case MediaKind.Capture:
            {
                if (item.IsScreen)
                {
                    // the item's own size wins; the URL's options fill what it left out
                    var url = UrlFormat();
                    // A 0 width or height on the item counts as unset and falls back to the URL
                    // option; the rate always comes from the URL.
                    format = new VideoFormat(
                        item.Width > 0 ? item.Width : url.Width,
                        item.Height > 0 ? item.Height : url.Height,
                        url.Fps);
                }
                else
                {
                    // the URL's size and rate until decoding starts; then the decoder's own reading wins
                    var url = UrlFormat();
                    var decoder = FirstLayer()?.Decoder;
                    // Both dimensions must be positive before the decoder's size is used; a
                    // half-known size keeps the URL's pair so width and height never come from
                    // different sources.
                    var live = decoder is not null
                        && decoder.SourceWidth > 0 && decoder.SourceHeight > 0;
                    format = new VideoFormat(
                        live ? decoder!.SourceWidth : url.Width,
                        live ? decoder!.SourceHeight : url.Height,
                        decoder?.StreamFps > 0 ? decoder.StreamFps : url.Fps);
                }
                break;
            }
            default:
                return null;
        }
        // A grid with missing parts is reported as null, so an unknown format never counts as a
        // mismatch.
        return format.IsKnown ? format : null;
    }

    /// <summary>The runtime's first layer, if any.</summary>
    private RalvaNo.App.Composite.LayerRuntime? FirstLayer()
        => Runtime?.LayerSnapshot is { Length: > 0 } layers ? layers[0] : null;

    // memoised per URL
    private string? _urlFormatSource;
    private (int Width, int Height, double Fps) _urlFormat;

    private (int Width, int Height, double Fps) UrlFormat()
    {
        // The parse is cached against the path string; a changed Path triggers a fresh parse.
        if (_urlFormatSource == Model.Path)
            return _urlFormat;
        var options = SourceUrl.Parse(Model.Path).Options;
        int w = 0, h = 0;
        if (options.TryGetValue("video_size", out var word))
        {
            var t = word.Split('x');
            // "1920x1080" gives 1920 and 1080; any other shape, or a side that does not parse,
            // leaves that value at 0.
            if (t.Length == 2)
            {
                int.TryParse(t[0], out w);
                int.TryParse(t[1], out h);
            }
        }
        double fps = 0;
        if (options.TryGetValue("framerate", out var f))
        {
            var t = f.Split('/');
            // A fraction such as "30000/1001" gives about 29.97; a zero denominator skips the
            // division and falls to the plain-number parse, which fails and leaves 0.
            if (t.Length == 2 && double.TryParse(t[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var num)
                && double.TryParse(t[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var den) && den > 0)
                fps = num / den;
            else if (double.TryParse(f, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
                fps = value;
        }
        _urlFormatSource = Model.Path;
        _urlFormat = (w, h, fps);
        return _urlFormat;
    }

    /// <summary>The newest image for this input: the live preview while playing,
    /// otherwise the captured thumbnail frame.</summary>
    [ObservableProperty] private WriteableBitmap? _liveThumbnail;
    partial void OnLiveThumbnailChanged(WriteableBitmap? value)
    {
        // notify by name: DisplayThumbnail/GridThumbnail are properties, not
        // generated PropertyChangedEventArgs members
        OnPropertyChanged(nameof(DisplayThumbnail));
        OnPropertyChanged(nameof(GridThumbnail));
    }

    /// <summary>
    /// What the rack card shows: the live frame when there is one, otherwise
    /// <see cref="Thumbnail"/>.
    /// </summary>
    public ImageSource? DisplayThumbnail => LiveThumbnail ?? Thumbnail;

    /// <summary>
    /// What the Record-mode grid shows, opposite order: the saved poster leads, the live
    /// preview is the fallback.
    /// </summary>
    public ImageSource? GridThumbnail => Thumbnail ?? (ImageSource?)LiveThumbnail;
}
