/*
 * Edits the 3D LED screens held by the main view model. It works on a local list of cloned screens
 * and sends a full cloned copy back through SetLed3D after each accepted change. Selecting a
 * screen runs LoadFields, which fills the text boxes while _loading is set so their change events
 * do not write back. Each edited box is parsed by Write into the selected screen and then applied.
 * The _applying flag makes the view model's Led3DChanged echo of the window's own write do
 * nothing, and outside changes reload only when the serialized settings differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Views;

/// <summary>
/// Telas de LED em 3D: cada tela é um cabinete físico no desenho da
/// apresentação, colocado pelas dimensões reais do LED comercial.
/// </summary>
public partial class Led3DWindow : Window
{
    /// <summary>
    /// Working copy whose order matches ScreenList, because RebuildList adds one item per screen by
    /// index; Reload and import replace it wholesale.
    /// </summary>
    private List<Led3DScreen> _screens = new();
    private readonly MainViewModel _main;
    /// <summary>
    /// Set while code fills controls, so OnSelectScreen, OnPanelChanged and OnFieldChanged ignore
    /// those programmatic changes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only during SetLed3D, so the Led3DChanged raised by this window's own write does
    /// nothing.
    /// </summary>
    private bool _applying;

    public Led3DWindow(MainViewModel main)
    {
        _main = main;
        InitializeComponent();

        foreach (var p in Led3DPanels.All)
            PanelBox.Items.Add(p.Name);
        // The custom entry sits right after the predefined panels, so its index equals
        // Led3DPanels.All.Count; SelectPanel and OnPanelChanged depend on that position.
        PanelBox.Items.Add("Personalizado");
        // “Importar da calculadora” é atalho do que já existe: as telas que
        // o Peldetec Calculator exporta pro Studio.
        ImportButton.Content = "Importar da calculadora…";
        ImportButton.ToolTip =
            "Traz as telas do 3D da Peldetec Calculator: o arquivo .telas3d do botão " +
            "“Exportar as telas pro Peldetec Studio”, embaixo da pré-visualização";

        _main.Led3DChanged += OnLed3DChanged;
        // Unsubscribing on close stops the view model's event from holding and calling into a
        // closed window.
        Closed += (_, _) => _main.Led3DChanged -= OnLed3DChanged;
        Reload(null);
    }

    /// <summary>
    /// Null when nothing is selected or the index is outside _screens.
    /// </summary>
    private Led3DScreen? Current =>
        ScreenList.SelectedIndex >= 0 && ScreenList.SelectedIndex < _screens.Count
            ? _screens[ScreenList.SelectedIndex] : null;

    private void OnLed3DChanged()
    {
        if (_applying)
            return;
        // Mudou por fora (outro passo, desfazer) — a mesma validação que o
        // resto dos formulários: a lista digitada que coincide não refaz nada.
        if (SyncJson.SerializeString(Led3DSettings.OrNull(new Led3DSettings { Screens = _screens }))
            != SyncJson.SerializeString(_main.Led3D))
        {
            // The serialized JSON differs, so the change came from elsewhere; reloading keeps the
            // same screen selected by matching Id.
            Reload(Current?.Id);
            return;
        }
        // Same content: only the texts refresh, and the boxes being typed in are left untouched.
        RefreshTexts();
    }

    private void Reload(Guid? select)
    {
        // Clones, so edits here do not touch the view model's objects until Apply; null settings
        // or a null screen list give an empty list.
        _screens = _main.Led3D?.Screens?.Select(s => s.Clone()).ToList() ?? new List<Led3DScreen>();
        // FindIndex gives -1 for a null or missing Id; Math.Max turns that into 0, the first
        // screen.
        RebuildList(Math.Max(0, _screens.FindIndex(s => s.Id == select)));
    }

    private void RebuildList(int select)
    {
        _loading = true;
        ScreenList.Items.Clear();
        for (var i = 0; i < _screens.Count; i++)
            ScreenList.Items.Add(new ListBoxItem { Content = ItemContent(i) });
        // With 3 screens, after removing index 2 the call passes 2, which clamps to 1, the new
        // last screen.
        ScreenList.SelectedIndex = _screens.Count == 0 ? -1 : Math.Clamp(select, 0, _screens.Count - 1);
        _loading = false;
        // Called directly because the selection change made above was ignored while _loading was
        // set.
        LoadFields();
    }

    private object ItemContent(int i)
    {
        var s = _screens[i];
        var panel = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
        panel.Children.Add(new TextBlock
        {
            Text = Led3DPanels.ScreenName(s, i),
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = Led3DPanels.Summary(s),
            Style = (Style)FindResource("Muted"),
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    private void LoadFields()
    {
        var s = Current;
        Fields.IsEnabled = s != null;
        DuplicateButton.IsEnabled = RemoveButton.IsEnabled = s != null;
        // Filling the boxes raises TextChanged; the flag keeps OnFieldChanged from writing these
        // values back.
        _loading = true;
        if (s == null)
        {
            foreach (var box in AllBoxes())
                box.Text = string.Empty;
            PanelBox.SelectedIndex = -1;
        }
        else
        {
            NameBox.Text = s.Name ?? string.Empty;
            SelectPanel(s);
            // Integers are shown with invariant digits, and doubles through Num with the pt-BR
            // comma and up to three decimals.
            PxWBox.Text = Int(s.CabinetPixelsW);
            PxHBox.Text = Int(s.CabinetPixelsH);
            MmWBox.Text = Int(s.CabinetWidthMm);
            MmHBox.Text = Int(s.CabinetHeightMm);
            MmDBox.Text = Int(s.CabinetDepthMm);
            ColsBox.Text = Int(s.Columns);
            RowsBox.Text = Int(s.Rows);
            CanvasXBox.Text = Int(s.CanvasX);
            CanvasYBox.Text = Int(s.CanvasY);
            XBox.Text = Num(s.X);
            ZBox.Text = Num(s.Z);
            BaseBox.Text = Num(s.Base);
            RotationBox.Text = Num(s.Rotation);
            TiltBox.Text = Num(s.Tilt);
            CurveBox.Text = Num(s.Curve);
        }
        // Removes the highlight left by earlier invalid input, since the boxes now hold model
        // values.
        foreach (var box in AllBoxes())
            box.ClearValue(BorderBrushProperty);
        _loading = false;
        RefreshTexts();
    }

    private IEnumerable<TextBox> AllBoxes() => new[]
    {
        NameBox, PxWBox, PxHBox, MmWBox, MmHBox, MmDBox, ColsBox, RowsBox,
        CanvasXBox, CanvasYBox, XBox, ZBox, BaseBox, RotationBox, TiltBox, CurveBox
    };

    private void SelectPanel(Led3DScreen s)
    {
        var panel = Led3DPanels.Of(s);
        // A null panel means a hand-set cabinet, so the custom entry at the end is selected.
        PanelBox.SelectedIndex = panel == null
            ? Led3DPanels.All.Count // Personalizado
            : Led3DPanels.All.ToList().IndexOf(panel);
    }

    /// <summary>Resumo da lista + cobertura do canvas, sempre que algo mexe.</summary>
    private void RefreshTexts()
    {
        var cw = _main.Led3DCanvasWidth;
        var ch = _main.Led3DCanvasHeight;
        AutoNote.Text = _screens.Count == 0 ? Led3DPanels.AutoSummary(cw, ch) : string.Empty;
        AutoNote.Visibility = _screens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var s = Current;
        SummaryText.Text = s == null ? string.Empty : Led3DPanels.Summary(s);
        CanvasWarning.Text = s == null ? string.Empty : Led3DPanels.CanvasWarning(s, cw, ch) ?? string.Empty;
        CanvasWarning.Visibility = string.IsNullOrEmpty(CanvasWarning.Text) ? Visibility.Collapsed : Visibility.Visible;
        ShapeNote.Text = s == null ? string.Empty : Led3DPanels.ShapeNote(s) ?? string.Empty;
        ShapeNote.Visibility = string.IsNullOrEmpty(ShapeNote.Text) ? Visibility.Collapsed : Visibility.Visible;

        // Rebuilds only the selected list item, so its name and summary follow the edit just made.
        if (s != null && ScreenList.SelectedItem is ListBoxItem li)
            li.Content = ItemContent(ScreenList.SelectedIndex);
    }

    private void Apply()
    {
        _applying = true;
        try
        {
            // Sends clones, so later local edits cannot change the settings already stored in the
            // view model.
            _main.SetLed3D(new Led3DSettings { Screens = _screens.Select(s => s.Clone()).ToList() });
        }
        finally
        {
            _applying = false;
        }
        RefreshTexts();
    }

    private void OnSelectScreen(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading)
            LoadFields();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var cw = _main.Led3DCanvasWidth;
        var ch = _main.Led3DCanvasHeight;
        var s = new Led3DScreen();
        if (_screens.Count == 0)
        {
            // The first screen is sized to fill the whole canvas.
            s.FillCanvas(cw, ch);
        }
        else
        {
            var last = _screens[^1];
            CopyCabinet(last, s);
            // Starts the new screen where the rightmost canvas region ends.
            s.CanvasX = _screens.Max(x => x.CanvasX + x.CanvasWidth);
            s.CanvasY = last.CanvasY;
            // Columns cover the remaining canvas width: canvas 1920, CanvasX 1280 and PixelsW 128
            // give 640 / 128 = 5. The clamp keeps at least 1 even when no width is left.
            s.Columns = Math.Clamp((int)Math.Round((double)(cw - s.CanvasX) / s.PixelsW), 1, Led3DPanels.MaxColumns);
            s.Rows = last.Rows;
            // Treats X as the centre and leaves a 0.5 gap: last.X 0 with both widths 4 gives 0 + 2
            // + 0.5 + 2 = 4.5, rounded to 2 decimals.
            s.X = Math.Round(last.X + last.Width / 2 + 0.5 + s.Width / 2, 2);
            s.Z = last.Z;
            s.Base = last.Base;
        }
        _screens.Add(s);
        RebuildList(_screens.Count - 1);
        Apply();
    }

    private void OnDuplicate(object sender, RoutedEventArgs e)
    {
        var s = Current;
        if (s == null)
            return;
        var copy = s.Clone();
        copy.Id = Guid.NewGuid();
        // A null name lets Led3DPanels.ScreenName produce the label from the screen and its index.
        copy.Name = null;
        // Treats X as the centre: s.X 0 with width 4 gives 0 + 4 + 0.5 = 4.5, a 0.5 gap between
        // the two screens.
        copy.X = Math.Round(s.X + s.Width + 0.5, 2);
        _screens.Insert(ScreenList.SelectedIndex + 1, copy);
        // SelectedIndex still points at the original, because the list has not been rebuilt yet,
        // so +1 selects the copy.
        RebuildList(ScreenList.SelectedIndex + 1);
        Apply();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        var i = ScreenList.SelectedIndex;
        if (i < 0 || i >= _screens.Count)
            return;
        _screens.RemoveAt(i);
        // RebuildList clamps the index, so removing the last screen selects the one before it.
        RebuildList(i);
        Apply();
    }

    /// <summary>Copia o cabinete: modelo, pixels e medidas.</summary>
    private static void CopyCabinet(Led3DScreen from, Led3DScreen to)
    {
        to.Model = from.Model;
        to.CabinetPixelsW = from.CabinetPixelsW;
        to.CabinetPixelsH = from.CabinetPixelsH;
        to.CabinetWidthMm = from.CabinetWidthMm;
        to.CabinetHeightMm = from.CabinetHeightMm;
        to.CabinetDepthMm = from.CabinetDepthMm;
    }

    private void OnFillCanvas(object sender, RoutedEventArgs e)
    {
        var s = Current;
        if (s == null)
            return;
        s.FillCanvas(_main.Led3DCanvasWidth, _main.Led3DCanvasHeight);
        // Reloads the boxes first so they show the fitted values.
        LoadFields();
        Apply();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Telas 3D da Peldetec Calculator",
            Filter = "Telas 3D da Peldetec Calculator|*.telas3d|JSON|*.json|Todos os arquivos|*.*"
        };
        if (dlg.ShowDialog(this) != true)
            return;
        Led3DImport.Result result;
        try
        {
            // Format problems raise Led3DImportException and file access problems raise IO errors;
            // both show a warning and leave the screens unchanged.
            result = Led3DImport.Parse(File.ReadAllText(dlg.FileName));
        }
        catch (Led3DImportException ex)
        {
            MessageBox.Show(this, ex.Message, "Telas de LED em 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Não consegui ler o arquivo: " + ex.Message, "Telas de LED em 3D",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var incoming = result.Settings.Screens;
        // Confirmation is asked only when existing screens would be replaced; with an empty list
        // the import goes straight in.
        if (_screens.Count > 0 && MessageBox.Show(this,
                Led3DPanels.ImportReplace(_screens.Count, incoming.Count),
                "Telas de LED em 3D", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The parsed list becomes the working copy directly; Apply still sends clones to the view
        // model.
        _screens = incoming;
        RebuildList(0);
        Apply();
        // A null note means there is nothing to report about the file's canvas compared with the
        // current one.
        var note = Led3DPanels.ImportCanvasNote(result.CanvasWidth, result.CanvasHeight,
            _main.Led3DCanvasWidth, _main.Led3DCanvasHeight);
        if (note != null)
            MessageBox.Show(this, note, "Telas de LED em 3D", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnPanelChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 occurs while LoadFields clears the form.
        if (_loading || Current == null || PanelBox.SelectedIndex < 0)
            return;
        // A predefined panel is applied through UsePanel; the custom entry only drops the model
        // and keeps the cabinet values.
        if (PanelBox.SelectedIndex < Led3DPanels.All.Count)
            Current.UsePanel(Led3DPanels.All[PanelBox.SelectedIndex]);
        else
            Current.Model = null; // Personalizado: mantém o que está nos campos
        // Reloads the boxes so they show the panel's cabinet values before applying.
        LoadFields();
        Apply();
    }

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || Current == null || sender is not TextBox box)
            return;
        // Invalid text gets the ProgramBrush border, and nothing is written or applied until the
        // text parses.
        var ok = Write(Current, box, box.Text);
        if (ok)
            box.ClearValue(BorderBrushProperty);
        else
            box.BorderBrush = (Brush)FindResource("ProgramBrush");
        if (!ok)
            return;

        // Cabinete mexido na mão vira personalizado — senão ele volta pro predefinido sozinho.
        if (box == PxWBox || box == PxHBox || box == MmWBox || box == MmHBox || box == MmDBox)
        {
            // Dropping the model and reselecting the panel under _loading moves the combo box to
            // the custom entry without running OnPanelChanged.
            Current.Model = null;
            _loading = true;
            SelectPanel(Current);
            _loading = false;
        }
        Apply();
    }

    /// <summary>Grava o campo no modelo.</summary>
    private bool Write(Led3DScreen s, TextBox box, string text)
    {
        // Blank or whitespace-only names are stored as null; other names are trimmed.
        if (box == NameBox)
        {
            s.Name = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            return true;
        }
        if (box == XBox || box == ZBox || box == BaseBox || box == RotationBox || box == TiltBox || box == CurveBox)
        {
            // TryNumber removes spaces, maps the "−" sign to "-" and a comma to a point, so
            // "−20,00" becomes -20; NaN and infinities are rejected.
            if (!TryNumber(text, out var d))
                return false;
            // Tilt and curve accept out-of-range input and clamp it (tilt to ±89, curve to ±60),
            // and a curve edit also clears the shape.
            if (box == XBox) s.X = d;
            else if (box == ZBox) s.Z = d;
            else if (box == BaseBox) s.Base = d;
            else if (box == RotationBox) s.Rotation = d;
            else if (box == TiltBox) s.Tilt = Math.Clamp(d, -89, 89);
            else { s.ClearShape(); s.Curve = Math.Clamp(d, -60, 60); }
            return true;
        }
        // The remaining fields are integers, read through MathField.TryEval.
        if (!MathField.TryEval(text, out var n))
            return false;
        // Canvas X and Y take any integer. Pixels need at least 1, width and height at least 10
        // mm, depth 20 to 500 mm, and columns and rows 1 up to their maxima. Other values fall to
        // the final branch and return false.
        if (box == CanvasXBox) s.CanvasX = n;
        else if (box == CanvasYBox) s.CanvasY = n;
        else if (box == PxWBox && n >= 1) s.CabinetPixelsW = n;
        else if (box == PxHBox && n >= 1) s.CabinetPixelsH = n;
        else if (box == MmWBox && n >= 10) s.CabinetWidthMm = n;
        else if (box == MmHBox && n >= 10) s.CabinetHeightMm = n;
        else if (box == MmDBox && n is >= 20 and <= 500) s.CabinetDepthMm = n;
        else if (box == ColsBox && n is >= 1 and <= Led3DPanels.MaxColumns)
        {
            // The shape is cleared only when the column count actually changes.
            if (n != s.Columns) s.ClearShape();
            s.Columns = n;
        }
        else if (box == RowsBox && n is >= 1 and <= Led3DPanels.MaxRows) s.Rows = n;
        else return false;
        return true;
    }

    /// <summary>Número em pt-BR ou EN, aceitando 0.375 e −20,00.</summary>
    internal static bool TryNumber(string? text, out double value) =>
        double.TryParse((text ?? string.Empty).Trim().Replace(" ", "").Replace("−", "-").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

    /// <summary>
    /// Int writes invariant integers, and Num writes doubles in pt-BR with up to three decimals,
    /// such as 4,5; TryNumber reads both forms back.
    /// </summary>
    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);
    private static string Num(double v) => v.ToString("0.###", PtBr);
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
