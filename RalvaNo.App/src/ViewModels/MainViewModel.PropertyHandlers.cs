/*
 * Each handler below runs after its observable property changes. It copies the new value into
 * Project.Settings or AppSettings and pushes it to the live parts: the mixer's master bus, the
 * preview deck, the output window or the canvas. Most handlers then call MarkDirty, but the
 * volume, mute, grid-view and deck-bar handlers do not. The monitor handler also re-checks the
 * output fit, and that check can switch the output off.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Licensing;
using RalvaNo.Core.Models;
using WpfBrushes = System.Windows.Media.Brushes;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// The whole-app view model (MVVM). Owns the project, the players, the mixer and the output.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    partial void OnSelectedCanvasChoiceChanged(CanvasChoice? value)
    {
        // Nothing is requested while _canvasUiUpdating is set or when the selection is cleared to
        // null.
        if (_canvasUiUpdating || value is null)
        {
            return;
        }
        // A custom choice only turns on IsCustomCanvas. Its Width and Height are not sent to
        // RequestCanvas.
        if (value.IsCustom)
        {
            IsCustomCanvas = true;
            return;
        }
        IsCustomCanvas = false;
        RequestCanvas(value.Width, value.Height);
    }

    partial void OnSoloSelectedChanged(bool value)
    {
        // The SoloSelected, SoloError and SoloSource handlers each re-announce SoloStatusText so
        // that bindings re-read it. Only a SoloSelected change also re-applies the solo state.
        RefreshSolo();
        OnPropertyChanged(nameof(SoloStatusText));
    }

    partial void OnSoloErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(SoloStatusText));
    }

    partial void OnSoloSourceChanged(string? value)
    {
        OnPropertyChanged(nameof(SoloStatusText));
    }

    partial void OnShowDeckBarsChanged(bool value)
    {
        AppSettings.ShowDeckBars = value;
    }

    partial void OnSelectedItemChanged(MediaItemViewModel? value)
    {
        // SelectedAudio is announced before the _quietSelection check, so it stays current even
        // when previewing is suppressed.
        OnPropertyChanged(nameof(SelectedAudio));
        if (_quietSelection)
        {
            return;
        }
        if (value is not null)
        {
            PreviewItem(value);
        }
    }

    partial void OnGridViewChanged(bool value)
    {
        Project.Settings.GridView = value;
    }

    partial void OnSelectedMonitorChanged(MonitorInfo? value)
    {
        // A null monitor stores a null device name.
        Project.Settings.Output.MonitorDeviceName = value?.DeviceName;
        OutputSettingsChanged?.Invoke();
        RefreshCanvasChoices();
        // Turning the output off here runs OnIsOutputActiveChanged before the status is updated
        // below.
        if (IsOutputActive && !ConfirmOutputFit())
        {
            IsOutputActive = false;
        }
        UpdateOutputStatus();
        MarkDirty();
        OutputsChanged?.Invoke();
    }

    partial void OnSelectedAudioDeviceChanged(string? value)
    {
        Project.Settings.Audio.DeviceName = value;
        Mixer.SetMasterDevice(value);
        MarkDirty();
    }

    partial void OnVolumeChanged(int value)
    {
        Project.Settings.Audio.Volume = value;
        // The property is scaled by 100 for the bus, so 75 becomes 0.75. If there is no master
        // bus, only the setting is stored.
        var master = Mixer.Buses.FirstOrDefault(b => b.Id == AudioBusId.Master);
        if (master is not null)
        {
            master.Volume = value / 100d;
        }
    }

    partial void OnMuteChanged(bool value)
    {
        Project.Settings.Audio.Mute = value;
        var master = Mixer.Buses.FirstOrDefault(b => b.Id == AudioBusId.Master);
        if (master is not null)
        {
            master.Mute = value;
        }
    }

    partial void OnFadeMsChanged(int value)
    {
        // Only the stored setting is clamped: 15000 is saved as 10000 and -5 as 0, while FadeMs
        // itself keeps the value it was given.
        Project.Settings.Transition.FadeMs = Math.Clamp(value, 0, 10000);
        MarkDirty();
    }

    partial void OnDefaultTransitionChanged(TransitionKind value)
    {
        Project.Settings.Transition.Default = value;
        MarkDirty();
    }

    partial void OnDoubleClickTakesChanged(bool value)
    {
        Project.Settings.Transition.DoubleClickTakes = value;
        MarkDirty();
    }

    partial void OnPreviewAutoPlayChanged(bool value)
    {
        Project.Settings.Transition.PreviewAutoPlay = value;
        var preview = Switcher.Preview;
        // The preview deck is only changed when it holds a seekable item. Otherwise only the
        // setting is stored.
        if (preview.Item is not null && preview.CanSeek)
        {
            if (value)
            {
                // Looping is turned on before Play, so auto-played previews repeat.
                preview.SetPlayerLoop(true);
                preview.Play();
            }
            else
            {
                preview.Pause();
            }
        }
        MarkDirty();
    }

    partial void OnRestartOnTakeChanged(bool value)
    {
        Project.Settings.Transition.RestartOnTake = value;
        MarkDirty();
    }

    partial void OnOutputTopmostChanged(bool value)
    {
        Project.Settings.Output.Topmost = value;
        OutputSettingsChanged?.Invoke();
        MarkDirty();
    }

    partial void OnAutoOpenOutputChanged(bool value)
    {
        Project.Settings.Output.AutoOpen = value;
        MarkDirty();
    }

    partial void OnIsOutputActiveChanged(bool value)
    {
        if (value)
        {
            // A previous NDI error is cleared only when the output is switched on.
            _ledNdiError = null;
        }
        UpdateLedDestination();
        UpdateOutputStatus();
        OnPropertyChanged(nameof(LedWindowShown));
        OnPropertyChanged(nameof(AdvancedOutputOn));
        if (LedNdi)
        {
            StatusText = value
                ? "Saída do LED ligada por NDI ('" + LedNdiNameInUse + "')."
                : "Saída do LED (NDI) desligada.";
            // The return keeps the NDI message from being replaced by the plain LED message below.
            return;
        }
        StatusText = value
            ? "Saída no LED ligada (Shift+F, ou Esc na saída, desliga)."
            : "Saída no LED desligada.";
    }

    partial void OnWaitScreenModeChanged(WaitScreenMode value)
    {
        Project.Settings.Output.WaitScreen = value;
        // The wait screen is refreshed at once, before the project is marked dirty.
        UpdateWaitScreen();
        MarkDirty();
    }
}
