using System.Windows;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>
/// What a test card shows on one screen: the screen's geometry, the burnt-in label and —
/// on a secondary screen — the number that distinguishes it from the primary one. Equal
/// specs describe the same card.
/// </summary>
public sealed record TestCardSpec(
    int Width, int Height, string Label, ScreenPlan Plan,
    IReadOnlyList<string> SliceNames, int? Number = null);
