using System.Text.Json.Serialization;
using RalvaNo.Core.Playback;
namespace RalvaNo.Core.Models;

/// <summary>Settings of an auxiliary output window: its screen, routing, layout and NDI feed.</summary>
public sealed class AuxOutputSettings
{
    /// <summary>Identity of the output; null in JSON saved without one.</summary>
    public Guid? Id { get; set; }

    public bool Topmost { get; set; } = true;

    public string? MonitorDeviceName { get; set; }

    public bool AutoOpen { get; set; }

    public AuxOutputMode Mode { get; set; }

    /// <summary>The input fed when <see cref="Mode"/> routes to its source.</summary>
    public Guid? InputId { get; set; }

    /// <summary>Routing to the program or the preview; null means program.</summary>
    public bool? Program { get; set; }

    /// <summary>The operator-chosen name of the output; null or blank when unnamed.</summary>
    public string Name { get; set; }

    /// <summary>Windows title/face: the operator's name, or "Saída N" when unnamed.</summary>
    public static string TitleOf(string name, int number)
        => string.IsNullOrWhiteSpace(name) ? $"Saída {number}" : name.Trim();

    /// <summary>Title for little spaces, capped with an ellipsis.</summary>
    public static string ShortTitleOf(string name, int number, int max = 18)
    {
        var t = TitleOf(name, number);
        // The ellipsis takes one place, so the result is at most max characters; e.g. with max 18
        // there are 17 characters plus "…".
        return t.Length <= max ? t : t[..(max - 1)].TrimEnd() + "…";
    }

    public int Columns { get; set; } = 4;

    public bool ShowDecks { get; set; } = true;

    public bool ShowLabels { get; set; } = true;

    /// <summary>Explicit slices replacing <see cref="Columns"/> and <see cref="ShowDecks"/>.
    /// Null when the output never saved any.</summary>
    public List<OutputSlice> Slices { get; set; }

    /// <summary>The saved windowed size of the output window; null when none was saved.</summary>
    public int? ScreenWidth { get; set; }

    public int? ScreenHeight { get; set; }

    /// <summary>Whether this output also publishes an NDI feed of its own picture, under
    /// <see cref="NdiName"/>. Null for projects saved before this option.</summary>
    public bool? Ndi { get; set; }

    public string NdiName { get; set; }
}

/// <summary>Settings for the PROGRAM output window and the frame-rate standard they share
/// with the PGM/PRV monitors.</summary>
public sealed class OutputSettings
{
    public bool Topmost { get; set; } = true;

    public string MonitorDeviceName { get; set; }

    public bool AutoOpen { get; set; }

    /// <summary>Target rate of the program outputs.</summary>
    public int FrameRate { get; set; } = 30;

    /// <summary>Whether <see cref="FrameRate"/> is its NTSC rate (fps×1000/1001).</summary>
    public bool FrameRateNtsc { get; set; }

    /// <summary>
    /// Derived from FrameRate and FrameRateNtsc, so it is not saved.
    /// </summary>
    [JsonIgnore]
    public double EffectiveFrameRate => FrameRateChoice.Fps;

    /// <summary>The frame-rate standard as the project's single field: rate + Ntsc.</summary>
    [JsonIgnore]
    public FrameRateChoice FrameRateChoice
    {
        // Built from the two stored fields each time it is read.
        get => new(FrameRate, FrameRateNtsc);
        set { FrameRate = value.FrameRate; FrameRateNtsc = value.Ntsc; }
    }

    /// <summary>What the outputs show when the program is empty.</summary>
    public WaitScreenMode WaitScreen { get; set; } = WaitScreenMode.Logo;

    /// <summary>The image shown in picture mode.</summary>
    public string WaitScreenImagePath { get; set; }

    /// <summary>Project-level override for the working picture size. Null keeps the
    /// 1920x1080 default.</summary>
    public int? CanvasWidth { get; set; }

    /// <summary>See <see cref="CanvasWidth"/>.</summary>
    public int? CanvasHeight { get; set; }

    /// <summary>The canvas actually used: the project's override, or the 1920x1080
    /// default when it has none.</summary>
    [JsonIgnore]
    public (int Width, int Height) CanvasSize
    {
        // The override is used only when both width and height are set.
        get => CanvasWidth is { } w && CanvasHeight is { } h
            ? CompositeCanvas.Normalize(w, h)
            : (1920, 1080);
        set
        {
            var (w, h) = CompositeCanvas.Normalize(value.Width, value.Height);
            // The 1920x1080 default is stored as null, so the saved file holds only a real
            // override.
            var named = w == 1920 && h == 1080;
            CanvasWidth = named ? null : w;
            CanvasHeight = named ? null : h;
        }
    }

    /// <summary>Explicit slices for the main output window
    /// (see <see cref="AuxOutputSettings.Slices"/>).</summary>
    public List<OutputSlice> Slices { get; set; }

    /// <summary>See <see cref="AuxOutputSettings.ScreenWidth"/>.</summary>
    public int? ScreenWidth { get; set; }

    public int? ScreenHeight { get; set; }

    /// <summary>See <see cref="AuxOutputSettings.Ndi"/>.</summary>
    public bool? Ndi { get; set; }

    public string NdiName { get; set; }

    /// <summary>Publishing model of the outputs; null when never set.</summary>
    public bool? AdvancedOutput { get; set; }

    /// <summary>
    /// The rates offered to the operator; 30 and 60 come as both NTSC and integer variants.
    /// </summary>
    public static IReadOnlyList<FrameRateChoice> FrameRateChoices { get; } =
    [
        new(25, false),
        new(30, true),
        new(30, false),
        new(50, false),
        new(60, true),
        new(60, false),
    ];
}

/// <summary>Settings of the program's audio.</summary>
public sealed class AudioSettings
{
    /// <summary>The input device listened to.</summary>
    public string DeviceName { get; set; }

    /// <summary>0–100: the program's audio level.</summary>
    public int Volume { get; set; } = 100;

    /// <summary>Mutes the program's audio without losing the level.</summary>
    public bool Mute { get; set; }
}

/// <summary>Mix-transition settings and the take options.</summary>
public sealed class TransitionSettings
{
    public TransitionKind Default { get; set; } = TransitionKind.Fade;

    /// <summary>Duration of the mix transitions, in milliseconds.</summary>
    public int FadeMs { get; set; } = 500;

    /// <summary>Takes with a double click on an input.</summary>
    public bool DoubleClickTakes { get; set; } = true;

    /// <summary>Plays an input in the preview as soon as it is loaded there.</summary>
    public bool PreviewAutoPlay { get; set; } = true;

    /// <summary>Restarts an input when it is taken.</summary>
    public bool RestartOnTake { get; set; } = true;
}

/// <summary>What was in the preview and on the air when the project was left, so reopening
/// it can bring that back.</summary>
public sealed class SessionState
{
    public Guid? PreviewId { get; set; }

    public long PreviewPositionMs { get; set; }

    public bool PreviewPlaying { get; set; }

    public Guid? ProgramId { get; set; }

    public long ProgramPositionMs { get; set; }

    public bool ProgramPaused { get; set; }

    public Guid? SelectedId { get; set; }

    public bool OutputActive { get; set; }

    public bool AuxActive { get; set; }

    /// <summary>Ids (<see cref="AuxOutputSettings.Id"/>) of the other output windows that were active.</summary>
    public List<Guid> ExtraAuxActive { get; set; }

    /// <summary>The ProLume editor's working layer; null when there is none.</summary>
    public Guid? CompositionLayerId { get; set; }

    /// <summary>Previewed ProLume clip (its column id); null when nothing was previewed.</summary>
    public Guid? CompositionColumnId { get; set; }

    /// <summary>The clip on air in each ProLume layer at the save.</summary>
    public List<CompositionOnAirLayer> CompositionOnAir { get; set; }

    /// <summary>The ProLume editor tab open when the project was left.</summary>
    public Guid? CompositionTabId { get; set; }
}

/// <summary>The main window's layout.</summary>
public sealed class LayoutState
{
    /// <summary>Where the panel is docked.</summary>
    public string PanelDock { get; set; } = "Bottom";

    public double PanelHeight { get; set; } = 250;

    public double PanelWidth { get; set; } = 420;

    public double DecksRowStar { get; set; } = 2.2;

    public double ListRowStar { get; set; } = 3;

    /// <summary>Window maximized.</summary>
    public bool WindowMaximized { get; set; } = true;

    /// <summary>Saved window size in DIPs (0 = unknown, keep the default size).</summary>
    public double WindowWidth { get; set; }

    public double WindowHeight { get; set; }

    /// <summary>The thin progress strips under the monitors.</summary>
    public bool ShowDeckBars { get; set; } = true;
}

/// <summary>The project's saved settings.</summary>
public sealed class ProjectSettings
{
    public OutputSettings Output { get; set; } = new();

    public AuxOutputSettings Aux { get; set; } = new();

    public EncodingSettings Encoding { get; set; } = new();

    public AudioSettings Audio { get; set; } = new();

    public TransitionSettings Transition { get; set; } = new();

    public AudioMixerSettings Mixer { get; set; } = new();

    /// <summary>
    /// May be null when no session was saved.
    /// </summary>
    public SessionState Session { get; set; }

    public LayoutState Layout { get; set; }

    /// <summary>Auxiliary windows beyond the main one.</summary>
    public List<AuxOutputSettings> ExtraAux { get; set; }

    /// <summary>Main window shows the inputs as a thumbnail grid instead of the list.</summary>
    public bool GridView { get; set; }

    /// <summary>The project's mode (see <see cref="ProjectMode"/>). Null on projects saved before
    /// it existed, which take it from <see cref="Composition"/>.</summary>
    public string? Mode { get; set; }

    /// <summary>The ProLume project's clip grid.</summary>
    public CompositionSettings? Composition { get; set; }

    /// <summary>The project's Led 3D settings.</summary>
    public Led3DSettings? Led3D { get; set; }

    /// <summary>The saved PLACE combination presets; null when none is saved.</summary>
    public List<PlacePreset>? PlacePresets { get; set; }
}
