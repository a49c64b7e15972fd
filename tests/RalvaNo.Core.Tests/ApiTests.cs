/*
 * Drives the composition API through a recording fake of ICompositionControl. Run turns name/value
 * pairs into a dictionary, and CompositionApi.TryRun parses the function and runs it. Each call
 * that reaches the control is logged as text, with 1-based layer, column and tab numbers. A null
 * result means success; a refusal returns its error text and leaves the log empty. Later tests
 * cover relative levels, tab-relative columns, the mode and engine gates, and the XML, tally and
 * percent views of a CompositionApiSnapshot.
 */
using System.Text;
using System.Xml;
using RalvaNo.Core.Api;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Tests;

public class ApiTests
{
    /// <summary>Records every call the runner makes; levels start at 0.5.</summary>
    private sealed class Control : ICompositionControl
    {
        public List<string> Calls { get; } = [];
        public CompositionSettings? Model { get; set; }
        public bool Enabled { get; set; } = true;
        public Guid TabId { get; set; } = CompositionTabs.Single;
        public double Master => 0.5;
        public double AudioMaster => 0.5;
        public bool Bypass { get; set; }

        /// <summary>
        /// Returning null tells the runner the control accepted the call, so every logged call
        /// counts as a success.
        /// </summary>
        private string? Call(string text) { Calls.Add(text); return null; }
        /// <summary>
        /// Uses up to three decimals in the invariant culture, so 0.2 logs as "0.2" and 1.0 as "1".
        /// </summary>
        private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// L and C turn ids back into 1-based positions, so logged calls read like the numbers
        /// given to the API.
        /// </summary>
        private int L(Guid id) => CompositionRules.LayerIndex(Model!, id) + 1;
        private int C(Guid id) => CompositionRules.ColumnIndex(Model!, id) + 1;

        /// <summary>
        /// Current levels are fixed at 0.5; relative commands start from this value, as in 0.5 ×
        /// 0.5 = 0.25 below.
        /// </summary>
        public (double Opacity, double Volume, bool Bypass, bool Solo) Layer(Guid layerId) => (0.5, 0.5, Bypass, false);
        public string? TriggerCell(Guid layerId, Guid columnId, SyncEventCause cause) => Call($"TriggerCell {L(layerId)} {C(columnId)} {cause}");
        public string? TriggerColumn(Guid columnId, SyncEventCause cause) => Call($"TriggerColumn {C(columnId)}");
        public string? NextColumn(SyncEventCause cause) => Call("NextColumn");
        public string? PreviousColumn(SyncEventCause cause) => Call("PreviousColumn");
        public string? LayerNextClip(Guid layerId, SyncEventCause cause) => Call($"LayerNextClip {L(layerId)}");
        public string? LayerPreviousClip(Guid layerId, SyncEventCause cause) => Call($"LayerPreviousClip {L(layerId)}");
        public string? EjectLayer(Guid layerId, SyncEventCause cause) => Call($"EjectLayer {L(layerId)}");
        public string? EjectAll(SyncEventCause cause) => Call("EjectAll");
        /// <summary>
        /// A missing layer or column logs as 0.
        /// </summary>
        public string? Select(Guid? layerId, Guid? columnId) => Call($"Select {(layerId is { } l ? L(l) : 0)} {(columnId is { } c ? C(c) : 0)}");
        public string? SelectTab(Guid tabId) => Call($"SelectTab {CompositionTabs.Index(Model!, tabId) + 1}");
        public string? SetOpacity(Guid layerId, double value, bool commit) => Call($"SetOpacity {L(layerId)} {F(value)}");
        public string? SetVolume(Guid layerId, double value, bool commit) => Call($"SetVolume {L(layerId)} {F(value)}");
        public string? SetMaster(double value, bool commit) => Call($"SetMaster {F(value)}");
        public string? SetAudioMaster(double value, bool commit) => Call($"SetAudioMaster {F(value)}");
        public string? SetBypass(Guid layerId, bool on) => Call($"SetBypass {L(layerId)} {on}");
        public string? SetSolo(Guid layerId, bool on) => Call($"SetSolo {L(layerId)} {on}");
        public string? SetTransition(Guid layerId, int ms, string? type) => Call($"SetTransition {L(layerId)} {ms} {type}");
        public string? SetBlend(Guid layerId, string blend) => Call($"SetBlend {L(layerId)} {blend}");
    }

    /// <summary>
    /// A grid of 3 layers and 4 columns. Column 2 is named "Intro" for lookups by name, and layer 3
    /// is locked for the refusal tests.
    /// </summary>
    private static Control Desk()
    {
        // CompositionEdits.Create is called with 3 and 4, matching the 3 layers and 4 columns this
        // grid is used as.
        var s = CompositionEdits.Create(3, 4);
        s.Enabled = true;
        s.Columns[1].Name = "Intro";
        s.Layers[2].Locked = true;
        return new Control { Model = s };
    }

    /// <summary>
    /// Arguments alternate name and value. The assert requires TryRun to handle the function; the
    /// runner's error text, or null, is returned.
    /// </summary>
    private static string? Run(Control c, string function, params string[] args)
    {
        var dict = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i += 2) dict[args[i]] = args[i + 1];
        Assert.True(CompositionApi.TryRun(c, function, dict, SyncEventCause.Api, out var result));
        return result;
    }

    [Fact]
    public void TriggerClipResolvesNumbersAndNamesAndReachesTheControl()
    {
        var c = Desk();
        // Parameter names match regardless of case ("COLUMN"), and the column is found by its
        // trimmed name regardless of case, so " intro " resolves to column 2.
        Assert.Null(Run(c, "triggerclip", "layer", "2", "COLUMN", " intro "));
        Assert.Equal(["TriggerCell 2 2 Api"], c.Calls);
    }

    [Theory]
    [InlineData("explode", "", "Function not supported: explode")]
    [InlineData("triggerclip", "Column=1", "Falta o parâmetro Layer.")]
    [InlineData("triggerclip", "Layer= ,Column=1", "Falta o parâmetro Layer.")]
    [InlineData("setlayeropacity", "Layer=1,Value=abc", "Parâmetro Value inválido: abc.")]
    [InlineData("setlayeropacity", "Value=5.", "Falta o parâmetro Layer.")]
    public void FromFunctionReportsTheFirstProblem(string name, string args, string error)
    {
        // Splits "Name=value" pairs. A blank Layer counts as missing, and a missing Layer is
        // reported even when Value is given.
        var dict = args.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
            .ToDictionary(p => p[0], p => p[1]);
        Assert.Null(CompositionApi.FromFunction(name, dict, out var message));
        Assert.Equal(error, message);
    }

    /// <summary>
    /// Percent values become 0..1 and are clamped: 150 gives 1, 20 gives 0.2, -5 gives 0.
    /// Transition times are clamped too, with 2.5 becoming 3 and 20000 becoming 10000. Type and
    /// blend names are normalised ("cut" to "Cut"), and layers resolve by name ("Camada 1") or by
    /// number.
    /// </summary>
    [Theory]
    [InlineData("setlayeropacity", "Layer,1,Value,150", "SetOpacity 1 1")]
    [InlineData("setlayervolume", "Layer,1,Value,20", "SetVolume 1 0.2")]
    [InlineData("setcompositionmaster", "Value,-5", "SetMaster 0")]
    [InlineData("triggercolumn", "Value,4", "TriggerColumn 4")]
    [InlineData("selectlayer", "Value,Camada 1", "Select 1 0")]
    [InlineData("layerbypass", "Layer,1", "SetBypass 1 True")]
    [InlineData("layerbypassoff", "Layer,1", "SetBypass 1 False")]
    [InlineData("setlayertransition", "Layer,1,Value,2.5,Type,cut", "SetTransition 1 3 Cut")]
    [InlineData("setlayertransition", "Layer,2,Value,20000", "SetTransition 2 10000 ")]
    [InlineData("setlayerblend", "Layer,1,Value,screen", "SetBlend 1 Screen")]
    [InlineData("selectclip", "Layer,3,Column,1", "Select 3 1")]
    public void FunctionsRunWithClampedNormalisedValues(string name, string args, string call)
    {
        var c = Desk();
        Assert.Null(Run(c, name, args.Split(',')));
        Assert.Equal([call], c.Calls);
    }

    /// <summary>
    /// Each refusal names the first problem: a locked layer, a layer or column that doesn't exist,
    /// an unknown type or blend, or an unknown tab. None of them reaches the control.
    /// </summary>
    [Theory]
    [InlineData("triggerclip", "Layer,3,Column,1", "Camada bloqueada.")]
    [InlineData("ejectlayer", "Layer,3", "Camada bloqueada.")]
    [InlineData("triggerclip", "Layer,9,Column,1", "Camada 9 não existe.")]
    [InlineData("triggercolumn", "Column,Outro", "Coluna Outro não existe.")]
    [InlineData("setlayertransition", "Layer,1,Value,10,Type,wipe", "Parâmetro Type inválido: wipe.")]
    [InlineData("setlayerblend", "Layer,1,Value,burn", "Parâmetro Value inválido: burn.")]
    [InlineData("selecttab", "Tab,Palco", "Aba Palco não existe.")]
    public void RunnerRefusals(string name, string args, string error)
    {
        var c = Desk();
        Assert.Equal(error, Run(c, name, args.Split(',')));
        Assert.Empty(c.Calls);
    }

    [Fact]
    public void RelativeLevelsApplyToTheCurrentValueAndAreClamped()
    {
        var c = Desk();
        // The master starts at 0.5, and +0.8 gives 1.3, which is clamped to 1.
        Assert.Null(CompositionCommandRunner.Run(c, new CompositionCommand(CompositionCommandKind.SetMaster, Value: 0.8, Relative: '+'), SyncEventCause.Api));
        // '*' scales the current opacity: 0.5 × 0.5 logs as 0.25.
        Assert.Null(CompositionCommandRunner.Run(c, new CompositionCommand(CompositionCommandKind.SetOpacity, "1", Value: 0.5, Relative: '*'), SyncEventCause.Api));
        Assert.Equal("Parâmetro Value inválido: NaN.",
            CompositionCommandRunner.Run(c, new CompositionCommand(CompositionCommandKind.SetMaster, Value: double.NaN), SyncEventCause.Api));
        Assert.Equal(["SetMaster 1", "SetOpacity 1 0.25"], c.Calls);
    }

    /// <summary>
    /// Column numbers count within the current tab, and nexttab wraps from the last tab back to the
    /// first.
    /// </summary>
    [Fact]
    public void TabsAndColumnsResolveInTheCurrentTab()
    {
        var c = Desk();
        // The new tab's columns follow the first tab's four in the grid.
        var second = CompositionTabs.Add(c.Model!, 2)!;
        CompositionTabs.Rename(c.Model!, second.Id, "Palco");
        // The tab is found by name regardless of case; "palco" selects the tab renamed "Palco".
        Assert.Null(Run(c, "selecttab", "Value", "palco"));
        c.TabId = second.Id;
        // column 1 of the second tab is the grid's fifth column
        Assert.Null(Run(c, "triggercolumn", "Column", "1"));
        // The second tab is the last of two, so nexttab selects tab 1.
        Assert.Null(Run(c, "nexttab"));
        Assert.Equal(["SelectTab 2", "TriggerColumn 5", "SelectTab 1"], c.Calls);
    }

    /// <summary>
    /// With the mode on, a deck function such as cut is handled but refused with DeckRefused, and
    /// stop becomes EjectAll. With the mode off, cut isn't handled at all, while nextcolumn is
    /// handled and answers ModeOff.
    /// </summary>
    [Fact]
    public void DeckFunctionsAndStopDependOnTheEngine()
    {
        var c = Desk();
        Assert.Equal(CompositionApiText.DeckRefused, Run(c, "cut"));
        Assert.Null(Run(c, "stop"));
        Assert.Equal(["EjectAll"], c.Calls);
        c.Enabled = false;
        Assert.False(CompositionApi.TryRun(c, "cut", new Dictionary<string, string>(), SyncEventCause.Api, out _));
        Assert.Equal(CompositionApiText.ModeOff, Run(c, "nextcolumn"));
    }

    /// <summary>
    /// Column 1's name holds a control character. Layer 1 is running with input 2 at full master,
    /// and the selected cell (layer 2, column 1) carries input 3.
    /// </summary>
    private static CompositionApiSnapshot Snapshot() => new()
    {
        Enabled = true, Master = 100, Column = 1, SelectedLayer = 2, SelectedColumn = 1,
        Columns = [new() { Number = 1, Key = "k1", Name = "A\u0001B" }],
        Layers =
        [
            new() { Number = 1, Input = 2, Visible = true, Opacity = 100, State = CompositionApiState.Running,
                Cells = [new() { Column = 1, Input = 2, Name = "Cam", Color = "#E53935", Connected = true }] },
            new() { Number = 2, Input = 0, Visible = true, Cells = [new() { Column = 1, Input = 3, Name = "Logo" }] },
        ],
    };

    /// <summary>
    /// Writes the snapshot with the API's writer settings and parses the result back, so the output
    /// must be well-formed XML.
    /// </summary>
    [Fact]
    public void XmlCarriesTheSnapshotAndDropsIllegalCharacters()
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, ApiNode.WriterSettings()))
            CompositionApiState.Xml(Snapshot())!.WriteTo(w);
        var doc = new XmlDocument();
        doc.LoadXml(sb.ToString());
        var root = doc.DocumentElement!;
        Assert.Equal("True", root.GetAttribute("enabled"));
        Assert.Equal("2", root.GetAttribute("selectedLayer"));
        Assert.False(root.HasAttribute("tab"));
        Assert.Equal("AB", root["column"]!.GetAttribute("name"));
        var clips = root.SelectNodes("layer/clip")!.Cast<XmlElement>().ToList();
        Assert.Equal("#E53935", clips[0].GetAttribute("color"));
        Assert.False(clips[1].HasAttribute("color"));
        Assert.Equal("True", clips[0].GetAttribute("connected"));
        Assert.Null(CompositionApiState.Xml(null));
    }

    /// <summary>
    /// Tally gives one character per input, from 1 to the count given.
    /// </summary>
    [Fact]
    public void TallyMarksOnAirAndPreview()
    {
        var s = Snapshot();
        // Input 2 is on air ('1') through running layer 1, and input 3 is in preview ('2') through
        // the selected cell.
        Assert.Equal("0120", CompositionApiState.Tally(s, 4));
        Assert.Equal(2, CompositionApiState.ActiveInput(s));
        Assert.Equal(3, CompositionApiState.PreviewInput(s));
        s.Master = 0;
        // With the master at 0, input 2 no longer counts as on air, while the preview mark stays.
        Assert.Equal("0020", CompositionApiState.Tally(s, 4));
        // 0.125 gives 12, and NaN gives 0 rather than a garbage percentage.
        Assert.Equal(12, CompositionApiState.Percent(0.125));
        Assert.Equal(0, CompositionApiState.Percent(double.NaN));
    }
}
