using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.App.Composite;
using RalvaNo.Core.Formatting;
using RalvaNo.Core.Models;

namespace RalvaNo.App.ViewModels;

public sealed partial class PlayerSlot : ObservableObject, IDisposable
{
    private readonly Dispatcher _dispatcher;

    [ObservableProperty] private MediaItemViewModel? _item;
    [ObservableProperty] private CompositeRenderer? _composite;
    [ObservableProperty] private long _positionMs;
    [ObservableProperty] private long _durationMs;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isEnded;
    [ObservableProperty] private string? _error;
    // Se há como buscar (vídeo/GIF/composto); imagem, áudio ao vivo e fonte ao vivo ficam falsos.
    [ObservableProperty] private bool _canSeek;

    // Disparo único do "próximo" nesta reprodução (reiniciado em ResetCycle a cada play/seek/load).
    private bool _nearEndRaised;
    // Inpoint só faz sentido depois de a mídia ter passado por ele — evita loop no seek do próprio Load.
    private bool _passedIn;
    // Bateu no outpoint sem repetir/avançar: segura no frame final até o próximo comando.
    private bool _outReached;
    private bool _loop;
    private bool _mute;

    // Texto do ponteiro e do tempo restante: o player usa, e o Programa também quando esta é a deck de programa.
    // Calcular aqui deixa o tempo restante correndo sozinho também com o Preview fechado.
    [ObservableProperty] private string _positionText = "00:00";
    [ObservableProperty] private string _remainingText = "-00:00:00";

    private int _volume = 100;

    public PlayerSlot(string name, Dispatcher dispatcher) { Name = name; _dispatcher = dispatcher; }

    public string Name { get; }
    /// <summary>Se esta é a deck de Programa — só ela reage ao próprio tempo restante, disparando o "próximo".</summary>
    public bool IsProgramDeck { get; set; }

    /// <summary>Fim natural da mídia (para tocar uma PGM sem repetir o último frame).</summary>
    public event Action<PlayerSlot>? Ended;

    /// <summary>Tempo restante entrou na janela do fade-out: é hora de preparar a próxima (uma única vez por reprodução).</summary>
    public event Action<PlayerSlot>? NearEnd;

    /// <summary>A mídia carregada na deck mudou (abriu, trocou ou descarregou) — para recalcular tomada única.</summary>
    public event Action<PlayerSlot>? SourceChanged;

    public bool HasContent => Item is not null;
    public bool IsLive => Item?.IsLive ?? false;
    public bool IsComposite => Item?.Kind == MediaKind.Composite;

    // O player segue o mesmo contrato do Programa: o trecho é dele, não da mídia. Sem OUT o fim é o do arquivo.
    public long EndMs
    {
        // An out point counts only when positive and before the known duration; e.g. OUT 90000
        // with duration 60000 yields 60000. With unknown duration (0) any positive OUT is used.
        get { var end = (long)(Item?.Model.OutPoint.TotalMilliseconds ?? 0); return end > 0 && (DurationMs <= 0 || end < DurationMs) ? end : DurationMs; }
    }

    /// <summary>
    /// Composites always start at 0, ignoring the model's in point.
    /// </summary>
    public long InMs => IsComposite ? 0 : (long)(Item?.Model.InPoint.TotalMilliseconds ?? 0);

    /// <summary>
    /// Live items and items with no known end report zero remaining rather than a growing value.
    /// </summary>
    public TimeSpan Remaining => !IsLive && EndMs > 0 ? TimeSpan.FromMilliseconds(Math.Max(0, EndMs - PositionMs)) : TimeSpan.Zero;

    public void Load(MediaItemViewModel item, bool autoPlay, bool? loop = null)
    {
        // Unloading first releases the previous item's DeckUsers count and event handlers before
        // the new ones are taken.
        Unload();
        item.EnsureRuntime(_dispatcher, true); // qualquer tipo vira um composto aqui; o renderer opera a camada de fundo
        var c = item.Runtime;
        // A failed runtime still sets Item so the error shows, but no handlers or DeckUsers count
        // are taken, keeping Unload balanced.
        if (c is null) { Item = item; Error = item.Error ?? "Entrada indisponível."; SourceChanged?.Invoke(this); return; }

        Item = item;
        Error = null; IsEnded = false;
        ResetCycle();
        _loop = loop ?? item.Loop;

        // DeckUsers counts decks sharing this item's renderer; Unload decrements it and only
        // pauses or disposes at zero.
        item.DeckUsers++;
        c.PropertyChanged += OnCompositeChanged; // ligado antes do Resume para não perder o primeiro frame
        c.Ended += OnCompositeEnded;
        if (item.DeckUsers <= 1 && !item.IsInputPlaying)
        {
            // Primeira deck deste Item zera o estado; a segunda (abrir o mesmo arquivo no Preview e em Player 1)
            // só navega o existente — resetar pausaria o que já está tocando e faria o Seek reiniciar a reprodução.
            c.SetLoop(_loop); c.SetVolume(_volume, _mute);
            var inMs = InMs;
            // Pause is issued before the seek so a non-autoplay load never plays from the old
            // position.
            if (!autoPlay) c.Pause();
            // Only rewinds if the renderer sits before the in point or has ended, so a mid-clip
            // position is kept.
            if (c.HasTiming) { if (c.PositionMs < inMs || c.IsEnded) c.Seek(inMs); }
            if (autoPlay) c.Resume();
        }
        Composite = c;
        IsPlaying = c.IsPlaying; CanSeek = c.HasTiming; DurationMs = c.DurationMs; PositionMs = c.PositionMs;
        PositionText = CanSeek ? TimeFormatting.Duration(TimeSpan.FromMilliseconds(PositionMs), false) : "—";
        RemainingText = item.IsLive ? "AO VIVO" : item.Model.IsImage ? "IMAGEM" : item.Kind == MediaKind.Composite ? "COMPOSTO" : "-00:00:00";
        foreach (var l in c.Layers)
        {
            l.PropertyChanged += OnLayerChanged;
            if (l.Error is { } e) Error = e;
        }
        ShowOnItem();
        SourceChanged?.Invoke(this);
    }

    partial void OnIsPlayingChanged(bool value) => ShowOnItem();

    partial void OnCanSeekChanged(bool value) => ShowOnItem();

    // Posse da reprodução compartilhada: só quem está tocando e sabe andar ocupa o Item — uma Preview só carregada
    // não apaga o "Tocando aqui" que outra deck deixou no card. Fica null sem posse, que é o sem indicador.
    private void ShowOnItem()
    {
        // Only seekable renderers take ownership; images and live sources leave DeckPlaying null.
        if (Item is not null) Item.DeckPlaying = CanSeek ? IsPlaying : null;
    }

    private void OnLayerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LayerRuntime.Error) || Composite is not { } c) return;
        // Rescans every layer so clearing one layer's error surfaces the next remaining one, or
        // null.
        Error = System.Linq.Enumerable.FirstOrDefault(c.Layers.Select(l => l.Error), x => !string.IsNullOrEmpty(x));
    }

    private void OnCompositeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (Composite is not { } c) return;
        switch (e.PropertyName)
        {
            case nameof(CompositeRenderer.PositionMs):
            case nameof(CompositeRenderer.DurationMs): UpdateTimes(c); break;
            case nameof(CompositeRenderer.IsPlaying): IsPlaying = c.IsPlaying; break;
            case nameof(CompositeRenderer.HasTiming): CanSeek = c.HasTiming; break;
        }
    }

    private void UpdateTimes(CompositeRenderer c)
    {
        DurationMs = c.DurationMs; PositionMs = c.PositionMs;
        if (c.HasTiming)
        {
            PositionText = TimeFormatting.Duration(TimeSpan.FromMilliseconds(PositionMs), DurationMs >= 3_600_000);
            // With an unknown duration the remaining text stays at its zero placeholder instead of
            // showing a negative time.
            RemainingText = DurationMs > 0 ? TimeFormatting.Remaining(Remaining, true) : "-00:00:00";
        }
        if (IsProgramDeck && Item is not null && Item.IsProgram) Item.RemainingText = RemainingText;
        // In/out, near-end and loop handling apply only to playing, timed, non-live, non-composite
        // media.
        if (Item is null || !c.HasTiming || IsLive || !IsPlaying || IsComposite) return;

        var inMs = InMs; var endMs = EndMs;

        // Chegada ao inpoint: a partir daqui "repetir" valeria a janela inteira.
        if (inMs > 0)
        {
            if (PositionMs >= inMs) _passedIn = true;
            // Retrocesso grande após ter passado pelo inpoint: volta à cabeça aqui.
            else if (_passedIn && PositionMs < inMs - 400) { c.Seek(inMs); ResetCycle(); return; }
        }

        var fade = Item.Model.FadeOutMs;
        // PositionMs > inMs keeps a clip shorter than its fade from firing NearEnd right at the in
        // point.
        if (IsProgramDeck && fade > 0 && !_nearEndRaised && endMs > 0 && endMs - PositionMs <= fade && PositionMs > inMs)
        { _nearEndRaised = true; NearEnd?.Invoke(this); }

        // Fim da janela: só tratamos se o Player chegou nela.
        if (Item.Model.HasOutPoint && endMs > 0 && PositionMs >= endMs && !_outReached)
        {
            // A non-program deck showing the program item leaves the out point to the program
            // deck.
            if (!IsProgramDeck && Item.IsProgram) return;
            // Preview and player decks always wrap at the out point; only the program deck without
            // loop holds the last frame.
            if (_loop || !IsProgramDeck) { c.Seek(inMs); ResetCycle(); }
            else { _outReached = true; c.Pause(); IsEnded = true; IsPlaying = false; Ended?.Invoke(this); }
        }
    }

    private void OnCompositeEnded()
    {
        // The handler may still fire after Unload; a null Composite means the deck has already let
        // go.
        if (Composite is null) return;   // deck já descarregada: não conta como evento de fim
        IsEnded = true; IsPlaying = false;
        Ended?.Invoke(this);
    }

    public void ResetCycle() { _nearEndRaised = false; _outReached = false; _passedIn = false; }

    public void Play()
    {
        if (Composite is not { } c) return;
        // Playing after an end or out-point hold restarts from the in point instead of resuming at
        // the end.
        if (IsEnded || _outReached) { c.Seek(InMs); ResetCycle(); }
        IsEnded = false; c.Resume(); IsPlaying = true;
    }

    public void Pause() { Composite?.Pause(); IsPlaying = false; }

    public void TogglePlayPause()
    {
        if (Composite is not { } c) return;
        if (c.IsPlaying) Pause(); else Play();
    }

    public void Seek(long ms)
    {
        if (Composite is not { } c || !c.HasTiming) return;
        // Clamped only when the duration is known; with duration 0 the value passes through
        // unchanged.
        if (DurationMs > 0) ms = Math.Clamp(ms, 0, DurationMs);
        c.Seek(ms); PositionMs = ms; PositionText = TimeFormatting.Duration(TimeSpan.FromMilliseconds(ms), DurationMs >= 3_600_000);
        ResetCycle();
    }

    /// <summary>
    /// Unlike SetPlayerLoop, this also writes the flag back to the shared item.
    /// </summary>
    public void SetLoop(bool loop) { _loop = loop; Composite?.SetLoop(loop); if (Item is not null) Item.Loop = loop; }
    public void SetPlayerLoop(bool loop) { _loop = loop; Composite?.SetLoop(loop); }
    public void SetVolume(int volume, bool mute = false) { _volume = volume; _mute = mute; Composite?.SetVolume(volume, mute); }

    public void Unload()
    {
        if (Composite is not null)
        {
            Composite.PropertyChanged -= OnCompositeChanged;
            Composite.Ended -= OnCompositeEnded;
            foreach (var l in Composite.Layers) l.PropertyChanged -= OnLayerChanged;
            if (Item is not null)
            {
                Item.DeckUsers = Math.Max(0, Item.DeckUsers - 1);
                // The item's own renderer is only paused because other screens reuse it; a
                // deck-private renderer is disposed.
                if (Item.DeckUsers == 0 && !Item.IsInputPlaying && Item.Runtime == Composite)
                    Composite.Pause();
                else if (Item.Runtime != Composite && Item.DeckUsers == 0)
                    Composite.Dispose();
                if (Item.DeckUsers == 0)
                {
                    Item.DeckPlaying = null;
                    // Outra tela do app pode manter a entrada viva no próprio Item quando esta deck solta —
                    // só zera a posse se o renderer do Item já não está tocando.
                    if (Item.IsInputPlaying && Item.Runtime == Composite && !Composite.IsPlaying)
                        Item.IsInputPlaying = false;
                }
            }
            Composite = null;
        }
        // Cleared before Item is nulled, so the program card does not keep a stale countdown.
        if (Item is not null) Item.RemainingText = string.Empty;
        Item = null; IsEnded = false; IsPlaying = false; CanSeek = false; PositionMs = 0; DurationMs = 0;
        PositionText = "00:00"; RemainingText = "-00:00:00"; SourceChanged?.Invoke(this);
    }

    public void Dispose() => Unload();
}
