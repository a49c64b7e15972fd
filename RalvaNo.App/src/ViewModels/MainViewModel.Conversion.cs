/*
 * Implements the composition-host callbacks, decides for each item whether its playback runtime is
 * built now or left lazy for the grid engine, and runs ffmpeg conversions of inputs into the
 * project format. ApplyRuntimePolicyAll collects the grid's item ids once and applies the policy
 * to every item, refreshing overlays, deck audio and input formats only when some runtime instance
 * changed. A conversion goes StartConversion → ConversionJob events marshalled onto the dispatcher
 * → FinishConversion, which either swaps the source through ApplyConversion and ReplaceSource or
 * parks the plan in _pendingConversions. A one-second timer then retries parked plans until the
 * item leaves program. Running jobs live in _conversions keyed by item id, and probed colour
 * matrices are cached per path in _conversionMatrices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.App.CompositionMode;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Media.Probe;
using RalvaNo.Media.Streaming;
using RalvaNo.Media.Video;
using RalvaNo.App.Services;
using RalvaNo.App.Composite;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    // ICompositionHost: a modelo reaches the app only through these.
    List<MediaItemViewModel> ICompositionHost.AddPathsReturning(IEnumerable<string> paths)
        => AddPathsReturning(paths, intoGrid: true);
    /// <summary>
    /// Returns null for an unknown id or when CompositionRules does not give the item its own
    /// input. While the copy is being added, _incomingGridItems holds its id so that any
    /// GridItemIds call made meanwhile treats it as a grid item before a layer references it. The
    /// finally clears it even if adding throws.
    /// </summary>
    MediaItemViewModel? ICompositionHost.CopyInputForGrid(Guid itemId)
    {
        var source = Items.FirstOrDefault(i => i.Model.Id == itemId);
        if (source is null || !CompositionRules.CopiedWithOwnInput(source.Model)) return null;
        var copy = CompositionEdits.CopyOfInput(source.Model);
        _incomingGridItems = [copy.Id];
        try
        {
            Project.Items.Add(copy);
            var vm = new MediaItemViewModel(copy);
            Items.Add(vm);
            ProbeAsync(vm);
            MarkDirty();
            return vm;
        }
        finally { _incomingGridItems = null; }
    }
    /// <summary>
    /// Ignores items not in the list. Unloading the preview and clearing the selection first keeps
    /// neither pointing at an item that is no longer in the project.
    /// </summary>
    void ICompositionHost.RemoveItemFromProject(MediaItemViewModel item)
    {
        if (!Items.Contains(item)) return;
        if (ReferenceEquals(Switcher.Preview.Item, item)) Switcher.Preview.Unload();
        if (ReferenceEquals(SelectedItem, item)) SetSelectionQuietly(null);
        Items.Remove(item);
        Project.Items.Remove(item.Model);
        MarkDirty();
        StatusText = "Input removido do projeto: " + item.Name;
    }
    MediaItemViewModel? ICompositionHost.AddGenerator(MediaItem item) => AddLiveInput(item, place: false);
    /// <summary>
    /// An item counts as used outside the grid when it is an overlay, has audio on, is used by a
    /// deck, is shown alone on an aux output, or is the NextId of any other item.
    /// </summary>
    bool ICompositionHost.ItemUsedOutsideGrid(MediaItemViewModel item)
    {
        if (item.IsOverlay || item.AudioOn || item.DeckUsers > 0 || AuxShowsAlone(item.Model.Id)) return true;
        foreach (var other in Items)
            if (!ReferenceEquals(other, item) && other.Model.NextId == item.Model.Id) return true;
        return false;
    }
    bool ICompositionHost.Confirm(string title, string text)
        => MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    void ICompositionHost.SaveAppSettings() => SettingsService.Save(AppSettings);

    /// A modelo applied, or a gesture removed a layer/cell: the losers must stop playing.
    public void CompositionEdited()
    {
        Composition.ModelChanged();
        ApplyRuntimePolicyAll();
        MarkDirty();
    }

    /// Everything that is legitimately on screen right now: the loaded modelo, a grid being
    /// opened or cut over, or one whose preview/cut is still pending. Decided from the view's
    /// own knowledge, never from `compositionMode`.
    HashSet<Guid> GridItemIds()
    {
        var ids = new HashSet<Guid>();
        // Ids still being added count even before any layer lists them.
        if (_incomingGridItems is not null) ids.UnionWith(_incomingGridItems);
        // Once _policyGridSet is true, _policyGrid wins even when it is null. In that case only
        // the incoming ids are returned, and the project's saved composition is ignored.
        var grid = _policyGridSet ? _policyGrid : Project.Settings.Composition;
        if (grid is not null) foreach (var layer in grid.Layers)
            foreach (var cell in layer.Cells) ids.Add(cell.ItemId);
        return ids;
    }

    /// <summary>
    /// All conditions must hold. The setting must be on, the item must be in the grid and be
    /// timeline media, and it must have no other role: not an overlay, no audio, not playing, no
    /// deck user, not in _overlays, and not alone on an aux. Any single role forces an eager
    /// runtime.
    /// </summary>
    bool WantsLazyRuntime(MediaItemViewModel item, HashSet<Guid> gridItems) =>
        AppSettings.CompositionLazyRuntimes
        && gridItems.Contains(item.Model.Id)
        && CompositionRules.IsTimelineMedia(item.Model)
        && !item.IsOverlay && !item.AudioOn && !item.IsInputPlaying && item.DeckUsers == 0
        && !_overlays.Exists(o => ReferenceEquals(o.Item, item))
        && !AuxShowsAlone(item.Model.Id);

    /// <summary>
    /// Checks the main aux and then each extra aux, if there are any.
    /// </summary>
    bool AuxShowsAlone(Guid itemId)
    {
        var settings = Project.Settings;
        if (ShowsAlone(settings.Aux, itemId)) return true;
        if (settings.ExtraAux is { } extras)
            foreach (var aux in extras)
                if (ShowsAlone(aux, itemId)) return true;
        return false;
    }

    /// <summary>
    /// A null Program counts as not program. The aux shows the item alone only in Input mode with
    /// this exact InputId.
    /// </summary>
    static bool ShowsAlone(AuxOutputSettings a, Guid itemId) =>
        !(a.Program ?? false) && a.Mode == AuxOutputMode.Input && a.InputId == itemId;

    /// Make one item's runtime match its role. The private overload returns true when
    /// the item's runtime instance changed.
    public void ApplyRuntimePolicy(MediaItemViewModel item) => ApplyRuntimePolicy(item, GridItemIds());
    /// <summary>
    /// In the lazy case, a runtime still used by a deck or still playing is kept, so a lazy item
    /// can still hold one. The return value compares instances, so both a release and a creation
    /// report true.
    /// </summary>
    bool ApplyRuntimePolicy(MediaItemViewModel item, HashSet<Guid> gridItems)
    {
        var old = item.Runtime;
        bool lazy = WantsLazyRuntime(item, gridItems);
        item.LazyRuntime = lazy;
        if (lazy)
        {
            // The engine builds it from the modelo when the grid needs it.
            if (item.Runtime is not null && item.DeckUsers == 0 && !item.IsInputPlaying)
                item.ReleaseRuntime(Composition.Reaper);
        }
        else if (item.Runtime is null)
        {
            item.EnsureRuntime(_dispatcher, false);
            var runtime = item.Runtime;
            // Only a runtime that was just created is resumed here, and only when no deck holds
            // it.
            if (runtime is not null && item.IsOverlay && !item.IsInputPlaying && item.DeckUsers == 0)
            {
                // An overlay keeps playing, so a deactivated overlay resumes
                // instead of freezing on its last frame.
                item.IsInputPlaying = true;
                runtime.Resume();
            }
        }
        return !ReferenceEquals(old, item.Runtime);
    }

    public void ApplyRuntimePolicyAll()
    {
        var grid = GridItemIds();
        var recreated = false;
        // Iterates over a snapshot of Items. Because |= does not short-circuit, every item gets
        // its policy even after one reports a change.
        foreach (var item in Items.ToList()) recreated |= ApplyRuntimePolicy(item, grid);
        // Nothing that reads runtimes needs a refresh unless an instance was created or released.
        if (!recreated) return;
        RefreshOverlays();
        Switcher.RefreshDeckAudio();
        RefreshInputFormats();
    }

    /// <summary>
    /// Writing and deleting a zero-byte, uniquely named file tests whether the source folder
    /// accepts writes. Null means no override folder, and the plan then uses its own default
    /// location. A path with no directory yields an empty string, which Path.Combine treats as
    /// relative to the current directory.
    /// </summary>
    static string? ConversionFolder(MediaItemViewModel item)
    {
        // Write here when the source folder takes the file; fall back to the
        // recordings folder otherwise (read-only USB, etc.).
        var source = Path.GetDirectoryName(item.Path) ?? string.Empty;
        try
        {
            var probe = Path.Combine(source, $".ralvano-write-test-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return null;
        }
        catch
        {
            return Path.Combine(EncodingViewModel.DefaultRecordFolder, "Convertidos");
        }
    }

    /// <summary>
    /// A null plan means the file already matches the project format, as StartConversion reports.
    /// </summary>
    public ConversionPlan? ConversionPlanFor(MediaItemViewModel item, ConversionCodec codec)
        // In grid mode the copy carries its own framing; the file must converge on
        // the same source every copy settles on.
        => ProjectFormat.Plan(ConversionSource(item), OutputFrameRate, codec,
                              ConversionFolder(item), ColorMatrix(item.Path), null);

    /// <summary>
    /// Outside grid mode, or when there is no geometry, the model itself is planned. Otherwise a
    /// copy with its geometry cleared is planned, so the copy's framing is not baked into the file.
    /// </summary>
    MediaItem ConversionSource(MediaItemViewModel item)
    {
        if (!CompositionEnabled || item.Model.Geometry is null) return item.Model;
        var source = CompositionEdits.CopyOfInput(item.Model);
        source.Geometry = null;  // the plan's own crop still applies (ProjectFormat)
        return source;
    }

    /// The crop the conversion already applied: outside grid mode the converted file
    /// carries the plan's framing; in grid mode the copy keeps its own.
    InputGeometry? ConvertedGeometry(MediaItemViewModel item, ConversionPlan plan) =>
        !CompositionEnabled ? plan.Geometry : item.Model.Geometry;

    // ffprobe runs once per source; every copy and every conversion reads the same
    // matrix, so the conversion endpoint cannot cost a process per request.
    string? ColorMatrix(string path)
    {
        // An empty string in the cache means the probe found nothing, so a failed probe is not
        // rerun and maps back to null.
        if (_conversionMatrices.TryGetValue(path, out var known)) return known.Length == 0 ? null : known;
        string? matrix = null;
        try { matrix = RalvaNo.Media.Probe.MediaProbe.ColorMatrix(path); } catch { /* probe says nothing. */ }
        _conversionMatrices[path] = matrix ?? string.Empty;
        return matrix;
    }

    /// <summary>
    /// Returns null on any failure, for example a path with no resolvable root. StartConversion
    /// then skips the space check.
    /// </summary>
    public static long? FreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch { return null; }
    }

    /// <summary>
    /// Counts a running job and a finished file still waiting to be swapped in.
    /// </summary>
    public bool IsConverting(MediaItemViewModel item) => _conversions.ContainsKey(item.Model.Id) || _pendingConversions.ContainsKey(item.Model.Id);

    /// <summary>
    /// The keyframe interval is fps rounded, with a minimum of 1. For example, 29.97 gives 30, and
    /// 0.4 rounds to 0 and becomes 1.
    /// </summary>
    static IEnumerable<string> H264Encoder(ConversionPlan plan) =>
        // CRF 18 high profile, keyframe every second.
        new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-profile:v", "high", "-g", Math.Max(1, (int)Math.Round(plan.Fps)).ToString() };

    static void ConversionLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, "convert.log"),
                               $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { /* Logging never breaks the conversion itself. */ }
    }

    public void StartConversion(MediaItemViewModel item, ConversionCodec codec)
    {
        // Only a running job blocks a second start for the same item.
        if (_conversions.ContainsKey(item.Model.Id)) return;
        var plan = ConversionPlanFor(item, codec);
        if (plan is null) { StatusText = item.Name + " já está no formato do projeto."; return; }
        var ffmpeg = FfmpegLocator.Find(AppPaths.FFmpegDir);
        if (ffmpeg is null)
        {
            MessageBox.Show("ffmpeg não foi encontrado.\n\nA conversão usa o programa ffmpeg que acompanha o VallaRex (pasta ffmpeg).", "Converter", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var free = FreeSpace(plan.Target);
        // Requires the estimate plus 1,000,000,000 bytes of headroom. For example, a 3 GB estimate
        // needs about 4 GB free.
        if (free is { } freeBytes && freeBytes < plan.EstimatedBytes + 1_000_000_000L)
        {
            MessageBox.Show($"Espaço insuficiente para converter {item.Name}: precisa de ~{FileSize(plan.EstimatedBytes)} e há {FileSize(freeBytes)} livres.", "Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try { Directory.CreateDirectory(Path.GetDirectoryName(plan.Target)!); }
        catch { /* ffmpeg reports a pasta inacessível; isto é só o cenário comum. */ }
        // Both events are handled on the dispatcher. Progress p is scaled and truncated, so 0.456
        // shows as 45%. Done removes the job from _conversions before FinishConversion runs.
        var job = new ConversionJob(plan, item.Model.Duration.TotalSeconds);
        job.Progress += p => _dispatcher.BeginInvoke(() => item.ConversionText = $"CONVERTENDO {(int)(p * 100)}%");
        job.Done += error => _dispatcher.BeginInvoke(() =>
        {
            _conversions.Remove(item.Model.Id);
            FinishConversion(item, plan, error);
        });
        try
        {
            // Only H264 gets explicit encoder arguments; other codecs pass an empty list.
            job.Start(ffmpeg, item.Path, plan.Codec == ConversionCodec.H264 ? H264Encoder(plan) : []);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível iniciar a conversão: " + ex.Message, "Converter", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The job is registered only after Start succeeds, so a failed start leaves no entry and a
        // later retry is allowed.
        _conversions[item.Model.Id] = job;
        item.ConversionText = "CONVERTENDO 0%";
        StatusText = $"Convertendo {item.Name}: {plan.Summary}.";
        ConversionLog($"início: {item.Path} → {plan.Target} ({plan.Summary})");
    }

    public void CancelConversion(MediaItemViewModel item)
    {
        // A running job is only asked to cancel, and its Done handler clears the state. A parked
        // plan is dropped at once: the converted file stays on disk but is never applied.
        if (_conversions.TryGetValue(item.Model.Id, out var job)) job.Cancel();
        else if (_pendingConversions.Remove(item.Model.Id))
        {
            item.ConversionText = null;
            StatusText = item.Name + ": o arquivo convertido ficou na pasta, mas o input continua com o original.";
        }
    }

    void FinishConversion(MediaItemViewModel item, ConversionPlan plan, string? error)
    {
        if (error is not null)
        {
            item.ConversionText = null;
            // An empty error string means the job was cancelled; a non-empty one carries the
            // failure text.
            if (error.Length == 0)
            {
                StatusText = "Conversão de " + item.Name + " cancelada.";
                ConversionLog("cancelada: " + item.Path);
            }
            else
            {
                StatusText = "A conversão de " + item.Name + " falhou.";
                ConversionLog("falhou: " + item.Path + ": " + error);
                MessageBox.Show("A conversão de " + item.Name + " falhou.\n\n" + error, "Converter", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return;
        }
        ConversionLog("pronto: " + plan.Target);
        // If the item was removed while converting, the file is written but applied to nothing.
        if (!Items.Contains(item)) return;

        // While the item is live on program, swapping its source would disturb the output, so the
        // plan waits.
        if (WaitsForAir(item))
        {
            _pendingConversions[item.Model.Id] = plan;
            item.ConversionText = "CONVERTIDO: ENTRA AO SAIR DO PGM";
            StatusText = item.Name + " convertido: o arquivo novo entra quando ele sair do PGM.";
            // One timer serves every parked plan and is created only when none is running.
            if (_pendingConversionTimer is null)
            {
                _pendingConversionTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(1),
                };
                _pendingConversionTimer.Tick += (_, _) => ApplyPendingConversions();
                _pendingConversionTimer.Start();
            }
            return;
        }
        ApplyConversion(item, plan);
    }

    void ApplyConversion(MediaItemViewModel item, ConversionPlan plan)
    {
        var previous = item.Path;
        ReplaceSource(item, plan.Target, ConvertedGeometry(item, plan));
        item.ConversionText = null;
        StatusText = $"{item.Name} agora usa {Path.GetFileName(plan.Target)} ({plan.Summary}). O original continua em {Path.GetDirectoryName(previous)}.";
    }

    /// <summary>
    /// On each tick, entries whose item has disappeared are dropped and items no longer on air get
    /// their conversion. The timer stops and is discarded once nothing is left, so a later park
    /// creates a fresh one.
    /// </summary>
    void ApplyPendingConversions()
    {
        foreach (var pending in _pendingConversions.ToList())
        {
            var id = pending.Key;
            var plan = pending.Value;
            var item = ItemWithId(id);
            if (item is null)
            {
                _pendingConversions.Remove(id);
                continue;
            }
            if (WaitsForAir(item)) continue;
            _pendingConversions.Remove(id);
            ApplyConversion(item, plan);
        }
        if (_pendingConversions.Count == 0 && _pendingConversionTimer is { } timer)
        {
            timer.Stop();
            _pendingConversionTimer = null;
        }
    }

    /// The input keeps its identity while playing another source: the runtime is rebuilt
    /// from the new source instead of being replaced by a second one.
    public void ReplaceSource(MediaItemViewModel item, string path, InputGeometry? geometry)
    {
        // The model is updated before ResetRuntime so that the rebuilt runtime opens the new file.
        // The preview check is taken before the reset and used afterwards to reload the preview
        // onto the rebuilt runtime.
        item.Model.Path = path;
        item.Model.Geometry = geometry;
        var onProgram = ReferenceEquals(Switcher.Preview.Item, item);
        item.ResetRuntime(_dispatcher);            // a converted file is timeline media
        // As in ApplyRuntimePolicy, an overlay resumes rather than stopping on the new source.
        if (item.IsOverlay && item.Runtime is not null) { item.IsInputPlaying = true; item.Runtime.Resume(); }
        if (onProgram) Switcher.LoadPreview(item);
        Composition.ItemSourceChanged(item.Model.Id);
        ProbeAsync(item);
        RefreshOverlays();
        MarkDirty();
    }
    static string FileSize(long bytes) => Core.Formatting.FileSizeFormatting.Format(bytes);

    /// <summary>
    /// Applies only outside composition mode; in grid mode a finished conversion is applied
    /// immediately. An idle program never blocks the swap.
    /// </summary>
    bool WaitsForAir(MediaItemViewModel item) => !CompositionEnabled && ReferenceEquals(Switcher.Program.Item, item) && !Switcher.IsProgramIdle;
}
