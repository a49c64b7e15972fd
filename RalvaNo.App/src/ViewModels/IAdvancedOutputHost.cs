/*
 * Declares what the advanced output view reads from and asks of its parent: program size and frame
 * rate, slave state, screen models, test cards, identify mode, monitor assignment, and adding or
 * removing screens. Separate change events let the view refresh each area without polling.
 */
using RalvaNo.App.Composite;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;

namespace RalvaNo.App.ViewModels;

/// <summary>アドバンス出力ビューが親に必要とする面。</summary>
public interface IAdvancedOutputHost
{
    int ProgramWidth { get; }

    int ProgramHeight { get; }

    double ProgramFps { get; }

    event Action CanvasChanged;

    event Action OutputsChanged;

    // --- ブリッジ (マスタ/スレーブ) ---
    bool IsSlave { get; }

    event Action SlaveChanged;

    // --- スクリーン出力 ---

    bool GpuOn { get; }

    bool TestCardOnAir { get; }

    bool Identifying { get; }

    event Action TestCardsChanged;

    ProgramCompositor Program { get; }

    /// <summary>
    /// Screens are read as a whole list and written back as a whole list through ApplyScreens.
    /// </summary>
    IReadOnlyList<OutputScreenModel> ScreenModels();

    string? ApplyScreens(IReadOnlyList<OutputScreenModel> screens);

    void ShowTestCard(OutputScreenId screen, ScreenTestCard card);

    void SetIdentify(bool on);

    bool Confirm(string title, string text);

    string StatusText { get; set; }

    // --- モニター割り当て ---
    IReadOnlyList<MonitorChoice> MonitorChoices { get; }

    string MonitorOf(OutputScreenId screen);

    void SetMonitor(OutputScreenId screen, string? deviceName);

    /// <summary>
    /// Add and remove each have a query form, so the view can enable its controls before calling
    /// AddScreen or RemoveScreen.
    /// </summary>
    bool CanAddScreen { get; }

    string? AddScreen();

    bool CanRemoveScreen(OutputScreenId screen);

    // --- アドバンス出力モード ---
    bool AdvancedOutputMode { get; set; }

    string? RemoveScreen(OutputScreenId screen);
}
