/*
 * Derives from a project's settings the capability names both machines must support, compares them
 * with what the partner reports, and turns any gap into Portuguese messages for the user. Required
 * and Missing produce the name lists. Label, Describe and UpdateTarget format those lists, and the
 * text builders and PeerLacks combine them into full sentences.
 */
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Capabilities a project needs from both machines of a sync pair; a missing
/// one leaves the pair unlinked.
/// </summary>
public static class SyncFeatures
{
    /// <summary>
    /// Missing compares these names by exact string against the partner's list, so the string
    /// values, not the constant names, must match.
    /// </summary>
    public const string Composition = "Composition";
    public const string OutputSlices = "OutputSlices";
    public const string NdiOutput = "NdiOutput";
    public const string Canvas16384 = "Canvas16384";
    public const string CompositionTabs = "CompositionTabs";

    // Largest canvas side that versions before the widening accept.
    private const int LegacyMaxSide = 8192;

    public static List<string> Required(ProjectSettings settings)
    {
        // Main output, aux and every extra aux go into one list, so the slice and NDI checks cover
        // all of them.
        var outputs = new List<(List<OutputSlice>? Slices, bool? Ndi)>
        {
            (settings.Output.Slices, settings.Output.Ndi),
            (settings.Aux.Slices, settings.Aux.Ndi),
        };
        if (settings.ExtraAux is { } extra)
        {
            outputs.AddRange(extra.Select(a => ((List<OutputSlice>?)a.Slices, (bool?)a.Ndi)));
        }
        var required = new List<string>();

        if (settings.Composition is not null)
        {
            required.Add(Composition);
        }
        // Only a non-empty slice list counts; null or empty lists do not require OutputSlices.
        if (outputs.Any(o => o.Slices is { Count: > 0 }))
        {
            required.Add(OutputSlices);
        }
        // Ndi is nullable, and only an explicit true counts.
        if (outputs.Any(o => o.Ndi == true))
        {
            required.Add(NdiOutput);
        }
        // Only the main output's canvas is checked, and a missing side counts as 0: a width of
        // 8193 requires Canvas16384, while 8192 does not.
        if ((settings.Output.CanvasWidth ?? 0) > LegacyMaxSide
            || (settings.Output.CanvasHeight ?? 0) > LegacyMaxSide)
        {
            required.Add(Canvas16384);
        }
        // A composition with a single tab needs only Composition; two or more tabs also require
        // CompositionTabs.
        if (settings.Composition?.Tabs is { Count: > 1 })
        {
            required.Add(CompositionTabs);
        }
        // Names come out in the order of the checks above, which is also the order Describe lists
        // them in.
        return required;
    }

    /// <summary>Which required features the peer does not report.</summary>
    public static List<string> Missing(IReadOnlyList<string>? required, IReadOnlyList<string>? partnerFeatures)
    {
        var missing = new List<string>();
        // No requirements means nothing is missing, whereas a null partner list makes every
        // required name missing.
        if (required is null)
        {
            return missing;
        }
        foreach (var f in required)
        {
            // Duplicates in the required list are reported once, in first-seen order.
            if ((partnerFeatures is null || !partnerFeatures.Contains(f)) && !missing.Contains(f))
            {
                missing.Add(f);
            }
        }
        return missing;
    }

    /// <summary>What this build claims to understand.</summary>
    public static IReadOnlyList<string> Supported { get; } =
    [
        Composition, OutputSlices, NdiOutput, Canvas16384, CompositionTabs,
    ];

    /// <summary>User-facing name of a capability (pt-BR).</summary>
    public static string Label(string name) => name switch
    {
        Composition => "Modo ProLume",
        OutputSlices => "Saída avançada",
        NdiOutput => "Saída por NDI",
        Canvas16384 => "Resolução acima de 8192",
        CompositionTabs => "abas no Modo ProLume",
        _ => name,
    };

    /// <summary>Comma-joined Label()s, last one with " e " (pt-BR).</summary>
    public static string Describe(IReadOnlyList<string> features)
    {
        var labels = features.Select(Label).ToList();
        // Example: [Composition, NdiOutput, OutputSlices] gives "Modo ProLume, Saída por NDI e
        // Saída avançada"; unknown names pass through Label unchanged.
        return labels.Count switch
        {
            0 => string.Empty,
            1 => labels[0],
            _ => string.Join(", ", labels.Take(labels.Count - 1)) + " e " + labels[^1],
        };
    }

    /// <summary>Which version brings what is missing: 1.5 when everything
    /// missing shipped in it, the newest one otherwise.</summary>
    public static string UpdateTarget(IReadOnlyList<string> missing, bool brief = false)
    {
        // CompositionTabs or any unknown name selects the newest version. An empty list counts as
        // all-in-1.5, because All is true when there are no elements. brief drops the "(ou mais
        // nova)" suffix.
        var allIn15 = missing.All(f => f is Composition or OutputSlices or NdiOutput or Canvas16384);
        return allIn15 ? (brief ? "a 1.5" : "a 1.5 (ou mais nova)") : "a versão mais nova";
    }

    /// <summary>
    /// The four builders below differ only in wording for each situation; each describes the gap
    /// with Describe, and only this one names a target version.
    /// </summary>
    public static string PartnerLacksText(string partner, string partnerApp, IReadOnlyList<string> missing) =>
        $"{partner} usa a versão {partnerApp}, sem {Describe(missing)}. " +
        $"Atualize os dois computadores para {UpdateTarget(missing)} para usar a sincronia com este projeto.";

    public static string ThisLacksText(string partner, string partnerApp, IReadOnlyList<string> missing, string thisApp) =>
        $"{partner} (versão {partnerApp}) usa {Describe(missing)}, que esta versão ({thisApp}) não tem. Atualize este computador.";

    public static string UnlinkedText(string partner, string partnerApp, IReadOnlyList<string> missing) =>
        $"Sincronia desligada: {partner} (versão {partnerApp}) não tem {Describe(missing)}.";

    public static string OpenUnlinksText(string partner, string partnerApp, IReadOnlyList<string> missing) =>
        $"{partner} (versão {partnerApp}) não tem {Describe(missing)}: abrir este projeto desliga a sincronia. Abrir mesmo assim?";

    /// <summary>The "sem ..." clause of a join refusal, listing the required
    /// features the peer lacks. Null when the join would work.</summary>
    public static string? PeerLacks(IReadOnlyList<string>? required, IReadOnlyList<string>? peerFeatures)
    {
        // Example: required [NdiOutput] with a peer reporting only Composition gives "sem Saída
        // por NDI"; no gap gives null.
        var missing = Missing(required, peerFeatures);
        return missing is { Count: > 0 } ? "sem " + Describe(missing) : null;
    }
}
