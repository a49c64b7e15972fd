/*
 * View model for one grid column: it holds the column's position, its derived titles and its empty
 * flag, and sends every command to the owning CompositionViewModel with itself as the argument.
 * The constructor sets only the owner and the id, so the owner must call Update before the text
 * and flags mean anything. The commands hold no logic of their own.
 */
namespace RalvaNo.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using System;


/// <summary>Uma coluna do grid: <c>Coluna N</c>
/// (<see cref="CompositionText.ColumnTitle"/>), cabeçalho do grid e disparo no stage.
/// O dono é o <see cref="CompositionViewModel"/>.</summary>
public sealed partial class CompositionColumnViewModel : ObservableObject
{
    internal CompositionColumnViewModel( CompositionViewModel owner, Guid id )
    {
        Owner = owner;
        Id = id;
    }

    public CompositionViewModel Owner { get; }

    public Guid Id { get; }

    public string FireGlyph => IsEmpty ? "■" : "▶";

    public string FireTip => IsEmpty ? "Coluna vazia: disparar limpa as camadas" : "Disparar " + LongTitle;

    public string HeaderTip => "Clique: a coluna inteira no preview (não dispara) · duplo-clique: renomeia";


    [ObservableProperty] private int _number;

    [ObservableProperty] private int _index;

    [ObservableProperty] private string _name = string.Empty;

    [ObservableProperty] private string _title = string.Empty;

    [ObservableProperty] private string _headerLabel = string.Empty;

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Starts as true, so a new column shows the stop glyph until Update reports content; each
    /// change also refreshes FireGlyph and FireTip.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor( nameof( FireGlyph ), nameof( FireTip ) )] private bool _isEmpty = true;

    [ObservableProperty, NotifyPropertyChangedFor( nameof( FireTip ) )] private string _longTitle = string.Empty;

    [ObservableProperty] private bool _isCurrent;


    /// <summary>
    /// Turns a zero-based index into the shown number. For example, index 2 with name "Intro" gives
    /// Number 3, HeaderLabel "3 · " plus ColumnTitle("Intro", 3), and LongTitle ColumnTitle(null,
    /// 3) plus " · " plus that title. A null or whitespace name sets both labels to Title alone,
    /// and a null name is stored as an empty string.
    /// </summary>
    internal void Update( CompositionColumn model, int index, bool empty )
    {
        Index = index;
        Number = index + 1;
        Name = model.Name ?? string.Empty;
        Title = CompositionText.ColumnTitle( model.Name, Number );
        var named = !string.IsNullOrWhiteSpace( model.Name );
        HeaderLabel = named ? $"{Number} · {Title}" : Title;
        LongTitle = named ? CompositionText.ColumnTitle( null, Number ) + " · " + Title : Title;
        IsEmpty = empty;
    }


    [RelayCommand]
    private void Fire() => Owner.FireColumn( this );

    [RelayCommand]
    private void Select() => Owner.SelectColumn( this );

    [RelayCommand]
    private void Rename() => Owner.RequestDialog( CompositionDialogKind.RenameColumn, this );

    [RelayCommand]
    private void Insert() => Owner.InsertColumn( this );

    [RelayCommand]
    private void Duplicate() => Owner.DuplicateColumn( this );

    /// <summary>
    /// The target is Index minus one with no check here, so the first column passes -1 to the
    /// owner.
    /// </summary>
    [RelayCommand]
    private void MoveLeft() => Owner.MoveColumn( this, Index - 1 );

    /// <summary>
    /// Index plus one is also passed without a check here, so the last column passes one past the
    /// end.
    /// </summary>
    [RelayCommand]
    private void MoveRight() => Owner.MoveColumn( this, Index + 1 );

    [RelayCommand]
    private void Clear() => Owner.ClearColumn( this );

    [RelayCommand]
    private void Remove() => Owner.RemoveColumn( this );

}
