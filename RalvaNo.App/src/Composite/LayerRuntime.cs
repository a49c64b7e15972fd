using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.Core.Models;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Capture;
using RalvaNo.Media.Ndi;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

public sealed partial class LayerRuntime(CompositeLayer definition) : ObservableObject, IDisposable
{
    public CompositeLayer Definition { get; } = definition;

    [ObservableProperty] private ImageSource? _source;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private int _sourceWidth, _sourceHeight;

    public LayerVideoDecoder? Decoder { get; set; }
    /// <summary>The decoder is shared across cells (<see cref="LiveSources"/>): it is
    /// refcounted, this runtime hands it back instead of disposing it.</summary>
    public bool SharedDecoder { get; set; }
    public bool SharedBitmap { get; set; }
    public Action? Unhook { get; set; }
    public NdiReceiver? Ndi { get; set; }
    public RalvaNo.Media.Capture.ScreenCaptureSource? Screen { get; set; }
    public ClipAudioDecoder? Audio { get; set; }

    /// <summary>
    /// With no decoder, a non-audio layer counts as having video.
    /// </summary>
    public bool HasVideo => Definition.Kind != LayerSourceKind.Audio && (Decoder?.HasVideoStream ?? true);

    /// <summary>The audio for mixing: the layer's decoded audio, else the NDI receiver's.</summary>
    public IClipAudio? AudioFeed => (IClipAudio?)Audio ?? Ndi?.Audio;
    public System.Windows.Media.Brush? ColorBrush { get; set; }
    public RalvaNo.App.ViewModels.TimerViewModel? Timer { get; set; }
    public TimerLayerPainter? Painter { get; set; }
    public RalvaNo.Media.Video.FrameSlot? StaticFrame { get; set; }
    public TestCardFrames? TestCard { get; set; }

    public bool AutoFit { get; set; }

    /// <summary>
    /// A test card takes priority over every other source.
    /// </summary>
    public RalvaNo.Media.Video.FrameSlot? Frame => TestCard?.Frame()
        ?? (Decoder?.Frame ?? Ndi?.Frame ?? Screen?.Frame ?? StaticFrame);

    /// <summary>
    /// Runs the returned dispose at once.
    /// </summary>
    public void Dispose() => Retire()();

    /// <summary>Detaches the layer and hands back the dispose of what it owns, to be run
    /// later.</summary>
    public Action Retire()
    {
        Painter?.Dispose();
        Painter = null;
        TestCard?.Dispose();
        TestCard = null;
        // Unhooks events before the sources go away, so no callback reaches a half-torn layer.
        Unhook?.Invoke();
        Unhook = null;
        Source = null;
        var decoder = Decoder;
        // Captured now because the properties are cleared before the returned action runs.
        var shared = SharedDecoder;
        var sharedBitmap = SharedBitmap;
        var url = Definition.Source;
        var ndi = Ndi;
        var screen = Screen;
        var audio = Audio;
        Decoder = null;
        Ndi = null;
        Screen = null;
        Audio = null;
        // Nothing owned: a shared no-op avoids a closure.
        if (decoder is null && ndi is null && screen is null && audio is null) return static () => { };
        return () =>
        {
            if (decoder is not null)
            {
                // Shared decoders go back to LiveSources, which disposes on the last release and
                // drops bitmap publishing with the last bitmap user.
                if (shared) LiveSources.Release(url, decoder, sharedBitmap);
                else decoder.Dispose();
            }
            ndi?.Dispose();
            screen?.Dispose();
            audio?.Dispose();
        };
    }
}
