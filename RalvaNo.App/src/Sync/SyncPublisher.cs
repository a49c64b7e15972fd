using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Sync;

/// <summary>The live publish loop. Ticks at 20Hz while the server runs. The live state goes
/// out every tick. The document goes out once a change has settled (a dirty flag), plus a
/// slow keepalive. When the server is stopped the timer doesn't run at all.
///
/// All of this stays on the UI thread — it reads ViewModel/engine state and touches the
/// engine directly.</summary>
public sealed class SyncPublisher
{
    private readonly MainViewModel _main;
    private readonly SyncEngine _engine;
    private readonly SyncFileInfo _files;
    private readonly DispatcherTimer _tick;
    private readonly Stopwatch _clock = Stopwatch.StartNew();   // saves/edits between ticks coalesce onto the next tick
    private int _ticks;
    private double? _dirtySince;
    /// <summary>The last serialized document payload. An unforced publish whose payload
    /// is identical to it is not sent again.</summary>
    private string _lastDocJson = "";

    public SyncPublisher(MainViewModel main, SyncEngine engine, System.Windows.Threading.Dispatcher dispatcher)
    {
        _main = main;
        _engine = engine;
        // Wiring `KeyArrived` to `NoteLocalChange` means a newly computed key is treated like a
        // local edit. It is ignored while the server is stopped.
        _files = new SyncFileInfo(engine.Files, dispatcher) { KeyArrived = NoteLocalChange };
        _tick = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
        { Interval = TimeSpan.FromMilliseconds(50) };
        _tick.Tick += (_, _) => OnTick();
    }

    public bool IsRunning => _tick.IsEnabled;

    public void Start()
    {
        _tick.Start();
        PublishNow();                       // give late joiners something immediately
    }

    public void Stop()
    {
        _tick.Stop();
        // Clearing the flag stops a change made before the stop from being flushed by the next
        // event or tick after a restart.
        _dirtySince = null;
    }

    public void NoteLocalChange()
    {
        if (!_tick.IsEnabled) return;
        // `??=` keeps the time of the first change in a burst, so settling is measured from that
        // first change and later edits cannot push the send back. Changes made while stopped are
        // dropped.
        _dirtySince ??= _clock.Elapsed.TotalMilliseconds;
    }

    private void OnTick()
    {
        _ticks++;
        _engine.PublishLive(LiveStateBuilder.Capture(_main, _engine.Now));
        // Settle (30ms after the first change) coalesces a click-and-Save pair into one document
        // push; every tenth tick the document goes out as a keepalive. Byte-identical documents
        // are skipped at the sender.
        if (_dirtySince is { } since && _clock.Elapsed.TotalMilliseconds - since >= 30)
            PublishDocument();
        else if (_ticks % 10 == 0)
            PublishDocument();
    }

    /// <summary>Publish now (server start, or right after an edit that probably matters).</summary>
    public void PublishNow()
    {
        _engine.PublishLive(LiveStateBuilder.Capture(_main, _engine.Now));
        PublishDocument(force: true);
    }

    private void PublishDocument(bool force = false)
    {
        _dirtySince = null;
        _engine.PublishOperatorPrefs(OperatorPrefsBuilder.Capture(_main.AppSettings));
        var doc = SyncDocumentBuilder.Build(_main.Project, _main.SyncDocId, _engine.OutboundMap, _files.Info);
        var json = SyncJson.SerializeString(doc);
        // The dirty flag was already cleared above, so an edit that leaves the payload unchanged
        // stops triggering sends instead of re-firing every tick. A forced publish skips this
        // comparison and always sends.
        if (!force && json == _lastDocJson) return;   // prefs/probe re-enters
        _lastDocJson = json;
        // Required features are set before the document is published, so they match the document
        // being sent.
        _engine.SetRequiredFeatures(SyncFeatures.Required(_main.Project.Settings));
        _engine.PublishDocument(doc);
    }

    /// <summary>Events go out now — they're things people hear/see, ~50ms of "now" matters.</summary>
    public void PublishEvent(SyncEvent ev)
    {
        if (!_tick.IsEnabled) return;
        // A value of zero or below means no time was given, and the event is stamped with the
        // engine's current time.
        if (ev.At <= 0) ev.At = _engine.Now;
        // A pending document goes out before the event, so receivers never act on an event that
        // refers to state they have not yet received.
        if (_dirtySince != null) PublishDocument();   // keep state ahead of its own event
        _engine.PublishEvent(ev);
    }

    /// <summary>A composition event. Same dirty-flush as the transport events above, so a
    /// remote gesture is never ahead of a document change it reads.</summary>
    public void PublishCompositionEvent(CompositionEventBody ev)
    {
        if (!_tick.IsEnabled) return;
        if (ev.At <= 0) ev.At = _engine.Now;
        if (_dirtySince != null) PublishDocument();
        _engine.PublishCompositionEvent(ev);
    }
}

/// <summary>FileIndex plus a background fingerprint for new files — the file ref carries
/// no key until the key arrives, then a resend is triggered.</summary>
public sealed class SyncFileInfo
{
    private readonly FileIndex _index;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly System.Collections.Generic.HashSet<string> _computing = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.SemaphoreSlim _oneAtATime = new(1, 1);

    public SyncFileInfo(FileIndex index, System.Windows.Threading.Dispatcher dispatcher)
    { _index = index; _dispatcher = dispatcher; }

    public Action? KeyArrived { get; init; }

    public SyncFileRef? Info(string path)
    {
        if (SyncSlate.IsSlate(path)) return null;
        var st = MediaLocator.DefaultStat(path);
        if (st == null) return null;
        var (size, modified) = st.Value;
        var key = _index.KeyOf(path, size, modified);
        // `_computing.Add` returns false if a job for this path is already queued, so repeated
        // lookups start only one fingerprint job per path. The path is removed even when the
        // computation fails, so a later lookup tries again.
        if (key == null && _computing.Add(path))
            Task.Run(async () =>
            {
                // Fingerprints are computed one at a time, so a batch of new files queues up
                // instead of reading them all in parallel.
                await _oneAtATime.WaitAsync();
                string? computed = null;
                try { computed = FileKey.Compute(path); } catch { }
                finally { _oneAtATime.Release(); }
                // The result goes back through the dispatcher, so `_computing` and the index are
                // only changed on the UI thread, the same thread that calls `Info`.
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    _computing.Remove(path);
                    if (computed == null) return;
                    _index.Add(path, computed, size, modified);
                    // Through `KeyArrived`, this marks the document dirty, so the reference is
                    // resent with its key once the change settles.
                    KeyArrived?.Invoke();
                }));
            });
        return new SyncFileRef { Path = path, Size = size, ModifiedUtc = modified, Key = key };
    }
}

public static class OperatorPrefsBuilder
{
    public static OperatorPrefsBody Capture(RalvaNo.App.Services.AppSettings s) => new()
    {
        ShowRecordWarning = s.ShowRecordWarning,
        CheckForUpdates = s.CheckForUpdates,
        CompositionClickFires = s.CompositionClickFires,
        CompositionCellSize = s.CompositionCellSize,
        // Deterministic ordering so the dedupe comparison doesn't see a reorder as a change.
        Shortcuts = (s.Shortcuts ?? new()).OrderBy(p => p.Key, StringComparer.Ordinal)
                                          .ToDictionary(p => p.Key, p => p.Value),
    };
}

/// <summary>Playhead/state snapshot builder.</summary>
public static class LiveStateBuilder
{
    public static RalvaNo.Core.Sync.LiveState Capture(RalvaNo.App.ViewModels.MainViewModel vm, double now)
    {
        var sw = vm.Switcher;
        var s = new RalvaNo.Core.Sync.LiveState
        {
            At = now,
            Program = Deck(sw.Program, now, sw.Loop),
            Preview = Deck(sw.Preview, now, false),
            SelectedId = vm.SelectedItem?.Model.Id,
            FadedToBlack = sw.IsFadedToBlack,
            Transitioning = sw.IsTransitioning,
            MasterVolume = vm.Volume,
            MasterMute = vm.Mute,
            OutputActive = vm.IsOutputActive,
            AuxActive = vm.Aux.IsActive,
            ExtraAuxActive = vm.ActiveExtraAuxIds(),
            Recording = vm.Encoding.IsRecording,
        };
        s.Program.Idle = sw.IsProgramIdle;
        // An idle program deck sends no item id, even when a slot item is still assigned.
        if (sw.IsProgramIdle) s.Program.ItemId = null;
        foreach (var it in vm.Items)
        {
            var li = new LiveInput
            {
                ItemId = it.Model.Id,
                Overlay = it.IsOverlay,
                AudioOn = it.AudioOn,
                Volume = it.Volume,
                Muted = it.Muted,
                Playing = it.IsInputPlaying,
            };
            // Only inputs that no deck is using report their own position. A deck reports the
            // position of the input it is playing.
            if (it.DeckUsers == 0)
            {
                var rr = it.Runtime;
                if (rr is { HasTiming: true })
                {
                    li.PositionMs = rr.LivePositionMs;
                    li.SampledAt = now;
                }
            }
            // Inputs left entirely at their defaults are not sent.
            if (!li.IsDefault) s.Inputs.Add(li);
        }
        foreach (var t in vm.Timers)
            s.Timers.Add(new LiveTimer
            {
                LayerId = t.Id,
                Running = t.IsRunning,
                ElapsedMs = t.ElapsedMs,
                SampledAt = now,
                Visible = t.Visible,
            });
        foreach (var g in vm.Encoding.Streams)
            if (g.IsLive || g.IsReconnecting) s.LiveStreams.Add(g.Index);
        s.Composition = vm.Composition.CaptureLive(now);
        s.ProgramTestCard = vm.ProgramTestCard ? true : null;   // null keeps the wire lean
        return s;
    }

    private static LiveDeck Deck(RalvaNo.App.ViewModels.PlayerSlot slot, double now, bool loop) => new()
    {
        ItemId = slot.Item?.Model.Id,
        Playing = slot.IsPlaying,
        PositionMs = slot.Composite is { HasTiming: true } r ? r.LivePositionMs : slot.PositionMs,
        SampledAt = now,
        Loop = loop,
    };
}
