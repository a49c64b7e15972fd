using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using RalvaNo.App.CompositionMode;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Sync;

/// <summary>
/// O outro lado do espelho: recebe o estado do master e faz este painel
/// acompanhar. Aplica o projeto inteiro ou só o que mudou, repete cada evento
/// com a latência já descontada e, a cada estado vivo, reconcilia programa,
/// preview, inputs e composição com o master.
/// </summary>
public sealed class SyncApplier
{
    private readonly MainViewModel _main;
    private readonly SyncViewModel _sync;
    private readonly DispatcherTimer _saveTimer;

    // `Now` é o relógio local em ms de processo: só serve para bater com os
    // instantes locais guardados aqui, não para falar com os outros computadores.
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly SeekLatencyEstimate _seekLatency = new();
    private readonly Dictionary<Guid, DriftController> _inputDrift = new();
    private readonly DriftController _drift;
    private readonly DriftController _previewDrift;
    private readonly Dictionary<Guid, double> _overlayEventAt = new();
    private double _lastEventAt = -1e9;
    private Guid? _previewDriftItem;
    private string _projectName = string.Empty;

    private List<MediaItem>? _appliedItems;
    private ProjectSettings? _appliedSettings;
    private long? _lastEventSeq;

    /// <summary>Última foto do estado vivo.</summary>
    public LiveState? LastLive { get; private set; }

    // Projeção da composição.
    private readonly CompositionFollower _follower = new();
    private bool _recordingAlong;
    private double _recordRetryAt;
    private double? _compositionOffSince;
    private bool _following;

    public SyncApplier(MainViewModel main, SyncViewModel sync, Dispatcher dispatcher)
    {
        _main = main;
        _sync = sync;
        _drift = new DriftController { Latency = _seekLatency };
        _previewDrift = new DriftController { Latency = _seekLatency };
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _saveTimer.Tick += (_, _) => SaveNow();
        // Fim de camada rodado neste computador: o follower anota a mudança local.
        main.Composition.FollowerEndRan += layerId => _follower.NoteLocalChange(layerId, Now);
    }

    private double Now => _clock.Elapsed.TotalMilliseconds;

    /// <summary>Maior erro atual da composição, em ms.</summary>
    public double? CompositionErrorMs => _following ? _follower.MaxAbsErrorMs : null;

    public double CompositionOffForMs => _following && _compositionOffSince is { } t ? Now - t : 0;

    /// <summary>Erro por camada, em ms.</summary>
    public IReadOnlyDictionary<Guid, double> CompositionErrors => _follower.Errors;

    public void Reset()
    {
        _appliedItems = null;
        _appliedSettings = null;
        _lastEventSeq = null;
        LastLive = null;
        _overlayEventAt.Clear();
        // Reset clears the applied baseline: the next projection counts as the first one and can
        // load the whole document again.
        _drift.Settle(Now, 1000);
        _follower.Reset();
        _compositionOffSince = null;
        _following = false;
    }

    /// <summary>Salva o que estiver pendente antes de sair (o timer não dispara com a janela fechada).</summary>
    public void Stop()
    {
        // SaveNow only runs while a save is pending (the timer is running); without one, no save
        // is made on exit.
        if (_saveTimer.IsEnabled) SaveNow();
        _saveTimer.Stop();
        _recordingAlong = false;
    }

    private static List<MediaItem> Copies(IEnumerable<MediaItem> items) =>
        items.Select(m => SyncJson.Clone(RalvaNo.Core.Sync.SyncItem.From(m)).ToMediaItem()).ToList();

    public void ApplyProjection(ProjectionUpdate u)
    {
        var proj = u.Projection;
        var items = Copies(proj.Items);
        _projectName = u.Name;

        // ReplaceAll, ou um documento diferente do que este computador conhece:
        // aplica inteiro.
        if (u.ReplaceAll || (_appliedItems == null && _main.SyncDocId != u.DocId))
        {
            _sync.Log($"aplicando o projeto inteiro do master: \"{u.Name}\" ({proj.Items.Count} inputs)");
            var project = new Project
            {
                Name = u.Name,
                // As configurações locais prevalecem; o espelho fica desligado.
                Settings = SyncFieldPolicy.Merge(_main.Project.Settings, proj.Settings, mirrorOn: false),
            };
            project.Items.AddRange(proj.Items);
            _main.SyncLoadProject(project, u.DocId, _sync.ProjectCopyPath(u.Name));
            _appliedItems = items;
            _appliedSettings = SyncJson.Clone(proj.Settings);
            if (u.Live is { At: > 0 } full)
            {
                // O projeto acabou de ser trocado: este computador adota a foto
                // do master como ponto de partida, e os eventos já incluídos
                // nela não se repetem.
                _lastEventSeq = full.EventSeq;
                if (full.Composition is { } cFull)
                    _follower.Adopt(cFull.Seq);
                ApplyLive(full);
            }
        }
        else
        {
            if (_appliedItems == null)
            {
                // First diff with no prior copy: the local project becomes the baseline, so only
                // what differs from it is changed.
                _appliedItems = Copies(_main.Project.Items);
                _appliedSettings = SyncFieldPolicy.Shared(_main.Project.Settings, null);
            }

            // Só o que difere entre a cópia e a projeção se mexe: inputs já
            // carregados (vídeo ao vivo) e o resto da interface sobrevivem.
            var plan = DocApplyPlanner.Plan(
                _appliedItems, _appliedSettings, proj, u.Name, replaceAll: false,
                u.RemoteChangedIds, u.SettingsSections);
            // The baseline is replaced by the new projection only after Plan has compared the old
            // one against it.
            _appliedItems = items;
            _appliedSettings = SyncJson.Clone(proj.Settings);
            if (!plan.IsEmpty || plan.Name != _main.Project.Name)
            {
                _main.SyncApply(plan, MasterProgramPositionMs());
                if (plan.Changed.Count > 0 || plan.Removed.Count > 0 || plan.Added.Count > 0)
                    _sync.Log($"alteração do master aplicada: {plan.Added.Count} novos, {plan.Removed.Count} removidos, " +
                              $"{plan.Changed.Count} alterados" +
                              (plan.SettingsSections.Count > 0 ? ", " + string.Join("/", plan.SettingsSections) : ""));
                // A projeção é a base da composição; os valores ao vivo
                // reconstroem por cima.
                ReapplyLiveValues();
            }
        }
        _sync.RefreshBadges();
        // Stop followed by Start restarts the 2 s wait, so a burst of changes produces a single
        // save after the last one.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Posição (ms) do programa do master, já com o relógio correndo desde o
    /// último estado vivo.
    /// </summary>
    private long? MasterProgramPositionMs()
    {
        var d = LastLive?.Program;
        if (d == null || d.Idle || d.ItemId == null) return null;
        // Paused, the stored position already holds; only when playing is the master time elapsed
        // since the sample added.
        double now = d.Playing ? Math.Max(0, _sync.MasterNow - d.SampledAt) : 0;
        return (long)Math.Max(0, d.PositionMs + now);
    }

    /// <summary>Reinicia a espera para gravar a cópia local do projeto.</summary>
    public void ScheduleSave()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        _saveTimer.Stop();
        // No project name yet means there is no path for the copy; the save is skipped.
        if (_projectName.Length == 0) return;
        _main.SyncSaveQuietly(_sync.ProjectCopyPath(_projectName));
    }

    public void ApplyEvent(SyncEvent ev, double lateMs)
    {
        // Max keeps the sequence monotonic: an event that arrives late with a lower EventSeq never
        // moves _lastEventSeq backwards, so ReconcileDecks does not stall waiting for a sequence
        // it already passed.
        _lastEventSeq = Math.Max(_lastEventSeq ?? 0, ev.EventSeq);
        // Descontar a latência é ajudar o programa a acompanhar: o estado local
        // fica adiante do master durante a janela e o estado vivo corrige.
        _lastEventAt = Now;
        // Each event restarts the program drift controller's settle window (1000 ms), so the
        // latency-compensated jump just applied is not read as drift and sought back.
        _drift.Settle(Now, 1000);
        var sw = _main.Switcher;
        // Latency is clamped to 0–5000 ms: a negative value from clock skew would rewind, and a
        // huge one would jump far past the master.
        var late = Math.Clamp(lateMs, 0, 5000);
        switch (ev.Kind)
        {
            case SyncEventKind.Take:
            {
                var item = _main.ItemWithId(ev.ItemId);
                if (item == null)
                {
                    _sync.Log("take de um input que este computador ainda não tem: o estado ao vivo corrige");
                    break;
                }
                // O mesmo preview que o master mostrou.
                if (!ReferenceEquals(sw.Preview.Item, item)) sw.LoadPreview(item);
                sw.ApplyTake(ev.Effect.GetValueOrDefault(), ev.DurationMs, ev.StartPositionMs,
                             ev.Loop ?? item.Loop, late);
                break;
            }
            case SyncEventKind.Stop:
                sw.ApplyStop(ev.Effect == TakeEffect.Dissolve ? ev.DurationMs : 0, late);
                break;
            case SyncEventKind.FadeToBlack:
                sw.ApplyFadeToBlack(ev.ToBlack ?? !sw.IsFadedToBlack, ev.DurationMs, late);
                break;
            case SyncEventKind.LoopCycle:
                sw.ApplyLoopCycle(ev.DurationMs, ev.FadeInMs, late);
                break;
            case SyncEventKind.ProgramEnded:
                sw.ApplyProgramEnded();
                break;
            case SyncEventKind.Overlay:
            {
                var item = _main.ItemWithId(ev.ItemId);
                if (item == null) break;
                // Guarda o instante: o estado vivo logo em seguida pode ainda
                // trazer o valor antigo e não deve desfazer este.
                _overlayEventAt[item.Model.Id] = Now;
                _main.ApplyOverlay(item, ev.On ?? !item.IsOverlay, late);
                break;
            }
            case SyncEventKind.PlayPause:
            {
                var slot = (ev.Deck ?? SyncDeck.Program) == SyncDeck.Preview ? sw.Preview : sw.Program;
                // O estado firme (Playing no evento) é o que vale: dois cliques
                // seguidos chegando fora de ordem alternariam o deck duas vezes.
                if (ev.Playing is bool want)
                {
                    if (want) slot.Play(); else slot.Pause();
                }
                else slot.TogglePlayPause();
                // Seek só se a posição divergir mais de 80 ms.
                if (ev.PositionMs is { } pos && slot.CanSeek)
                {
                    var target = (long)Math.Max(0, pos + (slot.IsPlaying ? late : 0));
                    if (Math.Abs((slot.Composite?.LivePositionMs ?? slot.PositionMs) - target) > 80) slot.Seek(target);
                }
                break;
            }
            case SyncEventKind.Seek:
            {
                var slot = (ev.Deck ?? SyncDeck.Program) == SyncDeck.Preview ? sw.Preview : sw.Program;
                if (ev.PositionMs is { } pos && slot.CanSeek)
                    slot.Seek((long)Math.Max(0, pos + (slot.IsPlaying ? late : 0)));
                break;
            }
            case SyncEventKind.Loop:
                sw.ApplyLoop(ev.Loop ?? !sw.Loop);
                break;
        }
    }

    public void ApplyLive(LiveState live)
    {
        LastLive = live;
        // ??= only seeds the sequence on the first snapshot; later snapshots never overwrite the
        // value ApplyEvent raised.
        _lastEventSeq ??= live.EventSeq;

        // ApplyingSync stays on for the whole reconciliation and is cleared in finally, even if a
        // step throws, so local changes made here are not broadcast again.
        _main.ApplyingSync = true;
        try
        {
            var now = Now;

            // Por input: gate/volume/mute e o tempo do player, todos sem
            // re-broadcast. Só o deck que tocar daquele item é reconciliado.
            foreach (var item in _main.Items)
            {
                // An input missing from the live state is treated as a default LiveInput, so it is
                // brought to the default values instead of keeping its local state.
                var li = live.Inputs.FirstOrDefault(i => i.ItemId == item.Model.Id) ?? new LiveInput { ItemId = item.Model.Id };
                if (item.AudioOn != li.AudioOn) item.AudioOn = li.AudioOn;
                if (Math.Abs(item.Volume - li.Volume) > 1e-4) item.Volume = li.Volume;
                if (item.Muted != li.Muted) item.Muted = li.Muted;
                // An input that is in a deck (DeckUsers > 0) has its position driven by that
                // deck's reconciliation; following it here too would seek it from two sides.
                if (item.DeckUsers == 0) FollowInput(item, li, now);

                // The overlay from the live state is applied only 300 ms after the last Overlay
                // event for that input; a snapshot taken before the event would otherwise undo it.
                if (item.IsOverlay != li.Overlay && now - _overlayEventAt.GetValueOrDefault(item.Model.Id, -1e9) > 300)
                    _main.ApplyOverlay(item, li.Overlay, 0);
            }

            // Volume e mute gerais, e os timers.
            if (_main.Volume != live.MasterVolume) _main.Volume = live.MasterVolume;
            if (_main.Mute != live.MasterMute) _main.Mute = live.MasterMute;
            var mNow = _sync.MasterNow;
            foreach (var lt in live.Timers)
            {
                var vm = _main.Timers.FirstOrDefault(t => t.Id == lt.LayerId);
                if (vm == null) continue;
                // Timer correndo: soma o tempo passado desde a amostra, pelo relógio do master.
                double elapsed = lt.ElapsedMs + (lt.Running ? Math.Max(0, mNow - lt.SampledAt) : 0);
                vm.Follow(lt.Running, elapsed, lt.Visible);
            }
            // Saídas ligadas e desligadas como no master.
            if (_main.IsOutputActive != live.OutputActive) _main.IsOutputActive = live.OutputActive;
            if (_main.Aux.IsActive != live.AuxActive) _main.Aux.IsActive = live.AuxActive;
            foreach (var o in _main.AuxOutputs)
                if (o.Id is { } oid)
                {
                    var on = live.ExtraAuxActive?.Contains(oid) == true;
                    if (o.IsActive != on) o.IsActive = on;
                }
            _main.SetProgramTestCard(live.ProgramTestCard ?? false);

            // Seleção e gravação.
            if (live.SelectedId is { } selId && _main.SelectedItem?.Model.Id != selId)
            {
                var item = _main.ItemWithId(selId);
                if (item != null) _main.SetSelectionQuietly(item);
            }
            FollowRecording(live.Recording, now);

            ReconcileDecks(live, now);
            FollowComposition(live, now);
        }
        finally
        {
            _main.ApplyingSync = false;
        }
    }

    /// <summary>
    /// Preferências deste painel que o operador mudou no outro computador:
    /// campo omitido fica como está; o valor que já casa não grava nada.
    /// </summary>
    public void ApplyOperatorPrefs(OperatorPrefsBody p)
    {
        var s = _main.AppSettings;
        var mudou = new List<string>();
        if (p.ShowRecordWarning is { } w && w != _main.ShowRecordWarning)
        {
            _main.ShowRecordWarning = w;
            mudou.Add("aviso de gravação");
        }
        if (p.CheckForUpdates is { } c && c != _main.CheckForUpdates)
        {
            _main.CheckForUpdates = c;
            mudou.Add("aviso de versão nova");
        }
        if (p.CompositionClickFires is { } cc && cc != _main.CompositionUi.ClickFires)
        {
            _main.CompositionUi.ClickFires = cc;
            mudou.Add("clique simples");
        }
        if (p.CompositionCellSize is { Length: > 0 } cs && cs != _main.CompositionUi.CellSize)
        {
            _main.CompositionUi.CellSize = cs;
            mudou.Add("tamanho das células");
        }

        // Atalhos: dicionário que chega igual ao que já vale não grava nada;
        // vazio volta aos padrões.
        if (p.Shortcuts is { } keys)
        {
            // An empty dictionary turns into null, which restores the default shortcuts; the
            // comparison still uses the counts, so going from a custom set to an empty one is
            // counted as a change.
            var novo = keys.Count == 0 ? null : new Dictionary<string, string>(keys);
            var atual = s.Shortcuts ?? new Dictionary<string, string>();
            if (atual.Count != keys.Count || atual.Any(k => !keys.TryGetValue(k.Key, out var v) || v != k.Value))
            {
                s.Shortcuts = novo;
                SettingsService.Save(s);
                Shortcuts.Load(novo);
                mudou.Add("atalhos");
            }
        }
        if (mudou.Count > 0)
            _sync.Log("preferências do master: " + string.Join(", ", mudou));
    }

    public void ApplyCompositionEvent(CompositionEventBody ev, double lateMs)
    {
        // Com o relógio do master disponível, o atraso vem dele; senão, da
        // latência medida. Entra no follower antes de aplicar.
        var late = _sync.HasMasterClock
            ? _sync.MasterNow - ev.At
            : Math.Clamp(lateMs, 0, 5000);
        // The follower is told about the event before it is applied, so the next Plan does not see
        // the transition as an error and correct it.
        _follower.NoteEvent(ev, Now);
        _main.ApplyingSync = true;
        try
        {
            var recusa = _main.Composition.ApplyRemote(ev, Math.Clamp(late, 0, 5000));
            if (recusa != null) _sync.Log($"composição {ev.Action} do master (seq {ev.Seq}): {recusa}");
        }
        finally { _main.ApplyingSync = false; }
    }

    /// <summary>
    /// O último LiveComposition conhecido (valores, playing, transporte) é
    /// reaplicado por cima depois de todo apply de documento.
    /// </summary>
    private void ReapplyLiveValues()
    {
        var c = LastLive?.Composition;
        if (c == null || !_main.Composition.Enabled) return;
        _main.ApplyingSync = true;
        try { _main.Composition.ApplyLiveValues(c); }
        finally { _main.ApplyingSync = false; }
    }

    /// <summary>
    /// Segue a composição do master: valores ao vivo, âncoras de tempo das
    /// camadas iguais e as correções que o follower planeja.
    /// </summary>
    private void FollowComposition(LiveState live, double now)
    {
        var engine = _main.Composition;
        var c = live.Composition;
        // Composition off or absent: the error and the "off since" count are cleared, so the
        // indicators do not show stale values.
        if (c == null || !engine.Enabled) { _following = false; _compositionOffSince = null; return; }
        engine.ApplyLiveValues(c);
        var mNow = _sync.MasterNow;
        var local = engine.LocalLayers();
        // Camada na mesma coluna e com o mesmo input do master: adota as
        // âncoras de tempo dele.
        foreach (var l in c.Layers)
        {
            if (l.ColumnId is not { } col) continue;
            var i = IndexOf(local, l.LayerId);
            // Anchors are adopted only when the column and the input match; otherwise the timing
            // belongs to other content and the follower corrects it with Install.
            if (i >= 0 && local[i].ColumnId == col && local[i].ItemId == l.ItemId)
                engine.AdoptAnchors(l.LayerId, mNow - l.StartedAt, l.Loops, mNow - l.SampledAt);
        }
        // Correção fina: limiar de 1 quadro (mínimo 20 ms); normal: 2 quadros (mínimo 40 ms).
        var fine = _main.AppSettings.SyncFineCorrection;
        // Max(1, …) avoids a division by zero with fps 0. At 25 fps FrameMs is 40, so the fine
        // threshold is max(40, 20) = 40 ms.
        _follower.FrameMs = 1000.0 / Math.Max(1, _main.OutputFrameRate.Fps);
        _follower.ThresholdFrames = fine ? 1 : 2;
        _follower.MinThresholdMs = fine ? 20 : 40;
        var actions = _follower.Plan(c, local, mNow, now, ItemUsable);
        _following = true;
        for (var n = 0; n < actions.Count; n++)
        {
            var a = actions[n];
            // Número da camada na pilha do master (1…), em vez do id interno.
            var num = c.Layers.FindIndex(l => l.LayerId == a.LayerId) + 1;
            switch (a.Kind)
            {
                case FollowKind.Start:
                    // Hold da mesma camada logo em seguida: vai junto com esta
                    // instalação, que entra em espera.
                    var held = n + 1 < actions.Count
                        && actions[n + 1].Kind == FollowKind.Pause
                        && actions[n + 1].LayerId == a.LayerId;
                    // The Hold that is consumed is skipped in the loop; the installation goes in
                    // paused (!held) instead of starting and then pausing.
                    if (held) n++;
                    _sync.Log($"camada {num} diferente do master: corrigindo");
                    var err = engine.StartRemote(a.LayerId, a.ColumnId, a.PositionMs, !held);
                    if (err != null) _sync.Log($"camada {num}: {err}");
                    break;
                case FollowKind.Eject:
                    _sync.Log($"camada {num} deveria estar vazia: corrigindo");
                    engine.EjectRemote(a.LayerId);
                    break;
                case FollowKind.Seek:
                    _sync.Log($"camada {num} {(_follower.Errors.TryGetValue(a.LayerId, out var e0) ? e0 : 0):0} ms fora do master: corrigindo");
                    engine.SeekRemote(a.LayerId, a.PositionMs);
                    break;
                case FollowKind.Play:
                    engine.SetPlayingRemote(a.LayerId, true);
                    break;
                case FollowKind.Pause:
                    // Camada que precisa esperar: fica em pausa até a Resume.
                    engine.SetPlayingRemote(a.LayerId, false);
                    break;
            }
        }
        // Off-since starts counting once the error goes past 3 frames (120 ms at 25 fps) and is
        // cleared when it drops back, so CompositionOffForMs measures a continuous stretch.
        if (_follower.MaxAbsErrorMs > 3 * _follower.FrameMs) _compositionOffSince ??= now;
        else _compositionOffSince = null;
    }

    private static int IndexOf(IReadOnlyList<LocalLayerState> local, Guid layerId)
    {
        for (var i = 0; i < local.Count; i++)
            if (local[i].LayerId == layerId) return i;
        return -1;
    }

    private bool ItemUsable(Guid id)
    {
        var vm = _main.ItemWithId(id);
        // An input that is missing or whose file is still being copied cannot be installed; the
        // follower receives false and does not correct with it.
        return vm != null && !vm.IsMissing && !IsStillCopying(vm.Model);
    }

    public static bool IsStillCopying(MediaItem m) =>
        SyncSlate.IsCopying(m.Path)
        || (m.Kind == MediaKind.Composite && m.Layers.Exists(l => SyncSlate.IsCopying(l.Source)));

    private void ReconcileDecks(LiveState live, double now)
    {
        var sw = _main.Switcher;
        // Com a composição ligada, quem reconcilia é o FollowComposition.
        if (_main.Composition.Enabled) return;
        // Transição em curso, evento ainda não aplicado ou evento recente: o
        // estado firme vem no próximo estado vivo.
        if (sw.IsTransitioning || live.Transitioning || live.EventSeq > (_lastEventSeq ?? 0) || now - _lastEventAt < 300) return;
        var mNow = _sync.MasterNow;
        var prog = live.Program;
        // Position extrapolated by the master clock: PositionMs 10 000, sampled 250 ms ago and
        // playing, gives 10 250. Negative elapsed time is clamped to 0 so a skewed clock never
        // rewinds.
        long? progPos = prog.Idle || prog.ItemId == null ? null
            : (long)Math.Max(0, prog.PositionMs + (prog.Playing ? Math.Max(0, mNow - prog.SampledAt) : 0));

        // Programa: item diferente do esperado dispara a reconciliação total
        // (carregar, iniciar, reaplicar o loop). A comparação é pelo id do
        // item, não pelo caminho (a cópia local tem caminho diferente do master).
        if (!prog.Idle && prog.ItemId != null)
        {
            if (sw.IsProgramIdle || sw.Program.Item?.Model.Id != prog.ItemId)
            {
                if (_main.ItemWithId(prog.ItemId) is { } item)
                {
                    _sync.Log($"programa diferente do master ({item.Name}): corrigindo");
                    sw.ReloadProgram(item, progPos, prog.Playing);
                    _drift.Settle(now, 1000);
                }
            }
        }
        else if (!sw.IsProgramIdle)
        {
            _sync.Log("programa diferente do master (deveria estar na espera): corrigindo");
            sw.StopNow();
        }

        if (live.FadedToBlack != sw.IsFadedToBlack) sw.ForceBlack(live.FadedToBlack);
        if (sw.Loop != prog.Loop && !prog.Idle) sw.ApplyLoop(prog.Loop);

        // Preview, também pelo id do item.
        if (live.Preview.ItemId is { } previewId)
        {
            if (sw.Preview.Item?.Model.Id != previewId)
            {
                var item = _main.ItemWithId(previewId);
                if (item is { IsMissing: false }) sw.LoadPreview(item);
            }
        }
        else if (sw.Preview.Item is { IsProgram: false }) sw.Preview.Unload();

        FollowPreview(live, now);

        // The finer checks below only run when the program now holds the master's item and has a
        // composite; right after a reload or stop they would compare against the wrong player.
        if (sw.IsProgramIdle || sw.Program.Item?.Model.Id != prog.ItemId || sw.Program.Composite == null) return;

        if (sw.Program.IsPlaying != prog.Playing)
        {
            if (prog.Playing) sw.Program.Play(); else sw.Program.Pause();
        }
        if (sw.Program.Composite is not { HasTiming: true } comp || progPos == null) return;
        var localPos = comp.LivePositionMs;
        if (prog.Playing)
        {
            var p = sw.Program;
            // With loop on, the loop span (OUT − IN) lets the drift controller treat a wrap past
            // the end as no error; 0 disables that allowance.
            var span = sw.Loop ? Math.Max(0, p.EndMs - p.InMs) : 0;
            _drift.FrameMs = 1000.0 / Math.Max(1, _main.OutputFrameRate.Fps);
            if (_drift.Update(now, new DriftSample(localPos, progPos.Value, true, true, span)) is { } pos)
            {
                _sync.Log($"posição do programa {_drift.LastErrorMs:0} ms fora do master: corrigindo (seek de ~{_seekLatency.Ms:0} ms)");
                p.Seek((long)pos);
            }
        }
        else if (Math.Abs(localPos - progPos.Value) > 100) sw.Program.Seek(progPos.Value);
    }

    /// <summary>
    /// Posição do preview acompanhando a do master, tocando ou pausado. Se o
    /// preview mostra o mesmo item que está no programa, quem manda é o programa.
    /// </summary>
    private void FollowPreview(LiveState live, double now)
    {
        var sw = _main.Switcher;
        var lp = live.Preview;
        if (lp.ItemId is not { } id) return;
        var item = sw.Preview.Item;
        if (item == null || item.Model.Id != id) return;
        // An item that is on air in both decks uses the program's position; following the preview
        // here would seek the player the program is using.
        if (ReferenceEquals(item, sw.Program.Item) && !sw.IsProgramIdle) return; // posição do programa é outra
        if (sw.Preview.Composite is not { HasTiming: true } comp) return;
        if (lp.SampledAt <= 0) return;
        var position = Math.Max(0, lp.PositionMs + (lp.Playing ? Math.Max(0, _sync.MasterNow - lp.SampledAt) : 0));
        // When the preview item changes, a coarse seek is done once (beyond 100 ms) and the
        // controller settles, so the first measurement after the load does not count as drift.
        if (_previewDriftItem != id)
        {
            _previewDriftItem = id;
            if (Math.Abs(comp.LivePositionMs - position) > 100) sw.Preview.Seek((long)position);
            _previewDrift.Settle(now, 1000);
        }
        if (sw.Preview.IsPlaying != lp.Playing)
        {
            if (lp.Playing) sw.Preview.Play(); else sw.Preview.Pause();
        }
        var localPos = comp.LivePositionMs;
        if (lp.Playing)
        {
            // Auto-play on the transition also makes the preview loop, so the IN/OUT span applies
            // in the same way as the item's own loop.
            var loops = sw.Transition.PreviewAutoPlay || item.Loop;
            _previewDrift.FrameMs = 1000.0 / Math.Max(1, _main.OutputFrameRate.Fps);
            if (_previewDrift.Update(now, new DriftSample(localPos, position, true, true,
                    loops ? Math.Max(0, sw.Preview.EndMs - sw.Preview.InMs) : 0)) is { } pos)
            {
                _sync.Log($"posição do preview {_previewDrift.LastErrorMs:0} ms fora do master: corrigindo (seek de ~{_seekLatency.Ms:0} ms)");
                sw.Preview.Seek((long)pos);
            }
        }
        else if (Math.Abs(localPos - position) > 100) sw.Preview.Seek((long)position);
    }

    private void FollowInput(MediaItemViewModel item, LiveInput li, double now)
    {
        var rt = item.Runtime;
        if (rt is not { HasTiming: true } || li.PositionMs is not { } masterPos || li.SampledAt is not { } sampledAt)
        {
            if (item.IsInputPlaying != li.Playing) item.TogglePlayCommand.Execute(null);
            return;
        }
        var id = item.Model.Id;
        var pos = Math.Max(0, masterPos + (li.Playing ? Math.Max(0, _sync.MasterNow - sampledAt) : 0));
        if (item.IsInputPlaying != li.Playing)
        {
            // Seek before Play: the clock restarts from the sought position. In the other order,
            // playback would start from the old point and drift from the first frame.
            rt.Seek((long)pos); // antes do Play: o relógio recomeça de onde está
            item.TogglePlayCommand.Execute(null);
            if (li.Playing)
            {
                // A fresh controller per input, settled for 1000 ms, so the start of playback
                // itself is not reported as drift.
                var d = new DriftController { Latency = _seekLatency };
                d.Settle(now, 1000);
                _inputDrift[id] = d;
            }
            else _inputDrift.Remove(id);
            return;
        }
        var localPos = rt.LivePositionMs;
        if (li.Playing)
        {
            if (!_inputDrift.TryGetValue(id, out var d))
            {
                d = new DriftController { Latency = _seekLatency };
                d.Settle(now, 1000);
                _inputDrift[id] = d;
            }
            // Input com loop dá volta dentro do IN/OUT: passar dali não é drift.
            var inMs = item.Model.InPoint.TotalMilliseconds;
            // With no OUT point the loop ends at the media duration; with loop off the span is 0
            // and a pass beyond the end counts as drift.
            var outMs = item.Model.HasOutPoint ? item.Model.OutPoint.TotalMilliseconds : rt.DurationMs;
            d.FrameMs = 1000.0 / Math.Max(1, _main.OutputFrameRate.Fps);
            if (d.Update(now, new DriftSample(localPos, pos, true, true, item.Loop ? Math.Max(0, outMs - inMs) : 0)) is { } p)
            {
                _sync.Log($"posição de {item.Name} {d.LastErrorMs:0} ms fora do master: corrigindo (seek de ~{_seekLatency.Ms:0} ms)");
                rt.Seek((long)p);
            }
        }
        else
        {
            _inputDrift.Remove(id);
            // Pausado: o cronômetro parou, então o seek sozinho mira certo.
            if (Math.Abs(localPos - pos) > 100) rt.Seek((long)pos);
        }
    }

    /// <summary>
    /// Grava junto com o master quando a config deste painel pede: entra
    /// quando ele entra, sai quando ele sai.
    /// </summary>
    private void FollowRecording(bool masterRecording, double now)
    {
        var enc = _main.Encoding;
        if (!_sync.Settings.RecordWithMaster || enc.IsRecordBusy) return;
        // A failed or slow start is not retried before 10 s (_recordRetryAt), so each live state
        // does not trigger another start while the master is still recording.
        if (masterRecording && !enc.IsRecording && now >= _recordRetryAt)
        {
            _recordRetryAt = now + 10_000;
            _recordingAlong = true;
            var dir = _sync.Settings.RecordFolder;
            _ = StartAlong(enc, dir);
        }
        else if (!masterRecording && enc.IsRecording && _recordingAlong)
        {
            _recordingAlong = false;
            _ = enc.StopRecordAsync();
        }
    }

    private async Task StartAlong(EncodingViewModel enc, string dir)
    {
        var ok = await enc.StartRecordAsync(false, dir, "_SLAVE");
        if (ok) _sync.Log("gravando junto com o master");
        else _sync.Log("não foi possível gravar junto com o master: " + (enc.RecordError ?? "?"));
    }
}
