/*
 * Plays a composition by building one LayerRuntime per layer of the MediaItem and starting their
 * decoders, receivers and painters together. An array snapshot of the observable Layers collection
 * is kept in step with it for per-frame reads. One layer is picked as the timing layer. A 100 ms
 * background timer copies that layer's position and duration into bindable properties, enforces
 * the IN/OUT trim and raises Ended once at the end. Gain is worked out from input gain, fade gain,
 * mute and AudioOn and pushed to every layer feed, with non-source layers held at zero. Layers can
 * be added, removed, moved or rebuilt while running, and Retire stops everything and hands back a
 * release action that runs once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Capture;
using RalvaNo.Media.Ndi;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>
/// Reproduz uma composição: várias camadas (vídeo/imagem/cor/NDI) empilhadas e um
/// áudio de programa.
/// </summary>
public sealed partial class CompositeRenderer : ObservableObject, IDisposable
{
    /// <summary>
    /// Handed to decoders, receivers and painters. Audio Ended and test card callbacks are posted
    /// back through it, so OnTimingEnded and Source updates run on this dispatcher's thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Fires UpdateTimes every 100 ms. It is started by Start and stopped only by Retire, so
    /// positions and trim checks keep running while paused.
    /// </summary>
    private readonly DispatcherTimer _tick;
    private readonly bool _publishBitmaps;
    /// <summary>
    /// Layer whose clock drives PositionMs, DurationMs, LivePositionMs and Ended. It is null when
    /// no File or Audio layer has a decoder, and PickTimingLayer reassigns it after every
    /// structural change.
    /// </summary>
    private LayerRuntime? _timing;
    /// <summary>
    /// Makes Start a no-op when repeated and tells AddLayer and ReplaceLayer to start new layers at
    /// once. Retire clears it.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set when Ended fires so it fires only once per run, and makes Resume restart from the IN
    /// point. Seek and Resume clear it.
    /// </summary>
    private bool _endedRaised;
    /// <summary>
    /// Renderer-wide loop, ORed with each layer's own Loop. It also makes the OUT point wrap back
    /// to IN instead of ending.
    /// </summary>
    private bool _loop;
    /// <summary>
    /// Trim window in ms, where 0 leaves that side open. It is enforced only when HoldsTrim is
    /// true.
    /// </summary>
    private long _trimStartMs;
    private long _trimEndMs;
    /// <summary>
    /// True once playback has reached the IN point, so a later jump back before IN, such as a
    /// decoder looping to 0, is detected and sent back to IN.
    /// </summary>
    private bool _passedIn;
    private bool _muted;
    /// <summary>
    /// When true, the fade gain is left out of the gain product.
    /// </summary>
    private bool _audioOn;

    /// <summary>
    /// Copied from the timing layer on each tick, and 0 when there is no timing layer.
    /// </summary>
    [ObservableProperty]
    private long _positionMs;

    [ObservableProperty]
    private long _durationMs;

    /// <summary>
    /// Set by Start and Resume, cleared by Pause and OnTimingEnded. EnforceTrim does nothing while
    /// it is false.
    /// </summary>
    [ObservableProperty]
    private bool _isPlaying;

    /// <summary>
    /// The setter re-applies gain to every feed immediately.
    /// </summary>
    public bool AudioOn { get => _audioOn; set { _audioOn = value; ApplyGain(); } }
    /// <summary>
    /// Held in 0..2 by SetInputGain. It also scales AudioPeak.
    /// </summary>
    private float _inputGain = 1f;
    /// <summary>
    /// Held in 0..1.5 by SetVolume or SetFadeGain.
    /// </summary>
    private float _fadeGain = 1f;

    /// <summary>
    /// Stacking order, with index 0 at the bottom. Every change rebuilds LayerSnapshot through
    /// OnLayersChanged.
    /// </summary>
    public ObservableCollection<LayerRuntime> Layers { get; } = new();

    /// <summary>Instantâneo das camadas pra varrer a cada frame sem enumerar a coleção.</summary>
    public LayerRuntime[] LayerSnapshot { get; private set; } = Array.Empty<LayerRuntime>();

    /// <summary>
    /// Recria as camadas de timer quando <see cref="RalvaNo.App.ViewModels.TimerHub.Synced"/>
    /// troca o relógio de origem.
    /// </summary>
    public bool RelinkTimers { get; init; } = true;

    /// <summary>
    /// The runtime holds its item's IN/OUT itself (the grid's leased runtimes); a deck's player holds its own.
    /// </summary>
    public bool HoldsTrim { get; set; }

    /// <summary>
    /// The CollectionChanged handler is attached before the initial layers are added, so
    /// LayerSnapshot already holds all of them. Nothing plays until Start.
    /// </summary>
    public CompositeRenderer(MediaItem item, Dispatcher dispatcher, bool publishBitmaps = false)
    {
        Item = item;
        _dispatcher = dispatcher;
        _publishBitmaps = publishBitmaps;
        Layers.CollectionChanged += OnLayersChanged;

        foreach (CompositeLayer def in item.Layers)
            Layers.Add(CreateRuntime(def));
        // Runs after every layer exists because it takes the first match in stacking order.
        PickTimingLayer();

        _tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _tick.Tick += (_, _) => UpdateTimes();
    }

    public MediaItem Item { get; }

    public bool HasTiming => _timing != null;

    /// <summary>Posição viva em ms, lida direto do decoder de timing.</summary>
    public long LivePositionMs
    {
        get
        {
            // Copied to a local so the null check and the reads use the same layer even if _timing
            // is reassigned meanwhile.
            LayerRuntime? rt = _timing;
            if (rt != null)
            {
                // The audio clock comes first because file video follows it through ExternalClock.
                // Negatives become 0 and fractions truncate, so 12.3456 s gives 12345 ms. Without
                // decoders it falls back to the last ticked PositionMs.
                ClipAudioDecoder? a = rt.Audio;
                if (a != null) return (long)(Math.Max(0, a.PositionSeconds) * 1000d);
                var v = rt.Decoder;
                if (v != null) return (long)(Math.Max(0, v.PositionSeconds) * 1000d);
            }
            return PositionMs;
        }
    }

    /// <summary>
    /// False whenever a timing layer exists. Otherwise it is true if any layer's declared kind is
    /// Ndi or Capture, including Capture layers that CreateRuntime decodes as files.
    /// </summary>
    public bool IsLive
    {
        get
        {
            if (_timing != null) return false;
            return Layers.Any(l => l.Definition.Kind is LayerSourceKind.Ndi or LayerSourceKind.Capture);
        }
    }

    /// <summary>Feeds de áudio de todas as camadas que têm áudio.</summary>
    public IEnumerable<IClipAudio> AudioDecoders => LayerSnapshot.Select(l => l.AudioFeed).Where(a => a != null)!;

    /// <summary>
    /// Feeds de áudio das camadas que são fonte de áudio, cada um com o ganho dado.
    /// </summary>
    public IReadOnlyList<(IClipAudio Feed, float Gain)> SoloFeeds(float gain)
    {
        // The negated comparison also rejects NaN, so zero, negative and NaN gains all return an
        // empty list.
        if (!(gain > 0f)) return Array.Empty<(IClipAudio, float)>();
        var list = new List<(IClipAudio, float)>(1);
        foreach (LayerRuntime l in LayerSnapshot)
        {
            // Only layers marked as audio sources contribute, and layers without a feed are
            // skipped.
            if (!l.Definition.IsAudioSource) continue;
            IClipAudio? f = l.AudioFeed;
            if (f != null) list.Add((f, gain));
        }
        return list;
    }

    /// <summary>Fim do timing (vídeo ou áudio, trim respeitado).</summary>
    public event Action? Ended;

    /// <summary>
    /// The array is replaced rather than changed in place, so code still looping over the previous
    /// array is unaffected.
    /// </summary>
    private void OnLayersChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => LayerSnapshot = Layers.ToArray();

    /// <summary>
    /// Starts layers in stacking order, then the tick timer. Later calls do nothing until Retire
    /// clears _started.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        foreach (LayerRuntime rt in Layers) StartLayer(rt);
        IsPlaying = true;
        _tick.Start();
    }

    /// <summary>
    /// Pauses only file and audio decoders. NDI, screen, test card and timer layers keep running,
    /// and so does the tick timer.
    /// </summary>
    public void Pause()
    {
        foreach (LayerRuntime rt in Layers)
        {
            rt.Audio?.Pause();
            rt.Decoder?.Pause();
        }
        IsPlaying = false;
    }

    /// <summary>Parado, mas ainda no fim — o próximo Play volta ao início em vez de retomar a cauda.</summary>
    public bool IsEnded => _endedRaised;

    /// <summary>
    /// After the end has been reached, it seeks to the trim start first (0 when untrimmed) so
    /// playback restarts instead of resuming at the tail.
    /// </summary>
    public void Resume()
    {
        if (_endedRaised) Seek(_trimStartMs);
        _endedRaised = false;
        foreach (LayerRuntime rt in Layers)
        {
            rt.Audio?.Resume();
            rt.Decoder?.Resume();
        }
        IsPlaying = true;
    }

    /// <summary>
    /// Clears the ended flag so Ended can fire again, then sends every audio and video decoder to
    /// the same second. For example, 1500 ms becomes 1.5 s, and negative values become 0.
    /// </summary>
    public void Seek(long ms)
    {
        _endedRaised = false;
        double sec = Math.Max(0, ms) / 1000.0;
        foreach (LayerRuntime rt in Layers)
        {
            rt.Audio?.Seek(sec);
            rt.Decoder?.Seek(sec);
        }
    }

    public void SetVolume(int volume, bool mute)
    {
        // Percent to multiplier after clamping to 0..150. For example, 80 gives 0.8 and 200 gives
        // 1.5.
        _fadeGain = Math.Clamp(volume, 0, 150) / 100f;
        ApplyGain();
    }

    /// <summary>Multiplicador 0..1.5 sobre o gain de áudio.</summary>
    public void SetFadeGain(float gain)
    {
        // NaN is mapped to 0 explicitly because Math.Clamp would return NaN unchanged.
        _fadeGain = float.IsNaN(gain) ? 0f : Math.Clamp(gain, 0f, 1.5f);
        ApplyGain();
    }

    public float FadeGain { get => _fadeGain; }

    public void SetInputGain(float gain, bool mute)
    {
        _inputGain = Math.Clamp(gain, 0f, 2f);
        _muted = mute;
        ApplyGain();
    }

    private void ApplyGain()
    {
        // With input 1.2 and fade 0.5, the gain is 0.6, or 1.2 when AudioOn is true, and 0 when
        // muted.
        float g = _muted ? 0f : _inputGain * (_audioOn ? 1f : _fadeGain);
        foreach (LayerRuntime rt in Layers)
        {
            IClipAudio? l = rt.AudioFeed;
            // Layers not marked as audio sources get 0, so only source layers reach the program
            // mix.
            if (l != null) l.Gain = rt.Definition.IsAudioSource ? g : 0f;
        }
    }

    /// <summary>Pico do áudio de programa (para o medidor).</summary>
    public float AudioPeak
    {
        // Takes the highest peak among source feeds and scales it by input gain only, not by fade.
        // Peaks of 0.4 and 0.7 with input 1.5 give 1.05.
        get
        {
            float peak = 0f;
            foreach (LayerRuntime rt in LayerSnapshot)
            {
                IClipAudio? l = rt.AudioFeed;
                if (l != null && rt.Definition.IsAudioSource && l.Peak > peak) peak = l.Peak;
            }
            return peak * _inputGain;
        }
    }

    public bool HasAudio => LayerSnapshot.Any(l => l.AudioFeed != null && l.Definition.IsAudioSource);

    /// <summary>
    /// Negatives become 0, which means open. Clearing _passedIn means the new IN point must be
    /// reached again before jumps back before it are corrected.
    /// </summary>
    public void SetTrim(long startMs, long endMs)
    {
        _trimStartMs = Math.Max(0, startMs);
        _trimEndMs = Math.Max(0, endMs);
        _passedIn = false;
    }

    /// <summary>
    /// Applies only to video and Audio layers. A layer's own Loop stays on even when loop is false.
    /// </summary>
    public void SetLoop(bool loop)
    {
        _loop = loop;
        foreach (LayerRuntime rt in Layers)
        {
            if (rt.Definition.IsVideo || rt.Definition.Kind == LayerSourceKind.Audio)
            {
                bool l = loop || rt.Definition.Loop;
                if (rt.Decoder != null) rt.Decoder.Loop = l;
                if (rt.Audio != null) rt.Audio.Loop = l;
            }
        }
    }

    // ---------- edição (modo Mosaico) ----------

    /// <summary>Acrescenta uma camada no topo durante a execução.</summary>
    public LayerRuntime AddLayer(CompositeLayer def)
    {
        // Appended, so it lands on top. It starts immediately only if the renderer is running, and
        // it becomes the timing layer only if no earlier layer qualifies.
        LayerRuntime rt = CreateRuntime(def);
        Layers.Add(rt);
        if (_started) StartLayer(rt);
        PickTimingLayer();
        return rt;
    }

    public void RemoveLayer(LayerRuntime rt)
    {
        // Removed before disposal so the snapshot drops it first. If it was the timing layer,
        // PickTimingLayer then chooses another or null.
        Layers.Remove(rt);
        rt.Dispose();
        PickTimingLayer();
    }

    /// <summary>Move a camada para outro índice (0 = embaixo). No modo Mosaico os
    /// decoders já estão rodando, então reordenar pela coleção é direto — sem
    /// reconstruir nem engasgar o vídeo.</summary>
    public void MoveLayer(LayerRuntime rt, int newIndex)
    {
        int old = Layers.IndexOf(rt);
        if (old < 0) return;
        // Out-of-range targets are clamped. With 5 layers, index 9 becomes 4 and -2 becomes 0.
        newIndex = Math.Clamp(newIndex, 0, Layers.Count - 1);
        if (newIndex != old) Layers.Move(old, newIndex);
    }

    /// <summary>Recria o runtime de uma camada mantendo sua posição na pilha.</summary>
    public LayerRuntime ReplaceLayer(LayerRuntime rt)
    {
        // The old runtime is disposed before the new one is built from the same Definition. If the
        // layer is no longer in the collection, the fresh one is appended on top.
        int index = Layers.IndexOf(rt);
        rt.Dispose();
        LayerRuntime fresh = CreateRuntime(rt.Definition);
        if (index >= 0) Layers[index] = fresh;
        else Layers.Add(fresh);
        if (_started) StartLayer(fresh);
        PickTimingLayer();
        return fresh;
    }

    // ---------- runtime ----------

    private bool _timersHooked;

    /// <summary>
    /// Subscribes at most once to the static hub event. That static event keeps a reference to this
    /// renderer until Retire unsubscribes.
    /// </summary>
    private void HookTimers()
    {
        if (_timersHooked) return;
        _timersHooked = true;
        RalvaNo.App.ViewModels.TimerHub.Synced += OnTimersSynced;
    }

    /// <summary>Recria as camadas de timer cujo relógio foi trocado no hub.</summary>
    private void OnTimersSynced()
    {
        if (!RelinkTimers) return;
        // Iterates a copy because ReplaceLayer assigns into Layers during the loop.
        foreach (LayerRuntime rt in Layers.ToList())
        {
            if (!rt.Definition.IsTimer) continue;
            var fresh = RalvaNo.App.ViewModels.TimerHub.Find(rt.Definition);
            // A layer is rebuilt only when the hub now returns a different timer object than the
            // one it holds.
            if (fresh != null && !ReferenceEquals(fresh, rt.Timer)) ReplaceLayer(rt);
        }
    }

    /// <summary>
    /// Painter layers repaint themselves. Color layers re-read Source so an edited color takes
    /// effect. Other kinds are left unchanged.
    /// </summary>
    public void Invalidate(LayerRuntime rt)
    {
        if (rt.Painter != null)
        {
            rt.Painter.Invalidate();
            return;
        }
        if (rt.Definition.Kind == LayerSourceKind.Color)
        {
            rt.ColorBrush = ParseBrush(rt.Definition.Source);
            rt.StaticFrame = StaticFrames.SolidColor(((SolidColorBrush)rt.ColorBrush).Color);
        }
    }

    /// <summary>
    /// Any exception while building a layer becomes rt.Error. A bad source therefore yields a layer
    /// carrying an error instead of failing the constructor or AddLayer.
    /// </summary>
    private LayerRuntime CreateRuntime(CompositeLayer def)
    {
        var rt = new LayerRuntime(def);

        // Slate de sincronismo: quadro estático com o nome do item (e da camada, se diferente).
        if (RalvaNo.Core.Sync.SyncSlate.IsSlate(def.Source))
        {
            // Item "Show" with layer "Cam" gives "Show · Cam". An empty layer name, or one equal
            // to the item name, gives just "Show".
            string tag = string.IsNullOrEmpty(def.Name) || def.Name == Item.Name
                ? Item.Name
                : Item.Name + " · " + def.Name;
            rt.StaticFrame = StaticFrames.Slate(def.Source, tag);
            rt.SourceWidth = (int)CompositeCanvas.Width;
            rt.SourceHeight = (int)CompositeCanvas.Height;
            return rt;
        }

        try
        {
            // Captura de tela com endereço que não é de tela é tratada como vídeo.
            LayerSourceKind kind = def.Kind;
            // Only addresses that ScreenCaptureSource does not recognize as screens are rerouted
            // to the File branch. Definition.Kind keeps its Capture value.
            if (kind == LayerSourceKind.Capture && !ScreenCaptureSource.IsScreenUrl(def.Source))
                kind = LayerSourceKind.File;

            switch (kind)
            {
                case LayerSourceKind.Image:
                    LoadImage(rt, def.Source);
                    break;
                case LayerSourceKind.Color:
                    rt.ColorBrush = ParseBrush(def.Source);
                    rt.StaticFrame = StaticFrames.SolidColor(((SolidColorBrush)rt.ColorBrush).Color);
                    break;
                case LayerSourceKind.Pattern:
                    if (TestCard.IsCard(def))
                    {
                        rt.TestCard = new TestCardFrames(
                            (int)CompositeCanvas.Width, (int)CompositeCanvas.Height,
                            still => _dispatcher.BeginInvoke(() => rt.Source = still));
                        rt.StaticFrame = rt.TestCard.Slot;
                        rt.SourceWidth = rt.TestCard.Card.Width;
                        rt.SourceHeight = rt.TestCard.Card.Height;
                    }
                    else
                    {
                        rt.StaticFrame = StaticFrames.Pattern();
                        rt.SourceWidth = (int)CompositeCanvas.Width;
                        rt.SourceHeight = (int)CompositeCanvas.Height;
                    }
                    break;
                case LayerSourceKind.Timer:
                    HookTimers();
                    // The timer is fetched from the hub by definition and item name, so
                    // OnTimersSynced can later compare it by reference.
                    rt.Timer = TimerHub.Get(def, Item.Name);
                    rt.Painter = new TimerLayerPainter(def, rt.Timer, _dispatcher);
                    rt.StaticFrame = rt.Painter.Frame;
                    break;
                case LayerSourceKind.Text:
                    // Text layers reuse the timer painter with no timer attached.
                    rt.Painter = new TimerLayerPainter(def, null, _dispatcher);
                    rt.StaticFrame = rt.Painter.Frame;
                    break;
                case LayerSourceKind.Ndi:
                    // Without the runtime, no receiver is created, so the layer has only an error
                    // and no picture or sound.
                    if (!NdiRuntime.IsAvailable)
                    {
                        rt.Error = "Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.";
                    }
                    else
                    {
                        rt.Ndi = new NdiReceiver(def.Source, _dispatcher) { PublishBitmap = _publishBitmaps, ReceiveAudio = true };
                        rt.Ndi.BitmapChanged += b =>
                        {
                            rt.Source = b;
                            if (b != null) { rt.SourceWidth = b.PixelWidth; rt.SourceHeight = b.PixelHeight; }
                        };
                        rt.Ndi.StatusChanged += s => rt.Error = s;
                        // Seeds the error with the receiver's current status before any
                        // StatusChanged arrives.
                        rt.Error = rt.Ndi.Status;
                    }
                    break;
                case LayerSourceKind.Capture:
                    rt.Screen = ScreenCaptureSource.Parse(def.Source, _dispatcher);
                    rt.Screen.PublishBitmap = _publishBitmaps;
                    rt.Screen.BitmapChanged += b =>
                    {
                        rt.Source = b;
                        if (b != null) { rt.SourceWidth = b.PixelWidth; rt.SourceHeight = b.PixelHeight; }
                    };
                    rt.Screen.ErrorChanged += msg => rt.Error = msg;
                    break;
                case LayerSourceKind.Audio:
                    // Uses the same gain formula as ApplyGain, so the new feed matches current
                    // settings before any later ApplyGain.
                    rt.Audio = new ClipAudioDecoder(def.Source, def.Loop || _loop)
                    {
                        Gain = def.IsAudioSource && !_muted ? _inputGain * (_audioOn ? 1f : _fadeGain) : 0f
                    };
                    // Ended is posted to the dispatcher and acts only if this layer is still the
                    // timing layer when the post runs.
                    rt.Audio.Ended += () => _dispatcher.BeginInvoke(() => { if (ReferenceEquals(_timing, rt)) OnTimingEnded(); });
                    break;
                case LayerSourceKind.File:
                    // A Capture layer whose address is not a screen was turned into File above; if
                    // that address can be shared, one decoder is acquired for every holder and
                    // this layer must not pause it on retire.
                    if (def.Kind == LayerSourceKind.Capture && LiveSources.IsShareable(def.Source))
                    {
                        rt.Decoder = LiveSources.Acquire(def.Source, _dispatcher, _publishBitmaps);
                        rt.SharedDecoder = true;
                        rt.SharedBitmap = _publishBitmaps;
                        // A shared decoder may already have a bitmap whose BitmapChanged fired
                        // before these handlers are attached, so it is taken now.
                        WriteableBitmap? shared = rt.Decoder.Bitmap;
                        if (shared != null)
                        {
                            rt.Source = shared;
                            rt.SourceWidth = shared.PixelWidth; rt.SourceHeight = shared.PixelHeight;
                        }
                    }
                    else
                    {
                        rt.Decoder = new LayerVideoDecoder(def.Source, _dispatcher, def.Loop || _loop) { PublishBitmap = _publishBitmaps };
                    }
                    Action<WriteableBitmap?> onBitmap = b =>
                    {
                        rt.Source = b;
                        if (b != null) { rt.SourceWidth = b.PixelWidth; rt.SourceHeight = b.PixelHeight; }
                    };
                    Action<string> onError = msg => rt.Error = msg;
                    rt.Decoder.BitmapChanged += onBitmap;
                    rt.Decoder.Error += onError;
                    LayerVideoDecoder dec = rt.Decoder;
                    // Captures this decoder in dec so the handlers are removed from this exact
                    // instance.
                    rt.Unhook = () => { dec.BitmapChanged -= onBitmap; dec.Error -= onError; };
                    // Only true File layers get a separate audio decoder. Rerouted Capture
                    // addresses play video alone.
                    if (def.Kind == LayerSourceKind.File)
                    {
                        rt.Audio = new ClipAudioDecoder(def.Source, def.Loop || _loop)
                        {
                            Gain = def.IsAudioSource && !_muted ? _inputGain * (_audioOn ? 1f : _fadeGain) : 0f
                        };
                        rt.Audio.Ended += () => _dispatcher.BeginInvoke(() => { if (ReferenceEquals(_timing, rt)) OnTimingEnded(); });
                        // O vídeo segue o relógio do próprio áudio.
                        ClipAudioDecoder audio = rt.Audio;
                        // The video paces itself by the audio decoder's position, which keeps
                        // picture and sound aligned.
                        rt.Decoder.ExternalClock = () => audio.PositionSeconds;
                    }
                    // This ends playback by video only when there is no audio that will signal the
                    // end itself. Otherwise the audio Ended handler covers it.
                    rt.Decoder.Ended += () =>
                    {
                        if (!ReferenceEquals(_timing, rt)) return;
                        // Só encerra pelo vídeo quando não há áudio que marque o fim.
                        if (rt.Audio == null || !rt.Audio.HasAudio) OnTimingEnded();
                    };
                    break;
            }
        }
        catch (Exception ex)
        {
            rt.Error = ex.Message;
        }
        return rt;
    }

    /// <summary>
    /// Starts audio, NDI, screen and then video. If one throws, the later starts in this block are
    /// skipped and the message goes to rt.Error.
    /// </summary>
    private void StartLayer(LayerRuntime rt)
    {
        try
        {
            rt.Audio?.Start();
            rt.Ndi?.Start();
            // Áudio do NDI também mistura no programa.
            LiveAudioFeed? nAudio = rt.Ndi?.Audio;
            // The NDI audio feed gets the same gain product, so it mixes into the program at the
            // current level.
            if (nAudio != null) nAudio.Gain = rt.Definition.IsAudioSource && !_muted ? _inputGain * (_audioOn ? 1f : _fadeGain) : 0f;
            rt.Screen?.Start();
            rt.Decoder?.Start();
        }
        catch (Exception ex)
        {
            rt.Error = ex.Message;
        }
    }

    private void PickTimingLayer()
    {
        // Priority order: a File or Audio layer that is an audio source with audio, then a File
        // layer with video, then any Audio layer. For [Image, File, Audio source], the Audio layer
        // wins. If that Audio layer is not a source, the File layer wins.
        _timing = Layers.FirstOrDefault(l => (l.Definition.Kind is LayerSourceKind.File or LayerSourceKind.Audio)
                                             && l.Definition.IsAudioSource && l.Audio != null)
                  ?? Layers.FirstOrDefault(l => l.Definition.Kind == LayerSourceKind.File && l.Decoder != null)
                  ?? Layers.FirstOrDefault(l => l.Definition.Kind == LayerSourceKind.Audio && l.Audio != null);
        // Raised on every pick, since HasTiming is computed and has no setter of its own.
        OnPropertyChanged(nameof(HasTiming));
    }

    private void OnTimingEnded()
    {
        if (_endedRaised) return;
        _endedRaised = true;
        IsPlaying = false;
        Ended?.Invoke();
    }

    /// <summary>
    /// With no timing layer, both times drop to 0 and trim is not checked.
    /// </summary>
    private void UpdateTimes()
    {
        if (_timing == null)
        {
            DurationMs = 0;
            PositionMs = 0;
            return;
        }

        ClipAudioDecoder? a = _timing.Audio;
        if (a != null)
        {
            // A duration of 0 from the audio decoder falls back to the video decoder's duration,
            // or to 0.
            double dur = a.DurationSeconds > 0 ? a.DurationSeconds : _timing.Decoder?.DurationSeconds ?? 0;
            DurationMs = (long)(dur * 1000);
            PositionMs = (long)(Math.Max(0, a.PositionSeconds) * 1000);
            // The audio error is copied only when the layer has no error of its own yet.
            if (!string.IsNullOrEmpty(a.Error) && _timing.Error == null) _timing.Error = a.Error;
            // EOF do áudio chega por Ended.
        }
        else if (_timing.Decoder is { } v)
        {
            DurationMs = (long)(v.DurationSeconds * 1000);
            PositionMs = (long)(v.PositionSeconds * 1000);
        }

        EnforceTrim();
    }

    private void EnforceTrim()
    {
        // Trim only applies while playing, on a runtime that holds its own window.
        if (!IsPlaying || !HoldsTrim) return;
        // With both ends at 0 there is no window to enforce.
        if (_trimStartMs <= 0 && _trimEndMs <= 0) return;

        if (_trimStartMs > 0)
        {
            if (PositionMs >= _trimStartMs) _passedIn = true;
            else if (_passedIn && PositionMs < _trimStartMs - 400) { Seek(_trimStartMs); return; }
        }
        // OUT reached: looping seeks to IN and requires IN to be passed again. Otherwise it pauses
        // and raises Ended. For example, with IN 0, OUT 30000 and looping, any tick at or past
        // 30000 seeks to 0.
        if (_trimEndMs > 0 && PositionMs >= _trimEndMs)
        {
            if (_loop)
            {
                Seek(_trimStartMs);
                _passedIn = false;
            }
            else
            {
                Pause();
                OnTimingEnded();
            }
        }
    }

    private static SolidColorBrush ParseBrush(string hex)
    {
        SolidColorBrush brush;
        // Accepts any string ColorConverter understands. Anything unparseable gives black, and the
        // brush is frozen.
        try { brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { brush = new SolidColorBrush(Colors.Black); }
        brush.Freeze();
        return brush;
    }

    private static void LoadImage(LayerRuntime rt, string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, and Freeze lets the bitmap be used from
        // other threads. A relative path makes the Uri constructor throw, which CreateRuntime
        // turns into rt.Error.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bmp.UriSource = new Uri(path);
        bmp.EndInit();
        bmp.Freeze();
        rt.Source = bmp;
        rt.SourceWidth = bmp.PixelWidth;
        rt.SourceHeight = bmp.PixelHeight;
        rt.StaticFrame = StaticFrames.FromBitmap(bmp);
    }

    /// <summary>
    /// Retires and runs the release action straight away.
    /// </summary>
    public void Dispose()
        => Retire().Invoke();

    /// <summary>Para de vez, esvazia as camadas e devolve a ação que libera os
    /// recursos delas; a ação roda uma vez só.</summary>
    public Action Retire()
    {
        // Stops ticking and clears _started so a later AddLayer does not start layers.
        _tick.Stop();
        _started = false;
        if (_timersHooked)
        {
            // Removes the static hub subscription so the hub no longer reaches this renderer.
            RalvaNo.App.ViewModels.TimerHub.Synced -= OnTimersSynced;
            _timersHooked = false;
        }
        LayerRuntime[] layers = Layers.ToArray();
        foreach (LayerRuntime rt in layers)
        {
            rt.Audio?.Pause();
            // Shared decoders keep running because their owner still uses them.
            if (!rt.SharedDecoder) rt.Decoder?.Pause();                         // o dono do decoder compartilhado continua
        }
        var blocking = new List<Action>(layers.Length);
        // Each layer's retire returns its own release action, and these are collected before
        // Layers is cleared, which empties LayerSnapshot.
        foreach (LayerRuntime rt in layers) blocking.Add(rt.Retire());
        Layers.Clear();
        // Uma vez só, mesmo que a ação seja chamada por mais de um caminho.
        var done = 0;
        return () =>
        {
            // Interlocked.Exchange lets only the first caller through, even across threads.
            if (Interlocked.Exchange(ref done, 1) != 0) return;
            // Exceptions are swallowed per layer so one failing release does not stop the rest.
            foreach (Action b in blocking) { try { b(); } catch { } }
        };
    }
}
