/*
 * Holds the audio mixer state behind the UI and owns the AudioMixer engine. There is one
 * BusViewModel per AudioBusId and one InputViewModel per engine input, and each input has one
 * SendViewModel per bus. The slice view models write user edits straight into the shared settings
 * objects and call back into the owner, which raises Changed so the app can save. Loading a
 * project, adding an input or removing one reloads the engine and rebuilds the input list from it.
 * A 50 ms render-priority timer copies peak levels from the engine into the view models for the
 * meters.
 */
using RalvaNo.Core.Audio;
using RalvaNo.Core.Models;
using RalvaNo.Media.Audio;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// O misturador de áudio: barramentos (master/A/B/C), entradas com mapeamento de canais e medidores.
/// Dono do motor <see cref="AudioMixer"/>; avisa mudanças para o app salvar o estado.
/// </summary>
public sealed class AudioMixerViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
{
    /// <summary>
    /// Polls the engine about 20 times a second on the UI thread. It is started in the constructor
    /// and stopped in Dispose.
    /// </summary>
    private readonly DispatcherTimer _meters;

    public ObservableCollection<BusViewModel> Buses { get; } = new();
    public ObservableCollection<InputViewModel> Inputs { get; } = new();
    public AudioMixerSettings Settings { get; private set; }
    public AudioMixer Engine { get; }

    /// <summary>Chamado quando algo muda (fader, destino, entrada nova…) — o app salva o .pmx.</summary>
    public event Action? Changed;

    /// <summary>
    /// Any value other than Master, A or B falls through to "BUS C".
    /// </summary>
    public static string BusName(AudioBusId id) => id switch
    {
        AudioBusId.Master => "MASTER",
        AudioBusId.A => "BUS A",
        AudioBusId.B => "BUS B",
        _ => "BUS C",
    };

    public AudioMixerViewModel(AudioMixerSettings settings, IMixerSource program)
    {
        Settings = settings;
        Engine = new AudioMixer(settings, program);
        foreach (AudioBusId id in Enum.GetValues<AudioBusId>())
            Buses.Add(new BusViewModel(this, id));
        _meters = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
        _meters.Tick += (_, _) => UpdateMeters();
        _meters.Start();
        // The engine is started after the meter timer is already running.
        Engine.Start();
    }

    /// <summary>Recarrega o estado (ao abrir um projeto .pmx).</summary>
    public void Load(AudioMixerSettings settings)
    {
        // Settings are normalized before anything reads them. Attach then rebinds each bus with
        // its change callbacks suppressed, so loading does not raise Changed.
        settings.Normalize();
        Settings = settings;
        foreach (var b in Buses)
            b.Attach(settings.Bus(b.Id));
        // The engine must reload first, because RebuildInputs builds the input view models from
        // Engine.Inputs.
        Engine.Reload(settings);
        RebuildInputs();
    }

    /// <summary>Saída do mestre (dispositivo de áudio do sistema) — escolhida no áudio das configurações.</summary>
    public void SetMasterDevice(string? device)
    {
        var bus = Settings.Bus(AudioBusId.Master);
        // The early return happens only when the device matches, ignoring case, and the master has
        // no output error. A master whose output failed is reapplied even with the same device.
        if (string.Equals(bus.OutputDevice, device, StringComparison.OrdinalIgnoreCase)
            && Engine.OutputError(AudioBusId.Master) is null)
            return; // nada mudou (evita recriação na troca de abas, que recria a visão)
        // Blank or whitespace names are stored as null.
        bus.OutputDevice = string.IsNullOrWhiteSpace(device) ? null : device;
        // Attach refreshes the master view model without running its OnOutputDeviceChanged, so the
        // engine output is applied once here and Changed is not raised.
        Buses.FirstOrDefault(b => b.Id == AudioBusId.Master)?.Attach(bus);
        Engine.ApplyBusOutput(AudioBusId.Master);
    }

    public void AddInput(AudioEndpointInfo endpoint)
    {
        // A new input takes its name and device from the endpoint and gets one enabled send to
        // Master. A stereo endpoint maps to channels 0 and 1 ("ch 1/2"); a single-channel endpoint
        // gets right = -1, shown as "ch 1 (mono)".
        var input = new AudioInputSettings
        {
            Name = endpoint.Name,
            DeviceName = endpoint.Name,
            Loopback = !endpoint.IsCapture, // dispositivo de saída → captura por loopback
            Sends = { new AudioSend { Bus = AudioBusId.Master, Enabled = true, LeftChannel = 0,
                RightChannel = endpoint.Channels > 1 ? 1 : -1 } },
        };
        Settings.Inputs.Add(input);
        // Reload lets the engine create the runtime input that RebuildInputs then wraps, so the
        // order of these calls matters.
        Engine.Reload(Settings);
        RebuildInputs();
        Changed?.Invoke();
    }

    public void RemoveInput(InputViewModel input)
    {
        // Removing the program input is ignored silently, and Changed is not raised.
        if (input.Settings.IsProgram) return; // o PGM é fixo
        Settings.Inputs.Remove(input.Settings);
        Engine.Reload(Settings);
        RebuildInputs();
        Changed?.Invoke();
    }

    /// <summary>
    /// BusViewModel calls this when a bus output device is edited. It reapplies that bus's engine
    /// output and marks the project changed.
    /// </summary>
    internal void BusOutputChanged(AudioBusId id)
    {
        Engine.ApplyBusOutput(id);
        Changed?.Invoke();
    }

    internal void MarkChanged() => Changed?.Invoke();

    private void RebuildInputs()
    {
        // Every InputViewModel is replaced, so references held to the old ones no longer track the
        // engine.
        Inputs.Clear();
        foreach (var runtime in Engine.Inputs)
            Inputs.Add(new InputViewModel(this, runtime));
    }

    /// <summary>
    /// Setting Peak raises property-change notifications, which is what moves the meters in the UI.
    /// </summary>
    private void UpdateMeters()
    {
        foreach (var b in Buses)
            b.Peak = Engine.BusPeak(b.Id);
        foreach (var i in Inputs)
            i.Peak = i.Runtime.Peak;
    }

    public void Dispose()
    {
        // The timer stops before the engine is disposed, so no tick reads a disposed engine.
        _meters.Stop();
        Engine.Dispose();
    }
}

// ----- view-models de fatias ------------------------------------------------------------------

/// <summary>Barramento na UI: volume, mudo, saída e medidor.</summary>
public sealed partial class BusViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly AudioMixerViewModel _owner;
    /// <summary>
    /// This is the settings object that edits are written into. It starts as a private default and
    /// is replaced by each Attach.
    /// </summary>
    private AudioBusSettings _s;
    /// <summary>
    /// While this is true, the change hooks skip writing back to the settings and notifying the
    /// owner.
    /// </summary>
    private bool _loading;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _volume = 1.0;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _mute;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string? _outputDevice;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private float _peak;

    public AudioBusId Id { get; }
    public string Name => AudioMixerViewModel.BusName(Id);
    public string VolumeText => AudioMixMath.ToDb(Volume);

    public BusViewModel(AudioMixerViewModel owner, AudioBusId id)
    {
        _owner = owner;
        Id = id;
        // The bus starts on its own default settings object with only the Id set.
        _s = new AudioBusSettings { Id = id };
        Attach(_s);
    }

    public void Attach(AudioBusSettings s)
    {
        _loading = true; // evita re-disparar as alterações ao carregar o estado salvo
        _s = s;
        Volume = s.Volume;
        Mute = s.Mute;
        OutputDevice = s.OutputDevice;
        _loading = false;
    }

    partial void OnVolumeChanged(double value)
    {
        // VolumeText is notified even while loading, so the dB text follows the loaded volume.
        OnPropertyChanged(nameof(VolumeText));
        if (_loading) return;
        _s.Volume = value;
        _owner.MarkChanged();
    }

    partial void OnMuteChanged(bool value)
    {
        if (_loading) return;
        _s.Mute = value;
        _owner.MarkChanged();
    }

    partial void OnOutputDeviceChanged(string? value)
    {
        if (_loading) return;
        // The empty device is stored as null. BusOutputChanged both reapplies the engine output
        // and raises Changed.
        _s.OutputDevice = string.IsNullOrWhiteSpace(value) ? null : value;
        _owner.BusOutputChanged(Id);
    }
}

/// <summary>Entrada de áudio na UI: nome, volume, mudo, medidor e os mapeamentos por barramento.</summary>
public sealed partial class InputViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly AudioMixerViewModel _owner;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _volume;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _mute;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private float _peak;

    public MixerInput Runtime { get; }
    public AudioInputSettings Settings { get; }
    public ObservableCollection<SendViewModel> Sends { get; } = new();
    public string Name => Settings.Name;
    public bool IsProgram => Settings.IsProgram;
    public bool CanRemove => !Settings.IsProgram;
    public string Detail => Settings.IsProgram
        ? "Áudio dos clipes no ar (interno)"
        : $"{(Settings.Loopback ? "Loopback · " : "")}{Runtime.Channels} canais";
    public string? Error => Runtime.Error;
    public string VolumeText => AudioMixMath.ToDb(Volume);

    public InputViewModel(AudioMixerViewModel owner, MixerInput runtime)
    {
        _owner = owner;
        Runtime = runtime;
        Settings = runtime.Settings;
        // Fields are set directly so construction does not trigger MarkChanged.
        _volume = Settings.Volume;
        _mute = Settings.Mute;
        // One send is created per bus value, each limited to the runtime input's channel count.
        foreach (AudioBusId id in Enum.GetValues<AudioBusId>())
            Sends.Add(new SendViewModel(this, Settings.SendFor(id), runtime.Channels));
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Remove() => _owner.RemoveInput(this);

    public void Rename(string name)
    {
        // Blank names are ignored, and accepted names are trimmed before saving.
        if (string.IsNullOrWhiteSpace(name)) return;
        Settings.Name = name.Trim();
        OnPropertyChanged(nameof(Name));
        _owner.MarkChanged();
    }

    internal void SendChanged() => _owner.MarkChanged();

    /// <summary>
    /// There is no loading guard here: every volume change is written to the settings and marks the
    /// project changed.
    /// </summary>
    partial void OnVolumeChanged(double value)
    {
        Settings.Volume = value;
        OnPropertyChanged(nameof(VolumeText));
        _owner.MarkChanged();
    }

    partial void OnMuteChanged(bool value)
    {
        Settings.Mute = value;
        _owner.MarkChanged();
    }
}

/// <summary>Mapeamento de uma entrada em um barramento (o "patch de cabo" do mixer). Canais são 0-base.</summary>
public sealed partial class SendViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly InputViewModel _input;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _enabled;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _volume;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _left;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _right;

    public AudioSend Send { get; }
    public int Channels { get; }
    public AudioBusId Bus => Send.Bus;
    public string BusShort => Send.Bus switch
    {
        AudioBusId.Master => "M",
        AudioBusId.A => "A",
        AudioBusId.B => "B",
        _ => "C",
    };
    public string BusName => AudioMixerViewModel.BusName(Send.Bus);
    public IReadOnlyList<ChannelOption> ChannelOptions { get; }
    public IReadOnlyList<ChannelOption> RightOptions { get; }
    public string VolumeText => AudioMixMath.ToDb(Volume);
    /// <summary>
    /// Channels are shown 1-based: Left 0 with Right 1 gives "ch 1/2", and Right -1 gives "ch 1
    /// (mono)".
    /// </summary>
    public string PatchText => Right < 0 ? $"ch {Left + 1} (mono)" : $"ch {Left + 1}/{Right + 1}";

    public SendViewModel(InputViewModel input, AudioSend send, int channels)
    {
        _input = input;
        Send = send;
        // At least one channel is assumed, so a count of 0 still gives a single "Canal 1" option
        // and a valid clamp range.
        Channels = Math.Max(1, channels);
        _enabled = send.Enabled;
        _volume = send.Volume;
        // Left is kept within 0..Channels-1. Right keeps -1 for mono and is otherwise clamped, so
        // 3 on a 2-channel input becomes 1.
        _left = Math.Clamp(send.LeftChannel, 0, Channels - 1);
        _right = send.RightChannel < 0 ? -1 : Math.Clamp(send.RightChannel, 0, Channels - 1);
        ChannelOptions = Enumerable.Range(0, Channels).Select(i => new ChannelOption(i, $"Canal {i + 1}")).ToList();
        // The right-channel list begins with the -1 mono entry, followed by the same channel
        // options as the left.
        RightOptions = new[] { new ChannelOption(-1, "= esquerdo (mono)") }.Concat(ChannelOptions).ToList();
    }

    /// <summary>
    /// Each edit writes straight into the shared AudioSend, then raises the owner's Changed through
    /// the input.
    /// </summary>
    partial void OnEnabledChanged(bool value) { Send.Enabled = value; _input.SendChanged(); }
    partial void OnVolumeChanged(double value) { Send.Volume = value; OnPropertyChanged(nameof(VolumeText)); _input.SendChanged(); }
    partial void OnLeftChanged(int value) { Send.LeftChannel = value; OnPropertyChanged(nameof(PatchText)); _input.SendChanged(); }
    partial void OnRightChanged(int value) { Send.RightChannel = value; OnPropertyChanged(nameof(PatchText)); _input.SendChanged(); }
}
