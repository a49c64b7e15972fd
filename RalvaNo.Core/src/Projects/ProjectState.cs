using System.Text;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Projects;

/// <summary>Uma fotografia do projeto, pra poder voltar: os itens e as configurações do projeto, sem o que é
/// da sessão nesta máquina (a grade na tela, o volume e o mudo do áudio, do mixer e da grade). Esses ficam no
/// estado de agora. As miniaturas dos itens ficam guardadas à parte, pelo id do item.
/// <para>A fotografia é a própria serialização: <see cref="Sync.SyncFieldPolicy.Shared"/> zera o que não é do
/// projeto, as seções viram texto à parte (<see cref="_sectionKeys"/>, nomeadas pela política) e a fotografia
/// inteira é o texto dessas. Comparar vira comparar string.</para></summary>
public sealed class ProjectState
{
    const string PresetsSection = "PlacePresets";

    /// <summary>As chaves: uma linha por campo de cada parte. Igualdade de fotografia é igualdade de texto.</summary>
    public string Key { get; private set; } = string.Empty;

    readonly Dictionary<Guid, string> _itemKeys = [];
    readonly Dictionary<string, string> _sectionKeys = [];
    readonly Dictionary<Guid, string> _thumbnails = [];
    ProjectState(List<SyncItem> items, ProjectSettings settings) { Items = items; Settings = settings; }

    /// <summary>Os itens do projeto.</summary>
    public IReadOnlyList<SyncItem> Items { get; }

    /// <summary>As configurações do projeto (<see cref="SyncFieldPolicy.Shared"/>), direto na fotografia.
    /// <see cref="Restore"/> as funde com as atuais (só o que é do projeto volta) antes de entregá-las.</summary>
    public ProjectSettings Settings { get; }

    /// <summary>
    /// Order matters here: session fields are cleared on s before the section texts are taken, and
    /// are only filled back from settings afterwards. Moving KeepLive above the loop would let a
    /// volume or mute change alone count as a new history step.
    /// </summary>
    public static ProjectState Capture(IEnumerable<MediaItem> items, ProjectSettings settings)
    {
        var projected = new List<SyncItem>();
        var s = SyncFieldPolicy.Shared(settings)!;
        var state = new ProjectState(projected, s);
        var key = new StringBuilder();

        foreach (var item in items)
        {
            projected.Add(SyncItem.From(item));
            if (item.ThumbnailPath is { } poster)
                state._thumbnails.TryAdd(item.Id, poster);
            var ik = ItemKey(item);
            state._itemKeys.TryAdd(item.Id, ik);
            // Item keys join Key in list order, so reordering items alone changes Key.
            key.Append(ik).Append('\n');
        }

        // O que é da sessão sai antes da chave de propósito: a sessão não conta como diferença entre duas
        // fotografias.
        Neutralize(s);
        foreach (var section in SyncFieldPolicy.Sections)
        {
            var text = SyncFieldPolicy.SectionJson(s, section);
            state._sectionKeys[section] = text;
            key.Append(section).Append('=').Append(text).Append('\n');
        }
        // From here on s carries the live values again, so the Settings it exposes match the desk
        // as it was at capture time. The presets are serialized after this, so they never pass
        // through Neutralize.
        KeepLive(s, settings);
        var presets = SyncJson.SerializeString(s.PlacePresets);
        state._sectionKeys[PresetsSection] = presets;
        key.Append(PresetsSection).Append('=').Append(presets).Append('\n');
        state.Key = key.ToString();
        return state;
    }

    /// <summary>As seções fora de <see cref="SyncFieldPolicy"/> que diferem entre duas configurações: hoje só os
    /// presets de posição, comparados pela serialização.</summary>
    public static IReadOnlyList<string> OtherSections(ProjectSettings now, ProjectSettings next) =>
        SyncJson.SerializeString(now.PlacePresets) != SyncJson.SerializeString(next.PlacePresets)
            ? new[] { PresetsSection } : [];

    static string ItemKey(MediaItem m)
    {
        var s = SyncItem.From(m);
        // File-derived data (duration, size, dimensions, fps, codec) is blanked so that re-probing
        // a file does not register as an edit. Restore takes these values from the current library
        // instead.
        s.Duration = TimeSpan.Zero; s.SizeBytes = 0; s.Width = 0; s.Height = 0; s.Fps = 0; s.Codec = "";
        return SyncJson.SerializeString(s);
    }

    /// <summary>Zera o que é da sessão (a grade na tela, volume e mudo do áudio, do mixer e da grade), para que
    /// não entre na chave.</summary>
    static void Neutralize(ProjectSettings s)
    {
        s.GridView = false;
        s.Audio.Volume = 100; s.Audio.Mute = false;
        foreach (var bus in s.Mixer.Buses) { bus.Volume = 1; bus.Mute = false; }
        foreach (var input in s.Mixer.Inputs)
        {
            input.Volume = 1; input.Mute = false;
            foreach (var send in input.Sends) { send.Enabled = false; send.Volume = 1; }
        }
        if (s.Composition is not { } comp) return;
        comp.Enabled = false; comp.Master = 1;
        foreach (var layer in comp.Layers)
        {
            layer.Opacity = 1; layer.Volume = 1; layer.Bypass = false; layer.Solo = false;
            foreach (var cell in layer.Cells) { cell.Volume = null; cell.Mute = null; }
        }
    }

    /// <summary>As configurações desta fotografia sobre as atuais: o que é do projeto volta; o que é da sessão
    /// fica como está. Um item que continua na biblioteca com o mesmo tipo e caminho guarda os dados do arquivo
    /// e a miniatura de agora; os outros recebem a miniatura guardada na fotografia.</summary>
    public ProjectionResult Restore(IReadOnlyList<MediaItem> items, ProjectSettings settings)
    {
        var atual = new Dictionary<Guid, MediaItem>();
        foreach (var m in items) atual.TryAdd(m.Id, m);
        // Merge is called with the current settings first and the snapshot's second. KeepLive then
        // puts the live session values back on top of the result.
        var result = new ProjectionResult { Settings = SyncFieldPolicy.Merge(settings, Settings, false)! };
        KeepLive(result.Settings, settings);
        foreach (var d in Items)
        {
            var item = d.ToMediaItem();
            // The file data is reused only when id, kind and path all still match. An item whose
            // path changed gets the snapshot's file data and thumbnail instead.
            if (atual.TryGetValue(item.Id, out var cur) && cur.Kind == item.Kind && cur.Path == item.Path)
            {
                item.Duration = cur.Duration; item.SizeBytes = cur.SizeBytes;
                item.Width = cur.Width; item.Height = cur.Height; item.Fps = cur.Fps; item.Codec = cur.Codec;
                item.ThumbnailPath = cur.ThumbnailPath;
            }
            else if (_thumbnails.TryGetValue(item.Id, out var posterMem))
            {
                item.ThumbnailPath = posterMem;
            }
            result.Items.Add(item);
        }
        return result;
    }

    /// <summary>O que é da sessão (a grade na tela, volume e mudo do áudio, do mixer e da grade) vem das
    /// configurações de agora: é o que se ajusta sem parar o som.</summary>
    static void KeepLive(ProjectSettings s, ProjectSettings now)
    {
        s.GridView = now.GridView;
        s.Audio.Volume = now.Audio.Volume;
        s.Audio.Mute = now.Audio.Mute;
        // Buses, inputs, sends and layers are matched by id, or by bus for sends. Anything with no
        // live counterpart keeps the value it has in s.
        foreach (var bus in s.Mixer.Buses)
            if (now.Mixer.Buses.FirstOrDefault(b => b.Id == bus.Id) is { } live)
            { bus.Volume = live.Volume; bus.Mute = live.Mute; }
        foreach (var input in s.Mixer.Inputs)
            if (now.Mixer.Inputs.FirstOrDefault(i => i.Id == input.Id) is { } live)
            {
                input.Volume = live.Volume; input.Mute = live.Mute;
                foreach (var send in input.Sends)
                    if (live.Sends.FirstOrDefault(x => x.Bus == send.Bus) is { } liveSend)
                    { send.Enabled = liveSend.Enabled; send.Volume = liveSend.Volume; }
            }
        var liveComp = now.Composition;
        if (s.Composition is not { } comp)
        {
            // A fotografia não tem composição, mas a de agora está no ar: fica a de agora, para que voltar não
            // apague a grade que está tocando.
            if (liveComp is { Enabled: true }) s.Composition = SyncJson.Clone(liveComp);
            return;
        }
        // With no live composition, the restored grid is switched off, and none of its levels are
        // touched.
        comp.Enabled = liveComp?.Enabled == true;
        if (liveComp is null) return;
        comp.Master = liveComp.Master;
        foreach (var layer in comp.Layers)
            if (liveComp.Layers.FirstOrDefault(l => l.Id == layer.Id) is { } live)
            {
                layer.Opacity = live.Opacity; layer.Volume = live.Volume;
                layer.Bypass = live.Bypass; layer.Solo = live.Solo;
                foreach (var cell in layer.Cells)
                    if (CompositionRules.Cell(live, cell.ColumnId) is { } c)
                    { cell.Volume = c.Volume; cell.Mute = c.Mute; }
            }
    }

    /// <summary>Uma descrição curta do que difere entre dois estados: pelos itens, que é como se lembra o que
    /// mexeu no projeto.</summary>
    public static string Describe(ProjectState before, ProjectState after)
    {
        // Chaves por seção e por item: quais mudaram é igualdade de texto (SyncFieldPolicy), sem serializar
        // cada um de novo para comparar.
        var removed = before.Items.Where(i => !after._itemKeys.ContainsKey(i.Id)).ToList();
        var added = after.Items.Where(i => !before._itemKeys.ContainsKey(i.Id)).ToList();
        if (removed.Count > 0 && added.Count == 0)
            return removed.Count == 1 ? "remoção de " + Quoted(removed[0].Name) : $"remoção de {removed.Count} inputs";
        if (added.Count > 0 && removed.Count == 0)
            return added.Count == 1 ? "inclusão de " + Quoted(added[0].Name) : $"inclusão de {added.Count} inputs";
        // Items both added and removed in one step get a single generic label rather than a count.
        if (added.Count > 0) return "mudança na lista de inputs";

        // The lookup into after._itemKeys cannot fail: these items come from after.Items, which
        // were keyed in the same Capture. With duplicate ids, both lookups see the first item's
        // key.
        var changed = after.Items.Where(i => before._itemKeys.TryGetValue(i.Id, out var was) && was != after._itemKeys[i.Id]).ToList();
        if (changed.Count == 1)
        {
            var was = before.Items.First(i => i.Id == changed[0].Id);
            // A rename wins over other edits to the same item. Renaming "A" to "B" is labelled
            // with the old name, "A".
            return was.Name != changed[0].Name ? $"renomeação de {Quoted(was.Name)}" : $"alteração em {Quoted(changed[0].Name)}";
        }
        if (changed.Count > 1) return $"alteração em {changed.Count} inputs";
        // This check is reached only when the id sets match and no item changed, so what is left
        // to differ is order or duplicates.
        if (!before.Items.Select(i => i.Id).SequenceEqual(after.Items.Select(i => i.Id))) return "mudança na ordem da lista";

        // A section absent from both snapshots compares null to null and does not count as a
        // difference.
        var differs = (string section) =>
            before._sectionKeys.GetValueOrDefault(section) != after._sectionKeys.GetValueOrDefault(section);
        // When several sections differ, the first in this chain decides the label.
        if (differs(nameof(ProjectSettings.Composition))) return "alteração na grade";
        if (differs(nameof(ProjectSettings.Output)) || differs(nameof(ProjectSettings.Aux)) || differs(nameof(ProjectSettings.ExtraAux))) return "alteração nas saídas";
        if (differs(nameof(ProjectSettings.Transition))) return "alteração na transição";
        if (differs(nameof(ProjectSettings.Encoding))) return "alteração na gravação e no streaming";
        if (differs(nameof(ProjectSettings.Audio)) || differs(nameof(ProjectSettings.Mixer))) return "alteração no áudio";
        if (differs(PresetsSection)) return "alteração nos presets de posição";
        return "alteração no projeto";
    }

    /// <summary>O nome entre aspas, cortado para caber na mensagem.</summary>
    static string Quoted(string name)
    {
        name = name.Trim();
        // An empty or whitespace-only name falls back to a generic word instead of empty quotes.
        if (name.Length == 0) return "um input";
        // Names over 32 characters are cut to 31 plus the ellipsis, so the quoted text is at most
        // 32 characters. For example, a 40-character name shows as 31 characters followed by "…".
        return "“" + (name.Length > 32 ? name[..31] + "…" : name) + "”";
    }
}

/// <summary>
/// A linha do tempo do projeto. A cada alteração, o estado de antes entra para desfazer; Desfazer volta o de
/// antes e guarda o de agora para refazer. Guarda até <see cref="MaxSteps"/> passos.
/// </summary>
public sealed class ProjectHistory
{
    public const int MaxSteps = 50;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string UndoLabel => _undo.Count > 0 ? _undo[^1].Label : "";
    public string RedoLabel => _redo.Count > 0 ? _redo[^1].Label : "";
    public ProjectState? UndoTarget => _undo.Count > 0 ? _undo[^1].State : null;
    public ProjectState? RedoTarget => _redo.Count > 0 ? _redo[^1].State : null;

    /// <summary>
    /// Both stacks are cleared. The given state becomes the base for the next Record.
    /// </summary>
    public void Reset(ProjectState state) { _undo.Clear(); _redo.Clear(); _current = state; }

    /// <summary>Entra o estado novo como o de agora, e o anterior para desfazer; a sequência vencida de refazer
    /// morre, porque depois de uma alteração nova ela não volta mais. <b>True se o estado de agora difere do
    /// anterior</b>.</summary>
    public bool Record(ProjectState state)
    {
        var before = _current;
        _current = state;
        // The first Record after construction only sets the current state and adds no step.
        if (before is null) return false;
        // Equal keys mean no step is added and redo is kept. The current state is still replaced
        // by the new one.
        if (before.Key == state.Key) return false;
        _undo.Add(new Step(before, ProjectState.Describe(before, state)));
        // Once more than MaxSteps entries exist, the oldest is dropped, so at most 50 undo steps
        // are kept.
        if (_undo.Count > MaxSteps) _undo.RemoveAt(0);
        // Any real change clears redo; the redo states no longer follow from the current one.
        _redo.Clear();
        return true;
    }

    /// <summary>Desfaz a última: (estado pra aplicar, o que ela era). <paramref name="now"/> é o que está na
    /// tela, que vai pro refazer.</summary>
    public (ProjectState State, string Label)? Undo(ProjectState now) => Move(_undo, _redo, now);
    public (ProjectState State, string Label)? Redo(ProjectState now) => Move(_redo, _undo, now);

    (ProjectState State, string Label)? Move(List<Step> from, List<Step> to, ProjectState now)
    {
        if (from.Count == 0) return null;
        var step = from[^1]; from.RemoveAt(from.Count - 1);
        // The state being left goes to the opposite stack under the same label, so redoing an undo
        // shows the same text.
        to.Add(new Step(now, step.Label));
        // The current state becomes the target, so the next Record compares against what was just
        // applied.
        _current = step.State;
        return (step.State, step.Label);
    }

    /// <summary>O estado de agora sem entrar no histórico: uma entrada de arquivo (Abrir, inclusive o
    /// recovery) chama isto.</summary>
    public void Settle(ProjectState state) => _current = state;

    readonly List<Step> _undo = [], _redo = [];
    ProjectState? _current;
    sealed record Step(ProjectState State, string Label);
}

/// <summary>
/// Os textos do histórico (Desfazer/Refazer) e do autosave.
/// </summary>
public static class ProjectHistoryText
{
    public const string AutoSaveLabel = "Salvar o projeto sozinho a cada";
    public const string AutoSaveTip = "Neste computador. Com alterações, o projeto é salvo por cima do seu arquivo. " +
        "Um projeto que nunca foi salvo ganha uma cópia de segurança, oferecida ao abrir de novo se o programa fechar sem salvar.";
    /// <summary>O arquivo da cópia de segurança de um projeto que nunca foi salvo.</summary>
    public const string RecoveryFileName = "Projeto não salvo.ralvano";
    public const string Recovered = "Projeto não salvo recuperado: salve para escolher onde guardar.";

    /// <summary>As opções do intervalo do autosave, em minutos. Poucas e fixas.</summary>
    public static readonly int[] AutoSaveMinutes = [1, 2, 5, 10, 15, 30];

    public static string Menu(bool undo, string label) =>
        (undo ? "Desfazer" : "Refazer") + (label.Length > 0 ? " " + label : "");
    public static string Done(bool undo, string label) => (undo ? "Desfeito: " : "Refeito: ") + label + ".";
    public static string Nothing(bool undo) => undo ? "Nada para desfazer." : "Nada para refazer.";
    /// <summary>O aviso de que desfazer ou refazer tira do ar os itens nomeados, com a pergunta se continua.</summary>
    public static string TakesOffAir(bool undo, string label, IReadOnlyList<string> names) =>
        Menu(undo, label) + " tira do ar: " + string.Join(", ", names) + ".\n\nContinuar?";

    /// <summary>O aviso que o autosave deixa, com a hora.</summary>
    public static string AutoSaved(string time) => $"Projeto salvo automaticamente às {time}.";
    public static string RecoverySaved(string time, string saveKey) =>
        $"Cópia de segurança do projeto não salvo às {time}. Salve ({saveKey}) para escolher onde guardar.";
    public static string AutoSaveFailed(string error) => "Não foi possível salvar automaticamente: " + error;
    /// <summary>A pergunta ao abrir o programa quando há uma cópia de segurança de um projeto novo.</summary>
    public static string RecoverQuestion(string when) =>
        $"O {Branding.ProductName} fechou sem salvar um projeto novo.\n\nAbrir a cópia de segurança de {when}?";
}
