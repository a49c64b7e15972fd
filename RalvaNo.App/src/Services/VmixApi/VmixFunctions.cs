/*
 * Turns vMix-style API calls into the same switcher, encoder, output and timer operations the
 * interface uses, and answers each call with null or a text. Execute handles the two redundancy
 * calls first, then refuses everything else on a slave machine. Otherwise it marks the cue as
 * API-caused, tries the composition handlers, and falls back to Run's big switch. Run and its
 * helpers find the target input through Resolve, reading arguments from the case-sensitive keys
 * "Input"/"input", "Value" and "Duration". Missing or unparsable numbers mostly make a call do
 * nothing rather than fail.
 */
using System.Globalization;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Api;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Services.VmixApi;

/// <summary>
/// As funções da API compatível com o vMix (CHOICE=1).
/// Mapeia cada nome documentado para a operação já existente no RalvaNo — e, como
/// tudo passa pelos MESMOS comandos da interface, ganha graça (cross-fade) e o
/// espelhamento Master/Slave sem nada especial.
/// </summary>
public static class VmixFunctions
{
    public const string Ok = "Function completed successfully.";

    /// <summary>
    /// Executa a função a partir do vm. Se este computador for SLAVE, recusa o
    /// comando e pede que ele seja enviado ao master.
    /// </summary>
    public static string? Execute(MainViewModel vm,
        string function, IReadOnlyDictionary<string, string> args)
    {
        var sw = vm.Switcher;
        // The lowered name is used for the sync checks and the composition lookup. Run lowers the
        // original name again on its own.
        var n = function.Trim().ToLowerInvariant();

        // A redundância entre as duas máquinas: assumir o controle ou o stream
        // passa antes da "barreira do escravo", que o bloquearia na própria
        // máquina que precisa dele.
        if (n is "synctakeover" or "synctakestream")
        {
            // Taking the stream only needs the partner to be live. It works from any role, so it
            // is checked before the role tests below.
            if (n == "synctakestream")
            {
                if (!vm.Sync.CanTakeStream)
                    return "Nada para assumir: o outro computador não está transmitindo.";
                vm.Sync.TakeStreamNow();
                return null;
            }
            // A promoted master passes this test but skips TakeOverNow, so repeating the takeover
            // after it succeeded returns null without acting again.
            if (vm.Sync.Role != SyncRole.Slave
                && !(vm.Sync.Role == SyncRole.Master && vm.Sync.Status.Promoted))
                return "Este computador não é SLAVE.";
            if (vm.Sync.Role == SyncRole.Slave) vm.Sync.TakeOverNow();
            return null;
        }

        // This barrier sits after the redundancy calls, because those are exactly what a slave
        // must still accept.
        if (vm.Sync.IsSlave)
            return "Este computador é SLAVE de " + vm.Sync.PartnerName
                + ": envie os comandos ao master.";

        // No servidor (master ou solo), a função passa primeiro pela composição
        // e depois vira o MESMO comando que a interface emitiria.
        sw.CueCause = SyncEventCause.Api;
        // CueCause is set before anything can act and reset in finally, so a throw or early return
        // still leaves later operator actions marked as Operator.
        try
        {
            // Composition names are matched first, so a name the composition handles never reaches
            // Run's switch.
            if (CompositionApi.TryRun(vm.Composition, n, args, SyncEventCause.Api, out var reply))
                return reply;

            return Run(vm, function, args);
        }
        finally { sw.CueCause = SyncEventCause.Operator; }
    }

    static string? Run(MainViewModel vm,
        string function, IReadOnlyDictionary<string, string> args)
    {
        var sw = vm.Switcher;

        switch (function.Trim().ToLowerInvariant())
        {
            case "cut":
            case "cutdirect":
            case "merge":
            case "stinger1":
            case "stinger2":
            case "stinger3":
            case "stinger4":
                // Merge and all stingers become a plain cut. With an Input, it is loaded to
                // preview first; without one, the current preview is cut, or the call is refused
                // if preview is empty.
                if (Item(vm, args) is { } ti) sw.LoadPreview(ti);
                else if (sw.Preview.Item is null) return "No input on preview.";
                sw.Cut();
                return null;

            case "fade":
            case "transition1":
            case "transition2":
            case "transition3":
            case "transition4":
                if (Item(vm, args) is { } tf) sw.LoadPreview(tf);
                else if (sw.Preview.Item is null) return "No input on preview.";
                {
                    // Duration overrides the fade length for this one fade only. For example,
                    // FadeMs 1000 with Duration=500 fades in 500 ms, then FadeMs returns to 1000.
                    // Zero or negative durations keep the stored length.
                    var keep = vm.FadeMs;
                    if (IntArg(args, "Duration") is { } dur && dur > 0) vm.FadeMs = dur;
                    sw.Fade();
                    vm.FadeMs = keep;
                }
                return null;

            case "previewinput":
                if (Item(vm, args) is not { } pv) return "Input not found.";
                sw.LoadPreview(pv);
                return null;

            case "previewinputnext":
                // Next and previous selection is left to the view model, which decides what moving
                // past either end does.
                vm.SelectNext();
                return null;

            case "previewinputprevious":
                vm.SelectPrevious();
                return null;

            case "quickplay":
            case "activeinput":
                if (Item(vm, args) is not { } itm) return "Input not found.";
                sw.LoadPreview(itm);
                // Loads the input to preview and immediately takes it with the default transition,
                // so it goes to program in one call.
                sw.TakeDefault();
                return null;

            case "fadetoblack":
                sw.ToggleFadeToBlack();
                return null;

            case "stop":
                sw.Stop();
                return null;

            case "settransitionduration1":
            case "settransitionduration2":
            case "settransitionduration3":
            case "settransitionduration4":
                // All four numbered durations write the one shared FadeMs, so the last one set
                // wins for every transition.
                if (IntArg(args, "Value") is { } d1) vm.FadeMs = d1;
                return null;

            // ---------------- Vídeos -----------------------------------------
            case "playpause":
            case "pause":
            case "play":
            case "restart":
                // The original, un-lowered name is passed on; Transport lowers it itself.
                return Transport(vm, args, function);

            case "setposition":
                // Value is in milliseconds. Without a parsable Value, Scrub still resolves the
                // deck but does not seek.
                return Scrub(vm, args, IntArg(args, "Value"));

            case "loop":
            case "loopoff":
            case "loopon":
                return Loop(vm, args, function);

            // ---------------- Overlays ---------------------------------------
            case "overlayinput1":
            case "overlayinput2":
            case "overlayinput3":
            case "overlayinput4":
            case "overlayinput1in":
            case "overlayinput2in":
            case "overlayinput3in":
            case "overlayinput4in":
                if (Item(vm, args) is not { } oi) return "Input not found.";
                // Names ending in "in" always switch the overlay on, while the bare numbered names
                // toggle it. For example, "overlayinput2" on an active overlay turns it off.
                oi.IsOverlay = function.EndsWith("in", StringComparison.OrdinalIgnoreCase) || !oi.IsOverlay;
                return null;

            case "overlayinput1out":
            case "overlayinput1off":
            case "overlayinput2out":
            case "overlayinput2off":
            case "overlayinput3out":
            case "overlayinput3off":
            case "overlayinput4out":
            case "overlayinput4off":
                if (Item(vm, args) is { } oo) oo.IsOverlay = false;
                else foreach (var it in vm.Items) it.IsOverlay = false;
                return null;

            case "overlayinputalloff":
                foreach (var it in vm.Items) it.IsOverlay = false;
                return null;

            // ---------------- Áudio ------------------------------------------
            case "audio":
            case "audiooff":
            case "audioon":
            {
                if (Item(vm, args) is not { } ai) return "Input not found.";
                // "audio" toggles, and the explicit on/off forms set the state no matter what it
                // was.
                ai.AudioOn = function.ToLowerInvariant() switch
                {
                    "audioon" => true,
                    "audiooff" => false,
                    _ => !ai.AudioOn
                };
                return null;
            }

            case "setvolume":
                if (Item(vm, args) is not { } sv) return "Input not found.";
                // Per-input volume is a 0..1 fraction. For example, Value=50 gives 0.5, and
                // Value=150 is clamped to 100 and gives 1.0.
                if (IntArg(args, "Value") is { } vol) sv.Volume = Math.Clamp(vol, 0, 100) / 100.0;
                return null;

            case "setmastervolume":
                // Master volume is kept as an integer 0..100, unlike the per-input fraction above.
                if (IntArg(args, "Value") is { } mv) vm.Volume = Math.Clamp(mv, 0, 100);
                return null;

            case "mastermute":
            case "masteraudiooff":
                vm.Mute = true;
                return null;

            case "masterunmute":
            case "masteraudioon":
                vm.Mute = false;
                return null;

            case "masteraudio":
                vm.Mute = !vm.Mute;
                return null;

            // ---------------- Encoder ----------------------------------------
            case "startrecording":
                // Liga só se ainda não estiver gravando.
                if (!vm.Encoding.IsRecording) vm.Encoding.ToggleRecordNow();
                return null;

            case "stoprecording":
                // The stop task is not awaited, so the call returns before recording has actually
                // ended.
                if (vm.Encoding.IsRecording) _ = vm.Encoding.StopRecordAsync();
                return null;

            case "startstoprecording":
                vm.Encoding.ToggleRecordNow();
                return null;

            case "startstreaming":
            {
                // Com Value, liga um stream individual; senão, liga o stream
                // geral se ele ainda não estiver no ar.
                if (IntArg(args, "Value") is { } s1
                    && s1 >= 0 && s1 < vm.Encoding.Streams.Count)
                {
                    if (!vm.Encoding.Streams[s1].IsLive)
                        _ = vm.Encoding.Streams[s1].StartAsync(true);
                }
                else if (!vm.Encoding.IsStreaming) vm.Encoding.ToggleStreamNow();
                return null;
            }

            case "stopstreaming":
            {
                // The same index rule as startstreaming, but without a valid index every stream is
                // stopped.
                if (IntArg(args, "Value") is { } s1
                    && s1 >= 0 && s1 < vm.Encoding.Streams.Count)
                    _ = vm.Encoding.Streams[s1].StopAsync();
                else _ = vm.Encoding.StopAllStreamsAsync();
                return null;
            }

            case "startstopstreaming":
                // Unlike startstreaming, this toggles without checking the current state.
                vm.Encoding.ToggleStreamNow();
                return null;

            // ---------------- Saída ao vivo / externa ------------------------
            case "fullscreen":
                // fullscreen toggles the main output, and the on/off forms set it directly.
                vm.IsOutputActive = !vm.IsOutputActive;
                return null;

            case "fullscreenon":
                vm.IsOutputActive = true;
                return null;

            case "fullscreenoff":
                vm.IsOutputActive = false;
                return null;

            case "startexternal":
                // External picks the aux output. When the given number matches none, these calls
                // do nothing and still return null.
                if (External(vm, args) is { } ex) ex.IsActive = true;
                return null;

            case "stopexternal":
                if (External(vm, args) is { } exo) exo.IsActive = false;
                return null;

            case "startstopexternal":
                if (External(vm, args) is { } exs) exs.IsActive = !exs.IsActive;
                return null;

            // ---------------- Timers -----------------------------------------
            case "startcountdown":
                // Every countdown call acts only on the active timer and is silently skipped when
                // there is none.
                vm.ActiveTimer?.Start();
                return null;

            case "stopcountdown":
                vm.ActiveTimer?.Reset();
                return null;

            case "pausecountdown":
                vm.ActiveTimer?.Pause();
                return null;

            case "setcountdown":
                // Value is parsed as an invariant TimeSpan, so "00:05:00" presets five minutes.
                // Unparsable text or no active timer leaves the timer unchanged.
                if (vm.ActiveTimer is { } tc
                    && TimeSpan.TryParse(Text(args, "Value"), CultureInfo.InvariantCulture, out var ts))
                    tc.ApplyPreset(ts);
                return null;

            // ---------------- Títulos ----------------------------------------
            case "setinputname":
                if (Item(vm, args) is not { } ni) return "Input not found.";
                // Without a Value the input is found but left unrenamed.
                if (Text(args, "Value") is { } nm) vm.RenameItem(ni, nm);
                return null;

            case "savepreset":
                vm.SaveProject();
                return null;

            default:
                // Any name neither the composition handlers nor this switch recognise is answered
                // with this text, echoing the name as received.
                return "Function not supported: " + function;
        }
    }

    // ------------------------------- Resolução --------------------------------

    /// <summary>
    /// Input referenciada por número (a partir de 1, na ordem da lista), por GUID
    /// ou pelo nome.
    /// </summary>
    public static MediaItemViewModel? Resolve(MainViewModel vm, string input)
    {
        // Numbers are tried before GUIDs and names, so a name made only of digits is read as a
        // position and can never be reached by name.
        if (string.IsNullOrWhiteSpace(input)) return null;
        var v = input.Trim();

        // Positions are 1-based in list order. With 5 items, "3" gives Items[2], while "0" or "7"
        // give null.
        if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return n >= 1 && n <= vm.Items.Count ? vm.Items[n - 1] : null;

        if (Guid.TryParse(v, out var id))
            return vm.Items.FirstOrDefault(i => i.Model.Id == id);

        // The name match ignores case and returns the first item in list order when names repeat.
        return vm.Items.FirstOrDefault(i => string.Equals(i.Name, v, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------ Auxiliares --------------------------------

    static string? Text(IReadOnlyDictionary<string, string> args, params string[] names)
    {
        // The first listed key that is present wins, even if its value is empty. Lookup is by the
        // dictionary's own key comparison.
        foreach (var name in names)
            if (args.TryGetValue(name, out var v)) return v;
        return null;
    }

    static MediaItemViewModel? Item(MainViewModel vm, IReadOnlyDictionary<string, string> args)
        => Resolve(vm, Text(args, "Input", "input")!);

    static int? IntArg(IReadOnlyDictionary<string, string> args, string name)
        => int.TryParse(Text(args, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>Play/pause/restart em program ou preview (já no deck) ou na mídia do item.</summary>
    static string? Transport(MainViewModel vm, IReadOnlyDictionary<string, string> args, string function)
    {
        var sw = vm.Switcher;
        var item = Item(vm, args);

        // With no Input, program is the target. With an Input, the deck holding that exact item is
        // used, and program is checked before preview. An input on neither deck gets no slot and
        // falls through to its own media below.
        var slot = item is null ? sw.Program
            : ReferenceEquals(sw.Program.Item, item) ? sw.Program
            : ReferenceEquals(sw.Preview.Item, item) ? sw.Preview
            : null;

        if (slot is not null)
        {
            switch (function.ToLowerInvariant())
            {
                case "play":
                    sw.Play(slot);
                    break;

                case "pause":
                    sw.Pause(slot);
                    break;

                case "playpause":
                    sw.TogglePlayPause(slot);
                    break;

                default:
                    // The default branch is "restart": it seeks to the slot's in-point before
                    // playing, rather than to zero.
                    sw.Seek(slot, slot.InMs);
                    sw.Play(slot);
                    break;
            }

            return null;
        }

        // Fora do deck: a mídia da própria entrada.
        if (item is not null)
        {
            // The input's own player is only toggled, so the wanted state is computed first and
            // the toggle runs only when it differs. For example, "play" on a playing input does
            // nothing.
            var want = function.ToLowerInvariant() switch
            {
                "play" or "restart" => true,
                "pause" => false,
                _ => !item.IsInputPlaying
            };
            if (item.IsInputPlaying != want) item.TogglePlayCommand.Execute(null);
        }

        return null;
    }

    static string? Scrub(MainViewModel vm, IReadOnlyDictionary<string, string> args, int? ms)
    {
        var sw = vm.Switcher;
        // Without an Input, the program deck's item is the target. An input on neither deck is
        // refused instead of scrubbing its own media.
        var item = Item(vm, args) ?? sw.Program.Item;
        var slot = ReferenceEquals(sw.Program.Item, item) ? sw.Program
            : ReferenceEquals(sw.Preview.Item, item) ? sw.Preview
            : null;

        if (slot is null) return "Input is not on a deck.";
        if (ms is { } t) sw.Seek(slot, t);
        return null;
    }

    static string? Loop(MainViewModel vm, IReadOnlyDictionary<string, string> args, string function)
    {
        // Like Scrub, a missing Input falls back to the program item, and the call fails only when
        // both are absent.
        var item = Item(vm, args) ?? vm.Switcher.Program.Item;
        if (item is null) return "Input not found.";

        item.Loop = function.ToLowerInvariant() switch
        {
            "loopon" => true,
            "loopoff" => false,
            _ => !item.Loop
        };
        return null;
    }

    static AuxOutputViewModel? External(MainViewModel vm, IReadOnlyDictionary<string, string> args)
    {
        // No Value means the main aux output. A numbered Value is matched against each output's
        // Number, not its position in the list.
        if (IntArg(args, "Value") is not { } n) return vm.Aux;
        return vm.AuxOutputs.FirstOrDefault(a => a.Number == n);
    }
}
