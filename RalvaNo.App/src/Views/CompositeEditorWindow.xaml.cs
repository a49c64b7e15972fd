using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalvaNo.App.ViewModels;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;
using Microsoft.Win32;
using RalvaNo.Core.Playback;
using WpfKey = System.Windows.Input.Key;
using WpfKeyboard = System.Windows.Input.Keyboard;
using RalvaNo.App.Composite;
using RalvaNo.Core.Timers;

namespace RalvaNo.App.Views;

// editor de composição: um input de composição na escala do PGM com camadas empilhadas.
// arrastar move, alças redimensionam, duplo-clique corta. pré-visualização ao vivo.
public partial class CompositeEditorWindow : Window
{
    readonly MediaItemViewModel _item;
    readonly MainViewModel _main;
    readonly MediaItem _work;           // input de trabalho (clone das camadas, são mexidas ao vivo)
    readonly CompositeRenderer _renderer;
    bool _loading;
    readonly bool _adjustOnly;          // true: ajustar um input usado dentro de compostos
    bool _adjustTouched;
    // colunas de cruzamento: mesmo layout com os vídeos reais; cada célula aceita o próprio ajuste
    readonly IReadOnlyList<CompositionColumnCell>? _column;
    readonly int _firstSelection;
    public List<(CellRef Ref, InputGeometry? Own)> CellEdits { get; } = [];

    public CompositeEditorWindow(MediaItemViewModel item, MainViewModel main, bool adjustOnly = false)
        : this(item, main, adjustOnly, null, 0, null) { }

    public CompositeEditorWindow(IReadOnlyList<CompositionColumnCell> column, int selected, string title, MainViewModel main)
        : this(column[Math.Clamp(selected, 0, column.Count - 1)].Item, main, true, column,
            Math.Clamp(selected, 0, column.Count - 1), title) { }

    private CompositeEditorWindow(MediaItemViewModel item, MainViewModel main, bool adjustOnly,
        IReadOnlyList<CompositionColumnCell>? column, int selected, string? title)
    {
        InitializeComponent();
        // espaço segurado = arrasta a tela
        PreviewKeyDown += OnSpaceDown;
        PreviewKeyUp += OnSpaceUp;
        Deactivated += (_, _) => Stage.SpaceHeld = false;
        _item = item;
        _main = main;
        _adjustOnly = adjustOnly;
        // An empty column is treated as no column.
        _column = column is { Count: > 0 } ? column : null;
        _firstSelection = selected;
        if (adjustOnly)
        {
            if (_column is { } cells)
            {
                // uma camada por célula, posição vinda da célula, nome da célula na camada
                _work = new MediaItem { Kind = MediaKind.Composite, Name = title ?? string.Empty };
                foreach (var cell in cells)
                {
                    // Each cell's input is wrapped and its first layer used as the cell's layer.
                    var layer = InputRuntimes.Wrap(cell.Item.Model).Layers[0];
                    Place(layer, cell.Item, cell.Geometry);
                    layer.Name = cell.Label;
                    _work.Layers.Add(layer);
                }
                Title = title ?? string.Empty;
            }
            else
            {
                // input único: o trabalho é um composto de 1 camada
                _work = InputRuntimes.Wrap(item.Model);
                Place(_work.Layers[0], item, null);
                Title = "Ajustar input · " + item.Model.Name;
            }
            foreach (FrameworkElement hide in new FrameworkElement[] { NameLabel, NameBox, LayersTitle, LayerList, AddPanel, PropsTitle, LayerNamePanel, OpacityPanel, BorderTitle, BorderWidthPanel, BorderColorPanel, ChromaPanel, FlagsPanel, TriggerPanel })
                hide.Visibility = Visibility.Collapsed;
            AutoFitButton.Visibility = Visibility.Visible;
            ResetButton.Visibility = Visibility.Visible;
            Hint.Text = "Arraste para mover, alças redimensionam (Shift = proporção, Alt = do centro), ✂ Crop ou duplo-clique para cortar. O ajuste vale onde o input aparecer (preview, PGM, saída 2, compostos que o usam não são afetados). \"Automático\" volta ao encaixe original.";
            if (_column != null)
            {
                LayersTitle.Visibility = Visibility.Visible;  // aqui vira o título (o nome da célula ajustada)
                LayersTitle.TextWrapping = TextWrapping.Wrap;
                LayersTitle.Text = "AJUSTANDO " + _column[_firstSelection].Label.ToUpperInvariant()
                    + " · as outras camadas aparecem paradas, como referência";
                Hint.Text = "Arraste para mover, alças redimensionam (Shift = proporção, Alt = do centro), ✂ Crop ou duplo-clique para cortar. Só esta camada se mexe; as outras aparecem paradas, como referência. O ajuste fica nesta célula: o mesmo vídeo em outra camada ou coluna não muda. \"Voltar ao original\" volta ao ajuste do input.";
            }
        }
        else
        {
            // clone das camadas da edição
            _work = new MediaItem
            {
                Kind = MediaKind.Composite,
                Name = item.Model.Name,
                Path = item.Model.Path,
                Layers = item.Model.Layers.Select(l => l.Clone()).ToList()
            };
        }
        NameBox.Text = _work.Name;
        CenterOriginBox.IsChecked = main.AppSettings?.EditorCenterOrigin ?? false;
        Stage.CenterOrigin = CenterOrigin;
        UpdatePlaceButtons();
        RebuildPlacePresets();

        // renderer de trabalho ao vivo no preview do editor
        _renderer = new CompositeRenderer(_work, Dispatcher, publishBitmaps: true) { RelinkTimers = false };
        Stage.Renderer = _renderer;
        if (_column != null)   // célula que está sendo ajustada fica ágil; as outras, paradas (referência)
            Stage.OnlyLayer = _renderer.Layers.ElementAtOrDefault(_firstSelection);
        Stage.LayerClicked += rt => SelectRow(rt);
        Stage.LayerChanged += rt =>
        {
            _adjustTouched = true;
            if (Selected?.Runtime == rt)
                LoadProps(rt);
        };

        // combos e amostras de cor
        TimerModeBox.ItemsSource = TimerViewModel.Modes;
        TimerFont.ItemsSource = Fonts;
        TextAlignBox.ItemsSource = new[] { "Esquerda", "Centro", "Direita" };
        foreach (var c in TextColors)
            TimerTextSwatches.Children.Add(MakeSwatch(c, () => TimerColor.Text = c));
        foreach (var c in BackColors)
            TimerBackSwatches.Children.Add(MakeSwatch(c, () =>
            {
                TimerShowBack.IsChecked = true;
                TimerBack.Text = c;
            }));
        foreach (var c in TextColors)
            BorderSwatches.Children.Add(MakeSwatch(c, () =>
            {
                BorderColorBox.Text = c;
                // Picking a border color while the width is empty or 0 sets 4 so the border shows.
                if (BorderWidthBox.Text.Trim() is "" or "0")
                    BorderWidthBox.Text = "4";
            }));
        foreach (var c in ChromaColors)
            ChromaSwatches.Children.Add(MakeSwatch(c, () =>
            {
                ChromaColorBox.Text = c;
                ChromaBox.IsChecked = true;
                // Picking a chroma color turns keying on and applies it at once.
                OnChromaChanged(ChromaBox, new RoutedEventArgs());
            }));
        LoadNext(NextBox, NextTransitionBox, NextAfterBox, item, main.Items);

        // a janela aberta roda do início
        Loaded += (_, _) =>
        {
            _renderer.Start();
            if (_column != null)
            {
                // In a column all videos are paused at the start, giving a still reference image.
                _renderer.Pause();            // vídeos parados em 0: a imagem do projeto, estática
                _renderer.Seek(0);
            }
            LayerRuntime? first;
            if (_adjustOnly)
            {
                if (_column == null)
                    first = _renderer.Layers.FirstOrDefault();
                else
                    first = _renderer.Layers.ElementAtOrDefault(_firstSelection) ?? _renderer.Layers.FirstOrDefault();
            }
            else
                first = null;
            RefreshRows(first);
        };
        Closed += (_, _) =>
        {
            // Detach the preview before disposing so the stage does not draw from a disposed
            // renderer.
            Stage.Renderer = null;                        // o preview não usa mais o renderer de trabalho
            _renderer.Dispose();
            _main.SyncTimers();                           // timers que sumiram (camada removida) saem da grade
        };
    }

    static readonly string[] Fonts = new[] { "Segoe UI", "Arial", "Arial Black", "Impact", "Consolas", "Bahnschrift", "Verdana", "Tahoma" };
    static readonly string[] TextColors = new[] { "#FFFFFFFF", "#FFFFD600", "#FFFF5252", "#FF2ECC71", "#FF12C4F8", "#FFFF9800", "#FF000000" };
    static readonly string[] ChromaColors = new[] { "#FF00FF00", "#FF00B140", "#FF0000FF", "#FF0047AB", "#FFFF00FF" };
    static readonly string[] BackColors = new[] { "#99000000", "#CC000000", "#FF000000", "#99FFFFFF", "#CC1A237E", "#CCB71C1C" };

    Button MakeSwatch(string hex, Action apply)
    {
        Brush brush;
        try { brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); }
        catch { brush = Brushes.Gray; }
        var b = new Button { Width = 20, Height = 20, Padding = new Thickness(0), MinHeight = 0,
            Margin = new Thickness(0, 0, 3, 0), Background = brush,
            BorderBrush = (Brush)FindResource("BorderBrush"), ToolTip = hex };
        b.Click += (_, _) => apply();
        return b;
    }

    public bool Changed { get; private set; }

    sealed class Row
    {
        public required LayerRuntime Runtime { get; init; }
        public bool Plain { get; init; }             // colunas: sem etiqueta de tipo, só o nome
        public string Label => Plain ? Runtime.Definition.Name : Kind(Runtime.Definition.Kind) + " · " + Runtime.Definition.Name;
        static string Kind(LayerSourceKind k) => k switch
        {
            LayerSourceKind.File => "VÍDEO",
            LayerSourceKind.Image => "IMAGEM",
            LayerSourceKind.Ndi => "NDI",
            LayerSourceKind.Capture => "CAPTURA",
            LayerSourceKind.Color => "COR",
            LayerSourceKind.Timer => "TIMER",
            LayerSourceKind.Pattern => "TESTE",
            LayerSourceKind.Text => "TEXTO",
            LayerSourceKind.Audio => "♪ ÁUDIO",
            _ => k.ToString()
        };
    }

    sealed record NextOption(string Name, Guid? Id);

    /// <summary>
    /// "Ao terminar" nos campos dados: o input seguinte (outro do projeto ou nenhum), a transição
    /// e o tempo. O editor de clipe usa os mesmos campos.
    /// </summary>
    internal static void LoadNext(ComboBox nextBox, ComboBox transitionBox, TextBox afterBox,
        MediaItemViewModel item, IEnumerable<MediaItemViewModel> items)
    {
        var nexts = new List<NextOption> { new("(nenhum: volta para a tela de espera)", null) };
        nexts.AddRange(items.Where(o => !ReferenceEquals(o, item))
            .Select(o => new NextOption(o.Name, o.Model.Id)));
        nextBox.ItemsSource = nexts;
        // A missing or deleted next input falls back to "none".
        nextBox.SelectedItem = nexts.FirstOrDefault(o => o.Id == item.Model.NextId) ?? nexts[0];
        transitionBox.ItemsSource = new[] { "Corte", "Fade" };
        transitionBox.SelectedIndex = item.Model.NextTransition == TransitionKind.Fade ? 1 : 0;
        afterBox.Text = item.Model.NextAfterSeconds.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>O input seguinte e a transição escolhidos nos campos de <see cref="LoadNext"/>.</summary>
    internal static void SaveNext(ComboBox nextBox, ComboBox transitionBox, MediaItem model)
    {
        model.NextId = (nextBox.SelectedItem as NextOption)?.Id;                    // input seguinte ao fim
        model.NextTransition = transitionBox.SelectedIndex == 1 ? TransitionKind.Fade : TransitionKind.Cut;
    }

    sealed record TimerLinkOption(string Name, Guid? Id);

    Row? Selected => LayerList.SelectedItem as Row;

    // ---------------- camadas ----------------
    void RefreshRows(LayerRuntime? select = null)
    {
        var rows = _renderer.Layers.Select(l => new Row { Runtime = l, Plain = _column != null }).ToList();
        LayerList.ItemsSource = rows;
        var target = select ?? Selected?.Runtime;
        if (target != null)
            LayerList.SelectedItem = rows.FirstOrDefault(r => r.Runtime == target);
        Stage.Rebuild();
        Stage.Select(Selected?.Runtime);
    }

    void SelectRow(LayerRuntime rt)
    {
        if (LayerList.ItemsSource is not List<Row> rows) return;
        LayerList.SelectedItem = rows.FirstOrDefault(r => r.Runtime == rt);
    }

    void OnLayerSelected(object sender, SelectionChangedEventArgs e)
    {
        var rt = Selected?.Runtime;
        Props.IsEnabled = rt != null;
        Stage.Select(rt);
        if (rt != null)
            LoadProps(rt);
    }

    void OnRuntimeSizeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not ("SourceWidth" or "SourceHeight"))
            return;
        if (sender is not LayerRuntime rt || Selected?.Runtime != rt)
            return;
        // In a column the automatic state depends on the cell's own geometry and the input's;
        // otherwise only on the input's.
        var cell = CellOf(rt);
        bool auto = cell != null ? cell.Geometry == null && cell.Item.Model.Geometry == null : _item.Model.Geometry == null;
        // First fit by the detected source size only if the user has not touched the layer yet and
        // nothing is saved; any user change or preset sets _adjustTouched and stops this.
        if (_adjustOnly && !_adjustTouched && auto && rt.SourceWidth > 0 && rt.SourceHeight > 0)
        {
            InputGeometry.Fit(rt.SourceWidth, rt.SourceHeight).ApplyTo(rt.Definition);
            Stage.RefreshGeometry();
            LoadProps(rt);                              // assim que o tamanho da fonte chega, encaixe inicial pelo tamanho detectado
        }
        else
        {
            // Save and restore _loading so writing the crop boxes does not feed back into
            // OnGeomChanged, and an outer loading state is kept.
            var saved = _loading;
            _loading = true;
            try
            {
                LoadCrop(rt);                           // aspecto/resolução mudaram: os números absolutos viram outros
            }
            finally
            {
                _loading = saved;
            }
        }
    }

    // ---------------- propriedades da camada ----------------
    // runtime cujo tamanho de fonte está sendo observado
    LayerRuntime? _propsRt;

    void LoadProps(LayerRuntime rt)
    {
        // Only one runtime is watched at a time; the old handler is removed so size events of a
        // deselected layer do not reach the panel.
        if (_propsRt != rt)
        {
            if (_propsRt != null)
                _propsRt.PropertyChanged -= OnRuntimeSizeChanged;
            _propsRt = rt;
            rt.PropertyChanged += OnRuntimeSizeChanged;
        }
        // _loading stays set while filling the controls so their change events do not write back
        // into the layer.
        _loading = true;
        try
        {
            var d = rt.Definition;
            LayerName.Text = d.Name;
            LoadGeometry(d);
            LoadCrop(rt);
            OpacitySlider.Value = d.Opacity;
            OpacityText.Text = $"{d.Opacity:0%}";
            BorderWidthBox.Text = N(d.BorderWidth);
            BorderColorBox.Text = d.BorderColor;
            // chroma só fora do ajuste de input
            ChromaPanel.Visibility = d.CanChromaKey && !_adjustOnly ? Visibility.Visible : Visibility.Collapsed;
            ChromaBox.IsChecked = d.ChromaKey;
            ChromaColorBox.Text = d.ChromaColor;
            ChromaSimSlider.Value = d.ChromaSimilarity;
            ChromaSmoothSlider.Value = d.ChromaSmoothness;
            ChromaSpillBox.IsChecked = d.ChromaSpill;
            ChromaSimText.Text = $"{d.ChromaSimilarity:0.00}";
            ChromaSmoothText.Text = $"{d.ChromaSmoothness:0.00}";
            VisibleBox.IsChecked = d.Visible;
            LoopBox.IsChecked = d.Loop;
            LoopBox.IsEnabled = d.Kind is LayerSourceKind.File or LayerSourceKind.Audio;  // loop: vídeo/áudio (imagem/cor/timer/texto: a fonte é estática)
            AudioBox.IsChecked = d.IsAudioSource;
            AudioBox.IsEnabled = d.Kind is LayerSourceKind.File or LayerSourceKind.Ndi or LayerSourceKind.Audio;
            TimerProps.Visibility = d.IsTextLike ? Visibility.Visible : Visibility.Collapsed;
            bool linked = LoadTimerLink(d);                          // camada ligada: tempo e modo são os da própria fonte
            TimerOnly.Visibility = d.IsTimer && !linked ? Visibility.Visible : Visibility.Collapsed;
            TimerBlink.Visibility = d.IsTimer && !linked ? Visibility.Visible : Visibility.Collapsed;
            TextProps.Visibility = d.IsText ? Visibility.Visible : Visibility.Collapsed;
            if (d.IsText)
            {
                TextContent.Text = d.Source;
                TextAlignBox.SelectedIndex = d.TextAlign switch { "Left" => 0, "Right" => 2, _ => 1 };
                TextBold.IsChecked = d.Bold;
            }
            if (d.IsTextLike)
            {
                TimerModeBox.SelectedItem = d.TimerMode;
                // Negative seconds show as 0:0; minutes can go past 59 because hours are a
                // separate display option.
                TimerMin.Text = (Math.Max(0, d.TimerSeconds) / 60).ToString(CultureInfo.InvariantCulture);
                TimerSec.Text = (Math.Max(0, d.TimerSeconds) % 60).ToString(CultureInfo.InvariantCulture);
                TimerHours.IsChecked = d.ShowHours;
                TimerFont.Text = d.FontFamily;
                TimerColor.Text = d.Color;
                TimerBack.Text = d.BackgroundColor;
                TimerShowBack.IsChecked = d.ShowBackground;
                TimerBlink.IsChecked = d.BlinkAtZero;
            }
            LayerError.Text = rt.Error ?? string.Empty;
        }
        finally
        {
            _loading = false;
        }
    }

    bool LoadTimerLink(CompositeLayer d)
    {
        if (!d.IsTimer)
        {
            TimerLinkPanel.Visibility = Visibility.Collapsed;
            TimerLinkHint.Visibility = Visibility.Collapsed;
            return false;
        }
        var links = TimerHub.Links;
        var options = new List<TimerLinkOption> { new("Própria (deste input)", null) };
        options.AddRange(links.Choices(_item.Model.Id, d.TimerLinkId)
            .Select(e => new TimerLinkOption(e.Label, e.Layer.Id)));
        TimerLinkBox.ItemsSource = options;
        TimerLinkBox.SelectedItem = options.FirstOrDefault(o => o.Id is { } id && id == d.TimerLinkId) ?? options[0];
        // The first option is always "own", so the panel only shows when at least one other timer
        // exists.
        TimerLinkPanel.Visibility = options.Count > 1 ? Visibility.Visible : Visibility.Collapsed;  // só aparece se há uma fonte pra escolher
        var root = links.Root(d);
        // A timer whose link root is itself drives its own count, so the mode and time boxes stay
        // visible.
        if (ReferenceEquals(root, d))
        {
            TimerLinkHint.Visibility = Visibility.Collapsed;
            return false;
        }
        TimerLinkHint.Text = "Mesma contagem de " + (links.Find(root.Id)?.Label ?? root.Name) +
            ": iniciar, pausar, modo e tempo são os dele (aba Timer). Aqui muda só a aparência.";
        TimerLinkHint.Visibility = Visibility.Visible;
        return true;
    }

    static string N(double v)
    {
        double r = Math.Round(v, 1);
        // Math.Round can give -0, which would print as "-0"; comparing to 0 and assigning turns it
        // into plain zero.
        if (r == 0) r = 0;
        return r.ToString(CultureInfo.InvariantCulture);
    }

    static bool TryNum(TextBox box, out double value) =>
        double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    void OnGeomChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        _adjustTouched = true;
        var d = rt.Definition;
        if (sender is TextBox { Name: "CL" or "CT" or "CR" or "CB" } crop)
        {
            // número incompleto no meio da digitação: ignorado
            if (!TryNum(crop, out double pixels) || !double.IsFinite(pixels))
                return;
            // The box holds pixels removed; divide by the source size on that axis to get the
            // stored fraction, e.g. 192 px of a 1920 source is 0.1.
            SetCrop(d, crop.Name!, pixels / CropAxis(rt, crop.Name!));
            // Cropping moves and resizes the box, so the X/Y/W/H boxes are reloaded.
            LoadGeometry(d);
        }
        else if (CenterOrigin)
        {
            // caixas no modo Centro 0,0: a origem do X e do Y vira o meio da tela
            var (cx, cy) = CenteredPosition.FromTopLeft(d.X, d.Y, d.Width, d.Height,
                CompositeCanvas.Width, CompositeCanvas.Height);
            if (TryNum(PX, out double x)) cx = x;
            if (TryNum(PY, out double y)) cy = y;
            if (TryNum(PW, out double w)) d.Width = w;
            if (TryNum(PH, out double h)) d.Height = h;
            // Clamp before converting back so the top-left is computed from the final clamped
            // size.
            d.Clamp();
            (d.X, d.Y) = CenteredPosition.ToTopLeft(cx, cy, d.Width, d.Height,
                CompositeCanvas.Width, CompositeCanvas.Height);
        }
        else
        {
            if (TryNum(PX, out double x)) d.X = x;
            if (TryNum(PY, out double y)) d.Y = y;
            if (TryNum(PW, out double w)) d.Width = w;
            if (TryNum(PH, out double h)) d.Height = h;
            d.Clamp();
        }
        SyncCropSliders(rt);
        if (d.IsTextLike)
            _renderer.Invalidate(rt);
        Stage.RefreshGeometry();
    }

    // caixas X/Y/W/H: no modo Centro 0,0 a posição é relativa ao meio do quadro
    void LoadGeometry(CompositeLayer d)
    {
        // Saved and restored instead of cleared, because LoadProps calls this while it already
        // holds _loading.
        bool saved = _loading;
        _loading = true;
        try
        {
            double x, y;
            if (!CenterOrigin)
                (x, y) = (d.X, d.Y);
            else
                (x, y) = CenteredPosition.FromTopLeft(d.X, d.Y, d.Width, d.Height,
                    CompositeCanvas.Width, CompositeCanvas.Height);
            PX.Text = N(x);
            PY.Text = N(y);
            PW.Text = N(d.Width);
            PH.Text = N(d.Height);
        }
        finally
        {
            _loading = saved;
        }
    }

    bool CenterOrigin => CenterOriginBox.IsChecked == true;

    void OnCenterOriginChanged(object sender, RoutedEventArgs e)
    {
        if (_main.AppSettings is { } s)
        {
            s.EditorCenterOrigin = CenterOrigin;
            SettingsService.Save(s);
        }
        Stage.CenterOrigin = CenterOrigin;
        if (Selected?.Runtime is { } rt)
            LoadGeometry(rt.Definition);
        UpdatePlaceButtons();
        RebuildPlacePresets();
    }

    // ---------------- copiar / colar posição (aba Input) ----------------
    // a posição (X/Y/W/H, crop intocado), aplicável a outra camada
    static PlacePreset? s_copiedPlace;

    void OnCopyPlace(object sender, RoutedEventArgs e)
    {
        if (Selected?.Runtime is not { } rt)
            return;
        var d = rt.Definition;
        s_copiedPlace = new PlacePreset { X = d.X, Y = d.Y, Width = d.Width, Height = d.Height };
        UpdatePlaceButtons();
    }

    void OnPastePlace(object sender, RoutedEventArgs e)
    {
        if (s_copiedPlace is { } p)
            ApplyPlace(p, sender is FrameworkElement { Tag: "mirror" });
    }

    void ApplyPlace(PlacePreset p, bool mirrored)
    {
        // mirror: X espelhado pelo meio do quadro, Y e tamanho iguais
        Preset(d =>
        {
            // Mirroring reflects the box across the vertical center line, keeping Y and size.
            d.X = mirrored ? CenteredPosition.MirroredX(p.X, p.Width, CompositeCanvas.Width) : p.X;
            d.Y = p.Y;
            d.Width = p.Width;
            d.Height = p.Height;
        });
    }

    string PlaceText(PlacePreset p)
    {
        double x, y;
        if (!CenterOrigin)
            (x, y) = (p.X, p.Y);
        else
            (x, y) = CenteredPosition.FromTopLeft(p.X, p.Y, p.Width, p.Height, CompositeCanvas.Width, CompositeCanvas.Height);
        return $"X {N(x)} · Y {N(y)} · {N(p.Width)} × {N(p.Height)}";
    }

    void UpdatePlaceButtons()
    {
        PastePlaceButton.IsEnabled = PasteMirroredButton.IsEnabled = s_copiedPlace != null;
        PastePlaceButton.ToolTip = s_copiedPlace is { } p ? "Cola nesta camada: " + PlaceText(p) : "Copie primeiro a posição de uma camada (⧉ Copiar)";
        PasteMirroredButton.ToolTip = "Cola do outro lado da tela: mesmo Y e tamanho, X espelhado pelo meio (no Centro 0,0, o X com o sinal trocado)";
    }

    // presets de posição salvos no projeto: clique aplica na camada selecionada;
    // botão direito: aplicar espelhado / excluir
    void RebuildPlacePresets()
    {
        PlacePresetsPanel.Children.Clear();
        // No project means no preset list, and the empty hint shows.
        foreach (var preset in _main.Project?.Settings.PlacePresets ?? new List<PlacePreset>())
        {
            var b = new Button { Content = preset.Name, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 4), ToolTip = PlaceText(preset) + "\nClique aplica nesta camada · botão direito: espelhado ou excluir" };
            b.Click += (_, _) => ApplyPlace(preset, false);
            var apply = new MenuItem { Header = "Aplicar espelhado ↔" };
            apply.Click += (_, _) => ApplyPlace(preset, true);
            var delete = new MenuItem { Header = "Excluir preset" };
            delete.Click += (_, _) => RemovePlacePreset(preset.Name);
            b.ContextMenu = new ContextMenu { Items = { apply, delete } };
            PlacePresetsPanel.Children.Add(b);
        }
        NoPlacePresets.Visibility = PlacePresetsPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnSavePlacePreset(object sender, RoutedEventArgs e)
    {
        if (Selected?.Runtime is not { } rt || _main.Project is not { } proj)
            return;
        var d = rt.Definition;
        proj.Settings.PlacePresets = PlacePresets.Save(proj.Settings.PlacePresets,
            PlacePresetName.Text, d.X, d.Y, d.Width, d.Height);
        PlacePresetName.Text = string.Empty;
        _main.MarkDirty();
        RebuildPlacePresets();
    }

    void OnPlacePresetNameKey(object sender, KeyEventArgs e)
    {
        // Enter saves the preset as the button does and is marked handled so it goes no further.
        if (e.Key != Key.Enter) return;
        OnSavePlacePreset(sender, e);
        e.Handled = true;
    }

    void RemovePlacePreset(string name)
    {
        if (_main.Project is not { } proj)
            return;
        proj.Settings.PlacePresets = PlacePresets.Remove(proj.Settings.PlacePresets, name);
        _main.MarkDirty();
        RebuildPlacePresets();
    }

    // ---------------- crop de uma borda (em pixels da fonte, clamp no próprio valor) ----------------
    // o crop é em FRAÇÃO da fonte (0..0,95) e a geometria (X/Y/W/H) troca junto pra a imagem visível
    // não encolher e não mudar de lugar

    readonly record struct CropFrame(double X, double Y, double W, double H, double L, double T, double R, double B)
    {
        public static CropFrame Of(CompositeLayer d) => new(d.X, d.Y, d.Width, d.Height,
            d.CropLeft, d.CropTop, d.CropRight, d.CropBottom);
    }

    // gesto de crop em andamento: enquanto a mesma camada segue no estado deixado pela última
    // chamada, a referência de tamanho continua a original do gesto
    (CompositeLayer d, CropFrame reference, CropFrame layout)? _cropRun;

    /// <summary>
    /// Crop values are fractions of the source (0..0.95 per side) and the box moves with them, so
    /// the visible image keeps its size and place; null side clears all four crops back to the
    /// reference box.
    /// </summary>
    void SetCrop(CompositeLayer d, string? side, double value = 0)
    {
        var current = CropFrame.Of(d);
        // While the same layer still holds exactly the frame the last call left, the gesture's
        // first frame stays the size reference; any other edit in between starts a new gesture.
        CropFrame reference =
            _cropRun is { } run && ReferenceEquals(run.d, d) && run.layout == current
            ? run.reference : current;                    // gesto novo zera a referência de tamanho
        // A side may not exceed 0.95 minus the opposite side, and must leave at least 8 source
        // pixels; e.g. full 1920 and opposite 0.5 gives min(0.45, 0.4958) = 0.45.
        double Clamped(double v, double opposite, double full) =>
            Math.Clamp(v, 0d, Math.Max(0d, Math.Min(0.95 - opposite, 1d - opposite - 8 / full)));
        // Rounds to whole pixels and turns a negative zero into plain zero so the boxes never show
        // "-0".
        static double Pixel(double v) { double r = Math.Round(v); return r == 0 ? 0 : r; }
        // keptW is the width the uncropped source would have on the canvas: a 960-wide box with
        // 0.25 cropped each side gives 960 / 0.5 = 1920; the 0.05 floor avoids dividing by zero.
        double keptW = reference.W / Math.Max(0.05, 1 - reference.L - reference.R);
        double keptH = reference.H / Math.Max(0.05, 1 - reference.T - reference.B);
        double left = side switch { null => 0, "CL" => Clamped(value, current.R, keptW), _ => current.L };
        double right = side switch { null => 0, "CR" => Clamped(value, current.L, keptW), _ => current.R };
        double top = side switch { null => 0, "CT" => Clamped(value, current.B, keptH), _ => current.T };
        // Any side other than CL, CR, CT (including CB) sets the bottom crop; the other three keep
        // the current bottom.
        double bottom = side switch { null => 0, "CL" or "CR" or "CT" => current.B, _ => Clamped(value, current.T, keptH) };
        // An unchanged edge keeps the reference value exactly instead of a recomputed, rounded
        // one, so repeated steps do not drift.
        double x = left == reference.L ? reference.X : Pixel(reference.X + (left - reference.L) * keptW);
        double right2 = right == reference.R ? reference.X + reference.W : Pixel(reference.X + reference.W - (right - reference.R) * keptW);
        double y = top == reference.T ? reference.Y : Pixel(reference.Y + (top - reference.T) * keptH);
        double bottom2 = bottom == reference.B ? reference.Y + reference.H : Pixel(reference.Y + reference.H - (bottom - reference.B) * keptH);
        d.X = x;
        d.Y = y;
        d.Width = right2 - x;
        d.Height = bottom2 - y;
        d.CropLeft = left;
        d.CropTop = top;
        d.CropRight = right;
        d.CropBottom = bottom;
        d.Clamp();
        // Remember the frame just written; the next call only continues the gesture if the layer
        // still matches it.
        _cropRun = (d, reference, CropFrame.Of(d));
    }

    void SyncCropSliders(LayerRuntime rt)
    {
        var d = rt.Definition;
        var (w, h) = SourceSize(rt);
        bool saved = _loading;
        _loading = true;
        try
        {
            CLSlider.Value = d.CropLeft * w;
            CRSlider.Value = d.CropRight * w;
            CTSlider.Value = d.CropTop * h;
            CBSlider.Value = d.CropBottom * h;
        }
        finally
        {
            _loading = saved;
        }
    }

    TextBox CropBox(string name) => name switch
    {
        "CL" => CL,
        "CT" => CT,
        "CR" => CR,
        _ => CB
    };

    // tamanho da fonte em pixels; enquanto desconhecido, o do quadro
    static (double W, double H) SourceSize(LayerRuntime rt) =>
        (rt.SourceWidth > 0 ? rt.SourceWidth : CompositeCanvas.Width,
         rt.SourceHeight > 0 ? rt.SourceHeight : CompositeCanvas.Height);

    static double CropAxis(LayerRuntime rt, string name) =>
        name is "CL" or "CR" ? SourceSize(rt).W : SourceSize(rt).H;

    void LoadCrop(LayerRuntime rt)
    {
        var d = rt.Definition;
        var (w, h) = SourceSize(rt);
        CL.Text = N(Math.Round(d.CropLeft * w));
        CR.Text = N(Math.Round(d.CropRight * w));
        CT.Text = N(Math.Round(d.CropTop * h));
        CB.Text = N(Math.Round(d.CropBottom * h));
        // Slider limits follow the 0.95 crop cap, in source pixels; e.g. a 1920 source gives 1824.
        CLSlider.Maximum = CRSlider.Maximum = Math.Round(w * 0.95);
        CTSlider.Maximum = CBSlider.Maximum = Math.Round(h * 0.95);
        CropTitle.Text = $"CROP (PIXELS REMOVIDOS DE CADA LADO · FONTE {w:0}x{h:0})";
        // The sliders are set after the boxes, and inside SyncCropSliders _loading stops them from
        // writing back.
        SyncCropSliders(rt);
    }

    void OnCropSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || sender is not Slider { Tag: string tag })
            return;
        var box = CropBox(tag);
        string text = N(Math.Round(e.NewValue));
        // Writing only on a real change avoids retyping the same text; the text change runs
        // OnGeomChanged, which applies the crop.
        if (box.Text != text)
            box.Text = text;              // vai pra OnGeomChanged
    }

    void OnCropStep(object sender, RoutedEventArgs e)
    {
        // botões de passo: borda e sentido vêm da tag do botão
        if (sender is not FrameworkElement { Tag: string tag })
            return;
        // Tag format is side and step, e.g. "CL:1"; Shift makes the step ten times bigger.
        var parts = tag.Split(':');                                   // "CL:1" ou "CR:-1"
        StepCrop(CropBox(parts[0]), int.Parse(parts[1], CultureInfo.InvariantCulture)
            * (WpfKeyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1));
    }

    // espaço segurado = arrastar a tela
    void OnSpaceDown(object sender, KeyEventArgs e)
    {
        // While space is held, repeated key-down events are swallowed so the key does not type or
        // click the focused control.
        if ((Stage.SpaceHeld && e.Key == WpfKey.Space)
            || StageZoom.HoldsSpace(e, WpfKeyboard.FocusedElement, Stage))
        {
            Stage.SpaceHeld = true;
            e.Handled = true;
        }
    }

    void OnSpaceUp(object sender, KeyEventArgs e)
    {
        // Only the release that ends a held space is handled; other key-ups pass through.
        if (e.Key != WpfKey.Space || !Stage.SpaceHeld)
            return;
        Stage.SpaceHeld = false;
        e.Handled = true;
    }

    // setas na caixa do crop: cima = +1px, baixo = −1px (Shift: ±10px), sempre dentro do clamp
    void OnCropKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || e.Key is not (WpfKey.Up or WpfKey.Down))
            return;
        StepCrop(box, (e.Key == WpfKey.Up ? 1 : -1) * (WpfKeyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1));
        e.Handled = true;
    }

    void StepCrop(TextBox box, int delta)
    {
        // arredonda antes de somar o passo
        double current = TryNum(box, out double v) ? v : 0;
        // Without a selected layer the cap falls back to 95.
        double max = Selected?.Runtime is { } rt ? Math.Round(CropAxis(rt, box.Name) * 0.95) : 95;
        // Writing the box runs OnGeomChanged, which applies the crop with its own clamp.
        double value = Math.Clamp(Math.Round(current) + delta, 0, max);
        box.Text = N(value);
        // The caret goes to the end so the arrow keys keep working on the new text.
        box.CaretIndex = box.Text.Length;
    }

    void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        rt.Definition.Opacity = OpacitySlider.Value;
        OpacityText.Text = $"{rt.Definition.Opacity:0%}";
        Stage.RefreshGeometry();
    }

    // timer / texto: qualquer mudança reaplica na camada ao vivo
    void OnTimerPropChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt || !rt.Definition.IsTextLike) return;
        var d = rt.Definition;
        if (d.IsText)
        {
            d.Source = TextContent.Text;
            d.TextAlign = TextAlignBox.SelectedIndex switch { 0 => "Left", 2 => "Right", _ => "Center" };
            d.Bold = TextBold.IsChecked == true;
        }
        if (TimerModeBox.SelectedItem is TimerMode m) d.TimerMode = m;
        // Unparsable minutes or seconds count as 0; seconds are capped at 59, e.g. 3 min and 75 s
        // store 239.
        int.TryParse(TimerMin.Text, out int min);
        int.TryParse(TimerSec.Text, out int sec);
        d.TimerSeconds = Math.Max(0, min) * 60 + Math.Clamp(sec, 0, 59);
        d.ShowHours = TimerHours.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(TimerFont.Text)) d.FontFamily = TimerFont.Text.Trim();
        if (IsHex(TimerColor.Text)) d.Color = TimerColor.Text.Trim();
        if (IsHex(TimerBack.Text)) d.BackgroundColor = TimerBack.Text.Trim();
        d.ShowBackground = TimerShowBack.IsChecked == true;
        d.BlinkAtZero = TimerBlink.IsChecked == true;
        // a contagem da aba Timer segue a mesma camada
        if (rt.Timer is { } owner && owner.Id == d.Id)
            owner.Bind(d, _work.Name);
        // texto: a lista mostra o nome novo e a imagem é refeita
        if (d.IsText)
            RefreshRows(rt);
        _renderer.Invalidate(rt);
        Stage.RefreshGeometry();
    }

    void OnTimerLinkChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt || !rt.Definition.IsTimer
            || TimerLinkBox.SelectedItem is not TimerLinkOption opt)
            return;
        // Selecting the same link again does nothing, so the runtime is not rebuilt needlessly.
        if (rt.Definition.TimerLinkId == opt.Id)
            return;
        rt.Definition.TimerLinkId = opt.Id;
        // Changing the link rebuilds this one runtime with a new owner; the list is rebuilt to
        // select the new runtime object.
        RefreshRows(_renderer.ReplaceLayer(rt));      // troca a dona da contagem pelo renderer vivo (outras camadas continuam)
    }

    static bool IsHex(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        try { ColorConverter.ConvertFromString(s.Trim()); return true; }
        catch { return false; }
    }

    void OnChromaChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        var d = rt.Definition;
        d.ChromaKey = ChromaBox.IsChecked == true;
        // An unreadable color is not stored; the other chroma values are still applied.
        if (IsHex(ChromaColorBox.Text)) d.ChromaColor = ChromaColorBox.Text.Trim();
        d.ChromaSimilarity = Math.Round(ChromaSimSlider.Value, 3);
        d.ChromaSmoothness = Math.Round(ChromaSmoothSlider.Value, 3);
        d.ChromaSpill = ChromaSpillBox.IsChecked == true;
        ChromaSimText.Text = $"{d.ChromaSimilarity:0.00}";
        ChromaSmoothText.Text = $"{d.ChromaSmoothness:0.00}";
        _renderer.Invalidate(rt);               // o chroma é por runtime
        Stage.RefreshGeometry();
    }

    void OnBorderChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        var d = rt.Definition;
        // borda: só geometria (anel desenhado à parte) — as camadas não precisam reabrir
        if (TryNum(BorderWidthBox, out double w)) d.BorderWidth = Math.Clamp(w, 0, 200);
        if (IsHex(BorderColorBox.Text)) d.BorderColor = BorderColorBox.Text.Trim();
        Stage.RefreshGeometry();
    }

    void OnBorderPreset(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string w })
            BorderWidthBox.Text = w;    // 0 remove a moldura
    }

    void OnPropChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        rt.Definition.Visible = VisibleBox.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(LayerName.Text))
            rt.Definition.Name = LayerName.Text.Trim();
        Stage.RefreshGeometry();
        RefreshRows(rt);
    }

    void OnLoopChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        rt.Definition.Loop = LoopBox.IsChecked == true;
        if (rt.Decoder != null) rt.Decoder.Loop = rt.Definition.Loop;
        if (rt.Audio != null) rt.Audio.Loop = rt.Definition.Loop;
    }

    void OnAudioChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || Selected?.Runtime is not LayerRuntime rt) return;
        bool on = AudioBox.IsChecked == true;
        // só uma camada é a fonte de áudio
        foreach (var other in _renderer.Layers.ToList())
        {
            bool was = other.Definition.IsAudioSource;
            // The clicked layer gets the audio only when checked; every other layer loses it, so
            // at most one is the audio source.
            other.Definition.IsAudioSource = on && other == rt;
            if (was != other.Definition.IsAudioSource) _renderer.ReplaceLayer(other);   // abre o áudio na camada nova (ou fecha o antigo)
        }
        // Replacing swaps runtime objects, so the row is found again by its definition.
        RefreshRows(_renderer.Layers.FirstOrDefault(l => l.Definition == rt.Definition));
    }

    void AddLayer(CompositeLayer def)
    {
        // Clamp the new definition before the renderer opens it.
        def.Clamp();
        var rt = _renderer.AddLayer(def);
        RefreshRows(rt);
    }

    // "+ Camada" a partir de um item do projeto
    void OnAddFromList(object sender, RoutedEventArgs e)
    {
        var candidates = _main.Items.Where(i => i.Kind != MediaKind.Composite).ToList();
        if (candidates.Count == 0)
        {
            MessageBox.Show("Adicione vídeos, imagens ou entradas ao projeto primeiro.", "Peldetec Studio");
            return;
        }
        var picker = new PickItemDialog(candidates) { Owner = this };
        if (picker.ShowDialog() != true || picker.Selected is not { } it) return;
        LayerSourceKind kind = it.Kind switch
        {
            MediaKind.Ndi => LayerSourceKind.Ndi,
            MediaKind.Capture => LayerSourceKind.Capture,
            MediaKind.Image => LayerSourceKind.Image,
            _ => LayerSourceKind.File
        };
        // Videos from the project always loop; other kinds loop only if the project item does.
        var def = new CompositeLayer { Kind = kind, Source = it.Path, Name = it.Name, Loop = it.Model.Loop || kind == LayerSourceKind.File };
        // An unknown source size (0 or less) leaves the default box.
        FitAspect(def, it.Model.Width, it.Model.Height);      // mantém a proporção da fonte
        if (kind == LayerSourceKind.File && !_renderer.Layers.Any(l => l.Definition.IsAudioSource))
            def.IsAudioSource = true;                          // primeiro vídeo da edição assume o áudio
        AddLayer(def);
    }

    void OnAddImage(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff", Title = "Imagem para a camada" };
        if (dlg.ShowDialog() != true) return;
        AddLayer(new CompositeLayer { Kind = LayerSourceKind.Image, Source = dlg.FileName, Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName) });
    }

    void OnAddAudio(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Áudio|" + string.Join(";", MediaItem.AudioExtensions.Select(x => "*" + x)) + "|Todos|*.*", Title = "Áudio para a camada" };
        if (dlg.ShowDialog() != true) return;
        var def = new CompositeLayer { Kind = LayerSourceKind.Audio, Source = dlg.FileName, Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName), Loop = true,
            X = 0, Y = 0, Width = 8, Height = 8 };        // marcador pequeno no canto
        if (!_renderer.Layers.Any(l => l.Definition.IsAudioSource))
            def.IsAudioSource = true;
        AddLayer(def);
    }

    void OnAddVideo(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Vídeos|*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.webm;*.wmv;*.mxf;*.ts;*.mpg;*.gif|Todos|*.*", Title = "Vídeo para a camada" };
        if (dlg.ShowDialog() != true) return;
        var def = new CompositeLayer { Kind = LayerSourceKind.File, Source = dlg.FileName, Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName), Loop = true };
        if (!_renderer.Layers.Any(l => l.Definition.IsAudioSource))
            def.IsAudioSource = true;
        AddLayer(def);
    }

    void OnAddColor(object sender, RoutedEventArgs e)
    {
        var dlg = new InputDialog("Camada de cor", "Cor (#AARRGGBB ou #RRGGBB)", "#FF000000") { Owner = this };
        if (dlg.ShowDialog() != true) return;
        AddLayer(new CompositeLayer { Kind = LayerSourceKind.Color, Source = dlg.Value, Name = "Cor " + dlg.Value });
    }

    void OnAddTimer(object sender, RoutedEventArgs e)
    {
        // Names count existing timers: the second becomes "Timer 2".
        int n = _renderer.Layers.Count(l => l.Definition.IsTimer) + 1;
        double k = CanvasK;
        AddLayer(new CompositeLayer
        {
            Kind = LayerSourceKind.Timer,
            Name = n == 1 ? "Timer" : $"Timer {n}",
            X = Math.Round(CompositeCanvas.Width - 600 * k), Y = Math.Round(40 * k),     // canto superior direito
            Width = Math.Round(560 * k), Height = Math.Round(160 * k), Loop = false,
        });
    }

    void OnAddText(object sender, RoutedEventArgs e)
    {
        int n = _renderer.Layers.Count(l => l.Definition.IsText) + 1;
        double k = CanvasK;
        double margin = Math.Round(160 * k);
        AddLayer(new CompositeLayer
        {
            Kind = LayerSourceKind.Text,
            Name = n == 1 ? "Texto" : $"Texto {n}",
            // faixa de legenda perto da base
            Source = "Texto",
            X = margin, Y = Math.Round(CompositeCanvas.Height - 220 * k),
            Width = Math.Round(CompositeCanvas.Width - 2 * margin), Height = Math.Round(140 * k),
            ShowBackground = false, Loop = false,
        });
    }

    void OnAddPattern(object sender, RoutedEventArgs e)
        => AddLayer(new CompositeLayer { Kind = LayerSourceKind.Pattern, Name = "Padrão de teste", Loop = false });

    void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Selected?.Runtime is not LayerRuntime rt) return;
        _renderer.RemoveLayer(rt);
        // Without a target no row is selected, so the properties panel is turned off.
        RefreshRows();                      // nada selecionado: painel de propriedades desligado
        Props.IsEnabled = false;
    }

    /// <summary>
    /// Up is +1 in the renderer's order, which here means closer to the top.
    /// </summary>
    void OnMoveUp(object sender, RoutedEventArgs e) => Move(+1);     // "camada de cima"
    void OnMoveDown(object sender, RoutedEventArgs e) => Move(-1);

    void Move(int delta)
    {
        if (Selected?.Runtime is not LayerRuntime rt) return;
        _renderer.MoveLayer(rt, _renderer.Layers.IndexOf(rt) + delta);
        RefreshRows(rt);
    }

    // escala relativa a 1920x1080
    static double CanvasK => Math.Min(CompositeCanvas.Width / 1920.0, CompositeCanvas.Height / 1080.0);

    /// <summary>
    /// Fit the source aspect into the canvas: try full width, and if too tall use full height; e.g.
    /// 4:3 on 1920x1080 gives 1440x1080 at X 240.
    /// </summary>
    static void FitAspect(CompositeLayer def, int srcW, int srcH)
    {
        if (srcW <= 0 || srcH <= 0) return;
        double ratio = srcW / (double)srcH;
        def.Width = CompositeCanvas.Width;
        def.Height = Math.Round(def.Width / ratio);
        if (def.Height > CompositeCanvas.Height)
        {
            def.Height = CompositeCanvas.Height;
            def.Width = Math.Round(def.Height * ratio);
        }
        def.X = Math.Round((CompositeCanvas.Width - def.Width) / 2);
        def.Y = Math.Round((CompositeCanvas.Height - def.Height) / 2);
    }

    // ---------------- presets de posição (aba Input) ----------------
    // ajustam X/Y/W/H da camada selecionada
    void OnPresetFull(object sender, RoutedEventArgs e)
        => Preset(d => { d.X = 0; d.Y = 0; d.Width = CompositeCanvas.Width; d.Height = CompositeCanvas.Height; });

    void OnPresetCenter(object sender, RoutedEventArgs e)
        => Preset(d =>
        {
            d.X = Math.Round((CompositeCanvas.Width - d.Width) / 2);
            d.Y = Math.Round((CompositeCanvas.Height - d.Height) / 2);
        });

    // proporção da fonte EXIBIDA: o crop já cortado conta (se não, o preset estica)
    void OnPresetAspect(object sender, RoutedEventArgs e)
    {
        if (Selected?.Runtime is not LayerRuntime rt) return;
        int w = rt.SourceWidth, h = rt.SourceHeight;
        if (w <= 0 || h <= 0)
        {
            LayerError.Text = "Proporção da fonte ainda desconhecida.";
            return;
        }
        // Aspect of the visible part after crop; e.g. 1920x1080 with 0.25 off each side gives
        // 960/1080, so the height follows that shape.
        double kw = Math.Max(0.05, 1 - rt.Definition.CropLeft - rt.Definition.CropRight);
        double kh = Math.Max(0.05, 1 - rt.Definition.CropTop - rt.Definition.CropBottom);
        double ratio = (w * kw) / (h * kh);
        Preset(d => d.Height = Math.Round(d.Width / ratio));
    }

    void OnPresetNoCrop(object sender, RoutedEventArgs e)
        => Preset(d => SetCrop(d, null));

    void OnPresetPip(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string corner }) return;     // TL/TR/BL/BR
        Preset(d =>
        {
            double w = CompositeCanvas.Width * 0.3, h = CompositeCanvas.Height * 0.3;
            // The largest 16:9 box inside 30% of each side; on 1920x1080 that is 576x324.
            double fit = Math.Min(w, h * 16.0 / 9.0);                  // PIP 16:9 dentro do terço
            d.Width = Math.Round(fit);
            d.Height = Math.Round(fit * 9.0 / 16.0);
            double margin = Math.Round(40 * CanvasK);
            d.X = corner.EndsWith('L') ? margin : CompositeCanvas.Width - d.Width - margin;
            d.Y = corner.StartsWith('T') ? margin : CompositeCanvas.Height - d.Height - margin;
        });
    }

    // volta ao encaixe original: na coluna, o da célula; senão, aspecto da fonte e sem crop
    void OnPresetAutoFit(object sender, RoutedEventArgs e)
    {
        if (Selected?.Runtime is not LayerRuntime rt) return;
        if (_column != null)
        {
            var place = BasePlace(rt);
            Preset(d => place.ApplyTo(d));
            return;
        }
        // Before the source size is known, the project item's size is used.
        var (fitW, fitH) = rt.SourceWidth <= 0 || rt.SourceHeight <= 0
            ? ((double)_item.Model.Width, (double)_item.Model.Height)
            : ((double)rt.SourceWidth, (double)rt.SourceHeight);
        Preset(d =>
        {
            InputGeometry.Fit(fitW, fitH).ApplyTo(d);
            // Auto fit also clears all crop.
            d.CropRight = d.CropBottom = d.CropTop = d.CropLeft = 0;
        });
    }

    void Preset(Action<CompositeLayer> apply)                                 // mexe na camada SELECIONADA
    {
        if (Selected?.Runtime is not LayerRuntime rt) return;
        // Any preset counts as a user change, so a later source-size arrival no longer refits.
        _adjustTouched = true;
        apply(rt.Definition);
        rt.Definition.Clamp();
        Stage.RefreshGeometry();
        // Reload the panel so the boxes show the clamped values.
        LoadProps(rt);
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        if (_column != null)
        {
            // Column mode returns only the changed cells in CellEdits and leaves saving them to
            // the caller.
            CollectCellEdits();
            Changed = CellEdits.Count > 0;
            DialogResult = true;
            Close();
            return;
        }
        if (_adjustOnly)
        {
            // Single input: only the first layer is read; a geometry equal to the automatic fit is
            // stored as null so the input keeps following its source.
            if (_renderer.Layers.FirstOrDefault() is { } adjusted)
            {
                var geo = InputGeometry.FromLayer(adjusted.Definition);
                var (fitW, fitH) = adjusted.SourceWidth <= 0 || adjusted.SourceHeight <= 0
                    ? ((double)_item.Model.Width, (double)_item.Model.Height)
                    : ((double)adjusted.SourceWidth, (double)adjusted.SourceHeight);
                _item.Model.Geometry = geo.IsAutoFit(fitW, fitH) ? null : geo;     // volta ao encaixe automático: nenhum ajuste guardado no input
                Changed = true;
            }
            DialogResult = true;
            Close();
            return;
        }
        var name = NameBox.Text.Trim();
        if (name.Length > 0) _item.Model.Name = name;
        // Clones are stored so the running renderer's definitions are not shared with the model
        // after close.
        _item.Model.Layers = _renderer.Layers.Select(l => l.Definition.Clone()).ToList();
        SaveNext(NextBox, NextTransitionBox, _item.Model);
        // An unparsable or negative delay becomes 0.
        _item.Model.NextAfterSeconds = int.TryParse(NextAfterBox.Text.Trim(), out int ns) ? Math.Max(0, ns) : 0;
        Changed = true;
        DialogResult = true;
        Close();
    }

    // coluna: ajuste de cada célula comparado com o que ela já tinha; só as que mudaram entram
    internal void CollectCellEdits()
    {
        CellEdits.Clear();
        if (_column is null)
            return;
        var layers = _renderer.Layers.ToList();
        // Layers and cells are paired by index, each layer being one cell.
        for (int i = 0; i < layers.Count && i < _column.Count; i++)
        {
            var own = InputGeometry.FromLayer(layers[i].Definition);
            // igual ao encaixe automático: fica sem geometria própria
            var save = SamePlace(own, BasePlace(layers[i])) ? null : own;
            // Only cells whose result differs from what they already had are reported.
            if (!SamePlace(save, _column[i].Geometry))
                CellEdits.Add((_column[i].Ref, save));
        }
    }

    static void Place(CompositeLayer layer, MediaItemViewModel item, InputGeometry? own)
    {
        // posição da célula, senão o ajuste do input, senão o encaixe do arquivo no quadro
        (own ?? item.Model.Geometry ?? InputGeometry.Fit(item.Model.Width, item.Model.Height)).ApplyTo(layer);
        // In these editors no layer plays audio.
        layer.IsAudioSource = false;
    }

    CompositionColumnCell? CellOf(LayerRuntime rt)
    {
        if (_column is null)
            return null;
        var i = _renderer.Layers.IndexOf(rt);
        // cada camada do renderer de coluna é UMA célula
        return i < 0 || i >= _column.Count ? null : _column[i];
    }

    // encaixe automático da célula: o ajuste do input, se houver; senão o aspecto da fonte
    InputGeometry BasePlace(LayerRuntime rt)
    {
        var input = CellOf(rt)?.Item ?? _item;
        if (input.Model.Geometry is { } own)
            return own;
        var (fitW, fitH) = rt.SourceWidth <= 0 || rt.SourceHeight <= 0
            ? ((double)input.Model.Width, (double)input.Model.Height)
            : ((double)rt.SourceWidth, (double)rt.SourceHeight);
        return InputGeometry.Fit(fitW, fitH);
    }

    static bool SamePlace(InputGeometry? a, InputGeometry? b)
        => a is { } ga && b is { } gb
            && Math.Abs(ga.X - gb.X) < 0.5 && Math.Abs(ga.Y - gb.Y) < 0.5
            && Math.Abs(ga.Width - gb.Width) < 0.5 && Math.Abs(ga.Height - gb.Height) < 0.5
            && Math.Abs(ga.CropLeft - gb.CropLeft) < 1e-6 && Math.Abs(ga.CropTop - gb.CropTop) < 1e-6
            && Math.Abs(ga.CropRight - gb.CropRight) < 1e-6 && Math.Abs(ga.CropBottom - gb.CropBottom) < 1e-6
            || (a is null && b is null);

    void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
