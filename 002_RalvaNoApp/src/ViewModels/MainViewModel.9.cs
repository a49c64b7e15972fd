using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;

namespace RalvaNo.App.ViewModels;

/// <summary>Top-level shell view model. Owns the project and the selection.</summary>
public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    /// <summary>
    /// The toolkit generates public CustomCanvasWidth and CustomCanvasHeight properties from these
    /// fields. They are strings, so whatever is typed, including empty or non-numeric text, is
    /// stored as it stands and has to be parsed before it can be used as a size.
    /// </summary>
    [ObservableProperty] private string _customCanvasWidth;
    [ObservableProperty] private string _customCanvasHeight;

    [ObservableProperty] private string _canvasInfoText;
    [ObservableProperty] private bool _canvasMismatch;
    [ObservableProperty] private bool _recordWarningDim;
    [ObservableProperty] private float _programPeak;
    [ObservableProperty] private float _selectedPeak;

    [ObservableProperty] private bool _soloSelected;
    [ObservableProperty] private float _soloPeak;
    [ObservableProperty] private string? _soloError;
    [ObservableProperty] private string _soloSource;
    [ObservableProperty] private TimerViewModel? _activeTimer;
    [ObservableProperty] private bool _showDeckBars;
    /// <summary>
    /// Assigning a new Project raises a change notification for Project itself only. Edits inside
    /// the existing instance raise none from here.
    /// </summary>
    [ObservableProperty] private Project _project;

    [ObservableProperty] private string? _projectPath;

    [ObservableProperty] private bool _isDirty;

    /// <summary>
    /// Null means nothing is selected, so bindings to it must handle null.
    /// </summary>
    [ObservableProperty] private MediaItemViewModel? _selectedItem;

    [ObservableProperty] private bool _gridView;

    [ObservableProperty] private string _statusText;

    /// <summary>
    /// Null means no output screen has been chosen.
    /// </summary>
    [ObservableProperty] private MonitorInfo? _selectedMonitor;

    [ObservableProperty] private string? _selectedAudioDevice;

    [ObservableProperty] private int _volume;
    [ObservableProperty] private bool _mute;
    [ObservableProperty] private int _fadeMs;
    [ObservableProperty] private TransitionKind _defaultTransition;
    [ObservableProperty] private bool _doubleClickTakes;
    [ObservableProperty] private bool _previewAutoPlay;
    [ObservableProperty] private bool _restartOnTake;
    [ObservableProperty] private bool _outputTopmost;
    [ObservableProperty] private bool _autoOpenOutput;
    [ObservableProperty] private bool _isOutputActive;
    [ObservableProperty] private string _outputStatusText;
    [ObservableProperty] private WaitScreenMode _waitScreenMode;
    [ObservableProperty] private string? _waitScreenImagePath;

    [ObservableProperty] private string _licenseText;
    [ObservableProperty] private string _licenseDetail;
}
