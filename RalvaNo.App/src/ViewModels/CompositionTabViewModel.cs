/*
 * View model for one tab, which is a group of columns. The owner fills its state through Update,
 * and each command passes the tab to the owning CompositionViewModel. Tip picks one of two texts
 * depending on whether OnAir is set.
 */
namespace RalvaNo.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;


/// <summary>Uma <b>aba</b> (grupo CT de colunas) do <see cref="CompositionViewModel"/>.</summary>
public sealed partial class CompositionTabViewModel : ObservableObject
{
    internal CompositionTabViewModel( CompositionViewModel owner, Guid id )
    {
        Owner = owner;
        Id = id;
    }

    public CompositionViewModel Owner { get; }

    public Guid Id { get; }

    public string Tip => OnAir
        ? "Um clipe desta aba está no ar · Clique: mostra esta aba (o que está no ar continua) · duplo-clique: renomeia · botão direito: mais opções"
        : "Clique: mostra esta aba (o que está no ar continua) · duplo-clique: renomeia · botão direito: mais opções";


    [ObservableProperty] private int _index;

    [ObservableProperty] private string _name = string.Empty;

    [ObservableProperty] private string _title = string.Empty;

    [ObservableProperty] private bool _isShown;

    /// <summary>
    /// Raises a change for Tip as well, so the tooltip switches text when the tab goes on or off
    /// the air.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor( nameof( Tip ) )] private bool _onAir;


    [RelayCommand]
    private void Show() => Owner.ShowTab( this );

    [RelayCommand]
    private void Rename() => Owner.RequestDialog( CompositionDialogKind.RenameTab, this );

    [RelayCommand]
    private void Duplicate() => Owner.DuplicateTab( this );

    /// <summary>
    /// The target index is not checked here, so the first tab passes -1.
    /// </summary>
    [RelayCommand]
    private void MoveLeft() => Owner.MoveTab( this, Index - 1 );

    [RelayCommand]
    private void MoveRight() => Owner.MoveTab( this, Index + 1 );

    [RelayCommand]
    private void Remove() => Owner.RemoveTab( this );


    /// <summary>Atualiza no lugar (a reconciliação é in-place — bindings e hover sobrevivem).</summary>
    internal void Update( string name, string title, int index, bool shown, bool onAir )
    {
        Index = index;
        Name = name;
        Title = title;
        IsShown = shown;
        OnAir = onAir;
    }

}
