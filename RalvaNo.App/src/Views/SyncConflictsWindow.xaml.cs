/*
 * Lists the sync status's conflicts as rows and hands the user's choice for each back to the view
 * model. Each row builds its own options from the view model's current local resources. Rows are
 * rebuilt whenever the ordered set of conflict ids changes. The window subscribes to the view
 * model when created and unsubscribes when it closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.App.Sync;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Views;

/// <summary>
/// Conflitos de resource de um slave: para cada recurso do master sem correspondente local, oferece
/// os recursos locais compatíveis, "manter como no master" (NDI) ou ficar sem input, com a opção de
/// aplicar a escolha em todas as ocorrências.
/// </summary>
public partial class SyncConflictsWindow : Window
{
    private readonly SyncViewModel _sync;
    /// <summary>
    /// Holds the ids of the rows now shown, joined with "|" (ids "a" and "b" give "a|b"), so status
    /// updates that leave the same conflicts can be ignored.
    /// </summary>
    private string _shownIds = string.Empty;

    public SyncConflictsWindow(SyncViewModel sync)
    {
        InitializeComponent();
        _sync = sync;
        sync.PropertyChanged += OnSyncChanged;
        // Removing the handler on close stops the view model's event from keeping a closed window
        // referenced and rebuilding it.
        Closed += (_, _) => sync.PropertyChanged -= OnSyncChanged;
        Rebuild();
    }

    private void OnSyncChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SyncViewModel.Status)) return;
        // Só reconstrói quando a lista de conflitos muda.
        var ids = string.Join("|", _sync.Status.Conflicts.Select(c => c.Id));
        // The comparison covers ids and their order only, so a reordered list rebuilds, while a
        // status update with the same ids in the same order keeps the current rows.
        if (ids != _shownIds) Rebuild();
    }

    private void Rebuild()
    {
        var conflicts = _sync.Status.Conflicts;
        _shownIds = string.Join("|", conflicts.Select(c => c.Id));
        // Rebuilding makes new row objects, which start with no selection and with ApplyToAll set
        // to true.
        Rows.ItemsSource = conflicts.Select(c => new ConflictRow(c, _sync.LocalResources)).ToList();
        NoneText.Visibility = conflicts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is its row; without a selected option there is nothing
        // to resolve.
        if (sender is not FrameworkElement { DataContext: ConflictRow row } || row.Selected is not { } option) return;
        _sync.Resolve(row.Conflict, option.Choice, option.Value, row.ApplyToAll);
    }

    // New local resources change every row's options, so the rows are rebuilt once they arrive.
    private void OnRefresh(object sender, RoutedEventArgs e) => _sync.RefreshLocalResources(Rebuild);

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>Uma opção no menu de escolha do conflito.</summary>
    public sealed record ConflictOption(string Label, BindingChoice Choice, string? Value);

    public sealed partial class ConflictRow : ObservableObject
    {
        /// <summary>
        /// Options come in a fixed order: the matching local resources as Map with their id, then
        /// Keep for NDI only, then NoInput last, so every row has at least one option.
        /// </summary>
        public ConflictRow(SyncConflict conflict, LocalResources local)
        {
            Conflict = conflict;
            var r = conflict.Ref;

            foreach (var (id, label) in ResourceMatcher.Options(r, local))
                Options.Add(new ConflictOption(label, BindingChoice.Map, id));

            if (r.Kind == ResourceKind.Ndi)
            {
                Options.Add(new ConflictOption("Manter como no master (aparece depois)", BindingChoice.Keep, null));
            }

            Options.Add(new ConflictOption("Ficar sem input (SEM INPUT DEFINIDO)", BindingChoice.NoInput, null));
        }

        public SyncConflict Conflict { get; }
        public List<ConflictOption> Options { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanApply))]
        private ConflictOption? _selected;

        [ObservableProperty]
        private bool _applyToAll = true;

        public bool CanApply => Selected is not null;
        public bool Blocking => Conflict.Blocking;

        /// <summary>
        /// The default arm labels any kind not listed here as audio.
        /// </summary>
        public string KindText => Conflict.Ref.Kind switch
        {
            ResourceKind.Capture => "CAPTURA",
            ResourceKind.Screen => "TELA",
            ResourceKind.Ndi => "NDI",
            _ => "ÁUDIO",
        };

        /// <summary>
        /// Falls back to the reference's Label when ItemName is null or empty.
        /// </summary>
        public string Title => !string.IsNullOrEmpty(Conflict.Ref.ItemName) ? Conflict.Ref.ItemName : Conflict.Ref.Label;

        public string RemoteText
        {
            get
            {
                // Capture shows the device name parsed from the remote value, falling back to
                // Label; Screen shows Label; every other kind shows the raw remote value.
                var name = Conflict.Ref.Kind == ResourceKind.Capture
                    ? DeviceUrl.Parse(Conflict.Ref.Remote).DeviceName(Conflict.Ref.Label) ?? Conflict.Ref.Label
                    : Conflict.Ref.Kind == ResourceKind.Screen ? Conflict.Ref.Label : Conflict.Ref.Remote;
                return "No master: " + name;
            }
        }
    }
}
