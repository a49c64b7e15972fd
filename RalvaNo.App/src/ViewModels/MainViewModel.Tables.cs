/*
 * Keeps the shared static tables the view model reads: offered canvas sizes, accepted media file
 * extensions, enum value arrays for combo bindings, JSON options for cloning, the history delay
 * and the reflected list of layer properties. It also holds partial change handlers that run after
 * generated observable properties change. These handlers copy each new value into project or app
 * settings and pass it on to the switcher, the aux outputs or the LED NDI screen. A helper finds a
 * media item by its model id.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Ndi;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    /// <summary>Tamanhos de canvas oferecidos no combo (rótulo, largura, altura).</summary>
    private static readonly (string Label, int Width, int Height)[] StandardCanvases =
    [
        ("1920 × 1080 (Full HD)", 1920, 1080),
        ("1280 × 720 (HD)", 1280, 720),
        ("2560 × 1440", 2560, 1440),
        ("3840 × 2160 (4K)", 3840, 2160),
        ("1080 × 1920 (vertical)", 1080, 1920),
    ];

    /// <summary>Extensões aceitas ao adicionar arquivos (vídeo, imagem e áudio).</summary>
    private static readonly string[] MediaExtensions =
    [
        ".mp4", ".mov", ".mkv", ".avi", ".m4v", ".webm", ".wmv", ".mxf", ".ts", ".m2ts",
        ".mpg", ".mpeg", ".flv", ".gif", ".png", ".jpg", ".jpeg", ".bmp", ".mp3", ".wav",
        ".flac", ".aac", ".m4a", ".ogg", ".oga", ".opus", ".wma", ".aif", ".aiff", ".ac3",
    ];

    /// <summary>Binding de valores enumeráveis num ComboBox declarativo.</summary>
    public static RalvaNo.Core.Models.WaitScreenMode[] WaitScreenModes { get; } =
        Enum.GetValues<RalvaNo.Core.Models.WaitScreenMode>();

    public static RalvaNo.Core.Models.TransitionKind[] TransitionKinds { get; } =
        Enum.GetValues<RalvaNo.Core.Models.TransitionKind>();

    /// <summary>
    /// Allowing named floating-point literals lets NaN and Infinity values be written and read as
    /// "NaN" or "Infinity". The default options throw on those values.
    /// </summary>
    private static readonly JsonSerializerOptions CloneOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>Histórico: espera após a última alteração antes de empilhar.</summary>
    private static readonly TimeSpan HistoryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>Propriedades públicas graváveis de uma camada.</summary>
    private static readonly PropertyInfo[] LayerProperties = typeof(CompositeLayer)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.CanRead && p.CanWrite)
        .ToArray();

    partial void OnWaitScreenImagePathChanged(string? value)
    {
        Project.Settings.Output.WaitScreenImagePath = value;
        UpdateWaitScreen();
    }

    /// <summary>
    /// Order matters here: the new rate is stored in the project and sent to the switcher as
    /// value.Fps before each aux output refreshes its NDI, and the canvas info and input formats
    /// are recomputed before the project is marked dirty.
    /// </summary>
    partial void OnOutputFrameRateChanged(FrameRateChoice value)
    {
        Project.Settings.Output.FrameRateChoice = value;
        Switcher.SetFrameRate(value.Fps);
        foreach (var aux in AuxOutputs)
        {
            aux.RefreshNdi();
        }

        UpdateCanvasInfo();
        RefreshInputFormats();
        MarkDirty();
    }

    /// <summary>
    /// The 3D toggles go into AppSettings rather than the project, so changing them does not mark
    /// the project dirty.
    /// </summary>
    partial void OnPreview3DChanged(bool value)
    {
        AppSettings.Preview3D = value;
    }

    partial void OnProgram3DChanged(bool value)
    {
        AppSettings.Program3D = value;
    }

    /// <summary>
    /// When no LED NDI screen exists, the chosen test card is not applied or stored anywhere.
    /// </summary>
    partial void OnLedTestCardChanged(ScreenTestCard value)
    {
        if (_ledNdiScreen is not null)
        {
            _ledNdiScreen.TestCard = value;
        }
    }

    /// <summary>
    /// Returns null for a null id or when no item matches. With duplicate ids, the first match in
    /// Items wins.
    /// </summary>
    private MediaItemViewModel? FindItem(Guid? id)
    {
        if (id is not { } g)
        {
            return null;
        }

        return Items.FirstOrDefault(i => i.Model.Id == g);
    }

    private enum LoadMode
    {
        Normal = 0,
        SyncJoin = 1,
    }
}
