/*
 * Builds the acceptance checklist shown after syncing, as plain lists of `ChecklistItem` with no
 * state kept between calls. `Local` describes this machine: the LED output and how it fits the
 * monitor, extra outputs, audio, licence, disk, encoder and role-specific items. `Link` describes
 * the master/slave connection from a `SyncStatus`. On the master, `Link` also copies in the
 * slave's own items. `Summary` turns any combined list into a one-line verdict, and `Mark`, `Ms`
 * and `Duration` format values for display.
 */
using System.Globalization;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>Checklist de aceite pós-sync. O master vê também os itens do slave, prefixados; o slave vê só
/// os próprios. Compartilha valores via SyncChecklist.Local, Link e Summary.</summary>
public static class SyncChecklist
{
    /// <summary>Abaixo disso o espaço livre no disco de gravação vira aviso.</summary>
    public const double MinRecordHours = 2;
    /// <summary>
    /// Keys identify each item, and the slave's items are re-keyed with a "slave." prefix on the
    /// master, so a key only needs to be unique within one machine's list.
    /// </summary>
    private static ChecklistItem Item(string key, ChecklistState state, string text) => new() { Key = key, State = state, Text = text };

    /// <summary>Itens locais (qualquer papel): saída do LED, saídas extras, áudio, licença, disco,
    /// encoder e papel na ligação.</summary>
    public static List<ChecklistItem> Local(ChecklistLocal l)
    {
        // LED output being off is only a warning, while missing audio or licence below is an
        // error, so `Summary` counts both but the UI can grade them.
        var items = new List<ChecklistItem>
        {
            l.OutputActive
                ? Item("output", ChecklistState.Ok, "Saída do LED ligada")
                : Item("output", ChecklistState.Warning, "Saída do LED desligada"),
        };
        // LED por NDI: a adequação ao monitor não se aplica
        if (!l.LedNdi) items.Add(LedFit(l));

        // saídas extras (janela ou NDI)
        if (l.Outputs is { } outs)
            foreach (var o in outs)
                AddOutput(items, o, l.CanvasWidth, l.CanvasHeight);

        // A null, empty or whitespace-only device name all count as no audio output selected.
        items.Add(string.IsNullOrWhiteSpace(l.AudioDevice)
            ? Item("audio", ChecklistState.Error, "Nenhuma saída de áudio selecionada")
            : Item("audio", ChecklistState.Ok, "Saída de áudio: " + l.AudioDevice));

        // The licence text is shown only in the failing case, to explain why.
        items.Add(l.LicenseOk
            ? Item("license", ChecklistState.Ok, "Licença ativa")
            : Item("license", ChecklistState.Error, "Licença: " + l.LicenseText));

        // espaço livre convertido em tempo de gravação pelo bitrate configurado
        if (l.FreeDiskBytes >= 0 && l.RecordKbps > 0)
        {
            // Converts free bytes into seconds of recording: bits divided by bits per second. For
            // example, 9,000,000,000 bytes at 10,000 kbps gives 72e9 / 1e7 = 7200 s, exactly 2 h,
            // which passes because the comparison is >=. A negative free-space value or a
            // non-positive bitrate skips the item, which also keeps this division away from zero.
            double secs = l.FreeDiskBytes * 8d / (l.RecordKbps * 1000d);
            items.Add(secs >= MinRecordHours * 3600
                ? Item("disk", ChecklistState.Ok, $"Disco de gravação: {SyncText.Size(l.FreeDiskBytes)} livres (~{Duration(secs)} de gravação)")
                : Item("disk", ChecklistState.Warning, $"Disco de gravação: só {SyncText.Size(l.FreeDiskBytes)} livres (~{Duration(secs)} de gravação)"));
        }
        // tamanho efetivo da gravação
        if (l.EncodeAtProgramSize)
        {
            // The encoder item appears only when the size returned for program-size encoding
            // differs from the canvas; a matching size adds nothing.
            var (rw, rh) = EncodingSettings.ResolveFrameSize(0, 0, l.CanvasWidth, l.CanvasHeight);
            if (rw != l.CanvasWidth || rh != l.CanvasHeight)
                items.Add(Item("encoder", ChecklistState.Info, $"Gravação \"Igual ao programa\" sai em {rw} × {rh}"));
        }
        else if (l.HardwareEncoder && l.EncodeWidth > 4096)
        {
            // The 4096 px width limit is checked only for hardware encoding at an explicit size;
            // height is not checked.
            items.Add(Item("encoder", ChecklistState.Warning, $"Gravação em {l.EncodeWidth} × {l.EncodeHeight}: o encoder de hardware não aceita mais de {4096} px de largura, escolha outro tamanho"));
        }

        // A standalone role gets neither the record-along item nor the stream item.
        if (l.Role == SyncRole.Slave)
        {
            items.Add(l.RecordWithMaster
                ? Item("recordAlong", ChecklistState.Ok, "Grava junto com o master (cópia de segurança)")
                : Item("recordAlong", ChecklistState.Warning, "Gravação junto com o master desligada"));
        }
        if (l.Role == SyncRole.Master)
        {
            items.Add(l.StreamsConfigured > 0
                ? Item("stream", ChecklistState.Ok, $"Stream configurado ({l.StreamsConfigured} destino(s)); o slave nunca transmite sozinho")
                : Item("stream", ChecklistState.Info, "Nenhum stream configurado"));
        }
        return items;
    }

    /// <summary>Adequação do monitor de LED: pelo layout da tela quando houver, senão pela resolução do
    /// monitor contra a do projeto, ou nenhum monitor escolhido.</summary>
    private static ChecklistItem LedFit(ChecklistLocal l)
    {
        // A monitor width of zero or less means no monitor was chosen, and this is checked before
        // any layout is considered.
        if (l.MonitorWidth <= 0)
            return Item("fit", ChecklistState.Warning, "Nenhum monitor de LED escolhido");
        if (l.LedLayout is { } led)
        {
            // mesma conta das saídas extras
            var (warn, _, text) = OutputFit.Describe(l.CanvasWidth, l.CanvasHeight, led, l.MonitorWidth, l.MonitorHeight, "Monitor do LED");
            // The warning flag from `OutputFit.Describe` sets the state; its middle value is not
            // used here.
            return Item("fit", warn ? ChecklistState.Warning : ChecklistState.Ok, text);
        }
        // Without a layout, only an exact resolution match is Ok; any difference is reported as
        // letterboxed.
        if (l.MonitorWidth == l.CanvasWidth && l.MonitorHeight == l.CanvasHeight)
            return Item("fit", ChecklistState.Ok, $"Monitor do LED na resolução do projeto ({l.CanvasWidth} × {l.CanvasHeight})");
        return Item("fit", ChecklistState.Warning, $"Monitor do LED {l.MonitorWidth} × {l.MonitorHeight} e projeto {l.CanvasWidth} × {l.CanvasHeight}: imagem encaixada (faixas pretas)");
    }

    /// <summary>Uma saída extra: NDI (erro, estado e carga) ou janela (cabe no monitor?).</summary>
    private static void AddOutput(List<ChecklistItem> list, ChecklistOutput o, int canvasWidth, int canvasHeight)
    {
        // NDI outputs never get a monitor-fit check. A non-empty NDI error takes precedence over
        // the active/inactive state.
        if (o.Ndi)
        {
            if (!string.IsNullOrEmpty(o.NdiError))
                list.Add(Item("ndi." + o.Key, ChecklistState.Error, o.Title + " por NDI: " + o.NdiError));
            else if (!o.Active)
                list.Add(Item("ndi." + o.Key, ChecklistState.Info, o.Title + " por NDI '" + o.NdiName + "' (desligada)"));
            else
            {
                list.Add(Item("ndi." + o.Key, ChecklistState.Ok, $"{o.Title} por NDI '{o.NdiName}' · {o.Width} × {o.Height} · {OutputScreenKeys.Connections(o.Connections)}"));
                // carga alta (resolução × fps) vira aviso
                string? warn = OutputScreenKeys.NdiWarning(o.Width, o.Height, o.Fps);
                // High load is added as a separate "ndiLoad." item, so the Ok item for the same
                // output stays in the list alongside the warning.
                if (warn != null)
                    list.Add(Item("ndiLoad." + o.Key, ChecklistState.Warning, o.Title + ": " + warn));
            }
            return;
        }
        var s = o.Layout;
        // Window outputs with no layout or no monitor width add no item at all.
        if (s == null || o.MonitorWidth <= 0)
            return; // sem layout ou monitor: nada a conferir

        // Falls back to a label built from the output title when no monitor label is set.
        string label = string.IsNullOrEmpty(o.MonitorLabel) ? "Monitor da " + o.Title : o.MonitorLabel;
        var (mismatch, _, text) = OutputFit.Describe(canvasWidth, canvasHeight, s, o.MonitorWidth, o.MonitorHeight, label);
        list.Add(Item("fit." + o.Key, mismatch ? ChecklistState.Warning : ChecklistState.Ok, text));
    }

    /// <summary>Itens da ligação master/slave: conexão, latência, versão, recursos, mídia pendente e
    /// conflitos; no master, também os itens do slave. <paramref name="compositionFilesPending"/> é a
    /// contagem local de clipes da composição ainda sem mídia, usada fora do papel master.</summary>
    public static List<ChecklistItem> Link(SyncStatus s, string appVersion, int compositionFilesPending = 0)
    {
        var list = new List<ChecklistItem>();
        string partner = string.IsNullOrEmpty(s.PartnerName) ? "o outro computador" : s.PartnerName;

        // Standalone returns a single Info item, so `Summary` reports it as ready.
        if (s.Role == SyncRole.Standalone)
        {
            list.Add(Item("link", ChecklistState.Info, "Sem ligação master/slave"));
            return list;
        }
        // When disconnected, only this error is returned: version, media and conflict items and
        // the slave's items are not included.
        if (!s.Connected)
        {
            list.Add(Item("link", ChecklistState.Error, "Sem ligação com " + partner));
            return list;
        }

        // A non-finite RTT, such as NaN before any clock sample, is shown as 0 and therefore
        // passes as Ok. Anything above 5 ms is a warning.
        double rtt = double.IsFinite(s.RttMs) ? s.RttMs : 0;
        list.Add(rtt > 5
            ? Item("link", ChecklistState.Warning, $"Latência alta ({Ms(rtt)} ms): use cabo de rede direto entre os dois")
            : Item("link", ChecklistState.Ok, $"Ligado a {partner} · latência {Ms(rtt)} ms · relógio {s.ClockQuality}"));

        // An empty partner version is treated as matching, so the warning needs a known and
        // different version.
        list.Add(s.PartnerApp == appVersion || string.IsNullOrEmpty(s.PartnerApp)
            ? Item("version", ChecklistState.Ok, "Mesma versão nos dois (" + appVersion + ")")
            : Item("version", ChecklistState.Warning, $"Versões diferentes: este {appVersion}, o outro {s.PartnerApp} (atualize os dois)"));

        var missing = SyncFeatures.Missing(s.RequiredFeatures, s.PartnerFeatures);
        if (missing.Count > 0)
            list.Add(Item("features", ChecklistState.Error,
                $"{partner} ({s.PartnerApp}) não tem {SyncFeatures.Describe(missing)}: atualize os dois para {SyncFeatures.UpdateTarget(missing, true)}"));

        // master: pendências vêm do slave; slave: do próprio status
        int pending, conflicts, compositionPending;
        long bytes;
        double bps;
        // On the master, every count comes from the slave's reported status, with 0 when it is
        // absent. On the slave, counts come from its own status, and composition pending comes
        // from the parameter.
        if (s.Role == SyncRole.Master)
        {
            pending = s.Slave?.FilesPending ?? 0;
            bytes = s.Slave?.BytesPending ?? 0;
            bps = s.Slave?.BytesPerSec ?? 0;
            conflicts = s.Slave?.Conflicts ?? 0;
            compositionPending = s.Slave?.CompositionFilesPending ?? 0;
        }
        else
        {
            pending = s.FilesPending;
            bytes = s.BytesPending;
            bps = s.BytesPerSec;
            conflicts = s.BlockingConflicts;
            compositionPending = compositionFilesPending;
        }
        // The time estimate is added only when the speed is positive, which avoids dividing by
        // zero. For example, 500,000,000 bytes at 50,000,000 B/s gives `Duration(10)` = "10 s".
        string pend = $"Faltam {pending} arquivo(s) no slave ({SyncText.Size(bytes)}{(bps > 0 ? " a " + SyncText.Speed(bps) + ", ~" + Duration(bytes / bps) : "")})";
        // With no pending files this is Ok whatever the composition count is. Otherwise, pending
        // composition clips raise it from Warning to Error.
        list.Add(pending == 0
            ? Item("media", ChecklistState.Ok, "Mídia toda copiada no slave")
            : compositionPending > 0
                ? Item("media", ChecklistState.Error, $"{pend}: {compositionPending} clipe(s) da grade do Modo ProLume ainda sem mídia no slave")
                : Item("media", ChecklistState.Warning, pend));
        list.Add(conflicts == 0
            ? Item("conflicts", ChecklistState.Ok, "Nenhum conflito de entrada")
            : Item("conflicts", ChecklistState.Warning, $"{conflicts} entrada(s) sem equivalente no slave (SEM INPUT DEFINIDO)"));

        // Slave items keep their state, so their warnings and errors also count in the master's
        // `Summary`.
        if (s.Role == SyncRole.Master)
            if (s.Slave?.Checklist is { } slaveItems)
                foreach (var i in slaveItems)
                    list.Add(Item("slave." + i.Key, i.State, "Slave: " + i.Text));
        return list;
    }

    /// <summary>Veredito para a UI: conta avisos e erros; nenhum = pronto para o evento.</summary>
    public static string Summary(IEnumerable<ChecklistItem> items)
    {
        // Only Warning and Error count; Info and Ok never block the verdict.
        int n = items.Count(i => i.State is ChecklistState.Warning or ChecklistState.Error);
        return n == 0 ? "PRONTO PARA O EVENTO ✓" : $"{n} ponto(s) para conferir";
    }

    public static string Mark(ChecklistState state) => state switch
    {
        ChecklistState.Ok => "✓",
        ChecklistState.Warning => "⚠",
        ChecklistState.Error => "✗",
        _ => "ℹ",
    };

    /// <summary>
    /// Formats with the invariant culture so the separator is always '.', then swaps it for a
    /// comma. For example, 3.456 becomes "3,5".
    /// </summary>
    private static string Ms(double ms) => ms.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');

    public static string Duration(double seconds)
    {
        // Under a minute, seconds are rounded with a floor of 1, so 0.2 s shows as "1 s".
        if (seconds < 60) return $"{Math.Max(1, (int)Math.Round(seconds, MidpointRounding.AwayFromZero))} s";
        // Whole minutes are rounded, then split into hours. For example, 5400 s gives 90 min,
        // shown as "1 h 30 min"; 7200 s gives "2 h"; 3570 s gives 59.5, which rounds up to 60 and
        // shows as "1 h".
        int m = (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero);
        return m < 60 ? $"{m} min" : m % 60 == 0 ? $"{m / 60} h" : $"{m / 60} h {m % 60} min";
    }
}
