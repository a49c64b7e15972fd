using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync
{
    /// <summary>
    /// Casa um recurso remoto com o que existe aqui: o mesmo recurso, algo
    /// parecido (só por nome normalizado, e só se houver um único) ou nada.
    /// NDI sem fonte local fica como está.
    /// </summary>
    public static class ResourceMatcher
    {
        /// <summary>Normaliza nome de device: tira sufixo de dup do DeckLink
        /// (" #N") e do AVFoundation (" (N)")</summary>
        public static string Normalize(string name) =>
            System.Text.RegularExpressions.Regex
                .Replace(System.Text.RegularExpressions.Regex
                    .Replace(System.Text.RegularExpressions.Regex
                        .Replace(name.Trim().ToLowerInvariant(), @"\s+", " "),
                        @"\(\d+-\s*", "("),
                    @"\s*(#\d+|\(\d+\))$", string.Empty).Trim();

        /// <summary>Resolução: aqui existe o mesmo, ou algo parecido, ou nada</summary>
        public static ResourceResolution Match(ResourceRef r, LocalResources local)
        {
            switch (r.Kind)
            {
                case ResourceKind.Ndi:
                    // NDI is matched by name ignoring case; an NDI source with no local match
                    // stays Kept with the remote name, never Unresolved, so it is never reported
                    // as a conflict.
                    if (local.NdiSources.Contains(r.Remote, StringComparer.OrdinalIgnoreCase))
                        return new ResourceResolution { State = ResourceState.Same, Local = r.Remote };
                    return new ResourceResolution { State = ResourceState.Kept, Local = r.Remote };

                case ResourceKind.AudioInput:
                {
                    // Exact, case-sensitive name first; only then the normalized comparison, which
                    // must find exactly one candidate, since two similar inputs are ambiguous and
                    // become Unresolved.
                    var hit = local.AudioInputs.FirstOrDefault(a => a == r.Remote);
                    if (hit != null) return new ResourceResolution { State = ResourceState.Same, Local = hit };
                    var norm = Normalize(r.Remote);
                    var similar = local.AudioInputs.Where(a => Normalize(a) == norm).ToList();
                    return similar.Count == 1
                        ? new ResourceResolution { State = ResourceState.Mapped, Local = similar[0] }
                        : new ResourceResolution { State = ResourceState.Unresolved };
                }

                case ResourceKind.Screen:
                    return MatchScreen(r, local);

                default:
                    return MatchCapture(r, local);
            }
        }

        static ResourceResolution MatchCapture(ResourceRef r, LocalResources local)
        {
            // The device anchor runs before the name match, so an identical avfoundation or dshow
            // "video" value gives Same even when the label differs.
            var remote = DeviceUrl.Parse(r.Remote);
            var name = remote.DeviceName(r.Label);
            // Âncora estável: o MESMO device já aparece mesmo sem casar por
            // nome
            foreach (var c in local.Captures)
            {
                var mine = DeviceUrl.Parse(c.Url);
                // For avfoundation an empty video value counts as no anchor; otherwise two URLs
                // with no video key would falsely match.
                if (mine.Format == remote.Format && remote.Format == "avfoundation" &&
                    mine.Get("video") == remote.Get("video") &&
                    !string.IsNullOrEmpty(remote.Get("video")))
                    return new ResourceResolution { State = ResourceState.Same, Local = r.Remote };
                // dshow compares the video name ignoring case; two missing values also compare
                // equal here.
                if (mine.Format == remote.Format && remote.Format == "dshow" &&
                    string.Equals(mine.Get("video"), remote.Get("video"), StringComparison.OrdinalIgnoreCase))
                    return new ResourceResolution { State = ResourceState.Same, Local = r.Remote };
            }
            // With no usable name there is nothing to normalize, so it is Unresolved instead of
            // matching every capture with an empty name.
            if (string.IsNullOrWhiteSpace(name))
                return new ResourceResolution { State = ResourceState.Unresolved };
            var norm = Normalize(name);
            var similar = local.Captures.Where(c => Normalize(c.Name) == norm).ToList();
            // Zero or several normalized hits are both Unresolved; picking the first would
            // silently bind the wrong camera.
            if (similar.Count != 1)
                return new ResourceResolution { State = ResourceState.Unresolved };
            // Casou: usa a resolução/fps pedida quando o device a oferece
            var url = UrlWithFormat(similar[0], remote.RequestedFormat());
            return new ResourceResolution
            {
                State = ResourceState.Mapped,
                Local = url
            };
        }

        /// <summary>URL do formato do device que bate com o pedido
        /// (resolução e, se dado, fps; senão só a resolução). Sem formato
        /// que bata, volta a URL do device.</summary>
        public static string UrlWithFormat(LocalCapture c, (int W, int H, int Fps) wanted)
        {
            // W of zero or less means no format was requested, so the device's plain URL is used.
            if (wanted.W > 0)
            {
                // Exact size with the fps if one was asked for; failing that, the same size at any
                // fps. For example 1920x1080@60 wanted and only @30 offered gives the @30 URL.
                var goodFormat = c.Formats.FirstOrDefault(x => x.Width == wanted.W
                                                                && x.Height == wanted.H
                                                                && (wanted.Fps <= 0 || x.Fps == wanted.Fps))
                    ?? c.Formats.FirstOrDefault(x => x.Width == wanted.W && x.Height == wanted.H);
                if (goodFormat != null) return goodFormat.Url;
            }
            return c.Url;
        }

        static ResourceResolution MatchScreen(ResourceRef r, LocalResources local)
        {
            var remote = DeviceUrl.Parse(r.Remote);
            // O label da tela traz "Monitor N": casa pelo número, e pela
            // resolução quando o criador a pediu
            var (w, h, fps) = remote.RequestedFormat();
            var m = System.Text.RegularExpressions.Regex.Match(r.Label, @"Monitor\s+(\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A label without "Monitor N" never matches a screen, even when resolutions agree.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var number))
            {
                var screen = local.Screens.FirstOrDefault(s => s.Number == number);
                // Resolution is only checked when the remote URL requested one (w > 0).
                if (screen != null && (w <= 0 || (screen.Width == w && screen.Height == h)))
                {
                    // The mouse is drawn unless the remote explicitly set draw_mouse=0.
                    var mouse = remote.Get("draw_mouse") != "0";
                    var url = DeviceUrl.ScreenUrl(screen.X, screen.Y, screen.Width, screen.Height,
                        fps > 0 ? fps : 30, mouse);
                    return new ResourceResolution
                    {
                        State = url == r.Remote ? ResourceState.Same : ResourceState.Mapped,
                        Local = url
                    };
                }
            }
            return new ResourceResolution { State = ResourceState.Unresolved };
        }

        /// <summary>Opções para o conflito: os recursos locais do mesmo tipo</summary>
        public static List<(string Url, string Label)> Options(ResourceRef r, LocalResources local)
        {
            // O pedido do criador (resolução/fps da URL dele) entra na URL
            // de cada opção de captura e de tela
            var opts = new List<(string, string)>();
            // Any kind outside these four yields an empty option list.
            switch (r.Kind)
            {
                case ResourceKind.Capture:
                {
                    var want = DeviceUrl.Parse(r.Remote).RequestedFormat();
                    foreach (var c in local.Captures)
                        opts.Add((UrlWithFormat(c, want), "Captura: " + c.Name));
                    break;
                }
                case ResourceKind.Screen:
                {
                    var remote = DeviceUrl.Parse(r.Remote);
                    var (_, _, fps) = remote.RequestedFormat();
                    foreach (var s in local.Screens)
                        opts.Add((DeviceUrl.ScreenUrl(s.X, s.Y, s.Width, s.Height,
                            fps > 0 ? fps : 30, remote.Get("draw_mouse") != "0"),
                            $"Tela: Monitor {s.Number} ({s.Width}x{s.Height})"));
                    break;
                }
                case ResourceKind.Ndi:
                    foreach (var n in local.NdiSources) opts.Add((n, "NDI: " + n));
                    break;
                case ResourceKind.AudioInput:
                    foreach (var a in local.AudioInputs) opts.Add((a, a));
                    break;
            }
            return opts;
        }
    }
}
