namespace RalvaNo.Core.Sync;

/// <summary>
/// The program's state sample. Positions are sampled here, and the viewport
/// extrapolates them locally between samples. The committed composition travels
/// as an explicit <see cref="LiveComposition"/>.
/// </summary>
public sealed class LiveState
{
    public double At { get; set; }
    public LiveDeck Program { get; set; } = new();
    public LiveDeck Preview { get; set; } = new();
    public Guid? SelectedId { get; set; }
    public List<LiveInput> Inputs { get; set; } = [];
    public bool FadedToBlack { get; set; }
    public bool Transitioning { get; set; }
    public bool MasterMute { get; set; }
    public int MasterVolume { get; set; } = 100;
    public List<LiveTimer> Timers { get; set; } = [];
    public bool OutputActive { get; set; }
    public bool AuxActive { get; set; }
    /// <summary>Auxiliary output activations beyond the first.</summary>
    public List<Guid>? ExtraAuxActive { get; set; }
    public List<int> LiveStreams { get; set; } = [];
    public bool Recording { get; set; }
    public Guid? StreamOwner { get; set; }
    public long EventSeq { get; set; }
    public LiveComposition? Composition { get; set; }

    /// <summary>The program's test-card flag, null when not reported.</summary>
    public bool? ProgramTestCard { get; set; }

    /// <summary>
    /// Everything that defines what the two monitors show, with the sampling
    /// fields zeroed. Repeated samples with equal signatures add no information.
    /// </summary>
    public string Signature()
    {
        // Cloned so the zeroing below never touches the live sample.
        var s = SyncJson.Clone(this);
        s.At = 0;
        s.Program.PositionMs = 0;
        s.Program.SampledAt = 0;
        s.Preview.PositionMs = 0;
        s.Preview.SampledAt = 0;
        foreach (var input in s.Inputs) { input.PositionMs = null; input.SampledAt = null; }
        // Elapsed time is kept at whole seconds, so a running timer changes the signature about
        // once a second instead of every sample.
        foreach (var timer in s.Timers) { timer.ElapsedMs = Math.Round(timer.ElapsedMs / 1000); timer.SampledAt = 0; }
        var composition = s.Composition;
        if (composition != null)
            foreach (var ll in composition.Layers)
            {
                ll.PositionMs = 0;
                ll.SampledAt = 0;
                ll.StartedAt = 0;
                // Only whether a transition is running is kept, not when it started.
                if (ll.TransitionAt != null) ll.TransitionAt = 0;
            }
        return SyncJson.SerializeString(s);
    }

    /// <summary>
    /// The on-air part of the signature: exactly what a receiving viewport must
    /// render. That is the program item, the preview item, the black state, the
    /// overlay set, and each layer's committed item.
    /// </summary>
    public string OnAirKey()
    {
        // Ordinal sort makes the key independent of input order.
        var overlays = Inputs.Where(i => i.Overlay)
            .Select(i => kj(i.ItemId)).OrderBy(s => s, StringComparer.Ordinal);
        // An idle program deck is written as "-" whatever item it still holds.
        var s = $"{(Program.Idle ? "-" : kj(Program.ItemId))}|{kj(Preview.ItemId)}|{(FadedToBlack ? 1 : 0)}|" +
            string.Join(",", overlays);
        var composition = Composition;
        if (composition is null) return s;
        return s + "|c:" + string.Join(",", composition.Layers
            .Select(l => kj(l.LayerId) + "=" + (l.ColumnId is null ? "-" : kj(l.ItemId))));
    }

    /// <summary>
    /// Lowercase "D" format keeps keys stable across runtimes and matches "-" for null.
    /// </summary>
    internal static string kj(Guid? id) => id is { } g ? g.ToString("D").ToLowerInvariant() : "-";
}

public sealed class LiveComposition
{
    public long Seq { get; set; }
    public Guid? ColumnId { get; set; }
    public Guid? SelectedLayerId { get; set; }
    public Guid? SelectedColumnId { get; set; }
    public Guid? TabId { get; set; }
    public double Master { get; set; } = 1;
    public List<LiveLayer> Layers { get; set; } = [];
}

public sealed class LiveLayer
{
    public Guid LayerId { get; set; }
    public Guid? ColumnId { get; set; }
    public Guid? ItemId { get; set; }
    public bool Playing { get; set; }
    public bool Ended { get; set; }
    public double PositionMs { get; set; }
    public double SampledAt { get; set; }
    public double StartedAt { get; set; }
    public int Loops { get; set; }
    public bool Bypass { get; set; }
    public bool Solo { get; set; }
    public Guid? FromItemId { get; set; }
    public double? TransitionAt { get; set; }
    public int? TransitionMs { get; set; }
    public Guid? NextColumnId { get; set; }
    public double Opacity { get; set; } = 1;
    public double Volume { get; set; } = 1;
}

public sealed class LiveDeck
{
    public Guid? ItemId { get; set; }
    public bool Idle { get; set; }
    public bool Playing { get; set; }
    public double PositionMs { get; set; }
    public double SampledAt { get; set; }
    public bool Loop { get; set; }
}

public sealed class LiveInput
{
    public Guid ItemId { get; set; }
    public bool Overlay { get; set; }
    public bool AudioOn { get; set; }
    public double Volume { get; set; } = 1;
    public bool Muted { get; set; }
    public bool Playing { get; set; }
    public double? PositionMs { get; set; }
    public double? SampledAt { get; set; }

    /// <summary>True when the input carries only default values.</summary>
    public bool IsDefault => !Overlay && !AudioOn && Math.Abs(Volume - 1) < 0.0001 && !Muted && !Playing;
}

public sealed class LiveTimer
{
    public Guid LayerId { get; set; }
    public bool Running { get; set; }
    public bool Visible { get; set; } = true;
    public double ElapsedMs { get; set; }
    public double SampledAt { get; set; }
}
