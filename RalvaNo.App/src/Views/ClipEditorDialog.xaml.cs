using System.Globalization;
using System.Windows;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Formatting;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// Editor de um clipe só (vídeo, imagem, áudio, ao vivo): nome, trim IN/OUT, fades, loop e o que
/// entra ao terminar. O OK grava no model; quem abriu aplica com <see cref="MainViewModel.ApplyClipEdit"/>.
/// </summary>
public partial class ClipEditorDialog : Window
{
    private readonly MediaItem _model;

    public ClipEditorDialog(MediaItemViewModel item, IEnumerable<MediaItemViewModel> items)
    {
        InitializeComponent();
        _model = item.Model;
        NameBox.Text = _model.Name;
        DurationText.Text = _model.IsLive ? "AO VIVO" : _model.IsImage ? "—" : TimeFormatting.Duration(_model.Duration, true);
        InBox.Text = Seconds(_model.InPoint);
        OutBox.Text = Seconds(_model.OutPoint);
        // Live sources and stills have no timeline to trim.
        InBox.IsEnabled = OutBox.IsEnabled = !_model.IsLive && !_model.IsImage;
        FadeInBox.Text = _model.FadeInMs.ToString(CultureInfo.InvariantCulture);
        FadeOutBox.Text = _model.FadeOutMs.ToString(CultureInfo.InvariantCulture);
        LoopBox.IsChecked = _model.Loop;
        CompositeEditorWindow.LoadNext(NextBox, NextTransitionBox, NextAfterBox, item, items);
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Seconds with a dot or a comma; empty is 0.</summary>
    private static bool TryTime(string text, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        text = text.Trim().Replace(',', '.');
        if (text.Length == 0) return true;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s < 0 || !double.IsFinite(s)
            || s >= TimeSpan.MaxValue.TotalSeconds)
            return false;
        time = TimeSpan.FromSeconds(s);
        return true;
    }

    /// <summary>A whole number; empty is 0 and a negative one becomes 0.</summary>
    private static bool TryNonNegative(string text, out int value)
    {
        value = 0;
        text = text.Trim();
        if (text.Length == 0) return true;
        if (!int.TryParse(text, out var n)) return false;
        value = Math.Max(0, n);
        return true;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!TryTime(InBox.Text, out var inPoint) || !TryTime(OutBox.Text, out var outPoint))
        {
            ErrorText.Text = "IN e OUT são segundos (ex.: 12,5).";
            return;
        }
        // Same rule as the OUT button: OUT must be strictly after IN.
        if (outPoint > TimeSpan.Zero && outPoint <= inPoint)
        {
            ErrorText.Text = "OUT precisa ser depois do IN.";
            return;
        }
        if (!TryNonNegative(FadeInBox.Text, out var fadeIn) || !TryNonNegative(FadeOutBox.Text, out var fadeOut)
            || !TryNonNegative(NextAfterBox.Text, out var nextAfter))
        {
            ErrorText.Text = "Fades (ms) e o tempo para o próximo (s) são números inteiros.";
            return;
        }
        var name = NameBox.Text.Trim();
        if (name.Length > 0) _model.Name = name;
        _model.InPoint = inPoint;
        _model.OutPoint = outPoint;
        _model.FadeInMs = fadeIn;
        _model.FadeOutMs = fadeOut;
        _model.Loop = LoopBox.IsChecked == true;
        CompositeEditorWindow.SaveNext(NextBox, NextTransitionBox, _model);
        _model.NextAfterSeconds = nextAfter;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
