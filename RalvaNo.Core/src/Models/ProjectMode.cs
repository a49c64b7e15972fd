using RalvaNo.Core.Playback;

namespace RalvaNo.Core.Models;

/// <summary>The project mode is chosen when the project is created. <c>RalvaNo</c> is the
/// classic vision mixer; <c>ProLume</c> replaces the inputs list with a grid of triggerable
/// clips (rows are layers, columns are clips per layer).</summary>
public static class ProjectMode
{
    /// <summary>Project not bound to ProLume: RalvaNo mode.</summary>
    public const string RalvaNo = "RalvaNo";

    /// <summary>Project in ProLume mode.</summary>
    public const string ProLume = "ProLume";

    /// <summary>Every mode.</summary>
    public static IReadOnlyList<string> All { get; } = [RalvaNo, ProLume];

    /// <summary>The project's mode: the saved one when it is known, otherwise ProLume when the
    /// project carries an enabled composition, and RalvaNo when it doesn't.</summary>
    public static string Of(ProjectSettings s)
    {
        // Only the two known names are trusted; any other saved value falls back to the
        // composition test.
        if (s.Mode is RalvaNo or ProLume) return s.Mode;
        return (s.Composition?.Enabled ?? false) ? ProLume : RalvaNo;
    }

    /// <summary>Whether the project is in ProLume mode.</summary>
    public static bool IsProLume(ProjectSettings s) => Of(s) == ProLume;

    /// <summary>Writes the mode into the project when missing and keeps the composition's
    /// enabled flag in line with it; true when something changed.</summary>
    public static bool Fix(ProjectSettings s)
    {
        // The mode is read before Mode is written so an unset value is inferred from the
        // composition.
        var mode = Of(s);
        bool changed = false;
        if (s.Mode is null)
        {
            s.Mode = mode;
            changed = true;
        }
        if (mode == ProLume)
        {
            // A ProLume project without a grid gets a new 3 × 8 one.
            s.Composition ??= CompositionEdits.Create(3, 8);
            if (!s.Composition.Enabled)
            {
                s.Composition.Enabled = true;
                changed = true;
            }
        }
        else if (s.Composition is { Enabled: true } composition)
        {
            composition.Enabled = false;
            changed = true;
        }
        return changed;
    }

    /// <summary>Sets up a new project in the given mode.</summary>
    public static void Start(ProjectSettings s, string mode)
    {
        // Any unknown mode name becomes RalvaNo.
        s.Mode = mode == ProLume ? ProLume : RalvaNo;
        // The composition is dropped first so Fix creates a fresh grid for ProLume.
        s.Composition = null;
        Fix(s);
    }
}
