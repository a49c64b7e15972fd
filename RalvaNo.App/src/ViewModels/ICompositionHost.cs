/*
 * Declares what the composition palette needs from its parent: the engine, the project's media
 * items, app settings, canvas size and slave state. It also exposes ways to add, copy, generate
 * and remove items, confirm with the user, save settings and report edits.
 */
using System.Collections.ObjectModel;
using RalvaNo.App.CompositionMode;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;

namespace RalvaNo.App.ViewModels;

/// <summary>操作モードパレット(<see cref="CompositionViewModel"/>)が親に必要とする窓。</summary>
public interface ICompositionHost
{
    ICompositionEngine Engine { get; }

    ObservableCollection<MediaItemViewModel> Items { get; }

    AppSettings AppSettings { get; }

    bool IsSlave { get; }

    double CanvasWidth { get; }

    double CanvasHeight { get; }

    event Action CanvasChanged;

    string StatusText { get; set; }

    void CompositionEdited();

    /// <summary>追加分を追加順で返す。</summary>
    List<MediaItemViewModel> AddPathsReturning(IEnumerable<string> paths);

    /// <summary>
    /// Takes an item id and may return null, unlike AddGenerator, whose return type is never
    /// nullable.
    /// </summary>
    MediaItemViewModel? CopyInputForGrid(Guid itemId);

    void RemoveItemFromProject(MediaItemViewModel item);

    MediaItemViewModel AddGenerator(MediaItem item);

    bool ItemUsedOutsideGrid(MediaItemViewModel item);

    bool Confirm(string title, string text);

    void SaveAppSettings();
}
