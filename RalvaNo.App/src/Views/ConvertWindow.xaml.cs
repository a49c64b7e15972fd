/*
 * Asks MainViewModel for a conversion plan for one media item and the chosen codec, then shows its
 * summary, estimated size, target path and notes. Refresh rebuilds all of this at construction and
 * on each codec change. It clears ErrorText first, so only the current plan's disk check can
 * block. OnOk closes with a true result only while a plan exists and ErrorText is empty.
 */
using System.Windows;
using System.Windows.Controls;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Core.Formatting;

namespace RalvaNo.App.Views;

/// <summary>
/// Converte um arquivo (ou vários, na Biblioteca) do formato original para o formato do projeto.
/// Tudo é perguntado aqui, antes da fila: nada roda em segundo plano sem o operador saber.
/// </summary>
public partial class ConvertWindow : Window
{
    private readonly MediaItemViewModel _item;
    private readonly MainViewModel _vm;
    private ConversionPlan? _plan;   // null = nada a converter para o formato escolhido

    public ConvertWindow(MediaItemViewModel item, MainViewModel vm)
    {
        _item = item;
        _vm = vm;
        InitializeComponent();

        NameText.Text = item.Name;
        Refresh();
    }

    /// <summary>Codec escolhido.</summary>
    public ConversionCodec Codec => H264Radio.IsChecked == true
        ? ConversionCodec.H264 : ConversionCodec.Hap;

    private void OnCodecChanged(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still loading the XAML. The guard skips
        // Refresh then, and the constructor runs it once the named elements exist.
        if (IsInitialized && NameText is not null) Refresh();
    }

    private void Refresh()
    {
        _plan = _vm.ConversionPlanFor(_item, Codec);
        ErrorText.Text = string.Empty;

        if (_plan is null)
        {
            SummaryText.Text = $"Este arquivo já está no formato do projeto em " +
                $"{ConversionCodecs.Label(Codec)}: nada a converter.";
            SizeText.Text = TargetText.Text = NotesText.Text = string.Empty;
            return;
        }

        // When free space is null, the free-space text and the disk check below are both left out.
        var free = MainViewModel.FreeSpace(_plan.Target);
        SummaryText.Text = _plan.Summary;
        SizeText.Text = "Tamanho estimado: " + FileSizeFormatting.Format(_plan.EstimatedBytes) +
            (free is { } f ? " · " + FileSizeFormatting.Format(f) + " livres no disco" : "");
        TargetText.Text = _plan.Target;

        var notes = "O original fica onde está; o input passa a usar o arquivo novo, com as mesmas " +
            "configurações (trim, loop, próximo).";
        if (_plan.Crop is not null)
            notes += " O crop do ajuste vai para dentro do arquivo; o ajuste fica só com a posição " +
                     "e o tamanho.";
        // Reference equality: only this exact item gets the on-air note, and only while it is
        // loaded in program and not idle.
        if (ReferenceEquals(_vm.Switcher.Program.Item, _item) && !_vm.Switcher.IsProgramIdle)
            notes += " Ele está no ar: o arquivo novo entra quando sair do PGM.";
        notes += " A conversão roda com prioridade baixa, mas usa CPU e disco: faça antes do evento.";
        NotesText.Text = notes;

        // Needs the estimate plus one billion bytes of headroom. An estimate of 3,000,000,000 with
        // 3,500,000,000 free gives 3.5e9 < 4e9, so the error blocks OK.
        if (free is { } space && space < _plan.EstimatedBytes + 1_000_000_000L)
            ErrorText.Text = "Espaço insuficiente no disco (" + FileSizeFormatting.Format(space) +
                " livres).";
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (_plan is null || ErrorText.Text.Length > 0) return;
        DialogResult = true;
    }
}
