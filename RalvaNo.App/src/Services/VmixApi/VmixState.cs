/*
 * Builds the vMix-style status outputs from the main view model without changing it: the XML
 * document for the XML command, a tally string, and a name-to-state activator dictionary. Each
 * output takes one of two paths. When a composition snapshot exists and is enabled, input and
 * preview/program state comes from the pure composition core. Otherwise it comes from the
 * switcher's Program and Preview players. The overloads that accept a snapshot let a caller derive
 * the composition decision once and reuse it for several outputs in the same tick.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Api;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Services.VmixApi;

/// <summary>
/// Estados do switcher no formato do vMix — o payload <c>ACTIVATORS:</c> e o XML do
/// comando <c>XML</c>. Puros (só lêem o view-model): testáveis e usados pelo servidor.
/// </summary>
public static class VmixState
{
    /// <summary>
    /// Written as-is into the version element of the XML.
    /// </summary>
    public const string Version = "27.0.0.1";

    /// <summary>
    /// The current composite-mode decision as a neutral snapshot for the pure core.
    /// <c>null</c> in switcher mode (no composition configured).
    /// </summary>
    public static CompositionApiSnapshot? CompositionSnapshot(MainViewModel vm)
    {
        // Switcher mode is detected only by the project having no composition settings. Otherwise
        // the composition view model decides, using the engine's current time.
        if (vm.Project.Settings.Composition is null) return null;
        return vm.Composition.ApiSnapshot(vm.Items, CompositionMode.CompositionEngine.Now);
    }

    /// <summary>
    /// Input numbers everywhere in the document are the 1-based position in vm.Items. Overlays,
    /// preview and active refer back to inputs by that number.
    /// </summary>
    public static string BuildXml(MainViewModel vm)
    {
        // Copied once so that Count, indexing and IndexOf all see the same list for the whole
        // build.
        var items = vm.Items.ToList();

        // Composite mode = the grid enabled. The decision and all grid logic run in
        // the pure core; nothing here enumerates grid cells directly.
        var grid = CompositionSnapshot(vm);
        // grid keeps a configured but disabled snapshot, so the composition element near the end
        // can still be written. Only composite switches the per-input state and the preview/active
        // source.
        var composite = grid is { Enabled: true } ? grid : null;

        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, ApiNode.WriterSettings()))
        {
            w.WriteStartElement("vmix");
            w.WriteElementString("version", Version);
            Element(w, "edition", $"Peldetec Studio {AppPaths.AppVersion}");
            Element(w, "preset", vm.ProjectPath);

            w.WriteStartElement("inputs");
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Live and image items always report Running, whatever their player or layer says.
                var live = it.Model.IsLive || it.Model.IsImage;

                long pos, dur;
                string state;
                if (composite is not null)
                {
                    // A missing layer gives position 0, the media's own duration, and a state
                    // taken from IsInputPlaying.
                    var layer = CompositionApiState.LayerOf(composite, i + 1);
                    pos = layer?.PositionMs ?? 0;
                    dur = layer?.DurationMs ?? (long)it.Model.Duration.TotalMilliseconds;
                    state = live ? "Running" : layer?.State ?? (it.IsInputPlaying ? "Running" : "Paused");
                }
                else
                {
                    // Program is checked first, so an item on both buses reports the Program
                    // player. Items on neither bus get no player, so position is 0 and duration
                    // comes from the media.
                    var play = vm.Switcher.Program.Item == it ? vm.Switcher.Program
                        : vm.Switcher.Preview.Item == it ? vm.Switcher.Preview : null;
                    var playing = play?.IsPlaying ?? it.IsInputPlaying;
                    pos = play?.PositionMs ?? 0;
                    dur = play?.DurationMs ?? (long)it.Model.Duration.TotalMilliseconds;
                    // Completed needs a bound player that reports it has ended. An unbound item
                    // falls back to IsInputPlaying for Running or Paused.
                    state = live ? "Running"
                          : play is { IsEnded: true } ? "Completed"
                          : playing ? "Running" : "Paused";
                }
                var title = Text(it.Name);

                w.WriteStartElement("input");
                w.WriteAttributeString("key", it.Model.Id.ToString());
                w.WriteAttributeString("number", (i + 1).ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("type", TypeOf(it.Model));
                w.WriteAttributeString("title", title);
                w.WriteAttributeString("shortTitle", title);
                w.WriteAttributeString("state", state);
                w.WriteAttributeString("position", pos.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("duration", dur.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("loop", it.Loop ? "True" : "False");
                if (it.HasAudio)
                {
                    w.WriteAttributeString("muted", it.Muted ? "True" : "False");
                    // Volume is treated as 0..1 and scaled to a percentage. For example, 0.456
                    // gives 46, 1.3 clamps to 100 and -0.2 to 0.
                    w.WriteAttributeString("volume", Math.Round(Math.Clamp(it.Volume, 0, 1) * 100)
                        .ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("balance", "0");
                    w.WriteAttributeString("solo", "False");
                    // "M" enquanto estiver no mix do Program; vazio caso contrário.
                    w.WriteAttributeString("audiobusses", it.AudioOn || it.IsProgram ? "M" : "");
                    // peak meter
                    var peak = it.Peak.ToString("0.00", CultureInfo.InvariantCulture);
                    w.WriteAttributeString("meterF1", peak);
                    w.WriteAttributeString("meterF2", peak);
                }
                // The title is also the element's text content, not only the title attributes.
                w.WriteString(title);
                w.WriteEndElement();
            }
            w.WriteEndElement();

            w.WriteStartElement("overlays");
            // Only the first four overlay items in list order are used. If items 2 and 5 are
            // overlays, overlay 1 holds "2", overlay 2 holds "5", and overlays 3 and 4 are empty
            // elements.
            var overlays = items.Where(i => i.IsOverlay)
                .Take(4).ToList();
            for (int n = 1; n <= 4; n++)
            {
                w.WriteStartElement("overlay");
                w.WriteAttributeString("number", n.ToString(CultureInfo.InvariantCulture));
                if (n <= overlays.Count)
                    w.WriteString((items.IndexOf(overlays[n - 1]) + 1)
                        .ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();
            }
            w.WriteEndElement();

            // With composite mode off, preview/active come from the switcher
            // (an idle Program reports 0).
            if (composite is not null)
            {
                w.WriteElementString("preview", Int(CompositionApiState.PreviewInput(composite)));
                w.WriteElementString("active", Int(CompositionApiState.ActiveInput(composite)));
            }
            else
            {
                w.WriteElementString("preview", Number(items, vm.Switcher.Preview.Item));
                // An idle Program reports 0 even when an item is still assigned to it.
                w.WriteElementString("active", vm.Switcher.IsProgramIdle ? "0"
                    : Number(items, vm.Switcher.Program.Item));
            }
            w.WriteElementString("fadeToBlack", vm.Switcher.IsFadedToBlack ? "True" : "False");

            w.WriteStartElement("transitions");
            for (int n = 1; n <= 4; n++)
            {
                w.WriteStartElement("transition");
                w.WriteAttributeString("number", n.ToString(CultureInfo.InvariantCulture));
                // Four fixed entries: number 1 is Fade and the rest are Cut, all with the same
                // FadeMs duration.
                w.WriteAttributeString("effect", n == 1 ? "Fade" : "Cut");
                w.WriteAttributeString("duration", vm.FadeMs.ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();
            }
            w.WriteEndElement();

            w.WriteElementString("recording", vm.Encoding.IsRecording ? "True" : "False");
            w.WriteElementString("external", vm.Aux.IsActive ? "True" : "False"); // AUX
            w.WriteElementString("streaming", vm.Encoding.IsStreaming ? "True" : "False");
            w.WriteElementString("playList", "False");
            w.WriteElementString("multiCorder", "False");
            w.WriteElementString("fullscreen", vm.IsOutputActive ? "True" : "False");

            w.WriteStartElement("audio");
            w.WriteStartElement("master");
            w.WriteAttributeString("volume", vm.Volume.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("muted", vm.Mute ? "True" : "False");
            var masterPeak = vm.ProgramPeak.ToString("0.00", CultureInfo.InvariantCulture);
            w.WriteAttributeString("meterF1", masterPeak);
            w.WriteAttributeString("meterF2", masterPeak);
            w.WriteAttributeString("headphonesVolume", "100");
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteStartElement("dynamic");
            // Holds the active timer's text. It is an empty element when there is no timer.
            Element(w, "input1", vm.ActiveTimer?.DisplayText);
            w.WriteEndElement();

            w.WriteStartElement("auxOutputs");
            foreach (var aux in vm.AuxOutputs)
            {
                w.WriteStartElement("auxOutput");
                w.WriteAttributeString("number", aux.Number.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("active", aux.IsActive ? "True" : "False");
                // The enum member name of the aux view is reported as the mode.
                w.WriteAttributeString("mode", aux.View.ToString());
                w.WriteAttributeString("name", Text(aux.Title));
                w.WriteEndElement();
            }
            w.WriteEndElement();

            // Par de redundância: estado de role/partner/term. Um controlador que perdeu
            // o evento de promoção recupera o estado aqui mesmo no XML (poll).
            var sync = vm.Sync.Status;
            w.WriteStartElement("sync");
            // Any role other than Master or Slave is reported as "Independente".
            w.WriteAttributeString("role", sync.Role switch
            {
                SyncRole.Master => "Master",
                SyncRole.Slave  => "Slave",
                _               => "Independente",
            });
            w.WriteAttributeString("state", sync.Phase.ToString());
            w.WriteAttributeString("connected", sync.Connected ? "True" : "False");
            w.WriteAttributeString("partner", Text(sync.PartnerName));
            w.WriteAttributeString("partnerAddress", Text(sync.PartnerAddress));
            w.WriteAttributeString("term", sync.Term.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("promoted", sync.Promoted ? "True" : "False");
            // Written only when a promotion time exists. It is in UTC to the second, with a
            // literal Z.
            if (sync.PromotedAtUtc is { } at)
                w.WriteAttributeString("since", at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            // O outro terminal está transmitindo a saída?
            w.WriteAttributeString("partnerStreaming", sync.PartnerStreaming ? "True" : "False");
            w.WriteEndElement();

            // Uses grid rather than composite, so a configured but disabled composition can still
            // add its element. A null snapshot adds nothing.
            CompositionApiState.Xml(grid)?.WriteTo(w);

            w.WriteEndElement();
            w.Flush();
        }

        // Read after the using block has disposed the writer, so all buffered output is in the
        // builder.
        return sb.ToString();
    }

    /// <summary>
    /// Returns "0" for null. An item not found in the list also gives "0", because IndexOf returns
    /// -1 and adding 1 makes 0.
    /// </summary>
    private static string Number(System.Collections.Generic.List<MediaItemViewModel> items,
                                 MediaItemViewModel? item)
        => item is null ? "0" : (items.IndexOf(item) + 1).ToString(CultureInfo.InvariantCulture);

    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty before passing through ApiNode.XmlChars.
    /// </summary>
    private static string Text(string? s)
        => Core.Api.ApiNode.XmlChars(s ?? string.Empty);

    private static void Element(XmlWriter w, string name, string? text)
    {
        w.WriteStartElement(name);
        // Null or empty text still writes the element, just with no content.
        if (!string.IsNullOrEmpty(text)) w.WriteString(Text(text));
        w.WriteEndElement();
    }

    /// <summary>
    /// Composite items report Colour when they are generators and Video otherwise. Any kind not
    /// listed reports Video.
    /// </summary>
    private static string TypeOf(MediaItem m) => m.Kind switch
    {
        MediaKind.Image     => "Image",
        MediaKind.Audio     => "Audio",
        MediaKind.Capture   => "Capture",
        MediaKind.Ndi       => "NDI",
        MediaKind.Composite => m.IsGenerator ? "Colour" : "Video",
        _                   => "Video",
    };

    /// <summary>
    /// Derives its own snapshot. Callers that already hold one should use the other overload.
    /// </summary>
    public static string Tally(MainViewModel vm)
        => Tally(vm, CompositionSnapshot(vm));

    /// <summary>
    /// Tally from ONE composition decision — callers that also build other
    /// functions of the same tick reuse the snapshot instead of re-deriving.
    /// </summary>
    public static string Tally(MainViewModel vm, CompositionApiSnapshot? grid)
    {
        // An enabled grid hands the whole tally to the composition core, sized by the item count.
        if (grid is { Enabled: true })
            return CompositionApiState.Tally(grid, vm.Items.Count);

        var sb = new StringBuilder(vm.Items.Count);
        foreach (var m in vm.Items)
            sb.Append(m.IsProgram && !vm.Switcher.IsProgramIdle ? '1' : m.IsPreview ? '2' : '0');
        return sb.ToString();
    }

    public static Dictionary<string, int> Activators(MainViewModel vm)
        => Activators(vm, CompositionSnapshot(vm));

    /// <summary>
    /// Activator states from ONE composition decision — see <see cref="Tally(MainViewModel, CompositionApiSnapshot?)"/>.
    /// </summary>
    public static Dictionary<string, int> Activators(MainViewModel vm, CompositionApiSnapshot? grid)
    {
        // Keys are exact and case-sensitive, for example "Input 3" or "Overlay1 3".
        var d = new Dictionary<string, int>(StringComparer.Ordinal);
        var items = vm.Items.ToList();
        if (grid is { Enabled: true })
        {
            foreach (var (name, state) in CompositionApiState.Activators(grid, items.Count))
                d[name] = state;

            // Overlay keys are written after the composition activators, so they override any
            // activator of the same name.
            for (var i = 0; i < items.Count; i++)
                d[$"Overlay1 {i + 1}"] = items[i].IsOverlay ? 1 : 0;
        }
        else
        {
        for (var i = 0; i < items.Count; i++)
        {
            // Only the Program activator is suppressed by an idle Program. Preview ignores it.
            d[$"Input {i + 1}"] = items[i].IsProgram && !vm.Switcher.IsProgramIdle ? 1 : 0;
            d[$"InputPreview {i + 1}"] = items[i].IsPreview ? 1 : 0;
            // Transport: this input is on Program and the Program player is playing.
            d[$"InputPlaying {i + 1}"] = items[i].IsProgram && vm.Switcher.Program.IsPlaying ? 1 : 0;
            d[$"Overlay1 {i + 1}"] = items[i].IsOverlay ? 1 : 0;
        }
            // With a composition configured but not enabled, its layer activators
            // are added on top.
            if (grid is not null)
                foreach (var (name, state) in CompositionApiState.LayerActivators(grid))
                    d[name] = state;
        }

        // The global flags are written last in both modes, so they override any same-named key set
        // earlier.
        d["Recording"] = vm.Encoding.IsRecording ? 1 : 0;
        d["Streaming"] = vm.Encoding.IsStreaming ? 1 : 0;
        d["FadeToBlack"] = vm.Switcher.IsFadedToBlack ? 1 : 0;
        d["Fullscreen"] = vm.IsOutputActive ? 1 : 0;
        d["External"] = vm.Aux.IsActive ? 1 : 0; // AUX

        return d;
    }
}
